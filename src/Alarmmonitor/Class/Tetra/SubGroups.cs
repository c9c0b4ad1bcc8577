/*
 * Loads the subaddress settings for each GSSI from Data/TetraGroup.txt into the static
 * SubGroupsList and answers lookups by GSSI and subaddress. Every subaddress is normalised to the
 * "&NN" form, so "1", " 1", "01" and "&01" all find the same entry. ReadCsv rebuilds the list but
 * keeps the runtime alarm state of entries that still exist. Lookups read SubGroupsList as it
 * stands, so they only see entries after ReadCsv has run.
 */
using System.Text;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>
    /// Eine Unteradresse (Schleife) einer GSSI, wie FormTetraGroups sie in Data/TetraGroup.txt pflegt:
    /// GSSI;subgroup;Anzeigen;EvalInstanz;ResetDIVERA;Telegram;AlarmMails. _SubGroup steht immer in
    /// der Form "&amp;01", wie PagerRxProcessor sie sucht (die Auswahl im Fenster speichert " 1").
    /// _ShowAlarm: 0 an/aus, 1 immer an, 2 immer aus.
    /// </summary>
    public class SubGroups
    {
        /// <summary>
        /// Entries whose GSSI text does not parse get 0.
        /// </summary>
        public int _GSSI;
        public string _SubGroup = "";
        public int _ShowAlarm;
        public string _NameSubGroup = "";
        public bool _ResetDIVERA;
        public bool _Telegram;
        public List<string> _AlarmMailRecipients = new();

        // Laufzeitzustand, nicht gespeichert
        public bool _IsAlarmed;
        /// <summary>
        /// MinValue means no alarm has been recorded for this subaddress.
        /// </summary>
        public DateTime _TimeStampAlarm = DateTime.MinValue;

        public static List<SubGroups> SubGroupsList = new();

        static readonly string FilePath = Path.Combine("Data", "TetraGroup.txt");

        public static void ReadCsv()
        {
            // Built separately, so SubGroupsList is swapped in one step after the alarm state has
            // been copied.
            var list = new List<SubGroups>();
            try
            {
                if (File.Exists(FilePath))
                {
                    // The first line is the header and is skipped.
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8).Skip(1))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        string[] p = line.Split(';');
                        // Rows need six fields; the mail recipient column is optional.
                        if (p.Length < 6) continue;
                        // ResetDIVERA and Telegram use bool.TryParse, so only "true" or "false"
                        // text works and "1" reads as false. Recipients are separated by '|', and
                        // empty parts are dropped.
                        list.Add(new SubGroups
                        {
                            _GSSI = int.TryParse(p[0].Trim(), out int g) ? g : 0,
                            _SubGroup = NormalizeSub(p[1]),
                            _ShowAlarm = int.TryParse(p[2], out int a) ? a : 0,
                            _NameSubGroup = p[3],
                            _ResetDIVERA = bool.TryParse(p[4], out bool r) && r,
                            _Telegram = bool.TryParse(p[5], out bool t) && t,
                            _AlarmMailRecipients = p.Length > 6 ? p[6].Split('|', StringSplitOptions.RemoveEmptyEntries).ToList() : new()
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddLine("SubGroups.ReadCsv: " + ex, Log.Mode.most);
            }
            // Alarmzustand der bisherigen Einträge übernehmen, damit ein Neuladen keinen laufenden Alarm löscht
            foreach (var n in list)
            {
                // Matching uses the normalised subaddress. If the old list had duplicates, only
                // the first one's state is copied.
                var old = SubGroupsList.FirstOrDefault(o => o._GSSI == n._GSSI && o._SubGroup == n._SubGroup);
                if (old == null) continue;
                n._IsAlarmed = old._IsAlarmed;
                n._TimeStampAlarm = old._TimeStampAlarm;
            }
            SubGroupsList = list;
        }

        /// <summary>" 1", "01", "&amp;01" → "&amp;01".</summary>
        private static string NormalizeSub(string raw)
        {
            // Examples: " 1" becomes "&01", "&12" stays "&12", "123" becomes "&123", and
            // non-numeric text such as "A" becomes "&A".
            string s = (raw ?? "").Trim().TrimStart('&').Trim();
            return "&" + (int.TryParse(s, out int n) ? n.ToString("00") : s);
        }

        /// <summary>
        /// Both sides are compared without '&amp;' and case-insensitively, so a null sub only
        /// matches an entry stored as "&amp;".
        /// </summary>
        private static bool SameSub(SubGroups g, string? sub) =>
            string.Equals(g._SubGroup.TrimStart('&'), NormalizeSub(sub ?? "").TrimStart('&'), StringComparison.OrdinalIgnoreCase);

        /// <summary>Name (EvalInstanz) der Unteradresse, null wenn keine passt.</summary>
        public static string? GetSubNamebyGssiAndSub(int gssi, string? sub) =>
            SubGroupsList.FirstOrDefault(g => g._GSSI == gssi && SameSub(g, sub))?._NameSubGroup;

        /// <summary>Die Mail-Empfänger (Kontakt-Ids) aller Unteradressen des Alarms, ohne Dubletten.</summary>
        public static List<string> GetMailRecipients(IEnumerable<(int Gssi, string? Sub)> subAddresses) =>
            subAddresses.SelectMany(a => SubGroupsList.Where(g => g._GSSI == a.Gssi && SameSub(g, a.Sub)))
                .SelectMany(g => g._AlarmMailRecipients)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
    }
}
