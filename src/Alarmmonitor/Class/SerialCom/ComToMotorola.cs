/*
 * Drives a radio terminal over one of three transports, chosen once from the device name: a local
 * serial port, a direct TCP socket, or a remote session client for network devices. For serial and
 * TCP, callers take sendLock and record a single pending request, and the command goes to a queue
 * drained by one writer loop. Received bytes from the serial event or the TCP read loop are split
 * into lines by ProcessChunk and passed to an inbound pump. The pump raises line events and
 * completes the pending request when a terminator or final-result line arrives. Network devices
 * skip the queue and the pump: each request is registered with MotorolaNetworkAwaiter and sent
 * through the session client. A monitor loop started by OpenAsync reconnects the transport and
 * raises OnConnectionChanged; CloseAsync cancels every loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Tetra;
using Localization;

namespace Alarmmonitor.Class.SerialCom
{
    /// <summary>
    /// Motorola AI terminal, session mode.
    /// The port opens ONCE and stays open. SendAtAsync marshals requests
    /// through a serialized queue so no two commands ever interleave on the
    /// wire, then matches lines until a caller-supplied terminator predicate
    /// returns true. Unsolicited line fires OnRawLineReceived for the UI log.
    /// </summary>
    public class ComToMotorola
    {
        // ---------------------------------------------------------------
        // EVENTS
        // ---------------------------------------------------------------
        public event Action<string>? OnRawLineReceived;
        /// <summary>
        /// Raised for every inbound line, right after OnRawLineReceived, both by the serial/TCP
        /// pump and by FeedRemoteLine.
        /// </summary>
        public event Action<string>? OnAtResponseLine;
        /// <summary>
        /// Receives a tag and the collected lines of a finished response. EmitBlock raises it only
        /// when a tag was found; RaiseAtBlock and FeedRemoteBlock raise it directly.
        /// </summary>
        public event Action<string, List<string>>? OnAtBlock;

        /// <summary>
        /// Raised only through RaiseUserInfo, with this instance, a message and an ISSI string.
        /// </summary>
        public event Action<ComToMotorola, string, string>? OnUserInfo;
        /// <summary>
        /// Carries this instance and the new open state. BlockForLicense always passes false; the
        /// monitors pass the current IsOpen value.
        /// </summary>
        public event Action<ComToMotorola, bool>? OnConnectionChanged;
        /// <summary>
        /// Six seconds serves two purposes. It is how long SendCmgsAsync waits for the previous
        /// message's acknowledgement. It is also part of the extra time allowed for a remote
        /// message reply.
        /// </summary>
        private static readonly TimeSpan _serviceBlockUnblockWatch = TimeSpan.FromSeconds(6);

        // ---------------------------------------------------------------
        // CONNECTION STATE
        // ---------------------------------------------------------------
        private readonly string deviceId;
        /// <summary>
        /// Reapplied to the port in OpenPort before every open, together with deviceId.
        /// </summary>
        private readonly int baudRate;
        /// <summary>
        /// Null for network and direct-TCP devices, so every serial access goes through a null
        /// check.
        /// </summary>
        private readonly SerialPort? port;
        /// <summary>
        /// Filled by SendAtAsync and drained only by RunOutboundWriterAsync. The writer puts failed
        /// items back at the tail.
        /// </summary>
        private readonly BlockingCollection<QueuedCommand> sendQueue = new();
        /// <summary>
        /// Filled by HandleLine and drained only by RunInboundPumpAsync, so line events and request
        /// matching run on the pump's thread.
        /// </summary>
        private readonly BlockingCollection<string> inboundLines = new();
        /// <summary>
        /// Stops every background loop. CloseAsync cancels it and it is never replaced, so the
        /// loops of this instance do not start again.
        /// </summary>
        private readonly CancellationTokenSource cts = new();
        /// <summary>
        /// Holds text after the last separator until the next chunk completes the line.
        /// ProcessChunk locks it because the serial event and the TCP read loop can both feed it.
        /// </summary>
        private readonly StringBuilder rxBuffer = new();
        /// <summary>
        /// Allows one outstanding serial/TCP request, so the single set of pending* fields always
        /// belongs to that one caller.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new(1, 1);
        /// <summary>
        /// Guards port and tcp writes, reads, opens and closes, so a close cannot cut into a
        /// half-written command.
        /// </summary>
        private readonly object _comLock = new();
        /// <summary>
        /// The last command written. Used only to decide whether poll responses are logged.
        /// </summary>
        private volatile string? lastSentCommand = null;
        /// <summary>
        /// Counts each poll command, case-insensitively, since the port was last opened. Used to
        /// log a poll and its answer only the first time.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> commandLogCounts = new(StringComparer.OrdinalIgnoreCase);
        private string? pendingBlockCmd;
        private List<string>? pendingBlockLines;
        /// <summary>
        /// Incremented on each serial timeout and reset to zero by any received line. When it
        /// reaches MaxConsecutiveTimeouts, the serial monitor closes and reopens the port.
        /// </summary>
        private int consecutiveTimeouts;
        private const int MaxConsecutiveTimeouts = 5;
        /// <summary>
        /// Predicate that decides when the pending request's response is complete. The pump
        /// collects lines into pendingLines only while this is non-null.
        /// </summary>
        private Func<string, bool>? pendingTerminal;
        /// <summary>
        /// Completed with true by the pump when an acknowledgement line arrives, or with false when
        /// a newer message replaces it. WaitForCmgsReadyAsync waits on it.
        /// </summary>
        private TaskCompletionSource<bool>? cmgsAckSource;
        private List<string>? pendingLines = null;
        private TaskCompletionSource<List<string>>? pendingResult;
        /// <summary>
        /// Cancelling it stops the timeout Task.Delay of the current request, so that delay ends as
        /// Canceled rather than RanToCompletion.
        /// </summary>
        private CancellationTokenSource? pendingTimeoutCts = null;
        /// <summary>
        /// Response tag derived from the pending command, or null when the command gives none. Used
        /// for the OnAtBlock tag.
        /// </summary>
        private volatile string? pendingAnswerTag;
        private readonly bool isNetworkDevice;
        private readonly bool isTcpNetwork;
        private readonly string tcpHost = "";
        private readonly int tcpPort;
        private TcpClient? tcp = null;
        private NetworkStream? tcpStream = null;
        /// <summary>
        /// Maps a response tag to the UTC time it was last received. Read by IsAnswerFresh.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> answerStamps = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A header line held back until the next line shows whether a hex payload follows. The
        /// payload and its header are then logged or dropped together.
        /// </summary>
        private string? pendingHeaderLine;
        private string pendingHeaderSender = "";
        private int pendingHeaderIssi = -1;

        // ---------------------------------------------------------------
        // LICENSE / SERVICE-BLOCKING STATE
        // ---------------------------------------------------------------
        public bool LicenseBlocked { get; private set; } = false;
        /// <summary>
        /// Set by BlockForLicense whenever a non-blank ISSI is passed, even when the radio is
        /// already blocked.
        /// </summary>
        public string UnlicensedIssi { get; private set; } = "";

        // ---------------------------------------------------------------
        // REMOTE AGENT
        // ---------------------------------------------------------------
        public bool? RemoteConnected { get; private set; } = null;

        /// <summary>
        /// Raises OnConnectionChanged only when the value changes. Because the initial value is
        /// null, the first call with either value always raises.
        /// </summary>
        public void SetRemoteConnected(bool connected)
        {
            if (RemoteConnected == connected) return;
            RemoteConnected = connected;
            OnConnectionChanged?.Invoke(this, IsOpen);
        }

        // ---------------------------------------------------------------
        // PUBLIC PROPERTIES
        // ---------------------------------------------------------------
        public bool IsOpen =>
            !LicenseBlocked && (IsNetworkDevice ? RemoteConnected != false && (AlarmJobs.SessionManager.Client?.IsHealthy ?? false)
              : IsDirectTcp ? (tcp?.Connected ?? false)
              : (port?.IsOpen ?? false));

        /// <summary>
        /// Falls back to the device name when there is no serial port.
        /// </summary>
        public string Port => port?.PortName ?? deviceId;
        public string Id => deviceId;
        public string FirmwareVersion { get; set; } = "";

        // ---------------------------------------------------------------
        // RUNTIME DEVICE STATE
        // ---------------------------------------------------------------
        public bool IsDataOnly { get; set; } = false;
        public string DisplayName { get; set; } = "";
        public bool IsNetworkDevice => isNetworkDevice;
        public bool IsDirectTcp => isTcpNetwork;
        // ---------------------------------------------------------------
        // RUNTIME DEVICE STATE (live signal strength)
        // ---------------------------------------------------------------
        public int ActiveCallInstance { get; set; } = 0;
        public bool ScanSupported { get; set; } = true;
        public int Rssi { get; set; } = -1; // -1 = unknown
        public double Lat { get; set; } = 0;
        public double Lng { get; set; } = 0;
        public DateTime? PositionTimestamp { get; set; } = null;

        public DateTime? ConnectedSince { get; set; } = null;
        public string? Manufacturer { get; set; } = "";
        public string? SerialNumber { get; set; } = "";
        public string? Opta { get; set; } = "";
        public string? ISSI = null;
        public string? CC = null;
        public string? Group = null;
        public List<string> ScanGroups = [];
        public string PrivateCallWith { get; set; } = "";
        public bool EmergencyActive { get; set; } = false;
        public string EmergencyFrom { get; set; } = "";
        public Mode AiMode { get; set; } = Mode.TMO;
        public int GatewayType { get; set; } = 0;
        public string? LastCregString { get; set; } = null;

        /// <summary>
        /// Sets deviceId and baudRate, then chooses the transport. A name that starts with either
        /// of two string-table prefixes, or equals a third value, makes a network device. Otherwise
        /// a name that TryParseTcpAddress accepts makes a direct TCP device. Any other name is
        /// opened as a serial port, configured but not opened here.
        /// </summary>
        public ComToMotorola(string portName, int baud)
        {
            deviceId = portName;
            baudRate = baud;
            isNetworkDevice = portName.StartsWith(StringTable.TextAt991(), StringComparison.OrdinalIgnoreCase)
                || portName.StartsWith(StringTable.TextAt992(), StringComparison.OrdinalIgnoreCase)
                || portName.Equals(StringTable.TextAt993(), StringComparison.OrdinalIgnoreCase);
            // The out arguments assign the readonly TCP fields. For network devices they keep ""
            // and 0.
            if (!isNetworkDevice) isTcpNetwork = TryParseTcpAddress(portName, out tcpHost, out tcpPort);
            if (!isNetworkDevice && !isTcpNetwork)
            {
                port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One);
                port.NewLine = StringTable.GetCachedString93();
                port.Handshake = Handshake.None;
                port.DtrEnable = true;
                port.RtsEnable = true;
                // Latin1 maps each byte to one char, so bytes above 127 survive. This matches the
                // Latin1 decoding in ReadTcpLoopAsync.
                port.Encoding = Encoding.Latin1;
                // Received data is handled on the port's event thread through OnDataReceived.
                port.DataReceived += OnDataReceived;
            }
            else
            {
                port = null;
            }
        }

        private static bool TryParseTcpAddress(string address, out string host, out int tcpPortNumber)
        {
            host = "";
            tcpPortNumber = 5001;
            if (string.IsNullOrWhiteSpace(address) || !address.StartsWith(StringTable.TextAt994(), StringComparison.OrdinalIgnoreCase)) return false;
            string rest = address.Substring(4);
            string[] parts = rest.Split(':');
            host = parts[0].Trim();
            if (parts.Length > 1 && int.TryParse(parts[1], out int parsed)) tcpPortNumber = parsed;
            return !string.IsNullOrWhiteSpace(host);
        }

        // ---------------------------------------------------------------
        // PUBLIC EVENT RAISERS
        // ---------------------------------------------------------------
        public void RaiseRawLine(string line)
        {
            // The line is stamped before handlers run, so IsAnswerFresh already sees it. Handler
            // exceptions are logged and not rethrown to the caller.
            StampValuesLine(line);
            try { OnRawLineReceived?.Invoke(line); }
            catch (Exception ex) { Log.AddLine("OnRawLineReceived (raise): " + ex, Log.Mode.most, StringTable.GetCachedString74(), StringTable.GetCachedString79(), Port); }
        }
        public void RaiseAtResponseLine(string line)
        {
            OnAtResponseLine?.Invoke(line);
        }
        public void RaiseAtBlock(string cmd, List<string> lines) { OnAtBlock?.Invoke(cmd, lines); }

        /// <summary>
        /// Only network devices accept remote lines, and blank lines are dropped. Pending-request
        /// state is not touched here: network requests wait on MotorolaNetworkAwaiter instead.
        /// </summary>
        public void FeedRemoteLine(string line)
        {
            if (!IsNetworkDevice) return;
            string l = (line ?? "").Trim(); if (l.Length == 0) return;
            RaiseRawLine(l);
            RaiseAtResponseLine(l);
        }

        /// <summary>
        /// Ignored for serial/TCP devices and for a blank tag, so OnAtBlock never receives an empty
        /// remote tag from here.
        /// </summary>
        public void FeedRemoteBlock(string? tag, List<string> lines)
        {
            if (!IsNetworkDevice || string.IsNullOrWhiteSpace(tag)) return;
            RaiseAtBlock(tag, lines);
        }

        /// <summary>
        /// Values outside the four named members fall back to the enum's ToString. For example, a
        /// cast value of 3 shows as "3".
        /// </summary>
        public string AiModeDisplay => AiMode switch
        {
            Mode.TMO => "TMO",
            Mode.DMO => "DMO",
            Mode.DM_REPEATER => "DM Repeater",
            Mode.DM_GATEWAY => "DM Gateway",
            _ => AiMode.ToString()
        };

        public void RaiseUserInfo(string msg, string issi) => OnUserInfo?.Invoke(this, msg, issi);

        // ---------------------------------------------------------------
        // OPEN / CLOSE
        // ---------------------------------------------------------------
        public async Task OpenAsync()
        {
            // Network devices start only the connection monitor. There is no serial pump or
            // writer, because their traffic goes through the session client.
            if (isNetworkDevice)
            {
                OnConnectionChanged?.Invoke(this, IsOpen);
                BackgroundWork.Run(string.Concat(StringTable.BiK(), DisplayName, StringTable.Bik()), MonitorConnectionAsync, StringTable.GetCachedString74());
                return;
            }
            // Only serial ports are opened here. A TCP connection is made by the first monitor
            // pass, so IsOpen stays false until that pass succeeds.
            if (!isTcpNetwork) OpenPort();
            // The pump must run for any pending request to complete: it is the only consumer of
            // inboundLines.
            BackgroundWork.Run(string.Concat(StringTable.BiK(), DisplayName, StringTable.Bil()), RunInboundPumpAsync, StringTable.GetCachedString74());
            BackgroundWork.Run(string.Concat(StringTable.BiK(), DisplayName, StringTable.BiM()), RunOutboundWriterAsync, StringTable.GetCachedString74());
            BackgroundWork.Run(string.Concat(StringTable.BiK(), DisplayName, StringTable.Bik()), MonitorConnectionAsync, StringTable.GetCachedString74());
            await Task.Delay(100);
        }

        /// <summary>
        /// Does nothing for network devices. Cancelling first stops the loops. CompleteAdding makes
        /// later Add calls throw instead of blocking. Port and socket are closed under _comLock so
        /// no write is in progress at the time.
        /// </summary>
        public Task CloseAsync()
        {
            if (isNetworkDevice) return Task.CompletedTask;
            cts.Cancel();
            sendQueue.CompleteAdding();
            inboundLines.CompleteAdding();
            lock (_comLock)
            {
                try { port?.Close(); } catch { }
                try { tcp?.Close(); } catch { }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing without a port or when it is already open. Open failures are swallowed; the
        /// monitor loop retries every two seconds.
        /// </summary>
        private void OpenPort()
        {
            lock (_comLock)
            {
                if (port == null || port.IsOpen) return;
                try
                {
                    port.PortName = deviceId;
                    port.BaudRate = baudRate;
                    port.Open();
                    Log.AddLine(StringTable.aLp(), Log.Mode.minimal, StringTable.GetCachedString74(), null, deviceId);
                    // Reopening resets the poll counters, so the first poll and its answer after a
                    // reconnect are logged again.
                    ResetCommandLogCounts();
                }
                catch (Exception) { }
            }
        }

        // ---------------------------------------------------------------
        // AT REQUESTS
        // ---------------------------------------------------------------
        public async Task<List<string>> SendAtAsync(string cmd, Func<string, bool> terminal, int timeoutMs = 4000)
        {
            // Network path: a fresh request id is registered with its result source before
            // sending, so a fast reply always finds its awaiter. The command travels
            // Base64-encoded from UTF-8, so separator text inside it cannot split the message. On
            // timeout the awaiter is cancelled and the timeout marker list is returned.
            if (isNetworkDevice)
            {
                if (LicenseBlocked || AlarmJobs.SessionManager.Client == null) return new List<string> { StringTable.ey() };
                string radioId = Id;
                string requestId = Guid.NewGuid().ToString(StringTable.GD());
                var remoteResult = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                MotorolaNetworkAwaiter.RegisterAwaiter(requestId, remoteResult, this, cmd);
                string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(cmd));
                await AlarmJobs.SessionManager.Client.SendAsync($"{StringTable.aIU()}{radioId}{StringTable.GetCachedString159()}{requestId}{StringTable.GetCachedString159()}{payload}", default);
                var remoteTimeout = Task.Delay(timeoutMs);
                if (await Task.WhenAny(remoteResult.Task, remoteTimeout) == remoteTimeout)
                {
                    MotorolaNetworkAwaiter.Cancel(requestId);
                    return new List<string> { StringTable.ex() };
                }
                return await remoteResult.Task;
            }

            // A closed serial/TCP device returns an empty list, which differs from the one-element
            // timeout marker list.
            if (!IsOpen) return new List<string>();
            // Waits until the previous request finishes. After CloseAsync this throws
            // OperationCanceledException.
            await sendLock.WaitAsync(cts.Token);
            try
            {
                // All pending state is set before the command is queued, so the pump already has
                // the matching predicate and list when the first reply line arrives.
                var timeoutCts = new CancellationTokenSource();
                pendingTimeoutCts = timeoutCts;
                pendingTerminal = terminal;
                pendingLines = new List<string>();
                pendingAnswerTag = ResolveAnswerTag(cmd);
                var resultSource = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                pendingResult = resultSource;
                var queued = new QueuedCommand(cmd);
                sendQueue.Add(queued, cts.Token);
                // Poll commands are logged only on their first send since the port opened. Other
                // commands are always logged.
                if (ShouldLogCommand(cmd))
                    Log.AddLine(cmd, IsPollCommand(cmd) ? Log.Mode.all : Log.Mode.minimal, StringTable.GetCachedString74(), StringTable.GetCachedString80(), Port);

                // The timeout delay is tied to timeoutCts. Checking RanToCompletion separates a
                // real timeout from a delay cancelled by the pump or below.
                var timeoutTask = Task.Delay(timeoutMs, timeoutCts.Token);
                var finished = await Task.WhenAny(resultSource.Task, timeoutTask);
                // On timeout, the queued item is flagged so the writer skips it if it has not been
                // written yet. The pending fields are cleared so late lines no longer collect for
                // this caller.
                if (finished == timeoutTask && timeoutTask.Status == TaskStatus.RanToCompletion)
                {
                    queued.cancelled = true;
                    pendingTerminal = null;
                    pendingResult = null;
                    pendingAnswerTag = null;
                    pendingBlockCmd = null;
                    pendingBlockLines = null;
                    timeoutCts.Cancel();
                    // Only serial timeouts count toward the reconnect threshold; the condition
                    // always holds here for TCP-less serial devices.
                    if (!isNetworkDevice && !isTcpNetwork) Interlocked.Increment(ref consecutiveTimeouts);
                    return new List<string> { StringTable.ex() };
                }
                timeoutCts.Cancel();
                // The result source has already completed here, so this returns the pump's copy of
                // the collected lines.
                return await resultSource.Task;
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>
        /// Sends a message to dest as PDU or text. Network devices forward all parameters, and the
        /// remote wait is the effective timeout plus 6 s plus 5 s; the default 45 s gives 56 s.
        /// Serial devices write the header line, pause, then write the body and a terminator string
        /// directly, bypassing sendQueue.
        /// </summary>
        public async Task<List<string>> SendCmgsAsync(string dest, string pduOrText, bool isPdu, TimeSpan? timeout = null, int? forceLenForCmd = null)
        {
            TimeSpan effectiveTimeout = timeout ?? TimeSpan.FromSeconds(45);
            if (isNetworkDevice)
            {
                if (LicenseBlocked || AlarmJobs.SessionManager.Client == null) return new List<string> { StringTable.ey() };
                string requestId = Guid.NewGuid().ToString(StringTable.GD());
                var remoteResult = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                MotorolaNetworkAwaiter.RegisterCmgsAwaiter(requestId, remoteResult);
                string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(pduOrText ?? ""));
                string sep = StringTable.GetCachedString159();
                string kind = isPdu ? StringTable.GetCachedString310() : StringTable.GetCachedString14();
                await AlarmJobs.SessionManager.Client.SendAsync(
                    $"{StringTable.Bhg()}{Id}{sep}{requestId}{sep}{dest}{sep}{kind}{sep}{forceLenForCmd}{sep}{(int)effectiveTimeout.TotalMilliseconds}{sep}{payload}", default);
                var remoteTimeout = Task.Delay(effectiveTimeout + _serviceBlockUnblockWatch + TimeSpan.FromSeconds(5));
                if (await Task.WhenAny(remoteResult.Task, remoteTimeout) == remoteTimeout)
                {
                    MotorolaNetworkAwaiter.CancelCmgs(requestId);
                    return new List<string> { StringTable.ex() };
                }
                return await remoteResult.Task;
            }

            // Direct TCP devices do not send messages; they get a fixed one-element result at
            // once.
            if (isTcpNetwork) return new List<string> { StringTable.Bis() };
            if (!IsOpen) return new List<string>();

            // A forced length always wins. Otherwise a PDU counts four per character, so a
            // 20-character PDU gives 80, and text counts its characters.
            int length = forceLenForCmd ?? (isPdu ? pduOrText.Length * 4 : pduOrText.Length);
            // The length is appended only for PDU or forced-length sends. A plain text header
            // carries just the destination.
            string header = !isPdu && !forceLenForCmd.HasValue
                ? string.Concat(StringTable.BiT(), dest)
                : $"{StringTable.BiT()}{dest}{StringTable.TextAt959()}{length}";
            // The local wait is never below 12 s. For example, a 5 s timeout still waits 12000 ms.
            int waitMs = Math.Max((int)effectiveTimeout.TotalMilliseconds, 12000);
            string body = pduOrText;

            await sendLock.WaitAsync(cts.Token);
            try
            {
                // Runs under sendLock and waits up to six seconds for the previous message's
                // acknowledgement before starting a new one.
                await WaitForCmgsReadyAsync();
                var timeoutCts = new CancellationTokenSource();
                pendingTimeoutCts = timeoutCts;
                var ackSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The previous acknowledgement source is completed with false, so nothing is left
                // waiting on it.
                Interlocked.Exchange(ref cmgsAckSource, ackSource)?.TrySetResult(false);
                // The response completes on an acknowledgement line or on either of the two
                // error-style prefixes also checked by IsFinalResult.
                pendingTerminal = line => IsCmgsAck(line)
                    || line.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith(StringTable.abp(), StringComparison.OrdinalIgnoreCase);
                var lines = new List<string>();
                pendingLines = lines;
                var resultSource = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                pendingResult = resultSource;
                // Log filtering of responses is keyed on the header line.
                lastSentCommand = header;

                // If the port is closed, nothing is written and the call ends through the timeout
                // path.
                lock (_comLock)
                {
                    if (port?.IsOpen ?? false) port.Write(header + StringTable.GetCachedString93());
                }
                // Gives the device 50 ms between header and body.
                await Task.Delay(50);
                lock (_comLock)
                {
                    if (port?.IsOpen ?? false)
                    {
                        port.Write(body);
                        port.Write(StringTable.Bit());
                    }
                }
                Log.AddLine(string.Concat(header, StringTable.GetCachedString64(), body), Log.Mode.most, StringTable.GetCachedString74(), StringTable.GetCachedString80(), Port);

                var timeoutTask = Task.Delay(waitMs, timeoutCts.Token);
                var finished = await Task.WhenAny(resultSource.Task, timeoutTask);
                // On timeout, a collected acknowledgement or an Fs() line counts as a result and
                // the collected lines are returned. Otherwise the Biu() string is written to the
                // port and the timeout marker is returned.
                if (finished == timeoutTask && timeoutTask.Status == TaskStatus.RanToCompletion)
                {
                    pendingTerminal = null;
                    pendingResult = null;
                    timeoutCts.Cancel();
                    var collected = lines.ToList();
                    if (collected.Any(line => line.StartsWith(StringTable.aLL(), StringComparison.OrdinalIgnoreCase) || line.Trim() == StringTable.Fs()))
                        return collected;
                    lock (_comLock)
                    {
                        try { if (port != null && port.IsOpen) port.Write(StringTable.Biu()); } catch { }
                    }
                    return new List<string> { StringTable.ex() };
                }
                timeoutCts.Cancel();
                return await resultSource.Task;
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>
        /// Returns at once when there is no earlier message or it has already completed. After six
        /// seconds the source is cleared only if it is still the same one (CompareExchange), a log
        /// line is written, and sending goes on anyway.
        /// </summary>
        private async Task WaitForCmgsReadyAsync()
        {
            var ackSource = Volatile.Read(ref cmgsAckSource);
            if (ackSource == null || ackSource.Task.IsCompleted) return;
            var timeoutTask = Task.Delay(_serviceBlockUnblockWatch);
            if (await Task.WhenAny(ackSource.Task, timeoutTask) == timeoutTask)
            {
                Interlocked.CompareExchange(ref cmgsAckSource, null, ackSource);
                string seconds = _serviceBlockUnblockWatch.TotalSeconds.ToString(StringTable.GetCachedString14());
                Log.AddLine(string.Concat(StringTable.BiV(), $"{StringTable.Biv()}{seconds}{StringTable.BiW()}"), Log.Mode.most, StringTable.GetCachedString74(), null, Port);
            }
        }

        /// <summary>
        /// Needs the ack prefix plus at least two comma-separated fields after the first colon. For
        /// example, "…: 5,12" gives true and "…: 5" gives false.
        /// </summary>
        private static bool IsCmgsAck(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            string trimmed = line.Trim();
            if (!trimmed.StartsWith(StringTable.aLL(), StringComparison.OrdinalIgnoreCase)) return false;
            int colon = trimmed.IndexOf(':');
            return colon >= 0 && trimmed.Substring(colon + 1).Split(',').Length >= 2;
        }

        /// <summary>
        /// Null arguments become "" and an empty list, so handlers never receive null.
        /// </summary>
        private void EmitBlock(string? tag, List<string>? lines)
        {
            OnAtBlock?.Invoke(tag ?? "", lines ?? new List<string>());
        }

        /// <summary>
        /// A line is final when, after trimming, it equals the Fs() string or starts with either of
        /// two prefixes, compared case-insensitively.
        /// </summary>
        private bool IsFinalResult(string? line)
        {
            if (line == null) return false;
            line = line.Trim();
            if (line == StringTable.Fs()) return true;
            if (line.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase)) return true;
            if (line.StartsWith(StringTable.abp(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---------------------------------------------------------------
        // ANSWER FRESHNESS
        // ---------------------------------------------------------------
        private void StampValuesLine(string line)
        {
            // Stamps only lines that start with '+' and have a colon after index 1. For example,
            // "+ABC: 1,2" stamps "+ABC". Tags starting with either of two excluded prefixes are
            // not stamped.
            string trimmed = (line ?? "").Trim();
            if (trimmed.Length < 3 || trimmed[0] != '+') return;
            int colon = trimmed.IndexOf(':');
            if (colon <= 1) return;
            string tag = trimmed.Substring(0, colon).Trim();
            if (tag.StartsWith(StringTable.aLl(), StringComparison.OrdinalIgnoreCase) || tag.StartsWith(StringTable.aLM(), StringComparison.OrdinalIgnoreCase)) return;
            answerStamps[tag] = DateTime.UtcNow;
        }

        /// <summary>
        /// Lets responses that arrive through the network path update freshness the same way local
        /// lines do.
        /// </summary>
        public void NoteRemoteValues(IEnumerable<string> lines)
        {
            if (lines == null) return;
            foreach (string line in lines) StampValuesLine(line);
        }

        /// <summary>
        /// Returns false for a zero or negative maxAge, for a command without a tag, and for a tag
        /// never seen. Otherwise it returns true only if the last stamp is younger than maxAge.
        /// </summary>
        public bool IsAnswerFresh(string cmd, TimeSpan maxAge)
        {
            if (maxAge <= TimeSpan.Zero) return false;
            string? tag = ResolveAnswerTag(cmd);
            if (tag == null) return false;
            return answerStamps.TryGetValue(tag, out DateTime stamp) && DateTime.UtcNow - stamp < maxAge;
        }

        public static string? AnswerTagFor(string cmd) => ResolveAnswerTag(cmd);

        /// <summary>
        /// Requires the aLm prefix. Letters, digits and underscores from index 3 onward are
        /// upper-cased and abz() is put in front. For example, a command whose text from index 3 is
        /// "abc?" gives abz()+"ABC". No such character at index 3 gives null.
        /// </summary>
        private static string? ResolveAnswerTag(string cmd)
        {
            string trimmed = (cmd ?? "").Trim();
            if (!trimmed.StartsWith(StringTable.aLm(), StringComparison.OrdinalIgnoreCase)) return null;
            int end = 3;
            while (end < trimmed.Length && (char.IsLetterOrDigit(trimmed[end]) || trimmed[end] == '_')) end++;
            return end > 3 ? StringTable.abz() + trimmed.Substring(3, end - 3).ToUpperInvariant() : null;
        }

        // ---------------------------------------------------------------
        // LOG FILTERING
        // ---------------------------------------------------------------
        private static bool IsPollCommand(string? cmd)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return false;
            cmd = cmd.Trim().ToUpperInvariant();
            return cmd == StringTable.aIf()
                || cmd == StringTable.GetCachedString297()
                || cmd == StringTable.aIG()
                || cmd == StringTable.aIg()
                || cmd == StringTable.GetCachedString303();
        }

        /// <summary>
        /// Blank lines and the Fs() line count as answers to any command. Otherwise the command is
        /// upper-cased, its first two characters are dropped if it starts with abZ(), and trailing
        /// '?' are removed. The line must then start with that key plus the GetCachedString90
        /// separator.
        /// </summary>
        private static bool IsAnswerForCommand(string cmd, string? line)
        {
            string trimmed = (line ?? "").Trim();
            if (trimmed.Length == 0 || trimmed == StringTable.Fs()) return true;
            string key = cmd.Trim().ToUpperInvariant();
            if (key.StartsWith(StringTable.abZ(), StringComparison.Ordinal)) key = key.Substring(2);
            key = key.TrimEnd('?');
            return key.Length > 0 && trimmed.StartsWith(key + StringTable.GetCachedString90(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-poll commands and lines that do not answer the poll are always logged. A poll answer
        /// is logged only while its counter is 1, i.e. the first poll since the reset; a missing
        /// counter means no logging.
        /// </summary>
        private bool ShouldLogResponse(string? cmd, string line)
        {
            if (!IsPollCommand(cmd)) return true;
            if (!IsAnswerForCommand(cmd!, line)) return true;
            return commandLogCounts.TryGetValue(cmd!.Trim().ToUpperInvariant(), out int count) && count <= 1;
        }

        /// <summary>
        /// AddOrUpdate returns the new count, so only the first send of each poll command since the
        /// last reset returns true.
        /// </summary>
        private bool ShouldLogCommand(string cmd)
        {
            if (!IsPollCommand(cmd)) return true;
            string key = cmd.Trim().ToUpperInvariant();
            return commandLogCounts.AddOrUpdate(key, 1, (_, count) => count + 1) == 1;
        }

        private void ResetCommandLogCounts()
        {
            commandLogCounts.Clear();
        }

        /// <summary>
        /// Accepts only a non-empty, even-length, all-hex string. For example, "0A1f" gives true,
        /// and "ABC" (odd length) gives false.
        /// </summary>
        private static bool IsHexPayload(string line)
        {
            if (line.Length < 2 || line.Length % 2 != 0) return false;
            foreach (char c in line)
            {
                if (!Uri.IsHexDigit(c)) return false;
            }
            return true;
        }

        /// <summary>
        /// Never suppresses a negative ISSI or a known subscriber. For an unknown ISSI, it
        /// suppresses when the sender equals aLN() or the payload starts with aBV().
        /// </summary>
        private static bool ShouldSuppressSds(string sender, int issi, string payload)
        {
            if (issi < 0) return false;
            if (Subscriber.GetSubscriberFromIssi(issi) != null) return false;
            if (sender == StringTable.aLN()) return true;
            return payload.StartsWith(StringTable.aBV(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first two comma fields after the first colon, the second with quotes
        /// stripped and passed to TetraId.Number. A missing colon or fewer than two fields gives
        /// ("", -1).
        /// </summary>
        private static (string, int) ParseSdsHeader(string line)
        {
            int colon = line.IndexOf(':');
            if (colon < 0) return ("", -1);
            string[] parts = line.Substring(colon + 1).Split(',');
            if (parts.Length < 2) return ("", -1);
            return (parts[0].Trim(), TetraId.Number(parts[1].Trim().Trim('"')));
        }

        /// <summary>
        /// Holds a header line until the next line arrives. If that line is hex, header and payload
        /// are logged together, or dropped together when suppressed. Any other line first flushes
        /// the header alone, so no header is lost.
        /// </summary>
        private void LogIncomingLine(string line)
        {
            // A filtered poll answer still flushes a held header before returning.
            if (!ShouldLogResponse(lastSentCommand, line))
            {
                FlushPendingHeader();
                return;
            }
            if (line.StartsWith(StringTable.aLn(), StringComparison.OrdinalIgnoreCase))
            {
                FlushPendingHeader();
                var (sender, issi) = ParseSdsHeader(line);
                pendingHeaderSender = sender;
                pendingHeaderIssi = issi;
                pendingHeaderLine = line;
                return;
            }
            string? header = pendingHeaderLine;
            if (header != null && IsHexPayload(line))
            {
                string sender = pendingHeaderSender;
                int issi = pendingHeaderIssi;
                pendingHeaderLine = null;
                pendingHeaderSender = "";
                pendingHeaderIssi = -1;
                if (ShouldSuppressSds(sender, issi, line)) return;
                Log.AddLine(header, Log.Mode.all, StringTable.GetCachedString74(), StringTable.GetCachedString79(), Port);
                Log.AddLine(line, Log.Mode.all, StringTable.GetCachedString74(), StringTable.GetCachedString79(), Port);
            }
            else
            {
                FlushPendingHeader();
                Log.AddLine(line, Log.Mode.all, StringTable.GetCachedString74(), StringTable.GetCachedString79(), Port);
            }
        }

        private void FlushPendingHeader()
        {
            string? header = pendingHeaderLine;
            if (header == null) return;
            pendingHeaderLine = null;
            pendingHeaderSender = "";
            pendingHeaderIssi = -1;
            Log.AddLine(header, Log.Mode.all, StringTable.GetCachedString74(), StringTable.GetCachedString79(), Port);
        }

        // ---------------------------------------------------------------
        // RECEIVE PATH
        // ---------------------------------------------------------------
        private void OnDataReceived(object? sender, SerialDataReceivedEventArgs e)
        {
            string chunk;
            lock (_comLock)
            {
                // Reads under _comLock so the read cannot overlap a Close. A failed read drops
                // this event's data.
                try { chunk = port?.ReadExisting() ?? ""; }
                catch { return; }
            }

            if (string.IsNullOrEmpty(chunk)) return;
            ProcessChunk(chunk);
        }

        /// <summary>
        /// Any received line resets the timeout counter, so the port is reset only after five
        /// timeouts in a row with no data between them. Add fails quietly once the queue is
        /// completed or cancelled.
        /// </summary>
        private void HandleLine(string line)
        {
            Interlocked.Exchange(ref consecutiveTimeouts, 0);
            StampValuesLine(line);
            LogIncomingLine(line);
            try { inboundLines.Add(line, cts.Token); } catch { }
        }

        /// <summary>
        /// Splits on CR, LF or '&gt;' and trims each piece; empty pieces are dropped. A '&gt;' also
        /// yields the extra aLP() line, so a '&gt;' with no line break still produces a line.
        /// Example: "OK\r\n&gt;" gives "OK" then the aLP() line, with an empty buffer. The lock is
        /// held while lines are handled, which keeps their order.
        /// </summary>
        private void ProcessChunk(string chunk)
        {
            lock (rxBuffer)
            {
                rxBuffer.Append(chunk);
                while (true)
                {
                    string buffered = rxBuffer.ToString();
                    int index = buffered.IndexOfAny(new[] { '\r', '\n', '>' });
                    if (index < 0) break;
                    char separator = buffered[index];
                    string line = buffered.Substring(0, index).Trim();
                    rxBuffer.Remove(0, index + 1);
                    if (!string.IsNullOrWhiteSpace(line)) HandleLine(line);
                    if (separator == '>') HandleLine(StringTable.aLP());
                }
            }
        }

        /// <summary>
        /// A zero-byte read means the peer closed, and the loop ends. Any exception also ends it
        /// without logging. Bytes are decoded as Latin1, as on the serial path.
        /// </summary>
        private async Task ReadTcpLoopAsync(NetworkStream stream, CancellationToken token)
        {
            var buffer = new byte[4096];
            try
            {
                while (!token.IsCancellationRequested)
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false);
                    if (read <= 0) break;
                    ProcessChunk(Encoding.Latin1.GetString(buffer, 0, read));
                }
            }
            catch { }
        }

        /// <summary>
        /// Network devices only idle here until cancelled. For serial/TCP, the 200 ms take timeout
        /// lets cancellation be noticed.
        /// </summary>
        private async Task RunInboundPumpAsync()
        {
            if (isNetworkDevice)
            {
                while (!cts.IsCancellationRequested) await Task.Delay(200, cts.Token);
                return;
            }

            while (!cts.IsCancellationRequested)
            {
                string? line;
                try
                {
                    if (!inboundLines.TryTake(out line, 200, cts.Token) || line == null) continue;
                }
                catch { continue; }

                try { OnRawLineReceived?.Invoke(line); }
                catch (Exception ex)
                {
                    Log.AddLine(string.Concat("OnRawLineReceived (raise): ", ex?.ToString()), Log.Mode.most, StringTable.GetCachedString74(), StringTable.GetCachedString79(), Port);
                }
                OnAtResponseLine?.Invoke(line);
                // An acknowledgement completes and clears the message readiness source, so the
                // next SendCmgsAsync does not wait.
                if (IsCmgsAck(line)) Interlocked.Exchange(ref cmgsAckSource, null)?.TrySetResult(true);

                try
                {
                    // While a request is pending, every line goes into its list, and none reach
                    // the block branch below.
                    if (pendingTerminal != null && pendingLines != null)
                    {
                        pendingLines.Add(line);
                        // IsFinalResult ends a request even when the caller's predicate has not
                        // matched yet.
                        if (pendingTerminal(line) || IsFinalResult(line))
                        {
                            var lines = new List<string>(pendingLines);
                            var result = pendingResult;
                            string? tag = pendingAnswerTag;
                            // With no tag from the command, the first collected line that starts
                            // with abz() and contains the separator supplies the text before its
                            // first colon.
                            if (string.IsNullOrEmpty(tag))
                            {
                                foreach (string candidate in lines)
                                {
                                    if (candidate.StartsWith(StringTable.abz()) && candidate.Contains(StringTable.GetCachedString90()))
                                    {
                                        tag = candidate.Substring(0, candidate.IndexOf(':')).Trim();
                                        break;
                                    }
                                }
                            }
                            // Without a tag no block event fires, but the caller still receives
                            // the lines.
                            if (!string.IsNullOrEmpty(tag)) EmitBlock(tag, lines);
                            // The pending fields are cleared before completing the result, so the
                            // next request can set its own state. Cancelling pendingTimeoutCts
                            // makes the caller's delay end as Canceled rather than as a timeout.
                            pendingTerminal = null;
                            pendingResult = null;
                            pendingAnswerTag = null;
                            pendingBlockCmd = null;
                            pendingBlockLines = null;
                            pendingTimeoutCts?.Cancel();
                            result?.TrySetResult(lines);
                        }
                        // A matched line skips the 1 ms delay below.
                        continue;
                    }
                    // Lines are gathered under pendingBlockCmd until a final result, which is
                    // included in the emitted block.
                    if (pendingBlockCmd != null)
                    {
                        if (IsFinalResult(line))
                        {
                            pendingBlockLines?.Add(line);
                            EmitBlock(pendingBlockCmd, pendingBlockLines);
                            pendingBlockCmd = null;
                            pendingBlockLines = null;
                            continue;
                        }
                        pendingBlockLines?.Add(line);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Log.AddLine(string.Concat(StringTable.BiN(), ex?.ToString()), Log.Mode.all, StringTable.GetCachedString74(), null, Port);
                }
                // A short yield between lines that belong to no request.
                await Task.Delay(1, cts.Token);
            }
        }

        // ---------------------------------------------------------------
        // SEND PATH
        // ---------------------------------------------------------------
        private async Task RunOutboundWriterAsync()
        {
            // Network devices only idle here until cancelled, because their commands go through
            // the session client.
            if (isNetworkDevice)
            {
                while (!cts.IsCancellationRequested) await Task.Delay(200, cts.Token);
                return;
            }

            while (!cts.IsCancellationRequested)
            {
                QueuedCommand? item;
                try
                {
                    if (!sendQueue.TryTake(out item, 200, cts.Token) || item == null) continue;
                }
                catch { continue; }

                // Items whose caller already timed out are dropped unsent.
                if (item.cancelled) continue;
                string cmd = item.GetCommandText();
                try
                {
                    bool failed = false;
                    // Set before the write so replies can be checked against it for log filtering.
                    lastSentCommand = cmd;
                    if (isTcpNetwork)
                    {
                        var stream = tcpStream;
                        if (stream != null && (tcp?.Connected ?? false))
                        {
                            try
                            {
                                // The TCP path encodes ASCII plus the newline string. The serial
                                // path uses the port's Latin1 encoding.
                                byte[] data = Encoding.ASCII.GetBytes(cmd + StringTable.GetCachedString93());
                                await stream.WriteAsync(data.AsMemory(0, data.Length), cts.Token).ConfigureAwait(false);
                            }
                            catch { failed = true; }
                        }
                        else
                        {
                            failed = true;
                        }
                    }
                    else
                    {
                        lock (_comLock)
                        {
                            if (port?.IsOpen ?? false) port.Write(cmd + StringTable.GetCachedString93());
                            else failed = true;
                        }
                    }

                    // A failed write puts the item back at the queue's tail and retries after 200
                    // ms. The caller's own timeout still applies, and when it fires the cancelled
                    // flag drops the item.
                    if (failed)
                    {
                        if (!sendQueue.IsAddingCompleted) sendQueue.Add(item, cts.Token);
                        await Task.Delay(200, cts.Token);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Log.AddLine(string.Concat(StringTable.Bin(), ex.Message), Log.Mode.all, StringTable.GetCachedString74(), null, Port);
                    try { if (!sendQueue.IsAddingCompleted) sendQueue.Add(item, cts.Token); } catch { }
                }
                // A 30 ms gap between consecutive commands.
                await Task.Delay(30, cts.Token);
            }
        }

        // ---------------------------------------------------------------
        // CONNECTION MONITOR
        // ---------------------------------------------------------------
        private async Task MonitorConnectionAsync()
        {
            // Network devices: raises OnConnectionChanged on each change. While closed, it cancels
            // every waiting request of this device every two seconds.
            if (isNetworkDevice)
            {
                bool lastOpen = IsOpen;
                while (!cts.IsCancellationRequested)
                {
                    bool open = IsOpen;
                    if (open != lastOpen)
                    {
                        OnConnectionChanged?.Invoke(this, open);
                        lastOpen = open;
                    }
                    if (!open) MotorolaNetworkAwaiter.CancelAllForDevice(this);
                    await Task.Delay(2000, cts.Token);
                }
                return;
            }

            // Direct TCP: while not blocked and not connected, closes the old client and connects
            // a new one. The new client and stream are published under _comLock and a read loop is
            // started on them. A failed connect closes the client and is retried two seconds
            // later.
            if (isTcpNetwork)
            {
                bool lastOpen = false;
                while (!cts.IsCancellationRequested)
                {
                    if (!LicenseBlocked && (tcp == null || !tcp.Connected))
                    {
                        try { tcp?.Close(); } catch { }
                        var client = new TcpClient();
                        try
                        {
                            await client.ConnectAsync(tcpHost, tcpPort, cts.Token).ConfigureAwait(false);
                            var stream = client.GetStream();
                            lock (_comLock)
                            {
                                tcp = client;
                                tcpStream = stream;
                            }
                            Log.AddLine($"{StringTable.Bio()}{Id}{StringTable.BiP()}{tcpHost}{StringTable.GetCachedString90()}{tcpPort}{StringTable.GetCachedString126()}",
                                Log.Mode.minimal, StringTable.GetCachedString74(), null, null);
                            _ = Task.Run(() => ReadTcpLoopAsync(stream, cts.Token), cts.Token);
                        }
                        catch { client.Close(); }
                    }
                    bool open = IsOpen;
                    if (open != lastOpen)
                    {
                        OnConnectionChanged?.Invoke(this, open);
                        lastOpen = open;
                    }
                    await Task.Delay(2000, cts.Token);
                }
                return;
            }

            // Serial: with the port open and five timeouts in a row, logs, resets the counter and
            // closes the port. The same pass then reopens it, so handlers see a change to true
            // only if the reopen succeeds.
            bool wasOpen = IsOpen;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    if (IsOpen && Volatile.Read(ref consecutiveTimeouts) >= MaxConsecutiveTimeouts)
                    {
                        Log.AddLine($"{Port}{StringTable.BiQ()}{MaxConsecutiveTimeouts}{StringTable.Biq()}", Log.Mode.minimal,
                            StringTable.GetCachedString74(), null, Port, TimeSpan.FromMinutes(5), StringTable.BiR());
                        Interlocked.Exchange(ref consecutiveTimeouts, 0);
                        lock (_comLock)
                        {
                            try { port?.Close(); } catch { }
                        }
                        wasOpen = false;
                    }
                    // A license-blocked radio is never reopened.
                    if (!IsOpen && !LicenseBlocked) OpenPort();
                    bool open = IsOpen;
                    if (open != wasOpen)
                    {
                        OnConnectionChanged?.Invoke(this, open);
                        wasOpen = open;
                    }
                }
                catch (Exception ex)
                {
                    Log.AddLine(string.Concat(StringTable.Bir(), ex.Message), Log.Mode.all, StringTable.GetCachedString74(), null, deviceId);
                }
                await Task.Delay(2000, cts.Token);
            }
        }

        /// <summary>
        /// Blocks the radio (sets LicenseBlocked, disconnects, raises OnConnectionChanged).
        /// </summary>
        public bool BlockForLicense(string issi = "")
        {
            // The ISSI is recorded even when the radio is already blocked. The method returns
            // false in that case and true only on the first block. Once blocked, IsOpen is false
            // for every transport and no monitor reconnects.
            if (!string.IsNullOrWhiteSpace(issi)) UnlicensedIssi = issi.Trim();
            if (LicenseBlocked) return false;
            LicenseBlocked = true;
            ConnectedSince = null;
            Disconnect();
            OnConnectionChanged?.Invoke(this, false);
            return true;
        }

        // ---------------------------------------------------------
        // DISCONNECT
        // ---------------------------------------------------------
        public void Disconnect()
        {
            // Network devices send a message with this device's id through the session client,
            // without awaiting it.
            if (IsNetworkDevice)
            {
                AlarmJobs.SessionManager.Client?.SendAsync($"radio:setDev#{Id}", default);
                return;
            }
            // The TCP monitor reconnects on its next pass unless the radio is license-blocked.
            if (IsDirectTcp) { try { tcp?.Close(); } catch { }; return; }
            // Closed under _comLock. The serial monitor reopens the port on its next pass unless
            // the radio is license-blocked.
            lock (_comLock) { try { if (port?.IsOpen ?? false) port.Close(); } catch { } }
        }

        /// <summary>
        /// Holds one command for the writer. The caller sets cancelled on timeout, and the writer
        /// thread reads it, so the field is volatile.
        /// </summary>
        private sealed class QueuedCommand
        {
            private readonly string commandText;
            public volatile bool cancelled;

            public QueuedCommand(string command) => commandText = command;

            public string GetCommandText() => commandText;
        }

        /// <summary>
        /// The numeric values are fixed (0, 1, 5, 6). Other values can still be cast, and
        /// AiModeDisplay shows them as numbers.
        /// </summary>
        public enum Mode { TMO = 0, DMO = 1, DM_GATEWAY = 5, DM_REPEATER = 6 }
    }
}
