/*
 * Loads the group receivers from GSSI.csv into GssiList and looks up their display names. ReadCsv
 * builds a fresh list and swaps it in as a whole. ResolveGssiDisplayName searches that list by
 * number and sub-address.
 */
using System.Text;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Ein Gruppenempfänger (GSSI mit Unteradresse). Gelesen aus eval/GSSI.csv, die FormGSSIAdministration
    /// pflegt: "GSSI;Name;Sub", die dritte Spalte hält in den ersten 3 Zeichen die Unteradresse, danach den Text.
    /// </summary>
    public class Gssi
    {
        public int _GSSI;
        public string _NameGSSI = "";
        public string _SubAdresse = "";
        public string _Label = "";

        /// <summary>
        /// Replaced by each ReadCsv, never edited in place.
        /// </summary>
        public static List<Gssi> GssiList = new();

        /// <summary>
        /// A relative path, so it resolves against the process's working directory.
        /// </summary>
        static readonly string GssiFile = Path.Combine("eval", "GSSI.csv");

        public int Number => _GSSI;
        public int GssiNumber => _GSSI;
        public string Name => _NameGSSI;
        /// <summary>
        /// For example, name "Zug 1" and label "Nord" give "Zug 1 Nord".
        /// </summary>
        public string Label => string.IsNullOrWhiteSpace(_Label) ? _NameGSSI : _NameGSSI + " " + _Label;

        public override string ToString() => _NameGSSI;

        public static void ReadCsv()
        {
            var list = new List<Gssi>();
            try
            {
                if (File.Exists(GssiFile))
                {
                    foreach (string line in File.ReadAllLines(GssiFile, Encoding.UTF8).Skip(1))
                    {
                        string[] parts = line.Split(';');
                        // Skips lines with fewer than three fields or a non-numeric GSSI.
                        if (parts.Length < 3 || !int.TryParse(parts[0].Trim(), out int gssi)) continue;
                        string sub = parts[2];
                        // The third field is not trimmed. "001Wache" gives sub-address "001" and
                        // label "Wache". "01" gives sub-address "01" and an empty label.
                        list.Add(new Gssi
                        {
                            _GSSI = gssi,
                            _NameGSSI = parts[1].Trim(),
                            _SubAdresse = sub.Length >= 3 ? sub.Substring(0, 3) : sub,
                            _Label = sub.Length > 3 ? sub.Substring(3) : ""
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddLine("Gssi.ReadCsv: " + ex, Log.Mode.most);
            }
            // After an exception the lines already parsed are still stored, which may be none.
            GssiList = list;
        }

        /// <summary>Name des Empfängers mit dieser GSSI (und Unteradresse, wenn angegeben); null, wenn keiner passt.</summary>
        public static string? ResolveGssiDisplayName(int? gssi, string? sub)
        {
            if (gssi == null) return null;
            var matches = GssiList.Where(g => g._GSSI == gssi.Value).ToList();
            // An entry whose trimmed sub-address matches, ignoring case, wins. Only a blank sub
            // falls back to the first entry with that GSSI. A non-blank sub that matches nothing
            // gives null.
            var hit = matches.FirstOrDefault(g => string.Equals((g._SubAdresse ?? "").Trim(), (sub ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                      ?? (string.IsNullOrWhiteSpace(sub) ? matches.FirstOrDefault() : null);
            return hit?._NameGSSI;
        }
    }
}
