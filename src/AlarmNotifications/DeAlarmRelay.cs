/*
 * Relays alarm-id notifications to the alarm monitor: it parses incoming JSON messages, remembers
 * each alarm id it has seen, and decides whether to raise the alarm or only refresh replies. Ids
 * that are new are handled at once with showAlarm true; ids seen before are debounced by a
 * five-second timer and handled with showAlarm false. HandleAlarmAsync fetches the alarm (or takes
 * a preloaded one), drops it when it is too old, builds the monitor's alarm data and either hands
 * it to the alarm manager or updates subscriber responses. The set of seen ids is saved to a file
 * and reloaded at startup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Localization;

namespace AlarmNotifications {
    internal static class DeAlarmRelay {
        /// <summary>
        /// Needed whenever only an id is given; HandleAlarmAsync returns early while it is null
        /// unless the alarm is preloaded.
        /// </summary>
        internal static SessionClient? Client;
        /// <summary>
        /// Set by the login message in ProcessMessageAsync; alarm messages for any other user id
        /// are ignored.
        /// </summary>
        public static string? LoggedInUserId;
        /// <summary>
        /// Refreshed from FormMonitor.GetThis() on every HandleAlarmAsync call before any use.
        /// </summary>
        private static Alarmmonitor.Form.FormMonitor? formMonitor;
        /// <summary>
        /// Keyed by alarm id; a key's presence means the id was already seen, and only the keys are
        /// persisted.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SentRecord> sentRecords = new ConcurrentDictionary<string, SentRecord>();
        private static readonly string storePath = StringTable.ave();
        /// <summary>
        /// At most one pending debounce timer per alarm id.
        /// </summary>
        private static readonly ConcurrentDictionary<string, System.Threading.Timer> timers = new ConcurrentDictionary<string, System.Threading.Timer>();
        /// <summary>
        /// Used as a set of reply keys (the byte value is unused), so each reply is forwarded once;
        /// cleared whenever a new alarm id arrives.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> processedReplies = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Runs before first use of the class, so ids from the last run count as seen; the exit
        /// hook writes the current keys back.
        /// </summary>
        static DeAlarmRelay() {
            LoadEntries();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => SaveEntries();
        }

        /// <summary>
        /// Writes only the ids as a JSON list; timestamps are not stored, and write failures are
        /// swallowed.
        /// </summary>
        private static void SaveEntries() {
            try {
                System.IO.File.WriteAllText(storePath, Alarmmonitor.Class.Json.Write(sentRecords.Keys));
            }
            catch {
                // ignored
            }
        }

        private static void LoadEntries() {
            try {
                if (!System.IO.File.Exists(storePath)) {
                    return;
                }

                // A missing or null list loads nothing; both timestamps are set to load time, so a
                // later touch of these ids reports them as not new.
                var fileContent = Alarmmonitor.Class.Json.Read<List<string>>(System.IO.File.ReadAllText(storePath)) ?? new List<string>();
                var now = DateTime.Now;
                foreach (var key in fileContent) {
                    sentRecords.TryAdd(key, new SentRecord { FirstSeen = now, LastSeen = now });
                }
            }
            catch {
                // ignored
            }
        }

        /// <summary>
        /// Creates a record with equal timestamps for an unknown id, or moves LastSeen forward for
        /// a known one; the result is true only when the two timestamps are still equal, i.e. the
        /// record was just created.
        /// </summary>
        public static bool TouchEntry(string keyStr, out SentRecord state) {
            var now = DateTime.Now;
            state = sentRecords.AddOrUpdate(keyStr, _ => new SentRecord { FirstSeen = now, LastSeen = now }, (_, existing) => {
                existing.LastSeen = now;
                return existing;
            });
            return state.FirstSeen == state.LastSeen;
        }

        /// <summary>
        /// Same test as TouchEntry, but also persists the key set at once when the id is new.
        /// </summary>
        internal static bool MarkAndCheckFirst(string keyStr) {
            var now = DateTime.Now;
            var state = sentRecords.AddOrUpdate(keyStr, _ => new SentRecord { FirstSeen = now, LastSeen = now }, (_, existing) => {
                existing.LastSeen = now;
                return existing;
            });

            var isNew = state.FirstSeen == state.LastSeen;
            if (isNew) {
                SaveEntries();
            }

            return isNew;
        }

        /// <summary>
        /// Any pending timer for this id is cancelled first, so repeated notifications restart the
        /// five-second wait.
        /// </summary>
        private static void ScheduleAlarmProcessing(string keyStr, bool showAlarm) {
            var cKey = keyStr;
            if (timers.TryRemove(cKey, out var cVar)) {
                cVar.Dispose();
            }

            // New ids are processed immediately with the alarm shown; the task is started without
            // waiting for it.
            if (showAlarm) {
                ProcessAlarmIdAsync(cKey, true);
            }
            else {
                // One-shot timer: fires once after five seconds (period infinite), then logs any
                // failure and removes its entry.
                timers[cKey] = new System.Threading.Timer(async _ => {
                    try {
                        await ProcessAlarmIdAsync(cKey, false);
                    }
                    catch (Exception ex) {
                        Alarmmonitor.Class.Log.AddLine(FormatLogLine(StringTable.Bry() + cKey + StringTable.pk() + ex.Message), Alarmmonitor.Class.Log.Mode.most, StringTable.GetCachedString65(), null, null, default, null, StringTable.BrZ(), StringTable.avh());
                    }
                    finally {
                        timers.TryRemove(cKey, out var _);
                    }
                }, null, TimeSpan.FromSeconds(5), System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        private static string FormatLogLine(string hml) => Alarmmonitor.Form.FormMonitor.BuildLogLine(StringTable.avF() + hml, Alarmmonitor.Form.FormMonitor.MessageType.System, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, StringTable.GetCachedString20());

        /// <summary>
        /// Non-empty values always become eight asterisks, whatever their length; null or empty
        /// gives the fallback string.
        /// </summary>
        private static string MaskValue(string? value) => string.IsNullOrEmpty(value) ? StringTable.GetCachedString20() : new string('*', 8);

        /// <summary>
        /// Id-only entry point; the alarm is fetched through Client.
        /// </summary>
        public static async Task ProcessAlarmIdAsync(string alarmId, bool showAlarm) {
            await HandleAlarmAsync(alarmId, showAlarm, null, false);
        }

        /// <summary>
        /// Entry point for an alarm already in hand; it skips the client check and the broadcast.
        /// </summary>
        public static async Task ProcessAlarmAsync(Alarmmonitor.Class.DE_Alarm.Root alarmRoot, bool showAlarm) {
            await HandleAlarmAsync(alarmRoot.id, showAlarm, alarmRoot, true);
        }

        /// <summary>
        /// Any exception in the steps below is caught at the end and logged with the alarm id.
        /// </summary>
        private static async Task HandleAlarmAsync(string alarmId, bool showAlarm, Alarmmonitor.Class.DE_Alarm.Root? preloadedAlarm, bool preloaded) {
            try {
                if (!preloaded && Client == null) {
                    return;
                }

                formMonitor = Alarmmonitor.Form.FormMonitor.GetThis();

                var preloadedAlarmRoot = preloadedAlarm;
                // A preloaded alarm wins; otherwise Client is non-null here because of the check
                // above.
                var alarmRoot = preloadedAlarmRoot ?? await Client!.FindRecentAlarmIdsAsync<Alarmmonitor.Class.DE_Alarm.Root>(alarmId);
                // A sent value of 0 means there is no send time, so the alarm is not handled.
                if (alarmRoot == null || alarmRoot.sent == 0) {
                    return;
                }

                // Only fetched alarms are broadcast: the alarm is serialized to JSON, UTF-8
                // encoded as Base64 and appended to the id; broadcast errors are logged and do not
                // stop processing.
                if (!preloaded) {
                    try {
                        var json = Alarmmonitor.Class.Json.Write(alarmRoot);
                        var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
                        var msg = $"{StringTable.Bhw()}{alarmRoot.id}{StringTable.GetCachedString159()}{base64}";
                        Alarmmonitor.Form.FormMonitor.TryBroadcast(msg);
                    } catch (Exception ex) {
                        Alarmmonitor.Class.Log.AddLine(FormatLogLine(StringTable.BpJ() + ex.Message), Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString65(), null, null, default, null, StringTable.Bpj(), StringTable.avh());
                    }
                }

                // Unix seconds are turned into local time; for example, an alarm sent 45 minutes
                // ago is older than 30 minutes and only logged.
                var sentTimestamp = DateTimeOffset.FromUnixTimeSeconds(alarmRoot.sent).LocalDateTime;
                if (DateTime.Now - sentTimestamp > TimeSpan.FromMinutes(30)) {
                    Alarmmonitor.Class.Log.AddLine(FormatLogLine($"{StringTable.BpK()}{alarmId}{StringTable.Bpk()}{sentTimestamp}{StringTable.GetCachedString126()}"), Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString65(), null, null, default, null, StringTable.Bpj(), StringTable.avh());
                    return;
                }

                // The German description text is parsed into keyword, description, place, street
                // and remarks; leading commas and spaces are trimmed first.
                var fullAlarmText = alarmRoot.languages?.de?.description ?? StringTable.GetCachedString20();
                fullAlarmText = fullAlarmText.TrimStart(',', ' ');
                var alarm = Alarmmonitor.Class.Alarm.FullAlarmData.ConvertP8GRTextToServerData(fullAlarmText, alarmRoot.id);
                var keyword = alarm.Stichwort;
                var description = alarm.Meldebild;
                var city = alarm.Ort;
                var street = alarm.Strasse;
                var remarks = alarm.Bemerkung;
                var senderName = alarmRoot.sending_organization?.name ?? StringTable.GetCachedString20();
                var address = alarmRoot.location?.address ?? StringTable.GetCachedString20();
                var eventCode = alarmRoot.event_code ?? StringTable.GetCachedString20();
                var missionId = alarmRoot.mission_id ?? StringTable.GetCachedString20();
                var id = alarmRoot.id ?? StringTable.GetCachedString20();
                alarm.DeAlarmIds.Add(id);
                alarm.Source = Alarmmonitor.Class.Alarm.FullAlarmData.AlarmSource.DE_ALARM;
                alarm.Sender = senderName;
                alarm.DateTimeAlarm = sentTimestamp;
                alarm.Einsatznummer = missionId;
                alarm.SoSi = false;
                // A missing geohash becomes the fallback string, which DecodeGeohash turns into
                // null coordinates when blank or not decodable.
                var (latitude, longitude) = DecodeGeohash(alarmRoot.location?.geohash ?? StringTable.GetCachedString20());
                alarm.Latitude = latitude;
                alarm.Longitude = longitude;
                var recipientAddress = alarmRoot.recipients?.group?.address ?? StringTable.GetCachedString20();
                // Drops the first seven characters; for example, a 12-character address yields its
                // last 5 characters, and shorter than 8 gives the fallback.
                var gssi = recipientAddress.Length >= 8 ? recipientAddress.Substring(7) : StringTable.GetCachedString20();
                // Only the first sub-group is used.
                var subGroup = (alarmRoot.recipients?.group?.sub_groups?.Count ?? 0) > 0 ? alarmRoot.recipients.group.sub_groups[0] : StringTable.GetCachedString20();
                var responses = alarmRoot.responses;

                var prefix = showAlarm ? StringTable.Bpl() : StringTable.BpL();
                Alarmmonitor.Class.Log.AddLine(FormatLogLine(prefix + $"{StringTable.BpM()}{alarmRoot.id}{StringTable.Bpm()}{gssi}{StringTable.BpN()}{subGroup}{StringTable.Bpn()}{eventCode}{StringTable.BpO()}{missionId}{StringTable.Bpo()}{id}{StringTable.BpP()}{senderName}{StringTable.Bpp()}{address}{StringTable.BpQ()}{keyword}{StringTable.Bpq()}{description}"), Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString65(), null, null, default, null, StringTable.Bpj(), StringTable.avh());

                // A non-numeric gssi makes IsSubGroupAlarmed throw, which ends up in the catch at
                // the end of this method.
                if (showAlarm && IsSubGroupAlarmed(gssi, subGroup)) {
                    // Alarms are passed on only with the setting on or a debugger attached.
                    if (!Alarmmonitor.Class.Settings.UseDeAlarmUseAlarms && !System.Diagnostics.Debugger.IsAttached) {
                        return;
                    }

                    var callout = new Alarmmonitor.Class.Alarm.CallOut.AlarmtextParser(alarm);
                    var listAlarms = callout.Parse();
                    // AddAlarm runs on the WPF dispatcher thread; after an alarm is raised no
                    // responses are processed.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => formMonitor?._alarmManager.AddAlarm(alarm));
                    return;
                }

                if (responses == null) {
                    return;
                }

                // Responses are forwarded only with this setting on.
                if (!Alarmmonitor.Class.Settings.UseDeAlarmUseResponse) {
                    return;
                }

                foreach (var response in responses) {
                    if (response?.replies == null) {
                        continue;
                    }

                    // Only replies with one of two statuses pass; the first status maps to one
                    // status type, every other to the second.
                    foreach (var reply in response.replies.Where(q => q != null && (q.status == StringTable.BpI() || q.status == StringTable.Bpi()))) {
                        var statusType = reply.status == StringTable.BpI() ? StringTable.acB() : StringTable.amu();
                        var sentUnix = reply.sent;
                        var sentReplyTimestamp = DateTimeOffset.FromUnixTimeSeconds(sentUnix).LocalDateTime;
                        // Alarm id, recipient, send time and status make the de-duplication key,
                        // so the same reply seen on later fetches is skipped.
                        var key = $"{id}{StringTable.GetCachedString159()}{response.recipient_id}{StringTable.GetCachedString159()}{sentUnix}{StringTable.GetCachedString159()}{reply.status}";
                        if (!processedReplies.TryAdd(key, 0)) {
                            continue;
                        }

                        // Every subscriber whose dealarm_userid equals the recipient gets the
                        // response; an empty recipient matches none.
                        foreach (var subscriber in Alarmmonitor.Class.Tetra.Subscriber.SubscriberList) {
                            if (!string.IsNullOrEmpty(response.recipient_id) && response.recipient_id == subscriber.dealarm_userid) {
                                // The async lambda runs on the dispatcher; Unwrap waits for
                                // ChangeResponse itself, not just its start.
                                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () => await (formMonitor?.ChangeResponse(subscriber._Issi, statusType, StringTable.GetCachedString20(), true, sentReplyTimestamp, StringTable.GetCachedString20()) ?? Task.CompletedTask)).Task.Unwrap();
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Alarmmonitor.Class.Log.AddLine(FormatLogLine(StringTable.BpR() + alarmId + StringTable.pk() + ex.Message), Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString65(), null, null, default, null, StringTable.Bpj(), StringTable.avh());
            }
        }

        /// <summary>
        /// Decodes a geohash into the centre of its cell, or (null, null) for blank input or a
        /// character not in the StringTable.avf() alphabet.
        /// </summary>
        private static (double? Latitude, double? Longitude) DecodeGeohash(string geohash) {
            if (string.IsNullOrWhiteSpace(geohash)) {
                return (null, null);
            }

            // Each decoded bit halves one interval; bits alternate, starting with longitude.
            double latMin = -90, latMax = 90;
            double lonMin = -180, lonMax = 180;
            var isEvenBit = true;
            var text = geohash.ToLowerInvariant();

            foreach (var ch in text) {
                // Each character's index supplies five bits, read from mask 16 down to 1.
                var index = StringTable.avf().IndexOf(ch);
                if (index < 0) {
                    return (null, null);
                }

                for (var mask = 16; mask != 0; mask >>= 1) {
                    if (isEvenBit) {
                        var lonMid = (lonMin + lonMax) / 2;
                        // For example, a first index of 16 sets the top bit, so longitude narrows
                        // to 0 through 180.
                        if ((index & mask) != 0) {
                            lonMin = lonMid;
                        } else {
                            lonMax = lonMid;
                        }
                    } else {
                        var latMid = (latMin + latMax) / 2;
                        if ((index & mask) != 0) {
                            latMin = latMid;
                        } else {
                            latMax = latMid;
                        }
                    }

                    isEvenBit = !isEvenBit;
                }
            }

            // Midpoints of the final intervals; more characters give a smaller cell.
            return ((latMin + latMax) / 2, (lonMin + lonMax) / 2);
        }

        /// <summary>
        /// The first entry matching both GSSI and sub-group decides; no match returns false.
        /// </summary>
        private static bool IsSubGroupAlarmed(string message, string subGroup) {
            Alarmmonitor.Class.Log.AddLine(StringTable.avG() + message + StringTable.avg() + subGroup, Alarmmonitor.Class.Log.Mode.most, StringTable.GetCachedString65(), null, null, default, null, StringTable.avH(), StringTable.avh());
            string subGroupS;
            foreach (var sub in Alarmmonitor.Class.Tetra.SubGroups.SubGroupsList) {
                if (sub._GSSI != Convert.ToInt32(message) || sub._SubGroup != subGroup) {
                    continue;
                }

                // Mode 0 marks the group alarmed without showing it, 1 marks and shows, 2 clears
                // the mark; other values change nothing.
                switch (sub._ShowAlarm) {
                    case 0:
                        sub._IsAlarmed = true;
                        return false;
                    case 1:
                        subGroupS = sub._NameSubGroup;
                        sub._IsAlarmed = true;
                        return true;
                    case 2:
                        sub._IsAlarmed = false;
                        return false;
                    default:
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Both times are equal only on creation, which TouchEntry and MarkAndCheckFirst use to
        /// detect a new id.
        /// </summary>
        public sealed class SentRecord {
            public DateTime FirstSeen;
            public DateTime LastSeen;
        }

        /// <summary>
        /// Dispatches one JSON message by its type field; JSON errors are logged together with the
        /// raw text.
        /// </summary>
        internal static async Task ProcessMessageAsync(string json) {
            try {
                var jsonNode = System.Text.Json.Nodes.JsonNode.Parse(json);
                if (jsonNode == null) {
                    Alarmmonitor.Class.Log.AddLine(FormatLogLine(StringTable.Bpr()), Alarmmonitor.Class.Log.Mode.most, StringTable.GetCachedString65(), null, null, default, null, StringTable.BpS(), StringTable.avh());
                    return;
                }

                var messageType = (string)jsonNode[StringTable.Bps()] ?? StringTable.GetCachedString20();

                // Login message: stores the user id and logs the token and secret only in masked
                // form.
                if (messageType == StringTable.BpT()) {
                    var accessToken = (string)jsonNode[StringTable.GetCachedString232()]?[StringTable.BpU()];
                    var longTimeSecret = (string)jsonNode[StringTable.GetCachedString232()]?[StringTable.Bpu()];
                    LoggedInUserId = (string)jsonNode[StringTable.GetCachedString232()]?[StringTable.BpV()];
                    Alarmmonitor.Class.Log.AddLine(FormatLogLine(StringTable.Bpv() + MaskValue(accessToken) + StringTable.BpW() + MaskValue(longTimeSecret) + StringTable.Bpw() + LoggedInUserId), Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString65(), null, null, default, null, StringTable.BpS(), StringTable.avh());
                } else if (messageType == StringTable.Bpt()) {
                    var alarmId = (string)jsonNode[StringTable.GetCachedString232()]?[StringTable.BpX()];
                    var userId = (string)jsonNode[StringTable.GetCachedString232()]?[StringTable.Bpx()];

                    // Missing ids on either side are replaced by the same fallback before the
                    // ordinal comparison.
                    if (!string.Equals(userId ?? StringTable.GetCachedString20(), LoggedInUserId ?? StringTable.GetCachedString20(), StringComparison.Ordinal)) {
                        return;
                    }

                    if (string.IsNullOrEmpty(alarmId)) {
                        return;
                    }

                    // A new id resets reply de-duplication and saves the seen ids before
                    // processing is scheduled.
                    var isNew = TouchEntry(alarmId, out var state);
                    if (isNew) {
                        processedReplies.Clear();
                        SaveEntries();
                    }

                    Alarmmonitor.Class.Log.AddLine(FormatLogLine((isNew ? StringTable.Bpy() : StringTable.BpY()) + StringTable.BpZ() + alarmId + StringTable.Bpw() + userId + StringTable.Bpz() + state.FirstSeen.ToString(StringTable.avr()) + StringTable.BQA() + state.LastSeen.ToString(StringTable.avr())), Alarmmonitor.Class.Log.Mode.most, StringTable.GetCachedString65(), null, null, default, null, StringTable.BpS(), StringTable.avh());
                    ScheduleAlarmProcessing(alarmId, isNew);
                } else {
                    // Unknown message types are only logged with the raw JSON.
                    Alarmmonitor.Class.Log.AddLine(FormatLogLine(StringTable.BQa() + messageType + Environment.NewLine + StringTable.BQB() + json), Alarmmonitor.Class.Log.Mode.most, StringTable.GetCachedString65(), null, null, default, null, StringTable.BpS(), StringTable.avh());
                }
            } catch (System.Text.Json.JsonException ex) {
                Alarmmonitor.Class.Log.AddLine(FormatLogLine(StringTable.BQb() + ex.Message + Environment.NewLine + StringTable.BQB() + json), Alarmmonitor.Class.Log.Mode.most, StringTable.GetCachedString65(), null, null, default, null, StringTable.BpS(), StringTable.avh());
            }
        }
    }
}
