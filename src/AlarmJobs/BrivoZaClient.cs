/*
 * Sends alarm, registration, key-check, position and status data to a remote web service as
 * URL-encoded form posts, and logs each outcome. SendAlarmToGroupsAsync matches every sub-address
 * of an incoming alarm against BrivoZaAlarm.alarm_list by GSSI and sub-address, and groups the
 * matches by access key. It then sends one cloned alarm per group through SendAlarmDataAsync.
 * Every public sender builds a dictionary of form fields and ends in PostFormAsync, which checks
 * connectivity, posts with the shared HttpClient and reduces the outcome to a bool. A shared
 * counter thins out the logging of successful position updates.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form;
using Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Globalization;

namespace AlarmJobs
{

    /// <summary>
    /// Holds only static members, so the HttpClient and the position counter are shared by every
    /// caller in the process.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class BrivoZaClient
    {
        private const string FilemakerUrl = "https://brivoza.de/api";
        /// <summary>
        /// Successful position updates are logged only when their running count is a multiple of
        /// this value, e.g. the 50th, 100th and 150th.
        /// </summary>
        private const int PositionLogInterval = 50;

        #region BrivoZa

        /// <summary>
        /// One client serves every request and has a 20-second timeout. A request that times out
        /// raises an exception, which PostFormAsync catches and turns into false.
        /// </summary>
        private static HttpClient httpClient = UserAgentProvider.AddUserAgent(new HttpClient()
        {
            Timeout = TimeSpan.FromSeconds(20)
        });

        /// <summary>
        /// Returns true only for a success status code. Being offline, a non-success status and any
        /// exception each write a log line and return false, so callers never see an exception from
        /// the HTTP call. The source label picks the log wording and selects the thinned logging
        /// for position updates.
        /// </summary>
        private static async Task<bool> PostFormAsync(string endpoint, Dictionary<string, string> form, string source)
        {
            // When no connection is reported, the request is skipped entirely and only a log line
            // is written.
            if (!Internet.IsAvailable())
            {
                Log.AddLine(StringTable.BMi(),
                    Log.Mode.most,
                    StringTable.GetCachedString77(),
                    null, null, default,
                    null,
                    StringTable.BMJ(),
                    "BrivoZaNotificaton");
                return false;
            }

            try
            {
                // The URL is a fixed base string plus the endpoint that is passed in. The using
                // block disposes the response on every path out of it.
                using (var response = await httpClient.PostAsync(StringTable.BMj() + endpoint, new FormUrlEncodedContent(form)))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var body = await response.Content.ReadAsStringAsync();
                        // The "acceskey" field is left out of the logged form data. Every other
                        // field is written as its key, a separator and its value.
                        var sentData = string.Join(", ", form
                            .Where(kv => kv.Key != "acceskey")
                            .Select(kv => kv.Key + StringTable.agI() + kv.Value));

                        Log.AddLine($"{source}{StringTable.BMK()}{(int)response.StatusCode}{StringTable.OU()}{body}{StringTable.GetCachedString94()}{StringTable.BMk()}{sentData}",
                            Log.Mode.most,
                            StringTable.GetCachedString77(),
                            null, null, default,
                            null,
                            StringTable.BMJ(),
                            "BrivoZaNotificaton");
                        return false;
                    }

                    // Position updates take this branch. They count successes and log only every
                    // PositionLogInterval-th one, and they return without the regular success line
                    // below.
                    if (source == StringTable.BML())
                    {
                        // AddOrUpdate starts the count at 1 and increments it atomically, so
                        // concurrent position posts do not lose counts. The count is never reset.
                        var count = counter.AddOrUpdate(source, 1, (key, value) => value + 1);
                        if (count % PositionLogInterval == 0)
                        {
                            Log.AddLine($"{source}{StringTable.BMl()}{count}{StringTable.BMM()}",
                                Log.Mode.all,
                                StringTable.GetCachedString77(),
                                null, null, default,
                                null,
                                StringTable.BMJ(),
                                "BrivoZaNotificaton");
                        }
                        return true;
                    }

                    // Every other source logs each successful post.
                    Log.AddLine(source + StringTable.BMm(),
                        Log.Mode.all,
                        StringTable.GetCachedString77(),
                        null, null, default,
                        null,
                        StringTable.BMJ(),
                        "BrivoZaNotificaton");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged, including timeouts and connection failures.
                Log.AddLine(Convert.ToString(ex),
                    Log.Mode.most,
                    StringTable.GetCachedString77(),
                    null, null, default,
                    null,
                    StringTable.BMJ(),
                    "BrivoZaNotificaton");
                return false;
            }
        }

        /// <summary>
        /// Returns at once when UseBrivoZa is off. Each alarm sub-address is tested against the
        /// list in order, and the first entry with a non-blank key, an equal GSSI and a matching
        /// sub-address claims it. For example, two sub-addresses claimed by entries that share one
        /// key produce a single group and a single post.
        /// </summary>
        public static async Task SendAlarmToGroupsAsync(FullAlarmData alarm, bool isUpdate = false, IReadOnlyCollection<string> aenderungen = null)
        {
            if (!Alarmmonitor.Class.Settings.UseBrivoZa) return;

            // Copied into a list because the sub-addresses are walked twice, once to match them
            // and once to log the ones left unmatched.
            var adressen = alarm.SubAdressList.ToList();


            var matches = new List<AlarmGroup>();
            var usedSubAddresses = new HashSet<SubAddress>();

            foreach (var sub in adressen)
            {

                foreach (var ap in BrivoZaAlarm.alarm_list)
                {
                    if (string.IsNullOrWhiteSpace(ap._acceskey))
                        continue;

                    if (ap._gssi != sub.Gssi)
                        continue;

                    // An entry matches when any of its sub-address strings equals
                    // StringTable.Fe(), or equals the StringTable.hk() prefix followed by this
                    // alarm's Sub.
                    bool subMatch =
                        ap.subadress.Any(s => s == StringTable.Fe() || s == StringTable.hk() + sub.Sub);

                    if (!subMatch)
                        continue;

                    string Acceskey = ap._acceskey;

                    // vorhandene Struktur für diesen Acceskey holen / anlegen
                    var row = matches.FirstOrDefault(x => x.AccessKey == Acceskey);
                    if (row == null)
                    {
                        row = new AlarmGroup(Acceskey, ap._name);
                        matches.Add(row);
                    }

                    // The stored sub-address combines the entry's GSSI with the alarm's Sub.
                    row.SubAddresses.Add(new SubAddress(ap._gssi, sub.Sub));
                    usedSubAddresses.Add(sub);
                    break; // erster AcceskeyProAdresse Match gewinnt
                }
            }

            // Logs each sub-address that no entry claimed. The alarm is still sent to every group
            // that did match.
            foreach (var sub in adressen)
            {
                if (usedSubAddresses.Contains(sub))
                    continue;

                Log.AddLine(FormMonitor.BuildLogLine($"keine Adresse für an Gssi {sub.Gssi} Sub '{sub.Sub}' hinterlegt" + StringTable.BMf(),
                        FormMonitor.MessageType.System,
                        FormMonitor.MessageDirection.Send,
                        ""),
                    Log.Mode.minimal,
                    StringTable.GetCachedString77(),
                    null, null, default,
                    null,
                    "Brivoza",
                    "BrivoZaNotificaton");
            }


            // Groups are sent one after another and each send is awaited. A failed send only
            // changes that group's log text and does not stop the later groups.
            foreach (var row in matches)
            {
                // SubAdressList is reassigned on the clone rather than on alarm, so each group's
                // post carries only its own sub-addresses.
                var fullalarmdata = alarm.Clone();
                fullalarmdata.SubAdressList = row.SubAddresses;

                var sent = await SendAlarmDataAsync(row.AccessKey, fullalarmdata, isUpdate, aenderungen);

                var modeText = isUpdate ? "Änderung" : "Alarm";
                var cachsub = string.Join(", ", row.SubAddresses.Select(s => StringTable.hk() + s.Sub));

                var logText = $"{modeText}{StringTable.GetString5243()}{row.GroupName}{StringTable.GetCachedString284()}{cachsub}{StringTable.BMh()}";
                var okText = sent ? "erfolgreich gesendet" : "nicht gesendet";
                Log.AddLine(FormMonitor.BuildLogLine(logText + StringTable.GetCachedString211() + okText,
                         FormMonitor.MessageType.System,
                         FormMonitor.MessageDirection.Send,
                         ""),
                     Log.Mode.most,
                     StringTable.GetCachedString77(),
                     null,
                     null,
                     default,
                     null,
                     "Brivoza",
                     "BrivoZaNotificaton");

                // When GetThis returns null, the monitor list entry is skipped and only the log
                // line above remains.
                FormMonitor.GetThis()?.AddMainListBox(
                    logText,
                    FormMonitor.MessageType.System,
                    FormMonitor.MessageDirection.Send,
                    "",
                    false,
                    "",
                    StringTable.pa(),
                    okText,
                    "");
            }

        }

        /// <summary>
        /// Runs on the thread pool. It builds the form from the fixed fields plus any optional
        /// ones, logs the form without the key, and returns the result of PostFormAsync.
        /// </summary>
        public static Task<bool> SendAlarmDataAsync(string accessKey, FullAlarmData alarm, bool isUpdate = false, IReadOnlyCollection<string> aenderungen = null)
        {
            return Task.Run(async () =>
            {
                // A null access key is sent as an empty string. The SoSi flag chooses between two
                // StringTable values for its field.
                var form = new FormValues
                {
                    Values = new Dictionary<string, string>
                    {
                        ["action"] = StringTable.oJ(),
                        ["acceskey"] = accessKey ?? string.Empty,
                        [StringTable.BKr()] = alarm.SoSi ? StringTable.wD() : StringTable.wF()
                    }
                };

                // Fields that are null, empty or whitespace are left out of the form entirely
                // rather than sent empty.
                SetIfNotEmpty(StringTable.aHD(), alarm.Einsatznummer, ref form);
                SetIfNotEmpty(StringTable.BKq(), alarm.Stichwort, ref form);
                SetIfNotEmpty(StringTable.BKR(), alarm.Meldebild, ref form);
                SetIfNotEmpty(StringTable.aNO(), alarm.Ort, ref form);
                SetIfNotEmpty(StringTable.aNo(), alarm.Ortsteil, ref form);
                SetIfNotEmpty(StringTable.aNP(), alarm.Strasse, ref form);
                SetIfNotEmpty(StringTable.aNp(), alarm.Hausnummer, ref form);
                SetIfNotEmpty(StringTable.aNQ(), alarm.Ortshinweiss, ref form);
                SetIfNotEmpty(StringTable.aNq(), alarm.Objekt, ref form);
                SetIfNotEmpty(StringTable.aNR(), alarm.Bemerkung, ref form);

                // Invariant culture keeps the decimal separator a dot, e.g. "51.5", even when the
                // machine uses a German locale.
                if (alarm.Latitude.HasValue) form.Values["latitude"] = alarm.Latitude.Value.ToString(CultureInfo.InvariantCulture);
                if (alarm.Longitude.HasValue) form.Values["longitude"] = alarm.Longitude.Value.ToString(CultureInfo.InvariantCulture);
                if (alarm.Resource != null && alarm.Resource.Any()) form.Values[StringTable.Brp()] = string.Join(", ", alarm.Resource);

                var gssiList = new List<string>();
                var subList = new List<string>();
                // Only sub-addresses with a GSSI above zero are sent. The two lists stay
                // index-aligned, with a null Sub sent as empty. Example: (123,"A"), (0,"B"),
                // (456,null) give the GSSIs 123 and 456 and the subs "A" and "".
                foreach (var sub in alarm.SubAdressList)
                {
                    if (sub.Gssi > 0)
                    {
                        gssiList.Add(sub.Gssi.ToString(CultureInfo.InvariantCulture));
                        subList.Add(sub.Sub ?? string.Empty);
                    }
                }

                // When no GSSI is above zero, both fields are omitted.
                if (gssiList.Count > 0)
                {
                    form.Values[StringTable.BKo()] = string.Join(StringTable.GetCachedString19(), gssiList);
                    form.Values[StringTable.BKP()] = string.Join(StringTable.GetCachedString19(), subList);
                }

                // An update adds a marker field and, when any are given, the joined list of
                // changes. A non-update never sends the changes, even when some are passed.
                if (isUpdate)
                {
                    form.Values[StringTable.BrQ()] = StringTable.GetCachedString310();
                    if (aenderungen != null && aenderungen.Count > 0)
                        form.Values[StringTable.Brq()] = string.Join(StringTable.GetCachedString19(), aenderungen);
                }

                Log.AddLine(StringTable.BrR() + string.Join(", ", form.Values
                        .Where(kv => kv.Key != "acceskey")
                        .Select(kv => kv.Key + StringTable.agI() + kv.Value)),
                    Log.Mode.most,
                    StringTable.GetCachedString77(),
                    null, null, default,
                    null,
                    StringTable.BNn(),
                    "BrivoZaNotificaton");

                // The source label is StringTable.Brr() for updates and "Alarm" otherwise, which
                // picks the success wording in PostFormAsync.
                return await PostFormAsync(StringTable.BrP(), form.Values, isUpdate ? StringTable.Brr() : "Alarm");
            });
        }

        /// <summary>
        /// Returns false without posting when the setting is off or the key fails
        /// IsUsableUserAgent. Otherwise it posts the "update_status" action with the operator name,
        /// and adds "sig" and "sigtxt" only when they are non-blank.
        /// </summary>
        public static Task<bool> RegisterAccessKeyAsync(string accessKey, string operatorName, string displayName = null, string description = null)
        {
            return Task.Run(async () =>
            {
                // Only registration checks the UseBrivoZa setting; the other requests check
                // just the key.
                if (!Alarmmonitor.Class.Settings.UseBrivoZa || !UserAgentProvider.IsUsableUserAgent(accessKey))
                    return false;

                var data = new Dictionary<string, string>
                {
                    ["action"] = "update_status",
                    ["acceskey"] = accessKey,
                    [StringTable.anV()] = operatorName ?? string.Empty
                };

                if (!string.IsNullOrWhiteSpace(displayName)) data["sig"] = displayName;
                if (!string.IsNullOrWhiteSpace(description)) data["sigtxt"] = description;


                return await PostFormAsync(StringTable.BrT(), data, StringTable.Brt());
            });
        }

        /// <summary>
        /// Posts the "set_gps" action with the user name as cursor_text but without coordinates.
        /// Its own source label keeps it out of the thinned position logging.
        /// </summary>
        public static Task<bool> CheckAccessKeyAsync(string accessKey, string operatorName, string userName)
        {
            return Task.Run(async () =>
            {
                if (!UserAgentProvider.IsUsableUserAgent(accessKey))
                    return false;

                var data = new Dictionary<string, string>
                {
                    ["action"] = "set_gps",
                    ["acceskey"] = accessKey,
                    ["cursor_text"] = userName ?? string.Empty,
                    [StringTable.anV()] = operatorName ?? string.Empty
                };


                return await PostFormAsync(StringTable.BrT(), data, StringTable.Bru());
            });
        }

        /// <summary>
        /// Coordinates are formatted with invariant culture. The StringTable.BML() source label
        /// routes successes into the counted, thinned logging in PostFormAsync.
        /// </summary>
        public static Task<bool> UpdatePositionAsync(string accessKey, double latitude, double longitude, string operatorName)
        {
            return Task.Run(async () =>
            {
                if (!UserAgentProvider.IsUsableUserAgent(accessKey))
                    return false;

                var data = new Dictionary<string, string>
                {
                    ["action"] = "set_gps",
                    ["acceskey"] = accessKey,
                    ["cursor_text"] = operatorName ?? string.Empty,
                    ["latitude"] = latitude.ToString(CultureInfo.InvariantCulture),
                    ["longitude"] = longitude.ToString(CultureInfo.InvariantCulture)
                };

                return await PostFormAsync(StringTable.BrT(), data, StringTable.BML());
            });
        }

        /// <summary>
        /// Uses the access key configured in settings rather than a parameter, and returns false
        /// when that key fails IsUsableUserAgent.
        /// </summary>
        public static Task<bool> CheckStatusAsync(string userName, string operatorName)
        {
            return Task.Run(async () =>
            {
                if (!UserAgentProvider.IsUsableUserAgent(Alarmmonitor.Class.Settings.BrivoZaAccessKey))
                    return false;

                var data = new Dictionary<string, string>
                {
                    ["action"] = "get_webreq",
                    ["acceskey"] = Alarmmonitor.Class.Settings.BrivoZaAccessKey,
                    [StringTable.aDn()] = userName ?? string.Empty,
                    [StringTable.BKR()] = operatorName ?? string.Empty
                };

                return await PostFormAsync(StringTable.BrP(), data, StringTable.GetCachedString201());
            });
        }


        /// <summary>
        /// Keyed by source label. Only the position-update source is ever counted.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> counter = new ConcurrentDictionary<string, long>();

        /// <summary>
        /// Wraps the form dictionary. Because Dictionary is a reference type, the writes made by
        /// SetIfNotEmpty land in the same dictionary that is posted.
        /// </summary>
        private struct FormValues
        {
            public Dictionary<string, string> Values;
        }

        /// <summary>
        /// A null, empty or whitespace value leaves the key absent instead of overwriting or adding
        /// it.
        /// </summary>
        private static void SetIfNotEmpty(string key, string wert, ref FormValues form)
        {
            if (!string.IsNullOrWhiteSpace(wert)) form.Values[key] = wert;
        }

        /// <summary>
        /// One instance per distinct access key. SubAddresses collects every sub-address claimed by
        /// entries with that key and becomes the sub-address list of the clone sent for the group.
        /// </summary>
        private sealed class AlarmGroup
        {
            public string AccessKey { get; }
            public string GroupName { get; }
            public List<SubAddress> SubAddresses { get; } = new List<SubAddress>();

            public AlarmGroup(string accessKey, string groupName)
            {
                AccessKey = accessKey;
                GroupName = groupName;
            }
        }
        #endregion
    }
}
