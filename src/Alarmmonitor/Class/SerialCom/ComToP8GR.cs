/*
 * Runs the serial link to a P8GR pager device. Incoming bytes are split into lines, and each line
 * is matched against the one command in flight and also queued for a UI-thread processor. Outgoing
 * commands wait in a queue that a pump writes one at a time. SendCmdAsync is the shared entry
 * point: in client mode it forwards the command to the server under a correlation id, which
 * CompleteRequest or CompleteRequestWithResponse later resolves; otherwise it enqueues an
 * AtCommand whose task ends on its terminal line or a timeout. InitAsync must run first: it builds
 * the port, negotiates the baud rate and starts the pumps and a reconnecting watchdog, which Close
 * and BlockForLicense stop. All state is static and shared across threads.
 */
using Alarmmonitor.Class.BackgroundProcess;
using AlarmJobs;
using Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Alarmmonitor.Class.SerialCom
{
    /// <summary>
    /// Every member is static, so each process has one port, one command queue and one set of
    /// loops; received lines are handed to the WPF Application dispatcher.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ComToP8GR
    {
        /// <summary>
        /// Replaced by InitAsync, and created by EnsureBaudReliableAsync when still null; the pumps
        /// and the watchdog copy or re-read it on each use because negotiation can swap it.
        /// </summary>
        public static SerialPort SerialPortP8GR;
        /// <summary>
        /// Lines queued here are drained by TxQueuePumpAsync, which removes them under lockObject,
        /// so other threads adding lines need the same lock.
        /// </summary>
        public static List<string> txData = new List<string>();
        /// <summary>
        /// InitAsync sets this to true once a port is configured, and Close sets it to false; the
        /// command pump, the tx pump, the rx dispatch loop and the watchdog all run only while it
        /// is true.
        /// </summary>
        public static bool ReadActive = false;

        /// <summary>
        /// True when the device is intentionally halted due to missing/invalid license.
        /// </summary>
        public static bool LicenseBlocked { get; private set; } = false;
        /// <summary>
        /// Guards txData only.
        /// </summary>
        private static readonly object lockObject = new object();
        /// <summary>
        /// Unbounded queue of every non-blank received line with its UTC arrival time, filled by
        /// HandleRxLine and drained by RxDispatchLoopAsync; the timestamp is not read in this
        /// class.
        /// </summary>
        private static readonly BlockingCollection<(string line, DateTime tsUtc)> _rxQueue =
        new BlockingCollection<(string, DateTime)>(new ConcurrentQueue<(string, DateTime)>());
        /// <summary>
        /// One local command transaction: the text to write, the test for its last reply line, an
        /// optional writer used when the text is empty, and the lines collected so far.
        /// </summary>
        private class AtCommand
        {
            /// <summary>
            /// An empty or null Text makes the command pump call OnBeforeSend instead of writing
            /// anything itself.
            /// </summary>
            public string Text { get; init; }
            /// <summary>
            /// Called on every received line while this command is in flight; the first line for
            /// which it returns true completes the command.
            /// </summary>
            public Func<string, bool> IsTerminal { get; init; }
            public Action OnBeforeSend { get; init; }

            /// <summary>
            /// Continuations run asynchronously because HandleRxLine completes this inside the
            /// _rxLock section of DataReceivedHandler; inline continuations would run the awaiting
            /// caller's code while the receive buffer is locked.
            /// </summary>
            public TaskCompletionSource<List<string>> Tcs { get; } =
                new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// The terminal line is added before completion, so the list handed to the caller ends
            /// with it.
            /// </summary>
            public List<string> Lines { get; } = new();
        }

        /// <summary>
        /// Holds received text that has no line end or prompt yet, carried across DataReceived
        /// events.
        /// </summary>
        private static readonly StringBuilder _rxBuffer = new StringBuilder();
        private static readonly object _rxLock = new object();
        /// <summary>
        /// Allows only one ReconnectAsync to run at a time.
        /// </summary>
        private static readonly SemaphoreSlim _reconnectGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Updated on every DataReceived event. MinValue means the watchdog sees the link as silent
        /// until the first data arrives.
        /// </summary>
        private static DateTime _lastRxUtc = DateTime.MinValue;

        /// <summary>
        /// Last logged line per polling command, split into a final and a non-final bucket. Keys
        /// ignore case, and entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _lastWireByCommand =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Time between watchdog checks.
        /// </summary>
        private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Used by the watchdog as the silence threshold: no received data for longer than this
        /// triggers a probe.
        /// </summary>
        private static readonly TimeSpan AtTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Timeout for the watchdog's probe command.
        /// </summary>
        private static readonly TimeSpan AtLightTimeout = TimeSpan.FromMilliseconds(800);

        /// <summary>
        /// After a successful reconnect, further reconnects are skipped for this long.
        /// </summary>
        private static readonly TimeSpan ReconnectGraceAfter = TimeSpan.FromSeconds(5);
        private static DateTime _lastReconnectUtc = DateTime.MinValue;

        // Serializes message sends against manual commands
        private static readonly SemaphoreSlim _cmgsGate = new(1, 1);

        // Held while a message send command owns the modem
        private static readonly SemaphoreSlim _pduLock = new(1, 1);

        // Remote requests waiting for the server's answer, by correlation id
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<List<string>>> _pending
            = new ConcurrentDictionary<string, TaskCompletionSource<List<string>>>();

        // Commands waiting to be written, in order.
        private static readonly ConcurrentQueue<AtCommand> _dispatchQueue = new ConcurrentQueue<AtCommand>();
        /// <summary>
        /// Guards _inflight, and makes the pump's "nothing in flight, so dequeue" check and its
        /// assignment one atomic step.
        /// </summary>
        private static readonly object _dispatchLock = new object();

        // Command whose response is currently being collected
        private static AtCommand _inflight;

        /// <summary>
        /// Volatile because it is read without a lock by Send, SendCmdAsync, the watchdog and the
        /// probe.
        /// </summary>
        private static volatile bool _cmgsInProgress = false;

        /// <summary>
        /// Cancelled only when StartTxQueuePump runs again; otherwise the tx pump ends when
        /// ReadActive turns false.
        /// </summary>
        private static CancellationTokenSource _txPumpCts;
        private static CancellationTokenSource _rxDispatchCts;
        private static Task _rxDispatchLoop;
        private static CancellationTokenSource _watchdogCts;
        private static Task _watchdogLoop;
        /// <summary>
        /// Recreated by StartCommandPump whenever the previous pump task has finished, and
        /// cancelled by Close.
        /// </summary>
        private static CancellationTokenSource _pumpCts;
        private static Task _pumpLoop;

        /// <summary>
        /// True while a P8GR AT command transaction owns the port
        /// (outstanding response) or a message send is running.
        /// </summary>
        public static bool IsBusy
        {
            get
            {
                // Reads both values under the dispatch lock so the pump's assignment of _inflight
                // is seen consistently.
                lock (_dispatchLock)
                    return _inflight != null || _cmgsInProgress;
            }
        }

        /// <summary>
        /// Scans the builder in place without building a string; returns -1 if the character is
        /// absent or start is at or past the end.
        /// </summary>
        internal static int IndexOfChar(StringBuilder sb, char c, int start)
        {
            for (int i = start; i < sb.Length; i++)
                if (sb[i] == c)
                    return i;
            return -1;
        }

        /// <summary>
        /// Treats -1 as "not found" and returns the smaller found index: (5, -1) gives 5, (3, 7)
        /// gives 3, and (-1, -1) gives -1.
        /// </summary>
        internal static int MinValidIndex(int a, int b) => a == -1 ? b : (b == -1 ? a : Math.Min(a, b));

        /// <summary>
        /// Completes a remote request with the server's base64 encoded response.
        /// </summary>
        internal static bool CompleteRequest(string correlationId, string base64)
        {
            // An unknown id, or one already removed by the caller's local timeout, returns false,
            // so late server replies are dropped.
            if (!_pending.TryRemove(correlationId, out var tcs))
                return false;

            try
            {
                // Invalid base64 throws a FormatException, which the catch below passes to the
                // waiting caller.
                string text = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                // The text is split on one table string and rejoined with another, then split on
                // '\n' with empty entries dropped, so the caller gets no blank lines.
                List<string> lines = string.Join(StringTable.GetCachedString95(), text.Split(StringTable.GetCachedString542()))
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .ToList();
                // The id was removed from _pending above, so the caller's timeout callback can no
                // longer complete this source.
                tcs.TrySetResult(lines);
            }
            catch (Exception ex)
            {
                // Decoding errors surface in the awaiting SendCmdAsync; the method still returns
                // true because the id was known.
                tcs.TrySetException(ex);
            }

            return true;
        }

        /// <summary>
        /// Completes a remote request with the server's result flag and base64 encoded response.
        /// </summary>
        internal static bool CompleteRequestWithResponse(string correlationId, bool ok, string base64)
        {
            // The reply is logged before the id lookup, so replies for unknown or expired ids
            // still show up in the log.
            Log.AddLine(StringTable.GetCachedString3882() + correlationId + StringTable.GetCachedString94() +
                (ok ? StringTable.GetCachedString557() : StringTable.GetCachedString3883()),
                Log.Mode.most, StringTable.GetCachedString75());

            if (!_pending.TryRemove(correlationId, out var tcs))
                return false;

            List<string> lines;
            try
            {
                // An empty or null payload uses table string 20 instead of decoding.
                string text = string.IsNullOrEmpty(base64)
                    ? StringTable.GetCachedString20()
                    : Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                lines = string.Join(StringTable.GetCachedString95(), text.Split(StringTable.GetCachedString542()))
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .ToList();
            }
            catch (Exception ex)
            {
                // Returns true because the id matched even though decoding failed.
                tcs.TrySetException(ex);
                return true;
            }

            // A line counts as an error if it starts with the error prefix (the same prefix the
            // terminal tests use) or contains table string 6338, in any case.
            bool hasError = lines.Any(t =>
                t.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase) ||
                t.Contains(StringTable.GetCachedString6338(), StringComparison.OrdinalIgnoreCase));

            // Either a false server flag or an error line fails the caller with an IOException
            // carrying all lines; for example, ok = true with one line starting with the error
            // prefix still throws.
            if (!ok | hasError)
                tcs.TrySetException(new IOException(string.Join(StringTable.GetCachedString95(), lines)));
            else
                tcs.TrySetResult(lines);

            return true;
        }

        /// <summary>
        /// The input is trimmed and upper-cased before comparing with plain StartsWith, so only
        /// table strings in upper case can match. Table string 2910, matched exactly, is also the
        /// probe that Open, EnsureBaudReliableAsync and ProbeModemAsync send.
        /// </summary>
        private static bool IsPollingCommand(string cmd)
        {
            // Null or whitespace input is never a polling command.
            if (string.IsNullOrWhiteSpace(cmd))
                return false;

            cmd = cmd.Trim().ToUpperInvariant();
            return cmd == StringTable.GetCachedString2910() ||
                   cmd.StartsWith(StringTable.GetCachedString313()) ||
                   cmd.StartsWith(StringTable.GetCachedString1417()) ||
                   cmd.StartsWith(StringTable.GetCachedString3888()) ||
                   cmd.StartsWith(StringTable.GetCachedString228()) ||
                   cmd.StartsWith(StringTable.GetCachedString3889()) ||
                   cmd.StartsWith(StringTable.GetCachedString3890());
        }

        private static bool ShouldPublishWireLine(string inflightCmdText, string wire)
        {
            // Lines are always logged when nothing is in flight or the command in flight is not a
            // polling command.
            if (inflightCmdText is null || !IsPollingCommand(inflightCmdText))
                return true;

            // Final means the line that completes a command successfully or a line starting with
            // the error prefix.
            bool isFinal = wire == StringTable.GetCachedString557() ||
                           wire.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase);

            // Identify the "command bucket"
            string key = inflightCmdText.Trim().ToUpperInvariant() +
                         (isFinal ? StringTable.GetCachedString3892() : StringTable.GetCachedString3891());

            if (_lastWireByCommand.TryGetValue(key, out var prev) && prev == wire)
                return false; // duplicate => suppress

            _lastWireByCommand[key] = wire;
            return true;
        }

        /// <summary>
        /// Handles one complete line received from the pager.
        /// </summary>
        internal static void HandleRxLine(string line)
        {
            // Blank lines are dropped entirely: they are not broadcast, logged or queued, and
            // never complete a command.
            if (string.IsNullOrWhiteSpace(line))
                return;

            // Only trailing whitespace is removed, so terminal tests see any leading spaces.
            string trimmed = line.TrimEnd();

            // Every non-blank line goes to the monitor broadcast with a prefix, whether or not it
            // is logged.
            Alarmmonitor.Form.FormMonitor.TryBroadcast(StringTable.GetCachedString3895() + trimmed);

            AtCommand inflight;
            // A snapshot taken under the lock. If a timeout clears the command right after this,
            // the line is still added to it, and the later TrySetResult has no effect.
            lock (_dispatchLock)
                inflight = _inflight;

            if (ShouldPublishWireLine(inflight?.Text, trimmed))
                Log.AddLine(trimmed, Log.Mode.most, StringTable.GetCachedString75(), StringTable.GetCachedString79());

            // Every line is queued for PagerRxProcessor, including replies to commands and
            // unsolicited lines.
            _rxQueue.Add((trimmed, DateTime.UtcNow));

            if (inflight is not null)
            {
                // The caller receives this same list instance once the command completes.
                inflight.Lines.Add(trimmed);

                if (inflight.IsTerminal?.Invoke(trimmed) ?? false)
                {
                    // _inflight is cleared before the task is completed, so the pump can dequeue
                    // the next command as soon as the awaiting code resumes.
                    lock (_dispatchLock)
                        _inflight = null;

                    inflight.Tcs.TrySetResult(inflight.Lines);

                    // StartCommandPump does nothing while the pump loop is still running. This
                    // call restarts it only if the loop has ended, and only after the success
                    // line.
                    if (trimmed == StringTable.GetCachedString557())
                        StartCommandPump();
                }
            }
        }

        /// <summary>
        /// Splits incoming serial data into lines and prompts.
        /// </summary>
        public static void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // The event can still fire after the port has been closed or replaced.
            if (SerialPortP8GR == null || !SerialPortP8GR.IsOpen)
                return;

            // Set before reading, so any event counts as activity for the watchdog, even one that
            // yields no text.
            _lastRxUtc = DateTime.UtcNow;

            // Decoded with the Latin1 encoding set in ConfigureSerial, which maps each byte to one
            // character.
            string data = SerialPortP8GR.ReadExisting();
            if (string.IsNullOrEmpty(data))
                return;

            // Serializes parsing across overlapping events; every HandleRxLine call below runs
            // while this lock is held.
            lock (_rxLock)
            {
                _rxBuffer.Append(data);

                // pos marks the start of the unparsed text; everything before it is removed once
                // the loop ends.
                int pos = 0;
                while (pos < _rxBuffer.Length)
                {
                    int prompt = IndexOfChar(_rxBuffer, '>', pos);
                    int cr = IndexOfChar(_rxBuffer, '\r', pos);
                    int lf = IndexOfChar(_rxBuffer, '\n', pos);
                    int eol = MinValidIndex(cr, lf);

                    // A '>' that comes before any line end splits the text. For "ab>" the line
                    // "ab" is passed on, then the prompt marker line, and pos becomes 3. "x>y\r\n"
                    // yields "x", the marker, then "y".
                    if (prompt != -1 && (eol == -1 || prompt < eol))
                    {
                        if (prompt > pos)
                            HandleRxLine(_rxBuffer.ToString(pos, prompt - pos));
                        HandleRxLine(StringTable.GetCachedString3878());
                        pos = prompt + 1;
                    }
                    else if (eol != -1)
                    {
                        int start = pos;
                        // A CR directly followed by LF is consumed as one terminator. For
                        // "ab\r\n", cr = 2 and lf = 3, giving line "ab" and pos = 4.
                        if (cr != -1 && lf == cr + 1)
                        {
                            HandleRxLine(_rxBuffer.ToString(start, cr - start));
                            pos = lf + 1;
                        }
                        else
                        {
                            // Any other single CR or LF ends a line. "ab\n\r" gives "ab" with pos
                            // = 3, then the lone CR yields an empty line that HandleRxLine drops.
                            HandleRxLine(_rxBuffer.ToString(start, eol - start));
                            pos = eol + 1;
                        }
                    }
                    else
                    {
                        // Text without a terminator or prompt stays in the buffer for the next
                        // event.
                        break;
                    }
                }

                if (pos > 0)
                    _rxBuffer.Remove(0, pos);
            }
        }

        /// <summary>
        /// Stops all pager communication after a failed license check.
        /// </summary>
        public static void BlockForLicense()
        {
            // Set before Close so that any later Open returns at once; nothing in this class
            // clears it again.
            LicenseBlocked = true;
            Close();
            PagerStatus.SetConnected(false);
        }

        /// <summary>
        /// Opens serial port if configured and available.
        /// </summary>
        public static void Open()
        {
            if (LicenseBlocked) return;

            try
            {
                // Nothing happens unless the port object exists and its name is among the ports
                // currently present.
                if (SerialPortP8GR != null && SerialPort.GetPortNames().ToList().Contains(SerialPortP8GR.PortName))
                {
                    // Opens only if the configured pager port differs from table string 20, or if
                    // this instance is the server in server/client mode.
                    if (Settings.ComPortPager != StringTable.GetCachedString20() || (Settings.UseServerClient && Settings.Server))
                    {
                        if (!SerialPortP8GR.IsOpen)
                            SerialPortP8GR.Open();
                        // Stale bytes are discarded; failures to discard are ignored.
                        try { SerialPortP8GR.DiscardInBuffer(); } catch { }
                        try { SerialPortP8GR.DiscardOutBuffer(); } catch { }
                        // Wake up/initialize P8GR AT state
                        _ = SendCmdAsync(StringTable.GetCachedString2910(),
                            t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                            TimeSpan.FromSeconds(2));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so callers cannot tell whether the port
                // opened.
                Log.AddLine(Convert.ToString(ex), Log.Mode.most, StringTable.GetCachedString75());
            }
        }

        public static async Task InitAsync()
        {
            // Runs only in standalone or server mode; in client mode the server owns the port.
            if (!Settings.UseServerClient || Settings.Server)
            {
                if (SerialPortP8GR == null)
                    SerialPortP8GR = new SerialPort();
                else
                {
                    try
                    {
                        if (SerialPortP8GR.IsOpen)
                            SerialPortP8GR.Close();
                    }
                    catch
                    {
                        // ignore
                    }
                    SerialPortP8GR.DataReceived -= DataReceivedHandler;
                    SerialPortP8GR.Dispose();
                    SerialPortP8GR = new SerialPort();
                }

                try
                {
                    if (SerialPortP8GR.IsOpen)
                        SerialPortP8GR.Close();
                }
                catch
                {
                    // ignore
                }

                // Uses the same configured-port condition as Open. ReadActive is set before
                // negotiation because the command pump that SendCmdAsync relies on only runs while
                // it is true.
                if (Settings.ComPortPager != StringTable.GetCachedString20() || (Settings.UseServerClient && Settings.Server))
                {
                    ReadActive = true;
                    ConfigureSerial(SerialPortP8GR);

                    // Targets 115200 baud with the default candidate list; a failure is only
                    // logged below and does not stop the pumps from starting.
                    var negotiated = await EnsureBaudReliableAsync(115200, null);
                    bool anySuccess = negotiated.Item1;
                    int matchedBaud = negotiated.Item2;
                    bool switched = negotiated.Item3;

                    // When the baud rate was changed, table string 6346 is sent with a 600 s
                    // timeout, so InitAsync waits until it replies or times out. Errors are
                    // ignored.
                    if (switched)
                    {
                        try
                        {
                            await SendCmdAsync(StringTable.GetCachedString6346(),
                                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                                TimeSpan.FromSeconds(600));
                        }
                        catch { }
                    }

                    Log.AddLine(StringTable.GetCachedString6347() + matchedBaud + StringTable.GetCachedString6348() +
                        (switched ? StringTable.GetCachedString3071() : StringTable.GetCachedString3075()) +
                        StringTable.GetCachedString6349() + anySuccess,
                        Log.Mode.most, StringTable.GetCachedString75());

                    // Started only for a configured port. StartWatchdog below runs in either case,
                    // but its loop exits at once if ReadActive is false.
                    StartTxQueuePump();
                    StartRxDispatch();
                }

                StartWatchdog();
            }
        }

        /// <summary>
        /// Sets RTS high, DTR low, one stop bit, no parity and no handshake; baud rate and port
        /// name are left to the caller.
        /// </summary>
        private static void ConfigureSerial(SerialPort port)
        {
            port.RtsEnable = true;
            port.DtrEnable = false;
            port.StopBits = StopBits.One;
            port.Parity = Parity.None;
            port.Handshake = Handshake.None;

            // Uses the same line terminator that the command pump appends to every command.
            port.NewLine = StringTable.GetCachedString93();
            port.Encoding = Encoding.Latin1;

            // Detaching before attaching keeps a single subscription, because this method runs
            // again on the same port during negotiation.
            port.DataReceived -= DataReceivedHandler;
            port.DataReceived += DataReceivedHandler;
        }

        public static void Close()
        {
            try
            {
                // Abort anything waiting
                FailPendingTransactions(new IOException(StringTable.GetCachedString3886()));

                // Clearing ReadActive also ends the tx pump and the watchdog, which have no
                // cancellation here.
                ReadActive = false;
                _rxDispatchCts?.Cancel();
                _pumpCts?.Cancel();

                // wait a bit so the loops can exit
                try { _rxDispatchLoop?.Wait(500); } catch { }
                try { _pumpLoop?.Wait(500); } catch { }

                if (SerialPortP8GR != null && SerialPortP8GR.IsOpen)
                    SerialPortP8GR.Close();

                // After the port is closed, the log, the pager status, the overview form and the
                // broadcast clients are told the pager is disconnected.
                Log.AddLine(StringTable.GetCachedString3887(), Log.Mode.most, StringTable.GetCachedString75());
                PagerStatus.SetConnected(false);
                Alarmmonitor.Form.FormMonitor.FrmOverview?.SetPagerConnectionState(false);
                Alarmmonitor.Form.FormMonitor.TryBroadcast(StringTable.GetCachedString117());
                // The watchdog is stopped last, waiting up to 500 ms.
                StopWatchdog();
            }
            catch (Exception ex)
            {
                Log.AddLine(Convert.ToString(ex), Log.Mode.most, StringTable.GetCachedString75());
            }
        }

        /// <summary>
        /// Debug/programming access.
        ///
        /// Sends a raw AT command and returns the response lines.
        /// </summary>
        public static async Task<List<string>> Send(string data, TimeSpan? timeout = null)
        {
            // Blank input sends nothing and returns an empty list.
            if (string.IsNullOrWhiteSpace(data))
                return new List<string>();

            // Polling commands are dropped while other code holds ModemGate (a count of 0 means it
            // is taken).
            if (IsPollingCommand(data) && ModemGate.Gate.CurrentCount == 0)
                return new List<string>();

            // Client mode: the server owns the port.
            if (Settings.Client && Settings.UseServerClient && SessionManager.Client != null)
            {
                Log.AddLine(StringTable.GetCachedString6356() + data, Log.Mode.minimal, StringTable.GetCachedString75());
                bool allowed = await SessionManager.WaitForReadyAsync(10000);
                if (!allowed) throw new IOException(StringTable.GetCachedString6357());
                await SessionManager.Client.SendAsync(StringTable.GetCachedString6138() + data);
                return new List<string>();
            }

            // Polling commands are dropped during a message send instead of waiting for it.
            if (_cmgsInProgress && IsPollingCommand(data))
                return new List<string>();

            // During a message send, other commands wait on _cmgsGate, which SendCmgsAsync holds
            // until the body's reply arrives, so nothing is written between the message command
            // and its body.
            if (_cmgsInProgress)
            {
                await _cmgsGate.WaitAsync();
                try
                {
                    return await SendCmdAsync(
                        data,
                        t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                        timeout ?? TimeSpan.FromSeconds(2));
                }
                finally
                {
                    _cmgsGate.Release();
                }
            }

            // Each reply line is tested with the default success-or-error terminal check; the
            // timeout defaults to 2 s.
            return await SendCmdAsync(
                data,
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                timeout ?? TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Sends one AT command and returns the response lines up to the terminal line.
        ///
        /// Empty text writes nothing itself; onBeforeSend then performs the write.
        /// In client mode the command is forwarded to the server.
        /// </summary>
        public static async Task<List<string>> SendCmdAsync(string text, Func<string, bool> isTerminal, TimeSpan? timeout = null, Action onBeforeSend = null)
        {
            // In client mode the command is wrapped for the server and completed later through
            // _pending.
            if (Settings.Client && Settings.UseServerClient && SessionManager.Client != null)
            {
                bool allowed = await SessionManager.WaitForReadyAsync(10000);
                if (!allowed)
                    throw new IOException(StringTable.GetCachedString6357());

                // A fresh GUID string, formatted with table string 630, serves as the correlation
                // id.
                string corr = Guid.NewGuid().ToString(StringTable.GetCachedString630());

                var tcs = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The id is registered before sending, so a fast server reply always finds it.
                _pending[corr] = tcs;

                TimeSpan remoteTimeout = timeout ?? TimeSpan.FromSeconds(10);

                // Null text is sent as an empty string.
                var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty));

                // Prefix, id, timeout in milliseconds and base64 text, joined with table string
                // 159; with no timeout given, the value sent is 10000.
                string msg = StringTable.GetCachedString6139() + corr + StringTable.GetCachedString159() +
                             (int)remoteTimeout.TotalMilliseconds + StringTable.GetCachedString159() + b64;

                Log.AddLine(StringTable.GetCachedString6358() + msg, Log.Mode.minimal, StringTable.GetCachedString75());

                // Not awaited; failures of the send itself reach the caller only through the local
                // timeout.
                _ = SessionManager.Client.SendAsync(msg);

                // Local waiter timeout (so callers never hang forever)
                using var localCts = new CancellationTokenSource(remoteTimeout + TimeSpan.FromSeconds(5));
                // The local timer fires 5 s after the remote timeout, for example 7 s for a 2 s
                // timeout. Removing the id makes a late reply return false from CompleteRequest.
                localCts.Token.Register(() =>
                {
                    if (_pending.TryRemove(corr, out var pending))
                        pending.TrySetException(new TimeoutException(StringTable.GetCachedString6340() + text + StringTable.GetCachedString1520()));
                });

                // Unlike the local path, a remote timeout reaches the caller as a
                // TimeoutException, not as an empty list.
                return await tcs.Task.ConfigureAwait(false);
            }

            // Local serial path
            var cmd = new AtCommand
            {
                Text = text,
                IsTerminal = isTerminal ?? (t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase)),
                OnBeforeSend = onBeforeSend
            };

            // Commands starting with table string 6360 or 6361 take _pduLock unless a message send
            // is running. That send already holds the lock while it calls this method, so waiting
            // on it then would never finish.
            bool needsPduLock =
                (text.StartsWith(StringTable.GetCachedString6360(), StringComparison.OrdinalIgnoreCase) ||
                 text.StartsWith(StringTable.GetCachedString6361(), StringComparison.OrdinalIgnoreCase)) &&
                !_cmgsInProgress;

            if (needsPduLock)
            {
                await _pduLock.WaitAsync().ConfigureAwait(false);

                // The lock is released however the command's task ends: result, exception or
                // timeout.
                _ = cmd.Tcs.Task.ContinueWith(
                    t => _pduLock.Release(),
                    TaskContinuationOptions.ExecuteSynchronously);
            }

            // Give up on the command even if no terminal line ever arrives
            if (timeout.HasValue && timeout.Value > TimeSpan.Zero)
            {
                // Without this timer the pump would wait forever, since it dequeues only when
                // _inflight is null. Only the callback that wins the TrySetException clears
                // _inflight, and only if it is still this command; it then restarts the pump.
                var timeoutCts = new CancellationTokenSource(timeout.Value);
                timeoutCts.Token.Register(() =>
                {
                    if (cmd.Tcs.TrySetException(new TimeoutException(StringTable.GetCachedString6340() + text + StringTable.GetCachedString1520())))
                    {
                        lock (_dispatchLock)
                        {
                            if (ReferenceEquals(_inflight, cmd))
                                _inflight = null;
                        }
                        StartCommandPump();
                    }
                });
            }

            // Commands are written in enqueue order; the pump is started in case it is not
            // running.
            _dispatchQueue.Enqueue(cmd);
            StartCommandPump();

            try
            {
                // Waits for the same timeout, or 10 s if none was given. A timeout from either
                // source returns an empty list, while other failures, such as the IOException from
                // FailPendingTransactions, propagate.
                return await cmd.Tcs.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(10));
            }
            catch (TimeoutException)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Sends a message with AT+CMGS: the command first, then the body after the prompt.
        /// In client mode the request is forwarded to the server, with one retry.
        /// </summary>
        public static async Task<List<string>> SendCmgsAsync(string dest, string pduOrText, bool isPdu, TimeSpan? timeout = null, int? forceLenForCmd = null)
        {
            if (Settings.Client && Settings.UseServerClient && SessionManager.Client != null)
            {
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(pduOrText ?? string.Empty));
                // Mode and length travel as text; with no forced length, table string 20 is sent
                // as the length.
                string mode = isPdu ? StringTable.GetCachedString310() : StringTable.GetCachedString14();
                string lenText = forceLenForCmd?.ToString() ?? StringTable.GetCachedString20();
                TimeSpan remoteTimeout = timeout ?? TimeSpan.FromSeconds(30);

                // Two attempts with a fresh correlation id each. Any failure of the first attempt
                // is swallowed by the filtered catch and retried; a failure of the second reaches
                // the caller.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    bool allowed = await SessionManager.WaitForReadyAsync(10000);
                    if (!allowed)
                        throw new IOException(StringTable.GetCachedString6357());

                    string corr = Guid.NewGuid().ToString(StringTable.GetCachedString630());

                    Log.AddLine(StringTable.GetCachedString6362() + corr +
                        StringTable.GetCachedString94() + dest +
                        StringTable.GetCachedString94() + mode +
                        StringTable.GetCachedString94() + lenText +
                        StringTable.GetCachedString94() + remoteTimeout.TotalMilliseconds,
                        Log.Mode.most, StringTable.GetCachedString75());

                    var tcs = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _pending[corr] = tcs;

                    string msg = StringTable.GetCachedString6140() + corr +
                                 StringTable.GetCachedString159() + dest +
                                 StringTable.GetCachedString159() + mode +
                                 StringTable.GetCachedString159() + lenText +
                                 StringTable.GetCachedString159() + (int)remoteTimeout.TotalMilliseconds +
                                 StringTable.GetCachedString159() + b64;

                    // Awaited, unlike in SendCmdAsync, so a failed send counts as a failure of
                    // this attempt.
                    await SessionManager.Client.SendAsync(msg).ConfigureAwait(false);

                    // The local timer allows 10 s beyond the remote timeout; disposing the
                    // registration stops it from firing after a reply.
                    using (var waitCts = new CancellationTokenSource(remoteTimeout + TimeSpan.FromSeconds(10)))
                    using (waitCts.Token.Register(() =>
                    {
                        if (_pending.TryRemove(corr, out var pending))
                            pending.TrySetException(new TimeoutException(StringTable.GetCachedString6342()));
                    }))
                    {
                        try
                        {
                            return await tcs.Task.ConfigureAwait(false);
                        }
                        catch when (attempt == 1)
                        {
                        }
                    }
                }

                throw new TimeoutException(StringTable.GetCachedString6363());
            }

            // _pduLock is taken before _cmgsGate and released after it, so this method holds both
            // locks for the whole command-and-body exchange.
            await _pduLock.WaitAsync();
            try
            {
                await _cmgsGate.WaitAsync();
                // Set only after both locks are held; polling commands, the watchdog and the
                // PDU-lock check in SendCmdAsync read this flag.
                _cmgsInProgress = true;
                try
                {
                    // A forced length wins. Otherwise PDU mode uses four times the string length
                    // (a 20-character PDU gives 80) and text mode uses the plain length.
                    int len = forceLenForCmd ?? (isPdu ? pduOrText.Length * 4 : pduOrText.Length);

                    // Text mode without a forced length appends table string 205 to the
                    // destination; every other case appends table string 6365 and the length.
                    string cmdText = !isPdu && !forceLenForCmd.HasValue
                        ? StringTable.GetCachedString6364() + dest + StringTable.GetCachedString205()
                        : StringTable.GetCachedString6364() + dest + StringTable.GetCachedString6365() + len;

                    // A caller's timeout applies to both steps; otherwise the command waits up to
                    // 10 s for the prompt and the body up to 45 s for the result.
                    TimeSpan cmdTimeout = timeout ?? TimeSpan.FromSeconds(10);
                    TimeSpan bodyTimeout = timeout ?? TimeSpan.FromSeconds(45);

                    // The first step ends on the prompt marker line that DataReceivedHandler emits
                    // for '>', or on an error line.
                    var promptLines = await SendCmdAsync(
                        cmdText,
                        t => t == StringTable.GetCachedString3878() || t.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase),
                        cmdTimeout);

                    // An error reply to the command is returned as lines, not thrown.
                    if (promptLines.Any(t => t.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase)))
                        return promptLines;

                    // Without the prompt the body must not be written.
                    if (!promptLines.Contains(StringTable.GetCachedString3878()))
                        throw new TimeoutException(StringTable.GetCachedString6340() + cmdText + StringTable.GetCachedString1520());

                    // A 50 ms pause after the prompt before the body is written.
                    await Task.Delay(50);

                    // Runs on the pump thread as the empty command's OnBeforeSend, so the body is
                    // written only once that command is in flight and collecting replies. It
                    // writes the body followed by table string 6331.
                    Action writeBody = () =>
                    {
                        if (SerialPortP8GR == null)
                            throw new IOException(StringTable.GetCachedString6341());

                        SerialPortP8GR.Write(pduOrText);
                        SerialPortP8GR.Write(StringTable.GetCachedString6331());
                        Log.AddLine(pduOrText, Log.Mode.most, StringTable.GetCachedString75(), StringTable.GetCachedString80());
                    };

                    // The empty text makes the pump call writeBody instead of writing a command
                    // line.
                    var resultLines = await SendCmdAsync(
                        string.Empty,
                        t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase),
                        bodyTimeout,
                        writeBody);

                    // The send succeeds only if some line starts with table string 6339; a success
                    // line alone is not enough, and without that line an IOException is thrown.
                    bool accepted = resultLines.Any(t => t.StartsWith(StringTable.GetCachedString6339(), StringComparison.OrdinalIgnoreCase));
                    if (!accepted)
                        throw new IOException(StringTable.GetCachedString6366());

                    return resultLines;
                }
                finally
                {
                    // Clearing the flag and releasing the gate lets commands waiting in Send and
                    // the tx pump proceed.
                    _cmgsInProgress = false;
                    _cmgsGate.Release();
                }
            }
            finally
            {
                _pduLock.Release();
            }
        }

        public static async Task SendInitPeiAsync()
        {
            // Skipped when the port is missing, not open or not configured.
            if (SerialPortP8GR == null || string.IsNullOrEmpty(Settings.ComPortPager) || !SerialPortP8GR.IsOpen)
                return;

            // Five commands are sent in sequence, each with a 2 s timeout. A timeout yields an
            // empty list and the sequence continues, while an IOException ends it.
            await SendCmdAsync(StringTable.GetCachedString6367(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
            await SendCmdAsync(StringTable.GetCachedString6368(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
            await SendCmdAsync(StringTable.GetCachedString5611(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
            await SendCmdAsync(StringTable.GetCachedString5610(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
            await SendCmdAsync(StringTable.GetCachedString6369(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
            // The init sequence ends with the full query sequence.
            await SendQueryPeiAsync();
        }

        public static async Task SendQueryPeiAsync()
        {
            // Uses the same guard as SendInitPeiAsync.
            if (SerialPortP8GR == null || string.IsNullOrEmpty(Settings.ComPortPager) || !SerialPortP8GR.IsOpen)
                return;

            // Eight queries are sent in sequence. Four of them (table strings 3889, 228, 3888 and
            // 313) are polling commands, so their writes are not logged and identical repeated
            // replies are suppressed.
            await SendCmdAsync(StringTable.GetCachedString6370(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(3));
            await SendCmdAsync(StringTable.GetCachedString6371(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
            await SendCmdAsync(StringTable.GetCachedString5533(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(3));
            await SendCmdAsync(StringTable.GetCachedString3889(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(3));
            await SendCmdAsync(StringTable.GetCachedString228(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
            await SendCmdAsync(StringTable.GetCachedString3549(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
            await SendCmdAsync(StringTable.GetCachedString3888(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
            await SendCmdAsync(StringTable.GetCachedString313(),
                t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Detects the pager's current baud rate, opens the port with it and,
        /// if needed, switches the pager and the port to the target baud rate.
        /// Returns (success, detected baud, switched).
        /// </summary>
        public static async Task<(bool, int, bool)> EnsureBaudReliableAsync(int targetBaud = 115200, int[] candidates = null)
        {
            // By default the candidates run from 115200 down to 9600 baud.
            if (candidates == null)
                candidates = new int[] { 115200, 57600, 38400, 19200, 9600 };

            // The probe gets the configured port name, the candidate list and 700 ms; a null
            // result means no rate answered and returns (false, 0, false).
            int? detected = await SerialPortProbe.ProbeBaudRates(Settings.ComPortPager, candidates, TimeSpan.FromMilliseconds(700), default);
            if (!detected.HasValue)
                return (false, 0, false);

            // When no port object exists yet, one is created for the configured name and stored as
            // the shared port.
            var port = SerialPortP8GR;
            if (port == null)
            {
                try
                {
                    port = new SerialPort(Settings.ComPortPager);
                }
                catch (Exception ex)
                {
                    Log.AddLine(StringTable.GetCachedString6343() + ex.Message, Log.Mode.most, StringTable.GetCachedString75());
                    return (false, 0, false);
                }
                SerialPortP8GR = port;
            }

            try
            {
                // The port is closed before the name and baud rate are changed; errors on close
                // are ignored.
                if (port.IsOpen)
                    port.Close();
            }
            catch { }

            port.PortName = Settings.ComPortPager;
            port.BaudRate = detected.Value;
            ConfigureSerial(port);
            port.Open();

            // A 120 ms pause after opening, then stale bytes are discarded.
            await Task.Delay(120);

            try { port.DiscardInBuffer(); } catch { }
            try { port.DiscardOutBuffer(); } catch { }

            try
            {
                // Confirms the detected rate: only a success line within 800 ms counts. Because
                // this goes through SendCmdAsync, the command pump must be able to run, which
                // needs ReadActive to be true.
                var lines = await SendCmdAsync(StringTable.GetCachedString2910(),
                    t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase),
                    TimeSpan.FromMilliseconds(800));
                if (!lines.Any(t => t == StringTable.GetCachedString557()))
                    return (false, detected.Value, false);
            }
            catch
            {
                return (false, detected.Value, false);
            }

            // If the device already runs at the target rate, nothing is switched: detecting 115200
            // gives (true, 115200, false).
            if (detected.Value == targetBaud)
                return (true, detected.Value, false);

            try
            {
                // Otherwise, for example at 9600, table string 6345 with the target rate appended
                // is sent, and a success line must arrive within 1 s at the old rate.
                var lines = await SendCmdAsync(StringTable.GetCachedString6345() + targetBaud,
                    t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase),
                    TimeSpan.FromMilliseconds(1000));
                if (!lines.Any(t => t == StringTable.GetCachedString557()))
                    return (false, detected.Value, false);
            }
            catch
            {
                return (false, detected.Value, false);
            }

            var current = SerialPortP8GR;
            if (current == null)
                return (false, detected.Value, false);

            // The port is closed, reopened at the target rate after a 150 ms pause, and given
            // another 150 ms before its buffers are discarded.
            try { current.Close(); } catch { }

            await Task.Delay(150);

            current.BaudRate = targetBaud;
            ConfigureSerial(current);
            current.Open();

            await Task.Delay(150);

            try { current.DiscardInBuffer(); } catch { }
            try { current.DiscardOutBuffer(); } catch { }

            try
            {
                // A failed check at the new rate returns switched = true with success = false,
                // telling the caller the device may already have changed its rate.
                var lines = await SendCmdAsync(StringTable.GetCachedString2910(),
                    t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase),
                    TimeSpan.FromMilliseconds(800));
                if (!lines.Any(t => t == StringTable.GetCachedString557()))
                    return (false, detected.Value, true);
            }
            catch
            {
                return (false, detected.Value, true);
            }

            return (true, detected.Value, true);
        }

        /// <summary>
        /// Fails the command in flight and every queued command with the same exception, under the
        /// dispatch lock, so the pump finds nothing left to send.
        /// </summary>
        private static void FailPendingTransactions(Exception ex)
        {
            lock (_dispatchLock)
            {
                if (_inflight != null)
                {
                    _inflight.Tcs.TrySetException(ex);
                    _inflight = null;
                }

                while (_dispatchQueue.TryDequeue(out var queued))
                    queued.Tcs.TrySetException(ex);
            }
        }

        private static void StartCommandPump()
        {
            // A new pump is started only when no pump task exists or the last one has finished;
            // each new pump gets a fresh cancellation source.
            if (_pumpLoop != null && !_pumpLoop.IsCompleted)
                return;

            _pumpCts = new CancellationTokenSource();
            var token = _pumpCts.Token;
            _pumpLoop = Task.Run(() => CommandPumpAsync(token), token);
        }

        /// <summary>
        /// Writes queued commands one at a time, waiting until the previous one has completed.
        /// </summary>
        private static async Task CommandPumpAsync(CancellationToken token)
        {
            try
            {
                // Runs until cancelled or ReadActive turns false; it keeps polling while the queue
                // is empty and does not end on its own.
                while (!token.IsCancellationRequested && ReadActive)
                {
                    AtCommand cmd = null;
                    lock (_dispatchLock)
                    {
                        // A command is dequeued only when nothing is in flight, so at most one
                        // command awaits its reply at any time.
                        if (_inflight == null && _dispatchQueue.TryDequeue(out cmd))
                            _inflight = cmd;
                    }

                    if (cmd == null)
                    {
                        // Polls every 10 ms while idle or while a reply is still outstanding.
                        await Task.Delay(10, token);
                        continue;
                    }

                    try
                    {
                        string text = cmd.Text ?? string.Empty;
                        if (text.Length == 0)
                        {
                            // Empty text hands the write to OnBeforeSend, which is how
                            // SendCmgsAsync writes a message body.
                            cmd.OnBeforeSend?.Invoke();
                        }
                        else
                        {
                            var port = SerialPortP8GR;
                            // If the port is missing or closed, nothing is written and no
                            // exception is raised; the command stays in flight until its timeout
                            // callback or FailPendingTransactions clears it.
                            if (port != null && port.IsOpen)
                            {
                                port.Write(text);
                                // The command is followed by the same line terminator that
                                // ConfigureSerial sets as NewLine.
                                port.Write(StringTable.GetCachedString93());
                                // Polling commands are written without being logged.
                                if (!IsPollingCommand(text))
                                    Log.AddLine(text, Log.Mode.most, StringTable.GetCachedString75(), StringTable.GetCachedString80());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed write clears _inflight first so the next loop can take the next
                        // command, then fails this command.
                        lock (_dispatchLock)
                            _inflight = null;

                        cmd.Tcs.TrySetException(ex);
                    }

                    // A 5 ms gap after each write.
                    await Task.Delay(5, token);
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        private static void StartWatchdog()
        {
            // Any previous watchdog is cancelled before a new one starts, so only one watchdog
            // keeps running.
            _watchdogCts?.Cancel();
            _watchdogCts = new CancellationTokenSource();
            var token = _watchdogCts.Token;
            _watchdogLoop = Task.Run(() => WatchdogLoopAsync(token), token);
        }

        private static void StopWatchdog()
        {
            try { _watchdogCts?.Cancel(); } catch { }
            // Waits at most 500 ms for the loop, then forgets both references.
            try { _watchdogLoop?.Wait(500); } catch { }

            _watchdogLoop = null;
            _watchdogCts = null;
        }

        /// <summary>
        /// Checks the link periodically and reconnects when the port is closed
        /// or the pager stopped answering.
        /// </summary>
        private static async Task WatchdogLoopAsync(CancellationToken token)
        {
            // The backoff applies only after an unexpected exception: it doubles from 2 s (4, 8,
            // 16, 32) up to a cap of 60 s, and resets to 2 s after any reconnect attempt.
            TimeSpan backoff = TimeSpan.FromSeconds(2);

            while (!token.IsCancellationRequested && ReadActive)
            {
                bool failed = false;
                try
                {
                    await Task.Delay(WatchdogInterval, token);

                    // While other code holds ModemGate, the check is skipped and the next cycle is
                    // delayed by a further 200 ms.
                    if (ModemGate.Gate.CurrentCount == 0)
                    {
                        await Task.Delay(200, token);
                        continue;
                    }

                    // The link is not checked during a message send.
                    if (_cmgsInProgress)
                        continue;

                    if (SerialPortP8GR?.IsOpen ?? false)
                    {
                        // Silent means no data for more than 10 s. For example, with the last data
                        // 12 s ago, a probe is sent, and any reply updates _lastRxUtc.
                        bool silent = DateTime.UtcNow - _lastRxUtc > AtTimeout;
                        if (silent)
                        {
                            bool alive = await ProbeModemAsync(AtLightTimeout);
                            if (!alive)
                            {
                                await ReconnectAsync(token);
                                backoff = TimeSpan.FromSeconds(2);
                            }
                        }
                    }
                    else
                    {
                        // A missing or closed port goes straight to ReconnectAsync, which applies
                        // its own guards.
                        await ReconnectAsync(token);
                        backoff = TimeSpan.FromSeconds(2);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                    failed = true;
                }

                if (failed)
                {
                    await Task.Delay(backoff, token);
                    backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 60));
                }
            }
        }

        /// <summary>
        /// Sends a short probe; a busy modem counts as alive.
        /// </summary>
        private static async Task<bool> ProbeModemAsync(TimeSpan timeout)
        {
            // A busy modem counts as alive, so no probe is written.
            if (ModemGate.Gate.CurrentCount == 0)
                return true;

            if (_cmgsInProgress)
                return true;

            try
            {
                var lines = await SendCmdAsync(StringTable.GetCachedString2910(),
                    t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase),
                    timeout);
                // A timeout returns an empty list, which counts as not alive, as does any
                // exception.
                return lines.Any(t => t == StringTable.GetCachedString557());
            }
            catch
            {
                return false;
            }
        }

        private static async Task ReconnectAsync(CancellationToken token)
        {
            // The checks below return without reconnecting while the modem is held elsewhere,
            // within 5 s of the last successful reconnect, while a command awaits its reply, or
            // during a message send.
            if (ModemGate.Gate.CurrentCount == 0)
                return;

            if (DateTime.UtcNow - _lastReconnectUtc < ReconnectGraceAfter)
                return;

            lock (_dispatchLock)
            {
                if (_inflight != null)
                    return;
            }

            if (_cmgsInProgress)
                return;

            // Waiting on this gate honours the watchdog token, so Close or StopWatchdog can abort
            // the wait.
            await _reconnectGate.WaitAsync(token);
            try
            {
                // ReadActive is checked again because Close may have run while this call waited
                // for the gate.
                if (!ReadActive)
                    return;

                // Waiters are failed before the port is closed, so they do not run into their
                // timeouts.
                FailPendingTransactions(new IOException(StringTable.GetCachedString6351()));

                if (SerialPortP8GR?.IsOpen ?? false)
                {
                    try { SerialPortP8GR.Close(); } catch { }
                }

                // If the configured port is not present, the attempt ends here; the watchdog tries
                // again on its next cycle.
                if (!SerialPort.GetPortNames().Contains(Settings.ComPortPager))
                {
                    Log.AddLine(StringTable.GetCachedString6352() + Settings.ComPortPager + StringTable.GetCachedString6353(),
                        Log.Mode.most, StringTable.GetCachedString75());
                    return;
                }

                var negotiated = await EnsureBaudReliableAsync(115200, null);
                bool success = negotiated.Item1;
                int matchedBaud = negotiated.Item2;
                bool switched = negotiated.Item3;

                Log.AddLine(StringTable.GetCachedString6355() + matchedBaud + StringTable.GetCachedString6348() +
                    (switched ? StringTable.GetCachedString3071() : StringTable.GetCachedString3075()) +
                    StringTable.GetCachedString6349() + success,
                    Log.Mode.most, StringTable.GetCachedString75());

                if (!success)
                    return;

                // Errors in the init sequence are ignored once the baud rate has been negotiated.
                try { await SendInitPeiAsync(); } catch { }

                // Updated only after success: this starts the 5 s grace period and resets the
                // silence timer.
                _lastReconnectUtc = DateTime.UtcNow;
                _lastRxUtc = DateTime.UtcNow;
            }
            finally
            {
                _reconnectGate.Release();
            }
        }

        private static void StartRxDispatch()
        {
            // Any previous dispatch loop is cancelled before a new one starts.
            _rxDispatchCts?.Cancel();
            _rxDispatchCts = new CancellationTokenSource();
            var token = _rxDispatchCts.Token;
            _rxDispatchLoop = Task.Run(() => RxDispatchLoopAsync(token), token);
        }

        /// <summary>
        /// Hands received lines to the pager processor on the UI thread.
        /// </summary>
        private static async Task RxDispatchLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && ReadActive)
            {
                // Waits up to 250 ms per take. Cancellation surfaces from TryTake as an
                // OperationCanceledException that ends the task, and Close's bounded Wait ignores
                // it.
                if (!_rxQueue.TryTake(out var item, 250, token))
                    continue;

                // Lines taken while the monitor form is absent are discarded. BeginInvoke queues
                // the processing without waiting, and the loop then pauses 10 ms.
                if (Alarmmonitor.Form.FormMonitor.GetThis() != null)
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => PagerRxProcessor.ProcessRxLine(item.line)));

                await Task.Delay(10, token);
            }
        }

        private static void StartTxQueuePump()
        {
            _txPumpCts?.Cancel();
            _txPumpCts = new CancellationTokenSource();
            var token = _txPumpCts.Token;
            // Runs through BackgroundWork under a fixed name; the token is checked only inside the
            // loop.
            BackgroundWork.Run(StringTable.GetCachedString3893(), () => TxQueuePumpAsync(token), StringTable.GetCachedString75());
        }

        /// <summary>
        /// Sends the lines queued in txData, one every 190 ms.
        /// </summary>
        private static async Task TxQueuePumpAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && ReadActive)
            {
                string next = null;
                lock (lockObject)
                {
                    // Removes from the front, so lines are sent in the order they were added.
                    if (txData.Count > 0)
                    {
                        next = txData[0];
                        txData.RemoveAt(0);
                    }
                }

                // The send is not awaited, so queued lines are fed to the command queue every 190
                // ms regardless of whether earlier ones have completed. The send gate is held while
                // queuing so a line cannot land between a message command and its body.
                if (!string.IsNullOrWhiteSpace(next))
                {
                    await _cmgsGate.WaitAsync(token);
                    try
                    {
                        _ = SendCmdAsync(next,
                            t => t == StringTable.GetCachedString557() || t.StartsWith(StringTable.GetCachedString2893()),
                            TimeSpan.FromSeconds(2));
                    }
                    finally
                    {
                        _cmgsGate.Release();
                    }
                }

                // A new line is taken every 190 ms; five queued lines take about a second to be
                // handed on.
                await Task.Delay(190, token);
            }
        }
    }
}
