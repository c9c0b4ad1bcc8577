/*
 * Sends an alarm to a remote web endpoint as form-encoded POST requests and counts the outcomes in
 * a Result. SendAsync first checks internet access and configuration. It then sends one request
 * for all selected groups with a positive GSSI, leaving out the configured org group when
 * whole-organisation alarms are switched off. After that it sends one request per subscriber who
 * has a personal key. Each request goes through SendOnceAsync, which builds the body, adds
 * incident fields through HaengeEinsatzdatenAn, merges in the recipient fields and records the
 * outcome, with FehlerZuUebersetzt shortening error replies. All requests share one static
 * HttpClient and are awaited one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Versendet Alarme an brivoza.de.
    ///
    /// Gewählte Gruppen (Gssi) werden gemeinsam in einer Alarmierung übergeben; zusätzlich können
    /// Personen mit hinterlegtem Personenschlüssel einzeln alarmiert werden. Für jeden Empfänger
    /// wird eine eigene Anfrage gesendet.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class BrivoZaAlarming
    {
        /// <summary>
        /// Every request goes to this single endpoint, and recipients are told apart only by fields
        /// in the form body.
        /// </summary>
        private const string _endpoint = "https://brivoza.de/api/ingest.php";

        // HttpClient ist thread-sicher und wird wiederverwendet.
        private static readonly HttpClient _client = AlarmJobs.UserAgentProvider.AddUserAgent(new HttpClient() { Timeout = TimeSpan.FromSeconds(15) });

        /// <summary>Ergebnis eines Versuchs, einen oder mehrere Alarme an brivoza.de zu senden.</summary>
        public sealed class Result
        {
            public int Erfolgreich { get; set; }
            /// <summary>
            /// Counts non-success responses and exceptions, and also counts each early abort in
            /// SendAsync as one failure, so Total can be 1 even though no request was sent.
            /// </summary>
            public int Fehlgeschlagen { get; set; }
            /// <summary>
            /// Holds error texts and also notes about skipped persons, and those notes do not raise
            /// Fehlgeschlagen.
            /// </summary>
            public List<string> Meldungen { get; } = new();
            public bool HatFehler => Fehlgeschlagen > 0;
            public int Total => Erfolgreich + Fehlgeschlagen;
        }

        /// <summary>
        /// Ist ein Zugangsschlüssel konfiguriert, der nicht der Demo-Schlüssel ist?
        /// </summary>
        public static bool IsConfigured =>
            !string.IsNullOrWhiteSpace(Settings.BrivoZaAccessKey) &&
            Settings.BrivoZaAccessKey != Localization.StringTable.GetCachedString14();

        /// <summary>
        /// Prüft anhand von <see cref="Settings.BrivoZaOrgGssi"/> bzw.
        /// <see cref="Settings.BrivoZaOrgSubgroup"/>, ob dieser Gssi die Org-Gruppe ist.
        /// </summary>
        private static bool IstOrgGruppe(Gssi gssi)
        {
            // A null setting is treated as empty and is trimmed, so " 1234 " still matches GSSI
            // 1234.
            var orgGssi = (Settings.BrivoZaOrgGssi ?? string.Empty).Trim();
            if (orgGssi.Length == 0)
                return false; // Kein Org-Routing konfiguriert

            // This compares the GSSI's decimal string ordinally, so a setting of "01234" does not
            // match GSSI 1234.
            if (!string.Equals(gssi._GSSI.ToString(), orgGssi, StringComparison.Ordinal))
                return false;

            var subgroup = (Settings.BrivoZaOrgSubgroup ?? string.Empty).Trim();
            if (subgroup.Length == 0)
                return true; // Kein Subgroup-Filter - jede Gruppe mit dieser GSSI passt

            // This point is reached only with a non-empty subgroup, so a group with a null
            // subaddress never matches here.
            return string.Equals((gssi._SubAdresse ?? string.Empty).Trim(), subgroup, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Versendet einen Alarmtext an brivoza.de.
        /// </summary>
        /// <param name="text">Alarmtext.</param>
        /// <param name="titel">Titel bzw. OPTIONALER Betreff der Alarmierung.</param>
        /// <param name="personen">Subscriber, die einzeln per API informiert werden sollen (<see cref="Subscriber.BrivoZaKey"/>).</param>
        /// <param name="groups">Gewählte Gruppen (Gssi).</param>
        /// <param name="prioritaet">true = Priorität hoch.</param>
        /// <param name="incident">Optional: ausgewertete Alarmdaten, die als Zusatzfelder übergeben werden.</param>
        public static async Task<Result> SendAsync(
            string text,
            string? titel,
            IEnumerable<Subscriber> personen,
            IEnumerable<Gssi> groups,
            bool prioritaet = false,
            FullAlarmData? incident = null)
        {
            var result = new Result();

            // Both guards return before any request is sent, leaving the result with exactly one
            // failure and one message.
            if (!Internet.IsAvailable())
            {
                result.Fehlgeschlagen++;
                result.Meldungen.Add("Kein Internetzugriff - brivoza.de wird nicht aktiviert.");
                Log.AddLine("Kein Internetzugriff - brivoza.de wird nicht aktiviert.", Log.Mode.minimal);
                return result;
            }

            if (!IsConfigured)
            {
                result.Fehlgeschlagen++;
                result.Meldungen.Add("brivoza.de ist nicht konfiguriert (Zugangsschlüssel fehlt oder ist Demo-Schlüssel).");
                Log.AddLine("brivoza.de ist nicht konfiguriert (Zugangsschlüssel fehlt oder ist Demo-Schlüssel).", Log.Mode.most);
                return result;
            }

            // A null or blank title becomes "Alarm", and every request in this call uses the same
            // subject.
            var betreff = string.IsNullOrWhiteSpace(titel) ? "Alarm" : titel!.Trim();

            // --- 1) Gruppen per Gssi ---
            var orgGroups = (groups ?? Enumerable.Empty<Gssi>())
                .Where(g => g != null && g._GSSI > 0)
                .ToList();

            // When whole-organisation alarms are disabled, groups that match IstOrgGruppe are
            // removed before sending, and their names are logged.
            if (!Settings.BrivoZaSendGesamtalarm)
            {
                // Gesamtalarm ist deaktiviert: Org-Gruppe(n) werden nicht mitgesendet.
                var orgGruppenMitFlag = orgGroups.Where(IstOrgGruppe).ToList();
                if (orgGruppenMitFlag.Count > 0)
                {
                    orgGroups = orgGroups.Where(g => !IstOrgGruppe(g)).ToList();
                    Log.AddLine(
                        "brivoza.de: Org-Gruppe(n) " + string.Join(", ", orgGruppenMitFlag.Select(g => g._NameGSSI ?? g._GSSI.ToString())),
                        Log.Mode.most);
                }
            }

            // All remaining groups share a single request, and if none remain no group request is
            // sent at all.
            if (orgGroups.Count > 0)
            {
                // This label is used only in logs and messages, so one group named "Nord" gives
                // "Gruppe Nord" and three groups give "3 Gruppen", with the GSSI number used when
                // the name is null.
                var zielOrg = orgGroups.Count == 1
                    ? "Gruppe " + (orgGroups[0]._NameGSSI ?? orgGroups[0]._GSSI.ToString())
                    : $"{orgGroups.Count} Gruppen";

                // "orgschluessel" and "gruppen" are parallel comma lists in the same order, so
                // groups 1001/"A" and 1002 with no subaddress give "1001,1002" and "A,", where the
                // empty slot keeps the positions aligned.
                await SendOnceAsync(
                    result,
                    ziel: zielOrg,
                    daten: new Dictionary<string, string>
                    {
                        ["orgschluessel"] = string.Join(",", orgGroups.Select(g => g._GSSI.ToString())),
                        ["gruppen"] = string.Join(",", orgGroups.Select(g => g._SubAdresse ?? string.Empty)),
                    },
                    titel: betreff,
                    text: text,
                    prioritaet: prioritaet,
                    incident: incident);
            }

            // --- 2) Einzelne Personen über ihren Personenschlüssel ---
            foreach (var s in personen ?? Enumerable.Empty<Subscriber>())
            {
                // Null entries are skipped silently, and a person without a key gets a message but
                // is not counted as a failure.
                if (s == null || string.IsNullOrWhiteSpace(s.BrivoZaKey))
                {
                    if (s != null)
                        result.Meldungen.Add($"{s.DisplayNameOrIssi}: kein brivoza.de-Personenschlüssel hinterlegt - Person wird nicht direkt alarmiert.");
                    continue;
                }

                // Each person gets a separate request that is awaited in turn, so one slow request
                // can hold up the rest for up to the 15-second client timeout.
                await SendOnceAsync(
                    result,
                    ziel: s.DisplayNameOrIssi,
                    daten: new Dictionary<string, string> { ["personenschluessel"] = s.BrivoZaKey },
                    titel: betreff,
                    text: text,
                    prioritaet: prioritaet,
                    incident: incident);
            }

            // The result covers both the group request and the person requests, and Total equals
            // the number of requests attempted.
            return result;
        }

        /// <summary>
        /// Fügt - falls vorhanden - die Einsatzdaten (Nummer, Adresse, Objekt, Bemerkung, Koordinaten)
        /// als Zusatzfelder eines brivoza.de-Auftrags hinzu.
        /// </summary>
        private static void HaengeEinsatzdatenAn(Dictionary<string, string> daten, FullAlarmData? incident)
        {
            // Without incident data, only the base fields and the recipient fields are sent.
            if (incident == null)
                return;

            // SetzeFeld adds only non-blank values and trims them, so missing details are left out
            // rather than sent as empty fields.
            SetzeFeld("referenceNumber", incident.Einsatznummer);
            SetzeFeld("addrOrt", incident.Ort);
            SetzeFeld("addrOrtsteil", incident.Ortsteil);
            SetzeFeld("addrStrasse", incident.Strasse);
            SetzeFeld("addrHausnr", incident.Hausnummer);
            SetzeFeld("addrObjektText", incident.Ortshinweiss);
            SetzeFeld("addrObjekt", incident.Objekt);
            SetzeFeld("freitext", incident.Bemerkung);

            // Coordinates are sent only as a pair, and the invariant culture keeps the decimal
            // point, giving "52.5" instead of "52,5" under a German culture.
            if (incident.Latitude.HasValue && incident.Longitude.HasValue)
            {
                daten["addrLat"] = incident.Latitude.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                daten["addrLon"] = incident.Longitude.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            void SetzeFeld(string key, string wert)
            {
                if (!string.IsNullOrWhiteSpace(wert))
                    daten[key] = wert.Trim();
            }
        }

        /// <summary>Sendet genau einen Alarm-Request an brivoza.de und trägt das Ergebnis nach.</summary>
        private static async Task SendOnceAsync(
            Result result,
            string ziel,
            Dictionary<string, string> daten,
            string titel,
            string text,
            bool prioritaet,
            FullAlarmData? incident)
        {
            // These base fields are the same for every recipient in one SendAsync call.
            var body = new Dictionary<string, string>
            {
                ["api-key"] = "YOUR_API_KEY",
                ["zugangsschluessel"] = Settings.BrivoZaAccessKey ?? string.Empty,
                ["einsatzstichwort"] = titel,
                ["stichwortFaksimile"] = text ?? string.Empty,
                ["prioritaet"] = prioritaet ? "1" : "0",
            };

            // Incident fields are added before the recipient data, so a recipient key with the
            // same name overrides them.
            HaengeEinsatzdatenAn(body, incident);

            // The indexer replaces existing keys instead of throwing on duplicates.
            foreach (var kv in daten)
                body[kv.Key] = kv.Value;

            // Any exception, such as a timeout or a network error, is caught and counted, so the
            // remaining recipients are still tried.
            try
            {
                using var content = new FormUrlEncodedContent(body);
                var response = await _client.PostAsync(_endpoint, content);
                // The body is read in every case, but it is only used when the status code signals
                // an error.
                var json = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    result.Erfolgreich++;
                    Log.AddLine($"brivoza.de {ziel}: erfolgreich versendet.", Log.Mode.most);
                }
                else
                {
                    result.Fehlgeschlagen++;
                    // The shown message is the server's "error" text when one exists, and the HTTP
                    // status code otherwise.
                    result.Meldungen.Add($"{ziel}: " + FehlerZuUebersetzt(json, (int)response.StatusCode));
                    Log.AddLine($"brivoza.de {ziel}: Fehler ({(int)response.StatusCode}) - {json}", Log.Mode.most);
                }
            }
            catch (Exception ex)
            {
                result.Fehlgeschlagen++;
                result.Meldungen.Add($"{ziel}: {ex.Message}");
                Log.AddLine($"brivoza.de {ziel}: Versand fehlgeschlagen - {ex.Message}", Log.Mode.most);
            }
        }

        /// <summary>Übersetzt eine brivoza.de-Antwort bzw. einen Fehler in eine kurze Anzeigemeldung.</summary>
        private static string FehlerZuUebersetzt(string antwort, int statusCode)
        {
            try
            {
                // A reply that is not JSON makes Parse throw a JsonException, which is caught so
                // the status-code fallback is used.
                using var doc = JsonDocument.Parse(antwort);
                if (doc.RootElement.TryGetProperty("error", out var err))
                    return err.GetString() ?? $"HTTP {statusCode}";
            }
            catch (JsonException)
            {
            }
            // The fallback reads like "HTTP 500" and is also used when the JSON has no "error"
            // property.
            return $"HTTP {statusCode}";
        }
    }
}
