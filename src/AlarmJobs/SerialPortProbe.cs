using System;
using System.IO.Ports;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlarmJobs
{
    /// <summary>
    /// Serial port helpers for detecting a device's baud rate.
    /// </summary>
    internal static class SerialPortProbe
    {
        /// <summary>
        /// Probes each baud rate in a list against a device by sending a query command.
        /// The first baud that produces a recognised reply wins.
        /// Returns the winning baud, or null if none of the supplied baud rates produced
        /// a recognised response. The port is opened and closed within each iteration.
        /// </summary>
        public static async Task<int?> ProbeBaudRates(string portName, int[] baudRates, TimeSpan timeout, CancellationToken cancelToken = default)
        {
            foreach (int baud in baudRates)
            {
                SerialPort port = null;
                // The linked source ends each attempt on the caller's cancellation or after the
                // timeout, whichever comes first; it is disposed in the finally block.
                CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
                cts.CancelAfter(timeout);
                try
                {
                    port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
                    {
                        Handshake = Handshake.None,
                        NewLine = Localization.StringTable.GetCachedString93(),
                        Encoding = Encoding.ASCII,
                        ReadTimeout = (int)timeout.TotalMilliseconds,
                        WriteTimeout = (int)timeout.TotalMilliseconds,
                        DtrEnable = true,
                        RtsEnable = true
                    };

                    // Open runs on a worker thread so a slow open cannot block the caller, though
                    // cancellation only stops the wait, not the open itself.
                    await Task.Run(() => port.Open(), cts.Token);
                    // A short pause after opening lets the lines settle before stale bytes are
                    // discarded.
                    await Task.Delay(120, cts.Token);

                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();
                    port.Write(Localization.StringTable.BKj());

                    StringBuilder buffer = new StringBuilder();
                    // The loop ends only on a recognised reply, a read failure, or cancellation,
                    // when Task.Delay throws and the outer catch moves to the next baud.
                    while (!cts.IsCancellationRequested)
                    {
                        string chunk;
                        try { chunk = port.ReadExisting(); } catch { break; }

                        if (!string.IsNullOrEmpty(chunk))
                        {
                            buffer.Append(chunk);

                            // The whole accumulated text is checked each time, so a reply split
                            // across several reads is still recognised.
                            string text = buffer.ToString();

                            if ((text.Contains(Localization.StringTable.BKK()) || text.EndsWith(Localization.StringTable.Fs()) || text.Contains(Localization.StringTable.BKk())))
                            {
                                return baud;
                            }
                        }

                        await Task.Delay(20, cts.Token);
                    }
                }
                catch
                {
                    // fall through and try the next baud rate
                }
                finally
                {
                    // Close may throw on a device that has gone away; that is ignored so Dispose
                    // and the token cleanup still run.
                    try { port?.Close(); } catch { }
                    port?.Dispose();
                    cts.Dispose();
                }
            }

            // Reached when the list is empty or every baud failed or timed out.
            return null;
        }
    }
}
