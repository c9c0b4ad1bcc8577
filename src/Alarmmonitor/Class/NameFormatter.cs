/*
 * Builds display names from separate first and last name parts and splits full names back into two
 * parts. Every entry point first runs its input through Normalize, which trims and collapses
 * whitespace runs to one space, so a blank part never leaves a stray separator. Format picks its
 * layout from the NameFormat enum, whose values match Labels by index. Current reads that index
 * from Settings and falls back to the first layout when it is out of range.
 */
namespace Alarmmonitor.Class
{
    /// <summary>Die Schemata von <see cref="NameFormatter.Labels"/>, in derselben Reihenfolge (Settings.ContactNameFormat).</summary>
    public enum NameFormat { VornameNachname, NachnameVorname, NurNachname, NurVPunkt, VornameNPunkt, VPunktNachname }

    // NameFormatter: Kontaktnamen aus Vorname + Nachname zusammensetzen (und zerlegen), nach
    // konfigurierbarem Schema.
    //  - Leerzeichen werden entschlackt (kein Doppel-Leerzeichen bei fehlenden Teilen)
    public static class NameFormatter
    {
        /// <summary>
        /// The order must match the NameFormat enum, because Current casts the stored index
        /// directly to it.
        /// </summary>
        public static readonly string[] Labels =
        {
            "Vorname Nachname", // 0
            "Nachname Vorname", // 1
            "(nur) Nachname", // 2
            "(nur) V. Punkt", // 3
            "Vorname N. Punkt", // 4
            "(ersten) V. Punkt Nachname", // 5
        };

        public static string Combine(string first, string last)
        {
            var f = Normalize(first);
            var l = Normalize(last);
            if (f.Length == 0) return l;
            if (l.Length == 0) return f;
            return f + " " + l;
        }

        public static string Format(string first, string last)
        {
            return Format(first, last, Current);
        }

        public static string Format(string first, string last, NameFormat format)
        {
            var f = Normalize(first);
            var l = Normalize(last);
            // This shortcut comes before the switch, so every layout returns just the non-blank
            // part; NurVPunkt with an empty last name returns the full first name, not its
            // initials.
            if (f.Length == 0) return l;
            if (l.Length == 0) return f;
            switch (format)
            {
                case NameFormat.VPunktNachname:
                    // First "Hans-Peter Max" with last "Mustermann" gives "H.-P. M. Mustermann".
                    return Initials(f) + " " + l;
                case NameFormat.NachnameVorname:
                    return l + ", " + f;
                case NameFormat.NurNachname:
                    return l;
                case NameFormat.NurVPunkt:
                    return Initials(f);
                case NameFormat.VornameNPunkt:
                    // First "Max" with last "Mustermann" gives "Max, M.".
                    return f + ", " + Initials(l);
                default:
                    // Covers VornameNachname and any value outside the named cases.
                    return f + " " + l;
            }
        }

        public static NameFormat Current
        {
            get
            {
                var v = Settings.ContactNameFormat;
                // Indices with no label, such as -1 or 7, yield VornameNachname.
                if (v < 0 || v >= Labels.Length) return NameFormat.VornameNachname;
                return (NameFormat)v;
            }
        }

        // zerlegt "Thomas Mustermann" in (Vorname, Nachname). Was nicht
        // eindeutig zerlegbar ist, bleibt ganz im zweiten Teil stehen, der erste ist dann "".
        public static (string First, string Last) Split(string full)
        {
            var t = Normalize(full);
            if (t.Length == 0) return ("", "");

            var p = t.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // Single words and names of four or more words are not split and stay whole in the
            // second part.
            if (p.Length < 2 || p.Length > 3)
                return ("", t);

            foreach (var part in p)
            {
                if (!IsNamePart(part)) return ("", t);
            }

            // All words but the last form the first name: "Max Otto Mustermann" gives ("Max Otto",
            // "Mustermann").
            return (string.Join(" ", p, 0, p.Length - 1), p[p.Length - 1]);
        }

        // nur Namensbestandteile: keine Ziffern, keine sonstigen Satzzeichen
        private static bool IsNamePart(string p)
        {
            foreach (var c in p)
            {
                // Hyphens, apostrophes and periods are allowed so double names and abbreviations
                // still split; a digit in any word rejects the whole name.
                if (!System.Char.IsLetter(c) && c != '-' && c != '\'' && c != '.') return false;
            }

            return true;
        }

        private static string Initials(string f)
        {
            var sb = new System.Text.StringBuilder();
            var start = true;
            foreach (var c in f)
            {
                if (c == ' ' || c == '-')
                {
                    // Separators are copied only after at least one initial, so leading ones are
                    // dropped; consecutive separators are each copied, e.g. "A--B" gives "A.--B.".
                    if (sb.Length > 0) sb.Append(c == '-' ? '-' : ' ');
                    start = true;
                    continue;
                }

                if (start)
                {
                    sb.Append(System.Char.ToUpperInvariant(c));
                    sb.Append('.');
                    start = false;
                }
            }

            return sb.ToString();
        }

        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var sb = new System.Text.StringBuilder();
            var space = false;
            foreach (var c in value.Trim())
            {
                if (char.IsWhiteSpace(c))
                {
                    // Each run of whitespace, including tabs and newlines, becomes one space.
                    if (!space) sb.Append(' ');
                    space = true;
                    continue;
                }

                sb.Append(c);
                space = false;
            }

            return sb.ToString().Trim();
        }
    }
}
