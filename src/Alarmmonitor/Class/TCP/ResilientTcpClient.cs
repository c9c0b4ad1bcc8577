/*
 * Keeps a reconnecting connection to one host and port and exchanges text frames over it, each a
 * 4-byte little-endian length followed by UTF-8 bytes. StartAsync starts RunAsync, which connects,
 * wraps the socket stream through TlsHelper and then runs a reader, a sender and a keep-alive loop
 * until one of them ends. It then closes the connection and retries after a backoff delay. Queued
 * sends pass through a bounded channel that survives reconnects. SendNowAsync bypasses that queue
 * but shares _sendLock with the sender so frames never interleave. _client and _stream are
 * replaced on each connect and nulled by SafeCloseAsync.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using AlarmJobs;
using Localization;

namespace Alarmmonitor.Class.TCP
{
    public sealed class ResilientTcpClient : IAsyncDisposable
    {
        private readonly string _ip;
        private readonly int _port;

        private TcpClient? _client;
        private Stream? _stream;

        /// <summary>
        /// When 1000 messages wait, a new write evicts the oldest instead of blocking.
        /// SendLoopAsync is the only reader, while the public send methods and the keep-alive loop
        /// all write.
        /// </summary>
        private readonly Channel<string> _sendQueue =
            Channel.CreateBounded<string>(new BoundedChannelOptions(1000)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest
            });

        private CancellationTokenSource? _cts;
        private Task? _loopTask;

        private readonly TimeSpan _reconnectDelay = TimeSpan.FromSeconds(10);
        private readonly SemaphoreSlim _connLock = new(1, 1);
        // Serialisiert alle Schreibzugriffe auf den Stream.
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        /// <summary>
        /// MinValue keeps IsHealthy false until the first successful connect.
        /// </summary>
        private DateTime _lastActivityUtc = DateTime.MinValue;
        private int _missedKeepAlives = 0;
        /// <summary>
        /// The keep-alive tick is 10 s and the socket closes at the third consecutive tick past 30
        /// s without a received frame. With activity at 0 s, ticks at 40, 50 and 60 s count as
        /// misses, so about 50–60 s of silence drops the link.
        /// </summary>
        private TimeSpan _stallThreshold = TimeSpan.FromSeconds(30);
        private const int MaxMissedKeepAlives = 3;

        public event EventHandler? Connected;
        public event EventHandler? Disconnected;
        public event EventHandler<string>? MessageReceived;

        /// <summary>
        /// Used only by SendRealtime, which is stricter than the 200-message limit in SendAsync.
        /// </summary>
        private const int MaxQueuedSendOps = 20;

        public ResilientTcpClient(string ip, int port)
        {
            _ip = ip;
            _port = port;
        }

        /// <summary>Verbunden und in den letzten 30 s Verbindung aufgebaut oder Daten empfangen.</summary>
        public bool IsHealthy => _client != null && _stream != null && (DateTime.UtcNow - _lastActivityUtc) <= TimeSpan.FromSeconds(30);

        public Task StartAsync(CancellationToken externalToken = default)
        {
            // Repeated calls return the running loop rather than starting a second one.
            if (_loopTask != null) return _loopTask;

            _cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
            _loopTask = RunAsync(_cts.Token);
            return _loopTask;
        }

        public async Task StopAsync()
        {
            // The exchange lets only one caller perform the shutdown; a concurrent or later call
            // sees null and returns at once.
            CancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
            if (cts is not null)
            {
                cts.Cancel();
                Task? loopTask = _loopTask;
                _loopTask = null;

                try { if (loopTask != null) await loopTask.ConfigureAwait(false); } catch { }

                // Completing the writer happens after the loop has ended, so queued sends fail
                // from here on.
                _sendQueue.Writer.TryComplete();
                await SafeCloseAsync().ConfigureAwait(false);

                cts.Dispose();
            }
        }

        public async ValueTask DisposeAsync() => await StopAsync();

        /// <summary>Reiht die Nachricht in die Sendewarteschlange ein. Warten bereits mehr als 200
        /// Nachrichten, wird sie verworfen.</summary>
        public async Task SendAsync(string message, CancellationToken ct = default)
        {
            // Logging happens before the count check, so a message dropped for queue length is
            // still logged.
            if (string.IsNullOrEmpty(message)) return;

            if (NetworkLogFilter.ShouldLogOutgoing(message, out string? logText))
                Log.AddLine(logText ?? message, Log.Mode.minimal, StringTable.TextAt955(), StringTable.GetCachedString80(), StringTable.GetCachedString99(), default(TimeSpan), null, StringTable.StringSlot4192(), StringTable.GetString6308());

            if (_sendQueue.Reader.Count > 200) return;

            await _sendQueue.Writer.WriteAsync(message, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Schreibt die Nachricht ohne Warteschlange direkt in den Stream. Liefert true genau dann,
        /// wenn sie innerhalb des Zeitlimits geschrieben wurde.
        /// </summary>
        public async Task<bool> SendNowAsync(string message, TimeSpan timeout)
        {
            if (string.IsNullOrEmpty(message)) return false;

            if (NetworkLogFilter.ShouldLogOutgoing(message, out string? logText))
                Log.AddLine(logText ?? message, Log.Mode.minimal, StringTable.TextAt955(), StringTable.GetCachedString80(), StringTable.GetCachedString99(), default(TimeSpan), null, StringTable.GetString6309(), StringTable.GetString6308());

            // The timeout applies separately to the lock wait and the write, so the call can take
            // up to about twice the timeout.
            if (!await _sendLock.WaitAsync(timeout).ConfigureAwait(false)) return false;
            try
            {
                // A snapshot of the current stream; false while disconnected, because
                // SafeCloseAsync nulls _stream.
                Stream? stream = _stream;
                if (stream is null) return false;

                using CancellationTokenSource attemptCts = new(timeout);
                await SendFrameAsync(stream, message, attemptCts.Token).ConfigureAwait(false);
                return true;
            }
            catch
            {
                // Any failure, including a write cancelled by the timeout, is reported as false.
                return false;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>Reiht die Nachricht ohne Warten ein, sofern höchstens 20 Nachrichten warten.</summary>
        public void SendRealtime(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            if (_sendQueue.Reader.Count > MaxQueuedSendOps) return;
            // TryWrite never waits and fails silently once StopAsync has completed the writer.
            _sendQueue.Writer.TryWrite(message);
        }

        private async Task RunAsync(CancellationToken externalToken)
        {
            // attempts drives the backoff and is reset after every successful connect.
            Random rnd = new();
            int attempts = 0;

            while (!externalToken.IsCancellationRequested)
            {
                try
                {
                    // Only this loop takes _connLock, around ConnectAsync.
                    await _connLock.WaitAsync(externalToken).ConfigureAwait(false);
                    try { await ConnectAsync(externalToken).ConfigureAwait(false); }
                    finally { _connLock.Release(); }

                    attempts = 0;
                    Connected?.Invoke(this, EventArgs.Empty);

                    using CancellationTokenSource runCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
                    CancellationToken runToken = runCts.Token;

                    Task serverReadTask = ReadIncomingAsync(runToken);
                    Task sendLoopTask = SendLoopAsync(runToken);
                    Task keepAliveTask = KeepAliveLoopAsync(runToken);

                    // Warten, bis irgendwas die Verbindung beendet (senden/lesen/KeepAlive)
                    Task finished = await Task.WhenAny(serverReadTask, sendLoopTask, keepAliveTask).ConfigureAwait(false);
                    // Whichever task ended first, the other two are cancelled so the connection is
                    // torn down as a whole.
                    runCts.Cancel();

                    // Faults were already handled by closing the client, so they are swallowed
                    // here.
                    try { await Task.WhenAll(serverReadTask, sendLoopTask, keepAliveTask).ConfigureAwait(false); } catch { }

                    await SafeCloseAsync().ConfigureAwait(false);
                    Disconnected?.Invoke(this, EventArgs.Empty);

                    if (externalToken.IsCancellationRequested) break;
                }
                catch (OperationCanceledException) { break; }
                catch { /* fällt in den Wiederverbinden-Block */ }

                attempts++;
                // Backoff is 2^attempts seconds capped at 15, plus 0–999 ms jitter: attempt 1
                // gives 2 s, 2 gives 4 s, 3 gives 8 s, and 4 or more gives 15 s. Cancellation
                // during this delay ends RunAsync with OperationCanceledException, which StopAsync
                // swallows.
                TimeSpan delay = TimeSpan.FromSeconds(Math.Min(15, Math.Pow(2, Math.Min(8, attempts)))) + TimeSpan.FromMilliseconds(rnd.Next(0, 1000));
                await Task.Delay(delay, externalToken).ConfigureAwait(false);
            }
        }

        private async Task ConnectAsync(CancellationToken ct)
        {
            // Timeouts of 0 mean no limit for synchronous socket calls.
            _client = new TcpClient
            {
                NoDelay = true,
                ReceiveTimeout = 0,
                SendTimeout = 0
            };

            try { _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); } catch { }

            try
            {
                // KeepAlive-Standardwerte setzen 
                byte[] keepAliveValues = new byte[12];
                // The three values are on/off, idle time before the first probe (30000 ms) and
                // probe interval (10000 ms). Platforms that reject this control throw, and the
                // exception is ignored.
                BitConverter.GetBytes((uint)1).CopyTo(keepAliveValues, 0);
                BitConverter.GetBytes((uint)30000).CopyTo(keepAliveValues, 4);
                BitConverter.GetBytes((uint)10000).CopyTo(keepAliveValues, 8);
                _client.Client.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
            }
            catch { }

            try
            {
                await _client.ConnectAsync(_ip, _port, ct).ConfigureAwait(false);

                _stream = await TlsHelper.WrapClientStreamAsync(_client.GetStream(), _ip, ct).ConfigureAwait(false);
            }
            catch
            {
                // Clears the half-built client so the exception reaches RunAsync's retry path with
                // no stale fields.
                await SafeCloseAsync().ConfigureAwait(false);
                throw;
            }
            // Resets activity so IsHealthy and the stall counter start fresh for this connection.
            _lastActivityUtc = DateTime.UtcNow;
        }

        private async Task SendLoopAsync(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    string message = await _sendQueue.Reader.ReadAsync(ct).ConfigureAwait(false);

                    Stream? stream = _stream;
                    // The message already dequeued is lost here, and ending the loop makes
                    // RunAsync tear down the connection.
                    if (stream is null) break;

                    await _sendLock.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        await SendFrameAsync(stream, message, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        _sendLock.Release();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Closing the client also fails the reader's pending read, and the rethrow faults
                // this task for Task.WhenAny.
                try { _client?.Close(); } catch { }
                throw;
            }
        }

        /// <summary>Schreibt einen Rahmen in den Stream: 4 Byte Längenpräfix (Little Endian), dann der
        /// Text als UTF-8.</summary>
        private static async Task SendFrameAsync(Stream stream, string message, CancellationToken ct)
        {
            byte[] body = Encoding.UTF8.GetBytes(message);
            byte[] prefix = new byte[4];
            // The prefix counts bytes, not characters: "ä" encodes to 2 bytes, so the prefix is 02
            // 00 00 00.
            BinaryPrimitives.WriteInt32LittleEndian(prefix, body.Length);

            // The prefix and body are written separately, so callers must hold _sendLock to keep
            // frames from interleaving.
            await stream.WriteAsync(prefix, ct);
            await stream.WriteAsync(body, ct);
            await stream.FlushAsync(ct);
        }

        private async Task ReadIncomingAsync(CancellationToken ct)
        {
            const int MaxFrameBytes = 10_000_000;

            // One header buffer is reused for every frame.
            byte[] header = new byte[4];

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    Stream? stream = _stream;
                    if (stream is null) break;

                    await ReadExactAsync(stream, header, 0, 4, ct).ConfigureAwait(false);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    // Negative and oversized lengths are rejected before the buffer is allocated;
                    // an empty frame is a keep-alive whose hidden text is empty.
                    if (length < 0 || length > MaxFrameBytes) throw new InvalidOperationException(StringTable.GetString6306());

                    byte[] body = new byte[length];
                    await ReadExactAsync(stream, body, 0, length, ct).ConfigureAwait(false);

                    string message = Encoding.UTF8.GetString(body);
                    // Every received frame counts as activity, including keep-alive frames
                    // filtered below.
                    _lastActivityUtc = DateTime.UtcNow;
                    _missedKeepAlives = 0;

                    if (message == StringTable.GetString6307()) continue;

                    // Handlers run on the read task, so a slow handler delays reading further
                    // frames.
                    MessageReceived?.Invoke(this, message);
                }
            }
            catch (OperationCanceledException) { }
            catch
            {
                try { _client?.Close(); } catch { }
                throw;
            }
        }

        private static async Task ReadExactAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
        {
            int read = 0;
            // A single ReadAsync may return fewer bytes than requested, and a count of 0 returns
            // without reading. A return of 0 means the peer closed the stream.
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(offset + read, count - read), ct).ConfigureAwait(false);
                if (n == 0) throw new InvalidOperationException(StringTable.GetString6305());
                read += n;
            }
        }

        private async Task KeepAliveLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // _reconnectDelay serves here as the keep-alive tick interval.
                await Task.Delay(_reconnectDelay, ct).ConfigureAwait(false);

                if ((DateTime.UtcNow - _lastActivityUtc) > _stallThreshold) _missedKeepAlives++;
                else _missedKeepAlives = 0;

                // KeepAlive über die normale Sendeschlange einreihen — kein eigener Socket-Zugriff
                await _sendQueue.Writer.WriteAsync(StringTable.GetString6135(), ct);

                if (_missedKeepAlives >= MaxMissedKeepAlives)
                {
                    _missedKeepAlives = 0;
                    // Closing the client makes the reader and sender fail, which ends the
                    // connection in RunAsync. This loop itself runs on until RunAsync cancels it.
                    try { _client?.Close(); } catch { }
                }
            }
        }

        private Task SafeCloseAsync()
        {
            // The stream is closed before the client. Nulling both fields afterwards makes
            // IsHealthy false and makes SendNowAsync return false until the next connect.
            try { _stream?.Close(); } catch { }
            try { _client?.Close(); } catch { }
            _stream = null;
            _client = null;
            return Task.CompletedTask;
        }
    }
}
