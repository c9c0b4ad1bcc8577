using System.Collections.Generic;
using System.Text;
using Alarmmonitor.Form.Call;

namespace Alarmmonitor.Class.CallNet
{
    /// <summary>
    /// Kontext mit den Angaben einer Alarmierung (Einsatznummer, Stichwort,
    /// Meldebild, Adresse, Meldender).
    /// </summary>
    public sealed class CallJobContext
    {
        public string Einsatznummer { get; set; } = "";
        public string Stichwort { get; set; } = "";
        public string Meldebild { get; set; } = "";
        public string Gemeinde { get; set; } = "";
        public string Ortsteil { get; set; } = "";
        public string Strasse { get; set; } = "";
        public string Hausnummer { get; set; } = "";
        public string Objekt { get; set; } = "";
        public string Ortshinweis { get; set; } = "";
        public string Bemerkung { get; set; } = "";
        public string QueryResult { get; set; } = "";
        public string Meldender1Name { get; set; } = "";
        public string Meldender1Telefon { get; set; } = "";

        /// <summary>
        /// Zeilenweise Zusammenfassung der Alarmierung: Stichwort, Meldebild
        /// und Adresse, danach die nicht-leeren optionalen Angaben, jede in
        /// einer eigenen Zeile. Ein abschliessender "." wird zeilenweise
        /// nachgestellt, falls noch nicht vorhanden; nur die letzte Zeile
        /// bleibt ohne abschliessenden Punkt.
        /// </summary>
        public string SendText
        {
            get
            {
                // Keyword, situation and address always fill the first three lines, even when
                // empty. Trim removes the gaps left by empty address parts. Gemeinde is not part
                // of the text.
                var parts = new List<string> { Stichwort, Meldebild, $"{Ortsteil} {Strasse} {Hausnummer}".Trim() };
                var optional = new List<string>();
                // Optional details that are empty or only whitespace are left out entirely, so
                // they never produce blank lines.
                if (!string.IsNullOrWhiteSpace(Objekt)) optional.Add(Objekt);
                if (!string.IsNullOrWhiteSpace(Ortshinweis)) optional.Add(Ortshinweis);
                if (!string.IsNullOrWhiteSpace(Bemerkung)) optional.Add(Bemerkung);
                if (!string.IsNullOrWhiteSpace(QueryResult)) optional.Add(QueryResult);
                parts.AddRange(optional);

                var sb = new StringBuilder();
                for (int i = 0; i < parts.Count; i++)
                {
                    // The guard is needed because the setters accept null despite the "" defaults.
                    string line = (parts[i] ?? "").TrimEnd();
                    bool isLast = i == parts.Count - 1;
                    // Empty lines get no ".", and the final line never does. For example "Brand",
                    // "Rauch", "Hauptstr 5" become "Brand.", "Rauch." and "Hauptstr 5".
                    if (!isLast && line.Length > 0 && !line.EndsWith("."))
                        line += ".";
                    // AppendLine also ends the last line with a line break, so the text always
                    // ends in a newline.
                    sb.AppendLine(line);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Baut einen Kontext aus einer gematchten Alarmierung. Fehlende Angaben
        /// werden als leere Texte uebernommen.
        /// </summary>
        public static CallJobContext FromAlarm(CallAlarmData? alarm)
        {
            // A null alarm gives an all-empty context, whose SendText is three empty lines.
            if (alarm == null) return new CallJobContext();
            // Every value falls back to "" so that SendText and its callers never receive null
            // from here.
            return new CallJobContext
            {
                Einsatznummer = alarm.Einsatznummer ?? "",
                Stichwort = alarm.Stichwort ?? "",
                Meldebild = alarm.Meldebild ?? "",
                Gemeinde = alarm.Adresse?.Gemeinde ?? "",
                Ortsteil = alarm.Adresse?.Ortsteil ?? "",
                Strasse = alarm.Adresse?.Straße ?? "",
                Hausnummer = alarm.Adresse?.Hausnummer ?? "",
                Objekt = alarm.Adresse?.Objekt ?? "",
                Ortshinweis = alarm.Ortshinweis ?? "",
                Bemerkung = alarm.Bemerkung ?? "",
                QueryResult = alarm.AbfrageErgebniss ?? "",
                Meldender1Name = alarm.Meldender1?.Name ?? "",
                Meldender1Telefon = alarm.Meldender1?.Telefon ?? "",
            };
        }
    }
}
