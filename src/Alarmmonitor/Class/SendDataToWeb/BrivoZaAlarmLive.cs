/*
 * Keeps a long-lived server-sent event subscription to the BrivoZa portal and turns each received
 * alarm into a local alarm. Start launches RunLoop once as background work. RunLoop waits while
 * live mode is off, otherwise opens a streaming GET and collects prefixed lines until a blank line
 * completes one JSON payload. HandleMessage parses that payload and passes it to Process, then
 * rebroadcasts the raw JSON to clients when this instance is the server. Process shares the static
 * Seen dictionary to drop repeated alarm Ids, maps the alarm to FullAlarmData, and shows, logs,
 * plays audio or raises it depending on the evaluated outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Alarmmonitor.Class.Alarm;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Live alarm stream from the BrivoZa portal (Mercure Server-Sent Events).
    /// The connection is opened again after it drops.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class BrivoZaAlarmLive
    {
        private const string Hub = "https://brivoza.de/.well-known/mercure";
        /// <summary>
        /// One client serves every reconnect; with the infinite timeout, only the
        /// CancellationTokenSource in RunLoop can end a request that hangs.
        /// </summary>
        private static readonly HttpClient Http = AlarmJobs.UserAgentProvider.AddUserAgent(new HttpClient
        {
            // SSE is a long-lived connection: no response timeout, rely on cancellation
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        });
        /// <summary>
        /// Maps an alarm Id to the UTC time it was first processed; TryAdd lets only the first
        /// arrival of an Id go on.
        /// </summary>
        private static readonly ConcurrentDictionary<long, DateTime> Seen = new();

        /// <summary>Live is enabled only with server settings and AccessKey</summary>
        private static bool LiveEnabled =>
            Settings.UseBrivoZa
                && Settings.BrivoZaLiveAlarm
                && !string.IsNullOrWhiteSpace(Settings.BrivoZaAccessKey)
                && Settings.BrivoZaAccessKey != Localization.StringTable.GetCachedString14()
                && !(Settings.UseServerClient && Settings.Client);

        /// <summary>
        /// Starts the connection loop, which reconnects after the connection drops.
        /// </summary>
        private static int Started;
        public static void Start()
        {
            // Exchange returns the previous value, so only the first call sees 0 and starts the
            // loop; later calls return at once.
            if (Interlocked.Exchange(ref Started, 1) == 1) return;
            // RunLoop has no exit path of its own, so this background work runs for the life of
            // the process.
            BackgroundWork.Run(
                Localization.StringTable.aNT(),
                () => RunLoop(),
                Localization.StringTable.GetCachedString77(),
                Localization.StringTable.aBH(),
                Localization.StringTable.aNt());
        }

        /// <summary>
        /// Api key: the first 32 hex characters of SHA-256(secret + raw access key).
        /// </summary>
        private static string HashAccessKey(string accessKey)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // The string-table prefix is joined in front of the access key before hashing, so the
            // raw key is never part of the request.
            var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Localization.StringTable.aNU() + accessKey));
            // SHA-256 gives 32 bytes, which is 64 hex characters, so Substring(0, 32) always has
            // enough input; ToHexString returns upper case, and lowering it keeps the topic
            // stable.
            return Convert.ToHexString(hash).ToLowerInvariant().Substring(0, 32);
        }
        private static async Task RunLoop()
        {
            // Remembers which state (disabled, connected, error) was logged last, so each state is
            // logged once per change and not on every pass.
            var lastState = Localization.StringTable.GetCachedString20();
            while (true)
            {
                try
                {
                    // LiveEnabled is evaluated again on each pass, so changed settings take effect
                    // within one 30-second wait or at the next reconnect.
                    if (!LiveEnabled)
                    {
                        if (lastState != Localization.StringTable.GK())
                        {
                            lastState = Localization.StringTable.GK();
                            Log.AddLine(Settings.UseServerClient && Settings.Client ? Localization.StringTable.BKu() : Localization.StringTable.BKU(), Log.Mode.most, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.BKV(), Localization.StringTable.aNt());
                        }
                        // Polls the settings every 30 seconds; continue skips the 5-second pause
                        // at the bottom.
                        await Task.Delay(TimeSpan.FromSeconds(30.0));
                        continue;
                    }
                    var akey = Settings.BrivoZaAccessKey;
                    // The topic carries the hashed key, escaped with EscapeDataString because it
                    // is embedded in the query.
                    var topic = Localization.StringTable.BKv() + Uri.EscapeDataString(
                        Localization.StringTable.BKW() + HashAccessKey(akey) + Localization.StringTable.BKw());
                    using var req = new HttpRequestMessage(HttpMethod.Get, topic);
                    req.Headers.Accept.ParseAdd(Localization.StringTable.BKX());
                    using var cts = new CancellationTokenSource();
                    // This first five-minute limit covers connecting and waiting for response
                    // headers.
                    cts.CancelAfter(TimeSpan.FromMinutes(5.0));
                    using HttpResponseMessage res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    // A non-success status throws, is logged once by the catch below, and the loop
                    // retries after the 5-second pause.
                    res.EnsureSuccessStatusCode();
                    // The connected state is logged only after a successful status, so a failed
                    // attempt never reports a connection.
                    if (lastState != Localization.StringTable.Gk())
                    {
                        lastState = Localization.StringTable.Gk();
                        Log.AddLine(Localization.StringTable.BKx(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.BKV(), Localization.StringTable.aNt());
                    }
                    // ResponseHeadersRead in SendAsync lets the body be read as events arrive
                    // instead of buffering an endless response.
                    using var stream = await res.Content.ReadAsStreamAsync(cts.Token);
                    using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                    // Collects the payload lines of the event being read; it is created for each
                    // connection, so a partial event is dropped on reconnect.
                    var data = new System.Text.StringBuilder();
                    // The 5-minute window also covers the request and is renewed after headers and
                    // the success check; a stream that sends nothing for 5 minutes is cancelled,
                    // the loop catches it and reconnects.
                    cts.CancelAfter(TimeSpan.FromMinutes(5.0));

                    string? line;
                    // ReadLineAsync returns null when the server closes the stream, and
                    // cancellation throws; either way the loop pauses and reconnects.
                    while ((line = await reader.ReadLineAsync(cts.Token)) != null)
                    {
                        // Any line, including comments or keep-alives, restarts the five-minute
                        // idle limit.
                        cts.CancelAfter(TimeSpan.FromMinutes(5.0));
                        if (line.StartsWith(Localization.StringTable.BKY(), StringComparison.Ordinal))
                        {
                            // The first five characters are dropped and the rest trimmed; several
                            // such lines in one event are joined with newlines. Lines without the
                            // prefix are ignored.
                            data.AppendLine(line.Substring(5).Trim());
                        }
                        else if (line.Length == 0 && data.Length > 0)
                        {
                            // A blank line ends an event. Example: "<prefix> {"id":7}" then ""
                            // gives the json {"id":7}, which goes to HandleMessage.
                            var json = data.ToString().Trim();
                            data.Clear();
                            // HandleMessage runs on this loop, so the next line is read only after
                            // it returns; an exception from Process ends the connection and leads
                            // to a reconnect.
                            if (json.Length > 0) HandleMessage(json);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Repeated failures log only the first error until another state has been
                    // logged.
                    if (lastState != Localization.StringTable.BKy())
                    {
                        lastState = Localization.StringTable.BKy();
                        Log.AddLine($"{Localization.StringTable.BKZ()}{e.Message}{Localization.StringTable.BKz()}", Log.Mode.most, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.BKV(), Localization.StringTable.aNt());
                    }
                }
                // Short pause before reconnecting so that unavailable hub does not flood the log
                await Task.Delay(TimeSpan.FromSeconds(5.0));
            }
        }
        private static void HandleMessage(string json)
        {
            PortalAlarm? alarm = null;
            try
            {
                // Deserialize returns null for the JSON literal null; a parse error leaves alarm
                // null after logging.
                alarm = JsonSerializer.Deserialize<PortalAlarm>(json);
            }
            catch (Exception ex)
            {
                Log.AddLine($"{Localization.StringTable.aNu()}{ex.Message}", Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.aNV(), Localization.StringTable.aNt());
            }
            // A JSON object without "id" gets the default 0 and is dropped here.
            if (alarm == null || alarm.Id <= 0) return;
            // Process returns false only for an Id already in Seen, so a repeated event is not
            // rebroadcast.
            if (!Process(alarm, Localization.StringTable.aNv())) return;
            if (Settings.UseServerClient && Settings.Server)
            {
                // The original JSON text is forwarded, UTF-8 and Base64 encoded after the prefix,
                // not the mapped FullAlarmData.
                Form.FormMonitor.TryBroadcast(Localization.StringTable.aNW() + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)));
            }
        }

        /// <summary>Converts PortalAlarm and forwards it to the central alarm queue</summary>
        public static bool Process(PortalAlarm alarm, string weg)
        {
            // The Id is recorded before any check, so an alarm later dropped for missing groups or
            // outcome None is still ignored if it arrives again within 12 hours.
            if (!Seen.TryAdd(alarm.Id, DateTime.UtcNow)) return false;
            // Clean up expired entries from recent alarm deduplication (12h) so that
            // the dictionary does not accumulate indefinitely over months (memory leak).
            foreach (var kv in Seen.Where(d => d.Value < DateTime.UtcNow.AddHours(-12.0)).ToList())
            {
                // ToList above takes a snapshot first, so removing entries does not change the
                // sequence being enumerated; the Id just added is never old enough to be removed.
                Seen.TryRemove(kv.Key, out _);
            }

            // Missing fields get string-table defaults; an empty Number becomes the aNw prefix
            // plus the Id, e.g. Id 4711 gives that prefix followed by "4711". Null coordinates
            // become 0.0, and the alarm time is local receipt time.
            var alarmData = new FullAlarmData
            {
                Source = FullAlarmData.AlarmSource.BrivoZa,
                Einsatznummer = string.IsNullOrWhiteSpace(alarm.Number) ? Localization.StringTable.aNw() + alarm.Id.ToString() : alarm.Number,
                Stichwort = alarm.Title ?? Localization.StringTable.GetCachedString20(),
                Bemerkung = alarm.Text ?? Localization.StringTable.GetCachedString20(),
                Ort = alarm.Address ?? Localization.StringTable.GetCachedString20(),
                Ortsteil = alarm.District ?? Localization.StringTable.GetCachedString20(),
                Strasse = alarm.Street ?? Localization.StringTable.GetCachedString20(),
                Hausnummer = alarm.Housenumber ?? Localization.StringTable.GetCachedString20(),
                Ortshinweiss = alarm.Locationnote ?? Localization.StringTable.GetCachedString20(),
                Objekt = alarm.Objekt ?? Localization.StringTable.GetCachedString20(),
                Latitude = alarm.Lat ?? 0.0,
                Longitude = alarm.Lng ?? 0.0,
                Sender = alarm.Sender ?? Localization.StringTable.pa(),
                DateTimeAlarm = DateTime.Now
            };
            // An explicit "groups": null in JSON replaces the default list with null, hence the
            // fallback.
            foreach (var group in alarm.Groups ?? new List<PortalAlarmGroup>())
            {
                var gssi = Alarmmonitor.Class.Tetra.TetraId.Number(group.Gssi ?? Localization.StringTable.GetCachedString20());
                // Groups whose converted number is zero or less are skipped; a blank Sub becomes
                // null.
                if (gssi <= 0) continue;
                alarmData.SubAdressList.Add(new SubAddress
                {
                    Gssi = gssi,
                    Sub = string.IsNullOrWhiteSpace(group.Sub) ? null : group.Sub.Trim()
                });
            }
            if (alarmData.SubAdressList.Count == 0)
            {
                // No valid group number: do not raise, only log
                Log.AddLine(Localization.StringTable.aNX() + alarmData.Stichwort + Localization.StringTable.aNx(), Log.Mode.most, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.ael(), Localization.StringTable.aNt());
                // Returns true even though nothing was raised, so HandleMessage still rebroadcasts
                // the alarm.
                return true;
            }
            var state = AlarmNotifications.AlarmStateEvaluator.EvaluateAlarm(alarmData);
            // Outcome None ends here with nothing shown or logged.
            if (state == AlarmNotifications.AlarmStateEvaluator.AlarmOutcome.None) return true;

            // Summary line for the alarm monitor only when the alarm is accepted
            var main = Localization.StringTable.GetCachedString205() + alarmData.Stichwort + Localization.StringTable.GetCachedString205() + (string.IsNullOrWhiteSpace(alarmData.Ort) ? Localization.StringTable.GetCachedString20() : Localization.StringTable.aNY() + alarmData.Ort);
            // The weg argument is passed on unchanged to the monitor list entry.
            Form.FormMonitor.AddMainListBoxStatic(main,
                Form.FormMonitor.MessageType.Callout,
                Form.FormMonitor.MessageDirection.Receive,
                alarmData.Sender, false, Localization.StringTable.GetCachedString20(), weg, Localization.StringTable.GetCachedString96(), Localization.StringTable.GetCachedString20());

            // Log entry per accepted alarm
            Log.AddLine(Form.FormMonitor.BuildLogLine(main,
                    Form.FormMonitor.MessageType.Callout,
                    Form.FormMonitor.MessageDirection.Receive,
                    alarmData.Sender),
                Log.Mode.minimal, Localization.StringTable.GetCachedString65(), null, null, default, null, Localization.StringTable.ael(), Localization.StringTable.aNt());

            // Pending alarms are shown and logged but never handed to the alarm manager.
            if (state == AlarmNotifications.AlarmStateEvaluator.AlarmOutcome.Pending)
            {
                // No alarm is raised; only play the announcement file when audible callout is enabled
                if (Settings.UseAudioCallout) AlarmJobs.AudioPlayer.Play(Settings.AudioCalloutPath);
                return true;
            }
            // BeginInvoke queues AddAlarm on the WPF UI thread and returns without waiting; with
            // no application or form instance nothing is added.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                Form.FormMonitor.GetThis()?._alarmManager.AddAlarm(alarmData));
            return true;
        }
        /// <summary>
        /// Property names must match the JSON keys given in JsonPropertyName; absent keys keep
        /// their initial values, and only Id is required by HandleMessage.
        /// </summary>
        public sealed class PortalAlarm
        {
            [JsonPropertyName("id")]
            public long Id { get; set; }

            [JsonPropertyName("number")]
            public string Number { get; set; } = Localization.StringTable.GetCachedString20();

            [JsonPropertyName("title")]
            public string Title { get; set; } = Localization.StringTable.GetCachedString20();
            [JsonPropertyName("text")]
            public string? Text { get; set; }

            [JsonPropertyName("address")]
            public string? Address { get; set; }
            [JsonPropertyName("district")]
            public string? District { get; set; }
            [JsonPropertyName("street")]
            public string? Street { get; set; }
            [JsonPropertyName("housenumber")]
            public string? Housenumber { get; set; }
            [JsonPropertyName("locationnote")]
            public string? Locationnote { get; set; }
            /// <summary>
            /// The JSON key "object" fills Objekt.
            /// </summary>
            [JsonPropertyName("object")]
            public string? Objekt { get; set; }
            /// <summary>
            /// Nullable, so a missing coordinate can be told apart from 0; Process turns null into
            /// 0.0.
            /// </summary>
            [JsonPropertyName("lat")]
            public double? Lat { get; set; }
            [JsonPropertyName("lng")]
            public double? Lng { get; set; }
            [JsonPropertyName("sender")]
            public string? Sender { get; set; }
            [JsonPropertyName("groups")]
            public List<PortalAlarmGroup> Groups { get; set; } = new List<PortalAlarmGroup>();
        }
        /// <summary>
        /// Gssi arrives as text and is converted to a number in Process; Sub is optional.
        /// </summary>
        public sealed class PortalAlarmGroup
        {
            [JsonPropertyName("gssi")]
            public string Gssi { get; set; } = Localization.StringTable.GetCachedString20();
            [JsonPropertyName("sub")]
            public string? Sub { get; set; }
        }
    }
}
