/*
 * Keeps a static in-memory copy of an online message board and its unit list, and posts new
 * messages to the same endpoint. RefreshAsync runs only when Configured holds, meaning both
 * feature switches are on and the access key passes the user-agent check. It fetches with a GET
 * that carries the key and an optional unit filter, and on success replaces Messages, Units and
 * OrganisationId together; LoadUnitsAsync only delegates to it. CreateAsync builds a JSON body
 * with the key, sender, filtered unit ids and optional validity window, and POSTs it. Both methods
 * return false on failure, store the reason in the shared LastError, and clear LastError on
 * success.
 */
using AlarmJobs;
using Alarmmonitor.Class.CallNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Synchronisation mit dem Online-Nachrichtenboard.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class BrivoZaMessageSync
    {
        /// <summary>
        /// Zentraler API-Endpunkt fuer den Nachrichtenaustausch.
        /// </summary>
        private const string ApiUrl = "https://messages.example/api/sync/messages.php";

        /// <summary>
        /// Messages.
        /// </summary>
        public static List<OnlineMessage> Messages { get; private set; } = [];
        /// <summary>
        /// Units.
        /// </summary>
        public static List<OnlineUnit> Units { get; private set; } = [];
        /// <summary>
        /// OrganisationId.
        /// </summary>
        public static int OrganisationId { get; private set; }
        /// <summary>
        /// LastError.
        /// </summary>
        public static string LastError { get; private set; } = "";

        /// <summary>Prueft, ob Zugang und Aktivierung vorhanden sind.</summary>
        public static bool Configured =>
            Settings.UseBrivoZa &&
            Settings.UseBrivoZaMessageSync &&
            UserAgentProvider.IsUsableUserAgent(Settings.BrivoZaAccessKey);

        /// <summary>
        /// Erzeugt den URL-Teil mit den zu ladenden Einheiten.
        /// </summary>
        private static string UnitQuery()
        {
            // Drops ids of zero or below and removes duplicates, keeping first-seen order; for
            // example settings {3, 0, 3, 7} give "&einheiten=3,7".
            List<int> ids = Settings.BrivoZaMessageUnits.Where(x => x > 0).Distinct().ToList();
            // An empty id list yields an empty string, so the request carries no filter parameter.
            return ids.Count == 0 ? "" : "&einheiten=" + string.Join(",", ids);
        }

        /// <summary>
        /// Laedt Nachrichtenboard, nach Einheiten gefiltert, und Einheitenliste.
        /// </summary>
        public static async Task<bool> RefreshAsync()
        {
            // When not configured, only Messages is cleared, so no stale messages are shown;
            // Units, OrganisationId and LastError keep their last values.
            if (!Configured) { Messages = []; return false; }
            // When known to be offline, returns false without touching any state or LastError, so
            // the last loaded lists remain.
            if (Internet.KnownOffline()) return false;

            try
            {
                using HttpClient client = UserAgentProvider.AddUserAgent(new HttpClient() { Timeout = TimeSpan.FromSeconds(10) });
                // A null key is sent as an empty string; the key is URL-escaped and the unit
                // filter is appended last.
                string url = ApiUrl + "?cmd=sync&key=" + Uri.EscapeDataString(Settings.BrivoZaAccessKey ?? "") + UnitQuery();
                // The HTTP status is not checked here; the body is parsed either way, and failure
                // shows up only through the Success flag below.
                HttpResponseMessage response = await client.GetAsync(url);
                string json = await response.Content.ReadAsStringAsync();
                // Malformed JSON throws and is handled by the catch below, while a literal JSON
                // null yields a null data object.
                SyncResponse? data = JsonSerializer.Deserialize<SyncResponse>(json, Json.Options);
                // Matches both a null result and a response whose Success is false.
                if (data is not { Success: true })
                {
                    // Prefers the server's error text; otherwise builds a status message, so a 200
                    // reply with success false and no error reads "HTTP 200: OK".
                    LastError = string.IsNullOrWhiteSpace(data?.Error)
                        ? "BrivoZa-Nachrichten HTTP " + (int)response.StatusCode + ": " + response.ReasonPhrase
                        : data.Error!;
                    Log.AddLine("BrivoZa-Nachrichten-Sync: " + LastError, Log.Mode.minimal);
                    return false;
                }

                // Null lists become empty lists, so readers of Messages and Units never see null
                // after a successful sync.
                Messages = data.Messages ?? [];
                Units = data.Units ?? [];
                // Is 0 when the response has no organisation_id.
                OrganisationId = data.OrganisationId;
                LastError = "";
                return true;
            }
            catch (Exception exc)
            {
                // Covers network failures, timeouts after the 10-second limit and JSON errors; the
                // previously loaded lists stay unchanged.
                LastError = exc.Message;
                Log.AddLine("BrivoZa-Nachrichten-Sync: " + exc.Message, Log.Mode.minimal);
                return false;
            }
        }

        /// <summary>Komfortvariante fuer Aufrufer, die nur refresh + configured brauchen.</summary>
        public static async Task<bool> LoadUnitsAsync()
        {
            // Has the same result and side effects as RefreshAsync, including clearing Messages
            // when not configured.
            return await RefreshAsync();
        }

        /// <summary>Datum als MySQL-DATETIME oder null, wenn nicht gesetzt.</summary>
        private static string? FormatDateTime(DateTime value)
        {
            // Year 1 (DateTime.MinValue) and year 9999 (DateTime.MaxValue) count as "not set", and
            // the field is left null in the request.
            if (value.Year is <= 1 or >= 9999) return null;
            // Formats the value as given, with no time zone conversion.
            return value.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Sendet eine neue Nachricht.
        /// </summary>
        public static async Task<bool> CreateAsync(
            string subject,
            string body,
            IEnumerable<int> unitIds,
            DateTime validFrom,
            DateTime validTo
        )
        {
            // Unlike RefreshAsync, this does not clear Messages or set LastError when not
            // configured, and it does not check the offline state.
            if (!Configured) return false;

            try
            {
                using HttpClient client = UserAgentProvider.AddUserAgent(new HttpClient() { Timeout = TimeSpan.FromSeconds(20) });
                // The sender falls back to the machine name when OwnName is null or empty; unit
                // ids are filtered the same way as in UnitQuery.
                CreateRequest request = new()
                {
                    AccessKey = Settings.BrivoZaAccessKey ?? "",
                    Subject = subject,
                    Body = body,
                    Sender = !string.IsNullOrEmpty(CallNetwork.OwnName) ? CallNetwork.OwnName : Environment.MachineName,
                    UnitIds = unitIds.Where(x => x > 0).Distinct().ToList(),
                    ValidFrom = FormatDateTime(validFrom),
                    ValidTo = FormatDateTime(validTo)
                };

                // The access key travels in the JSON body here, not in the query string as in
                // RefreshAsync.
                var content = new StringContent(JsonSerializer.Serialize(request, Json.Options), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(ApiUrl, content);
                string json = await response.Content.ReadAsStringAsync();
                SyncResponse? data = JsonSerializer.Deserialize<SyncResponse>(json, Json.Options);
                // Uses the same success rule and error-message fallback as RefreshAsync.
                if (data is not { Success: true })
                {
                    LastError = string.IsNullOrWhiteSpace(data?.Error)
                        ? "BrivoZa-Nachrichten HTTP " + (int)response.StatusCode + ": " + response.ReasonPhrase
                        : data.Error!;
                    Log.AddLine("BrivoZa-Nachricht senden: " + LastError, Log.Mode.minimal);
                    return false;
                }

                // Success does not update Messages, so RefreshAsync must run before the new
                // message appears locally.
                LastError = "";
                return true;
            }
            catch (Exception exc)
            {
                // Besides network and JSON errors, this also catches timeouts after the 20-second
                // limit.
                LastError = exc.Message;
                Log.AddLine("BrivoZa-Nachricht senden: " + exc.Message, Log.Mode.minimal);
                return false;
            }
        }

        /// <summary>
        /// Eine synchronisierte Onlinenachricht.
        /// </summary>
        public sealed class OnlineMessage
        {
            /// <summary>Id.</summary>
            [JsonPropertyName("id")] public int Id { get; set; }
            /// <summary>Sender.</summary>
            [JsonPropertyName("sender")] public string Sender { get; set; } = "";
            /// <summary>Subject.</summary>
            [JsonPropertyName("subject")] public string Subject { get; set; } = "";
            /// <summary>Body.</summary>
            [JsonPropertyName("body")] public string Body { get; set; } = "";
            /// <summary>SentAt.</summary>
            [JsonPropertyName("sent_at")] public string SentAt { get; set; } = "";
            /// <summary>Einheitenzuordnung.</summary>
            [JsonPropertyName("unit_id")] public int UnitId { get; set; }
            /// <summary>Name der zugeordneten Einheit.</summary>
            [JsonPropertyName("unit_name")] public string UnitName { get; set; } = "";
            /// <summary>Anzeigefarbe der zugeordneten Einheit.</summary>
            [JsonPropertyName("color")] public string Color { get; set; } = "";
            /// <summary>Anzeige-/Wirksamkeit ab diesem Zeitpunkt.</summary>
            [JsonPropertyName("valid_from")] public string ValidFrom { get; set; } = "";
            /// <summary>Ende des optionalen Anzeigezeitraums.</summary>
            [JsonPropertyName("valid_to")] public string ValidTo { get; set; } = "";

            /// <summary>
            /// Prüft, ob die Nachricht im Anzeigezeitraum liegt.
            /// </summary>
            public bool GiltJetzt()
            {
                // Compares local time against the stored strings, which are parsed with the
                // current culture.
                DateTime now = DateTime.Now;
                // An empty or unparseable ValidFrom sets no lower bound, so a message with both
                // fields empty is always valid.
                if (DateTime.TryParse(ValidFrom, out DateTime von) && now < von) return false;
                // The end bound is inclusive: a message whose ValidTo equals now is still valid.
                if (DateTime.TryParse(ValidTo, out DateTime bis) && now > bis) return false;
                return true;
            }
        }

        /// <summary>
        /// Eine Einheit der Organisation.
        /// </summary>
        public sealed class OnlineUnit
        {
            /// <summary>Id.</summary>
            [JsonPropertyName("id")] public int Id { get; set; }
            /// <summary>Name.</summary>
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            /// <summary>IsOrganisation.</summary>
            [JsonPropertyName("organisation")] public bool IsOrganisation { get; set; }
            /// <summary>IsSubGroup.</summary>
            [JsonPropertyName("untergruppe")] public bool IsSubGroup { get; set; }
            /// <summary>Color.</summary>
            [JsonPropertyName("color")] public string Color { get; set; } = "";
        }

        /// <summary>
        /// Response class.
        /// </summary>
        private sealed class SyncResponse
        {
            /// <summary>
            /// Maps the server's JSON names; the message and unit lists arrive under "nachrichten"
            /// and "einheiten".
            /// </summary>
            [JsonPropertyName("success")] public bool Success { get; set; }
            [JsonPropertyName("error")] public string? Error { get; set; }
            [JsonPropertyName("nachrichten")] public List<OnlineMessage>? Messages { get; set; }
            [JsonPropertyName("einheiten")] public List<OnlineUnit>? Units { get; set; }
            [JsonPropertyName("organisation_id")] public int OrganisationId { get; set; }
        }

        /// <summary>
        /// Daten für eine neue Nachricht.
        /// </summary>
        private sealed class CreateRequest
        {
            /// <summary>
            /// Is serialized with the shared Json.Options, the same options RefreshAsync uses to
            /// read replies.
            /// </summary>
            [JsonPropertyName("access_key")] public string AccessKey { get; set; } = "";
            [JsonPropertyName("subject")] public string Subject { get; set; } = "";
            [JsonPropertyName("body")] public string Body { get; set; } = "";
            [JsonPropertyName("sender")] public string Sender { get; set; } = "";
            [JsonPropertyName("unit_ids")] public List<int> UnitIds { get; set; } = [];
            /// <summary>
            /// Both validity fields hold the FormatDateTime result, which is null when the caller
            /// passed a min or max date.
            /// </summary>
            [JsonPropertyName("valid_from")] public string? ValidFrom { get; set; }
            [JsonPropertyName("valid_to")] public string? ValidTo { get; set; }
        }
    }
}
