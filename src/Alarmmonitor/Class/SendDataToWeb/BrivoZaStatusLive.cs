/*
 * Keeps local subscriber statuses in step with a remote status portal through two background loops
 * started once by Start. Listen holds one long-lived HTTP response open, applies its "data:" lines
 * as they arrive, and switches between the hub URL and the snapshot URL after each failure or
 * cancellation. PollLoop fetches the full snapshot every 60 seconds, and that fetch also yields
 * the server clock offset. Both paths end in ApplyCore, run on the WPF dispatcher when one exists,
 * which filters entries by per-key timestamps and refreshes subscribers and screens once per
 * batch.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.Tetra;
using AlarmJobs;
using Localization;

using System.Security.Cryptography;
using System.Text;

namespace Alarmmonitor.Class.SendDataToWeb
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class BrivoZaStatusLive
    {
        private const string StreamUrl = "https://brivoza.de/api/sync/status-stream.php";
        private const string SnapshotUrl = "https://brivoza.de/api/sync/status.php";

        /// <summary>
        /// Used while _online is true; its query carries Fp of the access key wrapped in two
        /// StringTable fragments, not the raw key.
        /// </summary>
        private const string ObservedMercureHubPath = "https://brivoza.de/.well-known/mercure";

        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Infinite timeout because the stream response stays open; it ends only by cancellation,
        /// by the server closing it, or by an "event:" line.
        /// </summary>
        private static readonly HttpClient Http = UserAgentProvider.AddUserAgent(new HttpClient { Timeout = Timeout.InfiniteTimeSpan });
        /// <summary>
        /// One-shot snapshot requests; a 30-second timeout surfaces as an exception that Poll
        /// catches and logs.
        /// </summary>
        private static readonly HttpClient ShortHttp = UserAgentProvider.AddUserAgent(new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

        private static int _started;
        /// <summary>
        /// Chooses the URL for the next Listen attempt (true means hub, false means snapshot) and
        /// is flipped after every failure or cancellation, so attempts alternate.
        /// </summary>
        private static bool _online = true;
        /// <summary>
        /// Requires the setting on, a non-blank key, and a key different from the value
        /// StringTable.GetCachedString14 returns.
        /// </summary>
        public static bool Enabled => Settings.UseBrivoZa && !string.IsNullOrWhiteSpace(Settings.BrivoZaAccessKey) && Settings.BrivoZaAccessKey != StringTable.GetCachedString14();
        /// <summary>
        /// True once "verbunden" has been logged for the current connection; reset on cancellation
        /// or failure, and it also gates Poll's fallback message.
        /// </summary>
        private static bool _statusLogged;
        /// <summary>
        /// Last message passed to L, so identical consecutive messages are dropped.
        /// </summary>
        private static string _lastStatusLogged = "";
        private static string _lastConnectErrorLogged = "";
        /// <summary>
        /// Taken from the last "authorization:" stream line and sent as a header on later hub
        /// requests; empty means no header.
        /// </summary>
        private static string _mercureAuth = "";
        /// <summary>
        /// Consecutive failed attempts, reset once a response status succeeds; it drives the
        /// back-off in Listen.
        /// </summary>
        private static int _errorCount;
        /// <summary>
        /// Token source of the open request, so CancelStream can drop it from Poll; null between
        /// attempts.
        /// </summary>
        private static CancellationTokenSource? _responseCts;
        /// <summary>
        /// Last timestamp string applied per key (ordinal, case-sensitive); a missing timestamp is
        /// stored as "".
        /// </summary>
        private static readonly Dictionary<string, string> LastTimestampPerKey = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds key + "#" + reason, compared case-insensitively, so each combination is logged
        /// once per process run.
        /// </summary>
        private static readonly HashSet<string> MissingKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Local time minus server time from the last snapshot. Example: local 12:00:05 and server
        /// "now" 12:00:00 give +5 s, so portal time 11:59:58 becomes 12:00:03.
        /// </summary>
        private static TimeSpan _clockOffset = TimeSpan.Zero;
        private static bool _clockOffsetKnown;
        /// <summary>
        /// Set to 1 while a Poll runs, so a second Poll started by Listen or PollLoop returns at
        /// once.
        /// </summary>
        private static int _pollBusy;
        /// <summary>
        /// Set by Listen after connecting; the next Poll consumes it and then skips the fallback
        /// message and the cancel.
        /// </summary>
        private static int _connectPoll;
        /// <summary>
        /// Until the first successful snapshot, entries are set directly instead of going through
        /// StatusChangeProcessor.Apply.
        /// </summary>
        private static bool _initialSnapshotApplied;

        /// <summary>
        /// One portal entry with short JSON names: Key is matched against Subscriber.BrivoZaKey,
        /// Status is a code for ValueFromCode, and Timestamp is parsed with the invariant culture.
        /// </summary>
        public sealed class PortalStatus
        {
            [JsonPropertyName("k")] public string Key { get; set; } = "";
            [JsonPropertyName("s")] public string Status { get; set; } = "";
            [JsonPropertyName("t")] public string? Timestamp { get; set; }
        }

        private sealed class SyncResponse2
        {
            [JsonPropertyName("success")] public bool Success { get; set; }
            [JsonPropertyName("error")] public string? Error { get; set; }
            /// <summary>
            /// Server time string that Poll uses to compute _clockOffset.
            /// </summary>
            [JsonPropertyName("now")] public string? ServerNow { get; set; }
            [JsonPropertyName("entries")] public List<PortalStatus>? Entries { get; set; }
        }

        /// <summary>
        /// Prefixes and logs a message unless it equals the previous one, so the 15-second waiting
        /// loops in Listen log their reason only once.
        /// </summary>
        private static void L(string m)
        {
            if (_lastStatusLogged == m) return;
            _lastStatusLogged = m;
            Log.AddLine("Dashboard-Status-Sync: " + m, Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.anp(), StringTable.aOa());
        }

        /// <summary>
        /// Hashes a fixed prefix plus s with SHA-256 over UTF-8 and keeps the first 32 lowercase
        /// hex characters, which is 16 bytes.
        /// </summary>
        private static string Fp(string s)
        {
            using var d = SHA256.Create();
            var h = d.ComputeHash(Encoding.UTF8.GetBytes("brivoza:" + s));
            return Convert.ToHexString(h).ToLowerInvariant()[..32];
        }

        public static void Start()
        {
            // Only the first call starts the loops; every later call returns here.
            if (Interlocked.Exchange(ref _started, 1) != 0) return;

            BackgroundWork.Run("DashboardStatusSync-SSE", Listen, StringTable.GetCachedString77(), StringTable.aBH(), StringTable.aOa());
            BackgroundWork.Run("DashboardStatusSync-Poll", PollLoop, StringTable.GetCachedString77(), StringTable.aBH(), StringTable.aOa());
        }

        // ------------------------------------------------------------- SSE stream

        private static async Task Listen()
        {
            while (true)
            {
                // While disabled or offline, the reason is checked again every 15 seconds without
                // connecting.
                if (Enabled == false) { L(Settings.UseBrivoZa == false ? "deaktiviert" : "kein BrivoZa-Key"); await Task.Delay(TimeSpan.FromSeconds(15)); continue; }
                if (Internet.IsAvailable() == false) { L("kein Internet"); await Task.Delay(TimeSpan.FromSeconds(15)); continue; }
                // Cleared so the same waiting reason is logged again after a connection has
                // existed.
                _lastStatusLogged = "";

                // A new source for each attempt, disposed at the end of the iteration.
                using var cts = new CancellationTokenSource();
                _responseCts = cts;
                try
                {
                    // The hub gets the hashed key; the snapshot fallback gets the escaped raw key.
                    string url = _online
                        ? ObservedMercureHubPath + "?authorization=" + Uri.EscapeDataString(StringTable.BKW() + Fp(Settings.BrivoZaAccessKey) + StringTable.BLe())
                        : SnapshotUrl + "?authorization=" + Uri.EscapeDataString(Settings.BrivoZaAccessKey);
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    if (_online && _mercureAuth.Length > 0) request.Headers.TryAddWithoutValidation("Authorization", _mercureAuth);
                    // ResponseHeadersRead returns once the headers arrive, so the endless body can
                    // be read line by line. A failing status throws in EnsureSuccessStatusCode and
                    // counts as an error.
                    using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    response.EnsureSuccessStatusCode();
                    _errorCount = 0;
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var reader = new StreamReader(stream);
                    if (_statusLogged == false) { _statusLogged = true; Log.AddLine("Dashboard-Status-Sync: verbunden (" + (_online ? "Mercure" : "Snapshot") + ")", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.BKV(), StringTable.aOa()); }
                    // Flag set first, then an immediate fire-and-forget Poll fetches whatever
                    // changed while the stream was down.
                    _connectPoll = 1;
                    _ = Poll();
                    string? line;
                    // A null line means the server closed the stream; with no exception, _online
                    // is unchanged and the same URL is retried after 1 s.
                    while ((line = await reader.ReadLineAsync(cts.Token)) is not null)
                    {
                        // JSON starts at index 6, one character past "data:"; authorization values
                        // start after the 14-character prefix; an "event:" line ends this
                        // connection.
                        if (line.StartsWith("data:", StringComparison.Ordinal)) ApplyPortalJson(line[6..]);
                        else if (line.StartsWith("authorization:", StringComparison.Ordinal)) _mercureAuth = line[14..].Trim();
                        else if (line.StartsWith("event:", StringComparison.Ordinal)) break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation here comes from CancelStream; the reset makes the next
                    // connection log "verbunden" again, and the URL switches without raising
                    // _errorCount.
                    _statusLogged = false;
                    _online = !_online;
                }
                catch (Exception ex)
                {
                    // While connected, the drop is logged once as an interruption; otherwise L
                    // logs the attempt's error, and identical repeats are dropped.
                    _errorCount++;
                    if (_statusLogged)
                    {
                        Log.AddLine("Dashboard-Status-Sync: Verbindung unterbrochen: " + ex.Message, Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.BKV(), StringTable.aOa());
                        _statusLogged = false;
                        _lastStatusLogged = "";
                    }
                    else
                    {
                        L((_online ? "Mercure: " : "Snapshot: ") + ex.Message);
                    }

                    _online = !_online;
                }
                finally
                {
                    // Cleared so CancelStream between attempts does nothing; the source is
                    // disposed after this block.
                    _responseCts = null;
                }

                // Back-off: one failure gives 3 s, two give 6 s, five or more give 15 s; after a
                // clean end the delay is 1 s.
                await Task.Delay(_errorCount == 0 ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(Math.Min(15, _errorCount * 3)));
            }
        }

        /// <summary>
        /// Exceptions are swallowed, for example when Listen has already disposed the source.
        /// </summary>
        private static void CancelStream()
        {
            try { _responseCts?.Cancel(); }
            catch { }
        }

        // ------------------------------------------------------------ snapshot fallback

        private static async Task PollLoop()
        {
            // Runs even while the stream is open; the 60-second delay applies whether or not a
            // poll ran.
            while (true)
            {
                if (Enabled && Internet.IsAvailable())
                    await Poll();
                await Task.Delay(Interval);
            }
        }

        private static async Task Poll()
        {
            // The flag is consumed before the busy check, so it is cleared even when this call
            // then returns early.
            bool afterConnect = Interlocked.Exchange(ref _connectPoll, 0) == 1;
            if (Interlocked.Exchange(ref _pollBusy, 1) == 1) return;
            try
            {
                string snapshotUrl = SnapshotUrl + "?authorization=" + Uri.EscapeDataString(Settings.BrivoZaAccessKey);
                // A failing status does not throw here; the body is parsed either way.
                using var response = await ShortHttp.GetAsync(snapshotUrl);
                string body = await response.Content.ReadAsStringAsync();
                SyncResponse2? envelope = null;
                try { envelope = Json.Read<SyncResponse2>(body); } catch { }
                if (envelope is null || envelope.Success == false)
                {
                    // The error text comes from the envelope, then from a raw "error" property,
                    // then from the status. Example: 503 with an HTML body gives "HTTP 503".
                    var err = envelope?.Error ?? "";
                    if (string.IsNullOrWhiteSpace(err))
                    {
                        try
                        {
                            using var d = JsonDocument.Parse(body);
                            if (d.RootElement.TryGetProperty("error", out var e)) err = e.GetString() ?? "";
                        }
                        catch { }
                    }
                    if (string.IsNullOrWhiteSpace(err)) err = "HTTP " + ((int)response.StatusCode);
                    LogConnectError(err);
                    return;
                }

                // Cleared so the next error is logged even if it repeats the previous one.
                _lastConnectErrorLogged = "";

                // An unparsable "now" leaves the previous offset in place.
                if (DateTime.TryParse(envelope.ServerNow, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var nowPortal))
                {
                    _clockOffset = DateTime.Now - nowPortal;
                    _clockOffsetKnown = true;
                }

                int updated = await ApplyPortalStatusesAsync(envelope.Entries ?? [], _initialSnapshotApplied);

                bool firstPoll = !_initialSnapshotApplied;
                _initialSnapshotApplied = true;
                // A later regular poll that still applies entries the stream had not already
                // recorded logs the fallback and cancels the stream, which flips _online.
                if (!firstPoll && !afterConnect && updated > 0 && _statusLogged)
                {
                    Log.AddLine("Dashboard-Status-Sync: synchronisiert via " + (_online ? "Mercure" : "Snapshot") + StringTable.BLD() + (_online ? "Snapshot" : "Mercure") + " als Fallback", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.BLd(), StringTable.aOa());
                    CancelStream();
                }
            }
            catch (Exception ex)
            {
                LogConnectError(ex.Message);
            }
            finally { Interlocked.Exchange(ref _pollBusy, 0); }
        }

        private static void LogConnectError(string message)
        {
            if (_lastConnectErrorLogged == message) return;
            _lastConnectErrorLogged = message;
            Log.AddLine(StringTable.aOC() + message, Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.aOc(), StringTable.aOa());
        }

        /// <summary>
        /// Invalid JSON or an empty list is ignored; otherwise entries are applied as live updates
        /// without awaiting.
        /// </summary>
        private static void ApplyPortalJson(string json)
        {
            List<PortalStatus>? entries;
            try { entries = Json.Read<List<PortalStatus>>(json); }
            catch { return; }
            if (entries is null || entries.Count == 0) return;
            _ = ApplyPortalStatusesAsync(entries, true);
        }

        /// <summary>
        /// Runs on the caller's thread; the live path is used only after the first snapshot.
        /// </summary>
        public static int ApplyPortalStatuses(List<PortalStatus> entries)
        {
            return ApplyCore(entries, _initialSnapshotApplied);
        }

        /// <summary>
        /// Runs ApplyCore on the dispatcher thread when an Application exists, otherwise inline.
        /// Exceptions are logged and yield 0, so the awaiting Poll does not fault.
        /// </summary>
        private static Task<int> ApplyPortalStatusesAsync(List<PortalStatus> entries, bool liveUpdate)
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return Task.FromResult(ApplyCore(entries, liveUpdate));

            var tcs = new TaskCompletionSource<int>();
            dispatcher.BeginInvoke(() =>
            {
                try { tcs.SetResult(ApplyCore(entries, liveUpdate)); }
                catch (Exception ex)
                {
                    Log.AddLine("Live-Monitor: Alarm/Status-Uebernahme fehlgeschlagen: " + ex.Message, Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.BkR(), StringTable.aOa());
                    tcs.SetResult(0);
                }
            });
            return tcs.Task;
        }

        private static void UnknownKeyLog(string key, string reason)
        {
            if (MissingKeys.Add(key + "#" + reason) == false) return;
            Log.AddLine("Dashboard-Status-Sync: " + key + " - " + reason, Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.anS(), StringTable.aOa());
        }

        /// <summary>
        /// Empty or unparsable timestamps, and any timestamp read before the offset is known, map
        /// to the current local time.
        /// </summary>
        private static DateTime ConvertPortalTime(string? portalTs)
        {
            if (_clockOffsetKnown && DateTime.TryParse(portalTs, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var t))
                return t + _clockOffset;
            return DateTime.Now;
        }

        private static int ApplyCore(List<PortalStatus> entries, bool liveUpdate)
        {
            int changed = 0;
            foreach (var entry in entries)
            {
                if (string.IsNullOrWhiteSpace(entry.Key) || string.IsNullOrWhiteSpace(entry.Status)) continue;

                string portalTs = entry.Timestamp ?? "";
                // Only an identical timestamp string is skipped here; an older one is caught later
                // by the time comparison.
                if (LastTimestampPerKey.TryGetValue(entry.Key, out var lastTs) && lastTs == portalTs) continue;

                Subscriber? subscriber = Subscriber.SubscriberList.FirstOrDefault(s => s.BrivoZaKey == entry.Key);
                if (subscriber is null)
                {
                    UnknownKeyLog(entry.Key, "Key unbekannt (keinem Tetra-Teilnehmer zugeordnet) - bitte in Tetra zuweisen");
                    continue;
                }
                // Stored only for known keys, so an unknown key is checked again on every entry
                // until it is assigned.
                LastTimestampPerKey[entry.Key] = portalTs;

                if (subscriber.ProcessIncomingData == false)
                {
                    UnknownKeyLog(subscriber.DisplayName.Length > 0 ? subscriber.DisplayName : entry.Key,
                        "zugeordnet, aber Datenverarbeitung ist in Tetra deaktiviert");
                    continue;
                }

                DateTime convertedTs = ConvertPortalTime(portalTs);

                // Entries older than the stored status time are ignored. Example: stored 12:00:03
                // and converted 12:00:01 are skipped.
                if (subscriber._StatusTimeStamp != null && convertedTs < subscriber._StatusTimeStamp) continue;

                int desiredValue = StatusChangeProcessor.ValueFromCode(entry.Status);
                // An unchanged value only refreshes the time, but it still counts, so screens are
                // refreshed.
                if (subscriber._StatusValue == desiredValue)
                {
                    subscriber._StatusTimeStamp = convertedTs;
                    changed++;
                    continue;
                }

                if (!liveUpdate)
                {
                    // During the initial snapshot the value is set directly; ShouldProcess is
                    // called for a positive ISSI, and its result is not used.
                    if (subscriber._Issi > 0) StatusChangeProcessor.ShouldProcess(subscriber._Issi, desiredValue);
                    subscriber._StatusValue = desiredValue;
                    subscriber._StatusTimeStamp = convertedTs;
                    changed++;
                }
                else
                {
                    StatusChangeProcessor.Apply(subscriber, desiredValue, false, StringTable.pa(), false, entry.Status);
                    subscriber._StatusTimeStamp = convertedTs;
                    changed++;
                }
            }

            // Availability, the stored user list and both screens are refreshed once per batch,
            // and only when something changed.
            if (changed > 0)
            {
                Subscriber.ChangeAvailability();
                Subscriber.WriteUser();
                StatusScreen.ChangeStatus(false);
                ScreenAlarmmonitor.ChangeStatus();
            }
            return changed;
        }
    }
}
