/*
 * Keeps incident records as JSON entries in the local incident database. Loading deserializes
 * every entry, the open list filters and sorts them, and saving serializes one record and then
 * raises Changed. New incident numbers are derived from all stored and reserved numbers. Read and
 * write failures are logged rather than thrown.
 */
using System.Text.Json;
using AlarmNotifications;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Die Einsaetze der Notrufabfrage. Sie liegen als JSON in der lokalen Einsatzdatenbank
    /// (<see cref="LocalDatabase"/>, mit Aenderungsverlauf; FrmCall loescht dort ueber
    /// RemoveEntry). Jede Speicherung meldet <see cref="Changed"/>.
    /// </summary>
    public static class AlarmService
    {
        /// <summary>
        /// Raised only after a save succeeds; failed or ignored saves raise nothing.
        /// </summary>
        public static event Action? Changed;

        public static List<CallAlarmData> LoadAllAlarms()
        {
            try
            {
                // Each entry becomes a CallAlarmData through Read; blank entries give null and
                // OfType drops them. A single entry that fails to deserialize makes the whole call
                // log the error and return an empty list.
                return LocalDatabase.ListKeys().Select(Read).OfType<CallAlarmData>().ToList();
            }
            catch (Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine("AlarmService: " + ex.Message, Alarmmonitor.Class.Log.Mode.most);
                return new();
            }
        }

        /// <summary>Die laufenden Einsaetze: weder beendet noch zurueckgezogen, neueste zuerst.</summary>
        public static List<CallAlarmData> LoadAlarmList() =>
            LoadAllAlarms()
                .Where(a => EinsatzZustand.IstOffen(a.Zustand) && !string.Equals(a.Zustand, EinsatzZustand.Beendet, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(a => a.Datum)
                .ToList();

        public static CallAlarmData? LoadCallAlarmData(string? einsatznummer)
        {
            if (string.IsNullOrWhiteSpace(einsatznummer)) return null;
            try
            {
                return Read(LocalDatabase.GetStoredHash(einsatznummer));
            }
            catch (Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine("AlarmService: " + ex.Message, Alarmmonitor.Class.Log.Mode.most);
                return null;
            }
        }

        /// <summary>Legt den Einsatz mit seiner Nummer an oder ersetzt ihn.</summary>
        public static void SaveAlarmData(CallAlarmData data)
        {
            // A record without an incident number is ignored, with no log line and no event.
            if (data == null || string.IsNullOrWhiteSpace(data.Einsatznummer)) return;
            try
            {
                // Only the serialized JSON is passed on; the incident number travels inside it.
                LocalDatabase.CommitUpdate(JsonSerializer.Serialize(data));
            }
            catch (Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine("AlarmService: Einsatz " + data.Einsatznummer + " nicht gespeichert: " + ex.Message, Alarmmonitor.Class.Log.Mode.minimal);
                return;
            }
            Changed?.Invoke();
        }

        /// <summary>Die naechste freie Einsatznummer des Jahres (JJJJ-NNNN), die weder vergeben noch reserviert ist.</summary>
        public static string GenerateIncidentNumber(ISet<string> reserved)
        {
            string prefix = DateTime.Now.ToString("yyyy") + "-";
            var used = new HashSet<string>(LoadAllAlarms().Select(a => a.Einsatznummer ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            used.UnionWith(reserved ?? new HashSet<string>());
            // Example: with YYYY-0007 and YYYY-0012 stored and YYYY-0013 reserved, the highest
            // suffix is 13 and the loop returns YYYY-0014. Suffixes that do not parse count as 0,
            // numbers of other years are ignored, a null reserved set counts as empty, and past
            // 9999 the number grows to five digits.
            int n = used.Where(u => u.StartsWith(prefix, StringComparison.Ordinal))
                        .Select(u => int.TryParse(u.Substring(prefix.Length), out int v) ? v : 0)
                        .DefaultIfEmpty(0).Max();
            string number;
            do { number = prefix + (++n).ToString("0000"); } while (used.Contains(number));
            return number;
        }

        private static CallAlarmData? Read(string? json) =>
            string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<CallAlarmData>(json);
    }
}
