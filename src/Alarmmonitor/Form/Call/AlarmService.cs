using System.Text.Json;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Die Einsaetze der Notrufabfrage, gespeichert in data/CallAlarms.json. Jede Aenderung
    /// meldet <see cref="Changed"/>.
    /// </summary>
    public static class AlarmService
    {
        private static readonly object _lock = new();
        private static readonly string FilePath = Path.Combine("data", "CallAlarms.json");

        public static event Action? Changed;

        public static List<CallAlarmData> LoadAllAlarms()
        {
            lock (_lock)
            {
                try
                {
                    return File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<List<CallAlarmData>>(File.ReadAllText(FilePath)) ?? new()
                        : new();
                }
                catch (Exception ex)
                {
                    Alarmmonitor.Class.Log.AddLine("AlarmService: " + ex.Message, Alarmmonitor.Class.Log.Mode.most);
                    return new();
                }
            }
        }

        /// <summary>Die laufenden Einsaetze: weder beendet noch zurueckgezogen, neueste zuerst.</summary>
        public static List<CallAlarmData> LoadAlarmList() =>
            LoadAllAlarms()
                .Where(a => EinsatzZustand.IstOffen(a.Zustand) && !string.Equals(a.Zustand, EinsatzZustand.Beendet, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(a => a.Datum)
                .ToList();

        public static CallAlarmData? LoadCallAlarmData(string? einsatznummer) =>
            string.IsNullOrWhiteSpace(einsatznummer)
                ? null
                : LoadAllAlarms().FirstOrDefault(a => string.Equals(a.Einsatznummer, einsatznummer, StringComparison.OrdinalIgnoreCase));

        /// <summary>Ersetzt den Einsatz mit derselben Nummer oder fuegt ihn an.</summary>
        public static void SaveAlarmData(CallAlarmData data)
        {
            if (data == null || string.IsNullOrWhiteSpace(data.Einsatznummer)) return;
            lock (_lock)
            {
                List<CallAlarmData> all = LoadAllAlarms();
                int i = all.FindIndex(a => string.Equals(a.Einsatznummer, data.Einsatznummer, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) all[i] = data; else all.Add(data);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            }
            Changed?.Invoke();
        }

        /// <summary>Die naechste freie Einsatznummer des Jahres (JJJJ-NNNN), die weder vergeben noch reserviert ist.</summary>
        public static string GenerateIncidentNumber(ISet<string> reserved)
        {
            string prefix = DateTime.Now.ToString("yyyy") + "-";
            var used = new HashSet<string>(LoadAllAlarms().Select(a => a.Einsatznummer ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            used.UnionWith(reserved ?? new HashSet<string>());
            int n = used.Where(u => u.StartsWith(prefix, StringComparison.Ordinal))
                        .Select(u => int.TryParse(u.Substring(prefix.Length), out int v) ? v : 0)
                        .DefaultIfEmpty(0).Max();
            string number;
            do { number = prefix + (++n).ToString("0000"); } while (used.Contains(number));
            return number;
        }
    }
}
