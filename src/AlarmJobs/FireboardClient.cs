/*
 * Sends alarms, free-form alarm messages and vehicle status reports to a remote web service as
 * JSON over HTTP POST. It returns true only on a success status code and logs each outcome. The
 * public wrappers near the top forward to three post methods: PostAlarmAsync, PostMessageAsync and
 * PostStatusAsync. Each builds its URL from a base address, an auth key from Settings and a path,
 * then concatenates the JSON by hand from string-table fragments and values. SendAlarm parses a
 * comma-separated alarm line and shows a list-box entry in the monitor. It starts PostAlarmAsync
 * and later marks that same entry, found by its GUID, as sent or failed.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Alarmmonitor.Class.Alarm;
using Tetra = Alarmmonitor.Class.Tetra;

namespace AlarmJobs
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class FireboardClient
    {
        public static string PendingOutput;
        /// <summary>Einsatznummer of the alarm last handed to Fireboard, so the monitor posts each alarm once.</summary>
        public static string einsatznummer;

        // The callers' names for the posts below.
        public static Task<bool> SendAlarmAsync(FullAlarmData alarmData) => PostAlarmAsync(alarmData);
        /// <summary>
        /// Both HandleAlarm overloads behave like the matching SendAlarm/SendAlarmAsync members;
        /// only the name differs.
        /// </summary>
        public static Task<bool> HandleAlarm(FullAlarmData alarmData) => PostAlarmAsync(alarmData);
        /// <summary>
        /// Returns once the line is parsed and the post has started; the HTTP result only reaches
        /// the list-box entry later, so callers get no success value.
        /// </summary>
        public static void HandleAlarm(string alarmLine) => SendAlarm(alarmLine);
        public static Task<bool> SendAlarmAsync(string einsatznummer, string stichwort, string meldebild, string ort, string strasse, string hausnummer, string latitude, string longitude, string ortshinweis, string bemerkung, string comment, string notes, string ortsteil)
            => PostMessageAsync(einsatznummer, stichwort, meldebild, ort, strasse, hausnummer, latitude, longitude, ortshinweis, bemerkung, comment, notes, ortsteil);
        /// <summary>
        /// SendStatusAsync and SetPosAsync are identical; both post a status with position through
        /// PostStatusAsync.
        /// </summary>
        public static Task<bool> SendStatusAsync(string status, int issi, double latitude, double longitude, double? accuracy = null) => PostStatusAsync(status, issi, latitude, longitude, accuracy);
        public static Task<bool> SetPosAsync(string status, int issi, double latitude, double longitude, double? accuracy = null) => PostStatusAsync(status, issi, latitude, longitude, accuracy);

        /// <summary>
        /// Turns any value into JSON-escaped text without surrounding quotes, so the string-table
        /// fragments around it decide how it is framed. A null value becomes an empty string.
        /// Numbers are formatted with the current culture, which is why callers format coordinates
        /// with the invariant culture before passing them in.
        /// </summary>
        private static string JsonText(object? value)
        {
            return JsonEncodedText.Encode(Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty).ToString();
        }

        /// <summary>
        /// Posts one alarm from a FullAlarmData. It yields false, not an exception, when offline,
        /// on a non-success status, on timeout or on any other failure.
        /// </summary>
        public static async Task<bool> PostAlarmAsync(FullAlarmData alarmData)
        {
            // When no connection is detected, the method returns false at once, without a request
            // or a log line.
            if (!Alarmmonitor.Class.SendDataToWeb.Internet.IsAvailable())
                return false;

            try
            {
                // Basis-URL + API-Key
                var url = Localization.StringTable.FireboardBaseUrl() + Settings.FireboardAlarmAuthKey + Localization.StringTable.FireboardAlarmPath();

                // Unix-Zeit in Sekunden
                TimeSpan timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1);
                // Whole seconds since 1970-01-01 UTC, truncated by the int cast, e.g. 1 700 000
                // 000.9 s gives 1700000000. It is inserted as a bare number, not through JsonText.
                int? unixTime = (int)timeSpan.TotalSeconds;

                // Einsatznummer is written twice, once after the Einsatznummer fragment and once
                // after the reference fragment. Coordinates go through the invariant culture
                // first: under a German culture JsonText alone would turn 49.5 into "49,5".
                var json = Localization.StringTable.AlarmJsonBeforeEinsatznummer() + JsonText(alarmData.Einsatznummer) +
                            Localization.StringTable.JsonBeforeReference() + JsonText(alarmData.Einsatznummer) +
                            Localization.StringTable.JsonBeforeStichwort() + JsonText(alarmData.Stichwort) +
                            Localization.StringTable.JsonBeforeMeldebild() + JsonText(alarmData.Meldebild) +
                            Localization.StringTable.AlarmJsonBeforeOrtsteil() + JsonText(alarmData.Ortsteil) +
                            Localization.StringTable.GetCachedString59() + JsonText(alarmData.Strasse) +
                            Localization.StringTable.GetCachedString94() + JsonText(alarmData.Hausnummer) +
                            Localization.StringTable.JsonBeforeLatitude() + JsonText(Convert.ToString(alarmData.Latitude, CultureInfo.InvariantCulture)) +
                            Localization.StringTable.JsonBeforeLongitude() + JsonText(Convert.ToString(alarmData.Longitude, CultureInfo.InvariantCulture)) +
                            Localization.StringTable.JsonBeforeTimestamp() + unixTime.ToString() +
                            Localization.StringTable.JsonBeforeOrtshinweis() + JsonText(alarmData.Ortshinweiss) +
                            Localization.StringTable.JsonBeforeBemerkung() + JsonText(alarmData.Bemerkung) +
                            Localization.StringTable.AlarmJsonClose();

                // A new client is created and disposed per call. When the 20-second timeout runs
                // out, the exception thrown lands in the catch below and the method returns false.
                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };

                var content = new StringContent(json, Encoding.UTF8, Localization.StringTable.JsonMediaType());
                var response = await client.PostAsync(url, content);

                // Only a 2xx status counts as sent; the response body is not read.
                if (response.IsSuccessStatusCode)
                {
                    Log.AddLine(Localization.StringTable.AlarmSentLogText(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.FireboardAlarmLogSource());
                    return true;
                }

                // Fehlerhafte Statuscodes loggen
                Log.AddLine(Localization.StringTable.AlarmErrorLogPrefix() + response.ReasonPhrase + Localization.StringTable.GetCachedString126(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.FireboardAlarmLogSource());
                // For a failed status, the log text carries only the ReasonPhrase of the response,
                // not the numeric code.
                return false;
            }
            catch (Exception ex)
            {
                // Netzwerk- oder unerwartete Fehler
                Log.AddLine(Localization.StringTable.AlarmErrorLogPrefix() + Convert.ToString(ex.Message) + Localization.StringTable.GetCachedString126(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.FireboardAlarmLogSource());
                // Network errors, timeouts and any other exception are logged with their message
                // and turned into false.
                return false;
            }
        }

        /// <summary>
        /// Turns a raw comma-separated alarm line into a FullAlarmData, logs and displays a "send"
        /// entry and notifies server and clients. It then posts the alarm and updates that entry's
        /// state when the post ends. Only Stichwort, Meldebild, Ortsteil, Strasse and Ortshinweiss
        /// come from the line; the other fields stay as the FullAlarmData constructor leaves them.
        /// </summary>
        public static void SendAlarm(string alarmLine)
        {
            FullAlarmData fullAlarmData = new FullAlarmData();
            List<string> VarsList = new List<string>();

            // Alarmzeile bereinigen und trennen (Split, unlike Replace, takes an empty hidden line
            // break and leaves the line as it is)
            string[] words = string.Concat(alarmLine
                .Split(new[] { Localization.StringTable.GetCachedString95(), Localization.StringTable.GetCachedString93() }, StringSplitOptions.None))
                .Split(',');

            VarsList.Clear();
            // Each comma-separated field has every occurrence of the GetCachedString95 text
            // removed before it is stored.
            foreach (string word in words)
            {
                VarsList.Add(string.Concat(word.Split(Localization.StringTable.GetCachedString95())) ?? Localization.StringTable.GetCachedString20());
            }

            try
            {
                // The fields are fixed by position. In "A,B,C,D,E" field 0 becomes Stichwort and
                // field 4 becomes Ortshinweiss; fields after the fifth are ignored.
                fullAlarmData.Stichwort = VarsList[0].Trim();
                fullAlarmData.Meldebild = VarsList[1].Trim();
                fullAlarmData.Ortsteil = VarsList[2].Trim();
                fullAlarmData.Strasse = VarsList[3].Trim();
                fullAlarmData.Ortshinweiss = VarsList[4].Trim();

                VarsList.Clear();  // Nicht mehr nötige Daten direkt löschen

            }
            catch (Exception ex)
            {
                // With fewer than five fields, the index throws and is logged here. Fields read
                // before the gap stay set, and processing still goes on, so a short line like
                // "A,B" is posted with only Stichwort and Meldebild.
                Log.AddLine(Convert.ToString(ex),
                    Log.Mode.most,
                    Localization.StringTable.GetCachedString77());
            }

            // Daten an Log und MainListbox senden
            string TestLine = FormMonitor.BuildLogLine(
                                                       Localization.StringTable.StringSlot4207(),
                                                       FormMonitor.MessageType.System,
                                                       FormMonitor.MessageDirection.Send,
                                                       string.Empty);

            // Writes the same entry text to the log that the list box and server/client send below
            // use.
            Log.AddLine(TestLine, Log.Mode.most, Localization.StringTable.GetCachedString77());

            // This GUID ties the list-box entry to the state update in the continuation below, and
            // to the copy sent to server and clients; all three must use the same value.
            string myItemGui = Guid.NewGuid().ToString(Localization.StringTable.GuidFormat());

            FormMonitor.AddMainListBoxStatic(
                                             Localization.StringTable.StringSlot4207(),
                                             FormMonitor.MessageType.System,
                                             FormMonitor.MessageDirection.Send,
                                             Localization.StringTable.GetCachedString20(),
                                             false,
                                             myItemGui,
                                             Localization.StringTable.GetString1611(),
                                             Localization.StringTable.StringSlot4208(),
                                             Localization.StringTable.GetCachedString20());

            // The task is discarded, so the alarm post below does not wait for the server/client
            // send, and errors from the send are not observed here.
            _ = FormMonitor.SendTextToServerAndClientAsync(
                                                           Localization.StringTable.StringSlot4207(),
                                                           FormMonitor.MessageType.System,
                                                           FormMonitor.MessageDirection.Send,
                                                           Localization.StringTable.GetCachedString20(),
                                                           myItemGui,
                                                           Localization.StringTable.GetString1611(),
                                                           Localization.StringTable.StringSlot4208());
            // The continuation runs whether the post succeeded, failed or faulted. It reads
            // t.Result only after checking RanToCompletion, so a faulted or cancelled task yields
            // the failed state instead of a rethrown exception.
            PostAlarmAsync(fullAlarmData)
               .ContinueWith(t =>
               {
                   FormMonitor.SetMainListBoxStateStatic(
                       myItemGui,
                       t.Status == TaskStatus.RanToCompletion && t.Result
                           ? Localization.StringTable.GetCachedString153()
                           : Localization.StringTable.StateFailed(),
                       true);
               });
        }

        /// <summary>
        /// Like PostAlarmAsync but takes every field as a string and adds Ort, comment and notes.
        /// It uses the same alarm auth key, path, log texts and false-on-failure rules.
        /// </summary>
        public static async Task<bool> PostMessageAsync(string einsatznummer, string stichwort, string meldebild, string ort, string strasse, string hausnummer, string latitude, string longitude, string ortshinweis, string bemerkung, string comment, string notes, string ortsteil)
        {
            if (!Alarmmonitor.Class.SendDataToWeb.Internet.IsAvailable())
                return false;

            try
            {
                // Basis-URL + API-Key
                var url = Localization.StringTable.FireboardBaseUrl() + Settings.FireboardAlarmAuthKey + Localization.StringTable.FireboardAlarmPath();

                // Unix-Zeit in Sekunden
                TimeSpan timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1);
                int? unixTime = (int)timeSpan.TotalSeconds;

                // Latitude and longitude arrive as strings here, so they are escaped as given;
                // callers must already use a dot as decimal separator.
                var json = Localization.StringTable.MessageJsonBeforeEinsatznummer() + JsonText(einsatznummer) +
                            Localization.StringTable.JsonBeforeReference() + JsonText(einsatznummer) +
                            Localization.StringTable.JsonBeforeStichwort() + JsonText(stichwort) +
                            Localization.StringTable.JsonBeforeMeldebild() + JsonText(meldebild) +
                            Localization.StringTable.MessageJsonBeforeOrtsteil() + JsonText(ortsteil) +
                            Localization.StringTable.MessageJsonBeforeOrt() + JsonText(ort) +
                            Localization.StringTable.GetCachedString59() + JsonText(strasse) +
                            Localization.StringTable.GetCachedString94() + JsonText(hausnummer) +
                            Localization.StringTable.JsonBeforeLatitude() + JsonText(latitude) +
                            Localization.StringTable.JsonBeforeLongitude() + JsonText(longitude) +
                            Localization.StringTable.JsonBeforeTimestamp() + unixTime.ToString() +
                            Localization.StringTable.JsonBeforeOrtshinweis() + JsonText(ortshinweis) +
                            Localization.StringTable.JsonBeforeBemerkung() + JsonText(bemerkung) +
                            Localization.StringTable.JsonBeforeComment() + JsonText(comment) +
                            Localization.StringTable.JsonBeforeNotes() + JsonText(notes) +
                            Localization.StringTable.MessageJsonClose();

                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };

                var content = new StringContent(json, Encoding.UTF8, Localization.StringTable.JsonMediaType());
                var response = await client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    Log.AddLine(Localization.StringTable.AlarmSentLogText(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.FireboardAlarmLogSource());
                    return true;
                }

                // Fehlerhafte Statuscodes loggen
                Log.AddLine(Localization.StringTable.AlarmErrorLogPrefix() + response.ReasonPhrase + Localization.StringTable.GetCachedString126(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.FireboardAlarmLogSource());
                return false;
            }
            catch (Exception ex)
            {
                // Netzwerk- oder unerwartete Fehler
                Log.AddLine(Localization.StringTable.AlarmErrorLogPrefix() + Convert.ToString(ex.Message) + Localization.StringTable.GetCachedString126(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.FireboardAlarmLogSource());
                return false;
            }
        }
         /// <summary>
         /// Posts a status and TETRA position for one ISSI to the status endpoint. It returns false
         /// without a request when offline or when the status auth key equals the GetCachedString20
         /// text.
         /// </summary>
         public static async Task<bool> PostStatusAsync(string status, int issi, double latitude, double longitude, double? accuracy = null)
        {
            if (!Alarmmonitor.Class.SendDataToWeb.Internet.IsAvailable() || (Alarmmonitor.Class.Settings.FireboardStatusAuthKey == Localization.StringTable.GetCachedString20()))
                return false;

            try
            {
                TimeSpan timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1);
                // Same truncated Unix seconds as in the alarm posts, e.g. 1700000000.
                int unixTime = (int)timeSpan.TotalSeconds;

                var url = Localization.StringTable.FireboardBaseUrl() + Settings.FireboardStatusAuthKey + Localization.StringTable.FireboardStatusPath();

                //Decimal auf Punkt normalisieren.
                string formatted_tetraLatitude = (latitude.ToString(CultureInfo.InvariantCulture));
                // Invariant formatting keeps a dot as the decimal separator, e.g. 8.25 stays
                // "8.25" under any culture. These values are inserted as bare numbers, not through
                // JsonText.
                string formatted_tetraLongitude = (longitude.ToString(CultureInfo.InvariantCulture));
                string formatted_tetraAccuracy = accuracy?.ToString(CultureInfo.InvariantCulture);

                // A given accuracy picks the variant with an accuracy fragment and its own
                // closing, e.g. 12.5 adds "12.5". When accuracy is null, the position holds only
                // latitude and longitude.
                string tetraPosition =
                                   accuracy != null
                                   ? Localization.StringTable.StatusJsonBeforeLatitude() + formatted_tetraLatitude + Localization.StringTable.JsonBeforeLongitude() + formatted_tetraLongitude + Localization.StringTable.StatusJsonBeforeAccuracy() + formatted_tetraAccuracy + Localization.StringTable.StatusPositionCloseWithAccuracy()
                                   : Localization.StringTable.StatusJsonBeforeLatitude() + formatted_tetraLatitude + Localization.StringTable.JsonBeforeLongitude() + formatted_tetraLongitude + Localization.StringTable.StatusPositionClose();

                // Status is escaped through JsonText, while ISSI and timestamp are written as
                // invariant integers, e.g. ISSI 1234567.
                var json = Localization.StringTable.StatusJsonBeforeStatus() + JsonText(status) +
                           Localization.StringTable.StatusJsonBeforeIssi() + issi.ToString(CultureInfo.InvariantCulture) +
                           Localization.StringTable.StatusJsonBeforeTimestamp() + unixTime.ToString() +
                           Localization.StringTable.StatusJsonBeforePosition() + tetraPosition + Localization.StringTable.StatusJsonClose();

                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };

                var content = new StringContent(json, Encoding.UTF8, Localization.StringTable.JsonMediaType());
                var response = await client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    // The log shows the subscriber name when one is known for the ISSI, otherwise
                    // the ISSI number itself.
                    var tetraSubscriberName = Tetra.Subscriber.GetNameFromIssi(issi) ?? issi.ToString(CultureInfo.InvariantCulture);
                    // Besides the text, this log call passes a 15-minute span and a key made of
                    // ISSI, the GetCachedString159 text and the status. For ISSI 1234 and status
                    // "3" the key is "1234", that text, then "3".
                    Log.AddLine(Localization.StringTable.StatusSentLogPrefix() + status + Localization.StringTable.GetCachedString406() + tetraSubscriberName + Localization.StringTable.StatusSentLogSuffix(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, TimeSpan.FromMinutes(15), issi.ToString(CultureInfo.InvariantCulture) + Localization.StringTable.GetCachedString159() + status, Localization.StringTable.FireboardStatusLogSource());
                    return true;
                }

                // Fehlerhafte Statuscodes loggen
                Log.AddLine(Localization.StringTable.StatusErrorLogPrefix() + response.ReasonPhrase + Localization.StringTable.GetCachedString126(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.FireboardStatusLogSource());
                // Errors use the status log prefix and source, so status failures can be told
                // apart from alarm failures.
                return false;
            }
            catch (Exception ex)
            {
                // Netzwerk- oder unerwartete Fehler
                Log.AddLine(Localization.StringTable.StatusErrorLogPrefix() + Convert.ToString(ex.Message) + Localization.StringTable.GetCachedString126(), Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.FireboardStatusLogSource());
                return false;
            }
        }
    }
}
