/*
 * Keeps subscriber statuses in step with responses from a web portal, using two background loops
 * that share one apply path. One loop keeps a streaming HTTP request open and reads it line by
 * line. It passes each data line to the JSON handler, remembers the last event id for reconnects,
 * and starts a full list fetch on every connect. The other loop fetches the full list at a fixed
 * interval. Both paths end in ApplyResponses on the UI dispatcher. The server clock from the fetch
 * reply sets an offset that converts portal timestamps to local time. Start must be called to
 * launch the loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlarmJobs;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.Tetra;
using Localization;

namespace Alarmmonitor.Class.SendDataToWeb;

/// <summary>
/// Holt die Rückmeldungen live vom Portal.
///
/// Ein Stream-Listener hört auf die Ereignisse des Portals und stößt bei Verbindung
/// einen Abruf der Rückmeldeliste an; jedes empfangene Ereignis wird direkt übernommen.
/// Zusätzlich fragt ein Poll-Loop die Liste regelmäßig ab. Die vom Portal gelieferte
/// Uhrzeit wird gegen die lokale Uhr verrechnet.
/// </summary>
[SupportedOSPlatform("windows")]
public static class BrivoZaResponsesLive
{
    private const string
       ResponsesUrl = "https://brivoza.de/api/sync/alarm-responses.php",
       MercureUrl = "https://brivoza.de/.well-known/mercure";

    /// <summary>
    /// Set to 1 by the first Start call through Interlocked.Exchange, so the two loops are launched
    /// only once.
    /// </summary>
    private static int started;

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// No timeout, because the stream request stays open as long as the server keeps sending; list
    /// fetches use the 30-second client below.
    /// </summary>
    private static readonly HttpClient StreamClient = UserAgentProvider.AddUserAgent(new HttpClient { Timeout = Timeout.InfiniteTimeSpan });
    private static readonly HttpClient RequestClient = UserAgentProvider.AddUserAgent(new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
    /// <summary>
    /// Last event id read from the stream; once non-empty it is sent as a request header on each
    /// reconnect.
    /// </summary>
    private static string lastEventId = StringTable.GetCachedString20();
    private static bool streamConnected;
    /// <summary>
    /// Consecutive stream failures; reset on each successful connect and used for the reconnect
    /// backoff.
    /// </summary>
    private static int failureCount;
    private static bool hasServerClockOffset;
    /// <summary>
    /// Guard flag so that stream-triggered and polled fetches never overlap; a call made while one
    /// runs returns at once.
    /// </summary>
    private static int fetchRunning;
    /// <summary>
    /// Stays false until the first fetch that carries an alarm has been applied; that first batch
    /// is applied as non-live, so statuses are set directly instead of being processed as changes.
    /// </summary>
    private static bool initialLoadDone;
    private static string lastStatusMessage = StringTable.GetCachedString20();
    private static TimeSpan serverClockOffset = TimeSpan.Zero;

    /// <summary>
    /// Maps each subscriber key to the alarm id and timestamp signature last applied, so the same
    /// entry arriving from both stream and poll is applied once.
    /// </summary>
    private static readonly Dictionary<string, string> lastSeenByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Each name and reason pair is logged only once, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> loggedSkips = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rückmeldung des Portals. Die JSON-Schlüssel sind Kurzcodes (k/a/s/t).
    /// </summary>
    public sealed class PortalResponse
    {
        [JsonPropertyName("k")] public string Key { get; set; } = StringTable.GetCachedString20();
        [JsonPropertyName("a")] public int AlarmId { get; set; }
        [JsonPropertyName("s")] public string Status { get; set; } = StringTable.GetCachedString20();
        [JsonPropertyName("t")] public string Timestamp { get; set; }
    }

    public static bool Enabled
       => Settings.UseBrivoZa
       && !string.IsNullOrWhiteSpace(Settings.BrivoZaAccessKey)
       && Settings.BrivoZaAccessKey != StringTable.GetCachedString14();

    private static void LogStatus(string message)
    {
        // Suppresses repeats of the same status line; callers reset this field so that the same
        // message can be logged again after a state change.
        if (lastStatusMessage == message) return;
        lastStatusMessage = message;
        Log.AddLine(StringTable.anP() + message, Log.Mode.most, StringTable.GetCachedString77());
    }

    private static string HashKey(string key)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(StringTable.aNU() + key));
        // SHA-256 over a prefix plus the key, as lowercase hex cut to its first 32 of 64
        // characters.
        return Convert.ToHexString(hash).ToLowerInvariant()[..32];
    }

    public static void Start()
    {
        if (Interlocked.Exchange(ref started, 1) == 1) return;
        BackgroundWork.Run(StringTable.anq(), ListenStreamAsync, StringTable.GetCachedString77());
        BackgroundWork.Run(StringTable.anR(), PollLoopAsync, StringTable.GetCachedString77());
    }

    private static async Task ListenStreamAsync()
    {
        while (true)
        {
            if (!Enabled)
            {
                LogStatus(!Settings.UseBrivoZa ? StringTable.Bks() : StringTable.BkS());
                await Task.Delay(TimeSpan.FromSeconds(15));
                continue;
            }
            if (!Internet.IsAvailable())
            {
                LogStatus(StringTable.BkT());
                await Task.Delay(TimeSpan.FromSeconds(15));
                continue;
            }
            // Reset so that a later disabled, offline or failure message is logged again.
            lastStatusMessage = StringTable.GetCachedString20();
            using var cts = new CancellationTokenSource();
            try
            {
                // The stream URL carries the hashed key, while the list fetch sends the raw access
                // key.
                var url = StringTable.BKv() + Uri.EscapeDataString(StringTable.BKW() + HashKey(Settings.BrivoZaAccessKey) + StringTable.Bkt());
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (lastEventId.Length > 0) request.Headers.TryAddWithoutValidation(StringTable.BkU(), lastEventId);
                // ResponseHeadersRead makes SendAsync return once headers arrive instead of
                // waiting for a body that does not end.
                using var response = await StreamClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                response.EnsureSuccessStatusCode();
                failureCount = 0;
                using var stream = await response.Content.ReadAsStreamAsync();
                using var reader = new StreamReader(stream);
                // Logs only on the transition to connected, not on every reconnect cycle.
                if (!streamConnected) { Log.AddLine(StringTable.Bku(), Log.Mode.most, StringTable.GetCachedString77()); streamConnected = true; }
                // Fire-and-forget fetch to catch up on responses missed while disconnected; the
                // fetchRunning guard drops it if a poll is already running.
                _ = FetchStatusAsync();
                string line;
                while ((line = await reader.ReadLineAsync(cts.Token)) != null)
                {
                    // Text after the first 6 characters of a data line goes to the handler, and
                    // text after the first 4 characters of an id line becomes the resume id; the
                    // third prefix ends the read and leads to a reconnect.
                    if (line.StartsWith(StringTable.BkV(), StringComparison.Ordinal)) HandleEventData(line[6..]);
                    else if (line.StartsWith(StringTable.Bkv(), StringComparison.Ordinal)) lastEventId = line[4..].Trim();
                    else if (line.StartsWith(StringTable.BkW(), StringComparison.Ordinal)) break;
                }
            }
            catch (OperationCanceledException) { streamConnected = false; }
            catch (Exception ex)
            {
                // A dropped connection is logged once as a disconnect, while repeated connect
                // failures go through LogStatus deduplication.
                failureCount++;
                if (streamConnected)
                {
                    Log.AddLine(StringTable.Bkw() + ex.Message, Log.Mode.most, StringTable.GetCachedString77());
                    streamConnected = false;
                    lastStatusMessage = StringTable.GetCachedString20();
                }
                else LogStatus(StringTable.BkX() + ex.Message);
            }
            // A clean end waits 1 s; failures wait 3, 6, 9 and 12 s, then 15 s from the fifth
            // failure on (5 × 3 = 15).
            await Task.Delay(failureCount == 0 ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(Math.Min(15, failureCount * 3)));
        }
    }

    private static void HandleEventData(string data)
    {
        List<PortalResponse> responses;
        // Malformed event data is dropped silently.
        try { responses = Json.Read<List<PortalResponse>>(data); }
        catch { return; }
        if (responses == null || responses.Count == 0) return;
        // Stream events are always applied as live changes and are not awaited.
        _ = ApplyResponsesAsync(responses, true);
    }

    private static async Task PollLoopAsync()
    {
        while (true)
        {
            // Skips the fetch while disabled or offline but keeps the 60-second rhythm.
            if (Enabled && Internet.IsAvailable()) await FetchStatusAsync();
            await Task.Delay(PollInterval);
        }
    }

    private sealed class AlarmSummary
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("number")] public string Number { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; }
    }

    /// <summary>
    /// Reply of the list fetch: success flag, server time, current alarm and its response entries.
    /// </summary>
    private sealed class SyncResponse2
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("error")] public string Error { get; set; }
        [JsonPropertyName("now")] public string Now { get; set; }
        [JsonPropertyName("alarm")] public AlarmSummary Alarm { get; set; }
        [JsonPropertyName("entries")] public List<PortalResponse> Entries { get; set; }
    }

    private static async Task FetchStatusAsync()
    {
        if (Interlocked.Exchange(ref fetchRunning, 1) == 1) return;
        try
        {
            var url = StringTable.Bkr() + Uri.EscapeDataString(Settings.BrivoZaAccessKey);
            var json = await RequestClient.GetStringAsync(url);
            var result = Json.Read<SyncResponse2>(json);
            // A failed or unreadable reply leaves the offset, seen entries and initialLoadDone
            // unchanged.
            if (result == null || !result.Success) return;
            if (!string.IsNullOrWhiteSpace(result.Now) && DateTime.TryParse(result.Now, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var serverNow))
            {
                // Example: with a local time of 12:00:05 and a server time of 12:00:00 the offset
                // is +5 s, so a portal timestamp of 11:59:00 becomes 11:59:05 locally.
                serverClockOffset = DateTime.Now - serverNow;
                hasServerClockOffset = true;
            }
            // Without a current alarm the entries are ignored, and initialLoadDone stays false.
            if (result.Alarm == null) return;
            await ApplyResponsesAsync(result.Entries ?? new List<PortalResponse>(), initialLoadDone);
            initialLoadDone = true;
        }
        catch { }
        finally { Interlocked.Exchange(ref fetchRunning, 0); }
    }

    private static Task ApplyResponsesAsync(List<PortalResponse> responses, bool live)
    {
        // Without a WPF application dispatcher the responses are applied inline on the calling
        // thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            ApplyResponses(responses, live);
            return Task.CompletedTask;
        }
        // The task completes after the apply runs, even if it threw, so an awaiting fetch never
        // hangs; exceptions are only logged.
        var completion = new TaskCompletionSource<bool>();
        dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                try { ApplyResponses(responses, live); }
                catch (Exception ex) { Log.AddLine(StringTable.Bkq() + ex.Message, Log.Mode.most, StringTable.GetCachedString77()); }
            }
            finally { completion.SetResult(true); }
        }));
        return completion.Task;
    }

    private static DateTime ParseTimestamp(string value)
    {
        // Falls back to the local current time when no server offset is known yet or the value
        // does not parse.
        if (hasServerClockOffset && DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            return parsed + serverClockOffset;
        return DateTime.Now;
    }

    private static void LogSkippedOnce(string name, string reason)
    {
        if (!loggedSkips.Add(name + StringTable.GetCachedString159() + reason)) return;
        Log.AddLine(StringTable.anr() + name + StringTable.OU() + reason, Log.Mode.most, StringTable.GetCachedString77());
    }

    private static void ApplyResponses(List<PortalResponse> responses, bool live)
    {
        foreach (var response in responses)
        {
            // Entries without a key or status are ignored and are not recorded as seen.
            if (string.IsNullOrWhiteSpace(response.Key) || string.IsNullOrWhiteSpace(response.Status)) continue;
            // Example: alarm 42 with timestamp T yields "42", the separator, then T; a missing
            // timestamp contributes nothing.
            var signature = response.AlarmId.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringTable.GetCachedString159() + (response.Timestamp ?? "");
            if (lastSeenByKey.TryGetValue(response.Key, out var previous) && previous == signature) continue;
            var subscriber = Subscriber.SubscriberList.FirstOrDefault(s => s.BrivoZaKey == response.Key);
            // Unknown keys are not recorded as seen, so they are retried once a matching
            // subscriber exists.
            if (subscriber == null) { LogSkippedOnce(response.Key, StringTable.ans()); continue; }
            // Recorded before the ProcessIncomingData check, so a response skipped for that reason
            // is not reconsidered while its signature stays the same.
            lastSeenByKey[response.Key] = signature;
            if (!subscriber.ProcessIncomingData) { LogSkippedOnce(subscriber.DisplayName.Length > 0 ? subscriber.DisplayName : response.Key, StringTable.anT()); continue; }
            var value = StatusChangeProcessor.ValueFromCode(response.Status);
            // The initial load writes value and timestamp directly and passes the value to
            // ShouldProcess when _Issi is positive; live entries go through
            // StatusChangeProcessor.Apply.
            if (!live) { subscriber._StatusValue = value; subscriber._StatusTimeStamp = ParseTimestamp(response.Timestamp); if (subscriber._Issi > 0) StatusChangeProcessor.ShouldProcess(subscriber._Issi, value); }
            else StatusChangeProcessor.Apply(subscriber, value, false, StringTable.pa(), false, response.Status);
        }
        // Runs after every batch, even when every entry was skipped.
        Subscriber.ChangeAvailability();
        Subscriber.WriteUser();
        StatusScreen.ChangeStatus(false);
        ScreenAlarmmonitor.ChangeStatus();
    }
}
