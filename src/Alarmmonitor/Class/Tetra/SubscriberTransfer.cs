/*
 * Moves contact data between CSV or JSON files and the in-memory Subscriber list, in both
 * directions. Import starts with ReadCsv, which yields raw cells, and a column mapping per header
 * that GuessField proposes and FieldLabel displays; BuildRows turns the cells into
 * SubscriberImportRow objects. ReadJson produces the same row type by running each JSON key
 * through GuessField. Those rows can be collapsed with MergeSameNames, matched against
 * Subscriber.SubscriberList with FindExisting and IsSameContact, and written onto a contact with
 * Apply, which only touches fields the row carries. ExportJson and ExportCsv write every contact
 * field under names that GuessField maps back to the same field.
 */
using App.Common.I18n;
using static Alarmmonitor.Form.SettingsUI.FormQualification;
using Localization;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>
    /// Gemeinsame Regeln für den Kontakt-Import/-Export (CSV und JSON).
    ///
    /// Die Datei wird über den richtigen Feldnamen bzw. einen Header-Text erkannt
    /// (z. B. "ISSI" oder "Issi"), sodass vollkommen unterschiedliche Dateien
    /// eingelesen werden. Bestehende Kontakte werden anhand von ISSI (oder Name)
    /// gefunden und aktualisiert – es entstehen also keine Dubletten.
    /// </summary>
    public static class SubscriberTransfer
    {
        #region Spaltenzuordnung anhand von Name erkennen

        /// <summary>
        /// Maps each SubscriberField to the text shown for it in the column mapping, mostly through
        /// Loc.Get keys or StringTable entries; any value without a case falls back to the enum
        /// member name.
        /// </summary>
        public static string FieldLabel(SubscriberField field)
        {
            return field switch
            {
                SubscriberField.Ignorieren => Loc.Get("tr.sys.48"),
                SubscriberField.Issi => StringTable.TextAt908(),
                SubscriberField.Name => Loc.Get("tr.datum.1498"),
                SubscriberField.Vorname => StringTable.TextAt1160(),
                SubscriberField.Nachname => StringTable.TextAt1162(),
                SubscriberField.Gruppe => Loc.Get("tr.tetra_kontakte_view.12"),
                SubscriberField.Telefon => StringTable.GetCachedString218(),
                SubscriberField.Email => StringTable.TextAt1168(),
                SubscriberField.Geburtsdatum => StringTable.TextAt1163(),
                SubscriberField.ShowOnMonitor => Loc.Get("tr.tetra_kontakte_view.13"),
                SubscriberField.InSenderliste => Loc.Get("tr.tetra_kontakte_view.14"),
                SubscriberField.Mitzaehlen => Loc.Get("tr.sys.61"),
                SubscriberField.EingehendeVerarbeiten => Loc.Get("tr.sys.62"),
                SubscriberField.Schwellenwerte => Loc.Get("tr.sys.63"),
                SubscriberField.IstFahrzeug => Loc.Get("tr.tetra_kontakte_view.15"),
                SubscriberField.IstSirene => Loc.Get("tr.tetra_kontakte_view.16"),
                SubscriberField.Bild => Loc.Get("tr.sys.66"),
                SubscriberField.Qualifikationen => Loc.Get("tr.sys.67"),
                SubscriberField.LetzteSprechgruppe => Loc.Get("tr.sys.68"),
                SubscriberField.DiveraKey => Loc.Get("tr.sys.69"),
                SubscriberField.BrivoZaKey => StringTable.TextAt1242(),
                SubscriberField.DeAlarmUserId => Loc.Get("tr.sys.70"),
                SubscriberField.FlorixId => Loc.Get("tr.sys.71"),
                SubscriberField.WeitereIssis => Loc.Get("tr.sys.72"),
                SubscriberField.Permissions => Loc.Get("tr.globals_sys.40"),
                SubscriberField.Permissions2 => Loc.Get("tr.globals_sys.39"),
                SubscriberField.Guid => Loc.Get("tr.sys.73"),
                _ => field.ToString()
            };
        }

        /// <summary>
        /// Lowercases first so that upper-case umlauts also become ae/oe/ue, then strips every
        /// character that is not a letter or digit. For example "Geb.-Datum" becomes "gebdatum" and
        /// "E-Mail" becomes "email", so punctuation and spacing in headers never block a match.
        /// </summary>
        private static string Normalize(string? header)
            => new string((header ?? StringTable.GetCachedString20()).ToLowerInvariant()
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
                .Where(char.IsLetterOrDigit).ToArray());

        /// <summary>
        /// Versucht aus einem Spaltennamen zu erkennen, welches Feld gemeint ist.
        /// </summary>
        public static SubscriberField GuessField(string? header)
        {
            // Checks run top to bottom and the first substring hit wins, so the order is part of
            // the rules. A more specific pattern must come before any broader one it contains.
            string h = Normalize(header);
            if (h.Length == 0)
                return SubscriberField.Ignorieren;

            // Birthday is tested first so that headers like "Geburtsname" never reach the broader
            // "name" test further down.
            if (h.Contains("geburt") || h.Contains("birthday") || h.Contains("gebdat"))
                return SubscriberField.Geburtsdatum;

            // Weitere ISSIs vor "ISSI" prüfen, sonst würde ein Spaltenname
            // wie "Weitere ISSI" schon die Haupt-ISSI abfangen.
            if (h.Contains("weitere") || h.Contains("morissi") || h.Contains("alternative") || h.Contains("ersatz"))
                return SubscriberField.WeitereIssis;

            // With "Weitere ISSI" already handled above, any remaining header that contains "issi"
            // is taken as the main ISSI. StringTable.IssiHeaderAlias adds one more accepted
            // spelling.
            if (h.Contains("issi") || h.Contains("teilnehmernummer") || h.Contains("directnumber") || h.Contains(StringTable.IssiHeaderAlias()))
                return SubscriberField.Issi;

            // First and last name come before the generic "name" test because "vorname" and
            // "nachname" both contain "name".
            if (h.Contains("vorname") || h.Contains("firstname") || h.Contains("givenname"))
                return SubscriberField.Vorname;

            if (h.Contains("nachname") || h.Contains("lastname") || h.Contains("surname") || h.Contains("familie"))
                return SubscriberField.Nachname;

            // Any header still containing "name" ends up here. "Qualifikationen" does not contain
            // "name", so it falls through to the qualification test later on.
            if (h.Contains("name") || h.Contains("callsign"))
                return SubscriberField.Name;

            // Must come before the group test, because "letztesprechgruppe" also contains
            // "gruppe".
            if (h.Contains("letzte") || h.Contains("lasttalkgroup"))
                return SubscriberField.LetzteSprechgruppe;

            if (h.Contains("gruppe") || h.Contains("group") || h.Contains("verband"))
                return SubscriberField.Gruppe;

            // The plain "tel" substring is broad, so every later field is only reachable if its
            // header does not contain "tel".
            if (h.Contains("phone") || h.Contains("mobil") || h.Contains("tel"))
                return SubscriberField.Telefon;

            if (h.Contains("mail"))
                return SubscriberField.Email;

            // "kontaktliste" and "senderliste" both contain "liste", so the first test alone
            // decides; the exported JSON key "InKontaktliste" lands here.
            if (h.Contains("liste") || h.Contains("senderliste") || h.Contains("kontaktliste"))
                return SubscriberField.InSenderliste;

            if (h.Contains("monitor") || h.Contains("anzeige"))
                return SubscriberField.ShowOnMonitor;

            // Normalize turns "Mitzählen" into "mitzaehlen", which is why the pattern uses "zaehl"
            // and not the umlaut form.
            if (h.Contains("zaehl") || h.Contains("count") || h.Contains(StringTable.CountHeaderAlias()))
                return SubscriberField.Mitzaehlen;

            if (h.Contains("verarbeit") || h.Contains("process"))
                return SubscriberField.EingehendeVerarbeiten;

            if (h.Contains("schwell") || h.Contains("threshold"))
                return SubscriberField.Schwellenwerte;

            if (h.Contains("fahrzeug") || h.Contains("vehicle"))
                return SubscriberField.IstFahrzeug;

            if (h.Contains("siren"))
                return SubscriberField.IstSirene;

            if (h.Contains("bild") || h.Contains("image") || h.Contains("picture"))
                return SubscriberField.Bild;

            if (h.Contains("qualifik"))
                return SubscriberField.Qualifikationen;

            if (h.Contains("divera"))
                return SubscriberField.DiveraKey;

            if (h.Contains("brivoza"))
                return SubscriberField.BrivoZaKey;

            if (h.Contains("dealarm"))
                return SubscriberField.DeAlarmUserId;

            if (h.Contains("florix"))
                return SubscriberField.FlorixId;

            // The two permission sets are told apart only by a "2" anywhere in the header, e.g.
            // "Berechtigungen2" maps to Permissions2 and "Berechtigungen" maps to Permissions.
            if (h.Contains("berecht") || h.Contains("rechte") || h.Contains("permission"))
                return h.Contains("2") ? SubscriberField.Permissions2 : SubscriberField.Permissions;

            if (h.Contains("guid") || h.Contains("uuid"))
                return SubscriberField.Guid;

            // Unknown headers map to Ignorieren, and BuildRows has no case for that value, so the
            // column is skipped.
            return SubscriberField.Ignorieren;
        }

        /// <summary>
        /// Erkennt das Trennzeichen einer CSV-Datei anhand der ersten Zeile.
        /// </summary>
        public static char DetectSeparator(string firstLine)
        {
            // An empty first line defaults to semicolon, the same default ReadCsv uses for a file
            // without content.
            if (string.IsNullOrEmpty(firstLine))
                return ';';
            int semicolons = firstLine.Count(c => c == ';');
            int commas = firstLine.Count(c => c == ',');
            int tabs = firstLine.Count(c => c == '\t');
            // Tab wins a tie with the other candidates but only if at least one tab occurs. For
            // "a\tb;c" the counts are tabs 1 and semicolons 1, so '\t' is returned.
            if (tabs >= semicolons && tabs >= commas && tabs > 0)
                return '\t';
            // Comma needs a strict majority over semicolon. For "a;b,c" both counts are 1, so ';'
            // is returned.
            return commas > semicolons ? ',' : ';';
        }

        /// <summary>
        /// Liest eine CSV-Datei spaltenweise ein.
        /// </summary>
        public static List<string[]> ReadCsv(string path, out char separator)
        {
            // Blank or whitespace-only lines are dropped before detection, so the separator comes
            // from the first non-blank line, normally the header. Each line is split on its own
            // and rows can end up with different cell counts.
            var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Trim().Length > 0).ToList();
            // The detected character is handed back through the out parameter so the caller knows
            // which one was used.
            separator = lines.Count > 0 ? DetectSeparator(lines[0]) : ';';
            // The out parameter cannot be captured by the lambda below, so it is copied into a
            // local first.
            char sep = separator;
            return lines.Select(l => SplitCsvLine(l, sep)).ToList();
        }

        /// <summary>
        /// Splits one line and treats a double quote as a toggle that is not copied into the cell.
        /// A separator inside quotes stays part of the value, so 1234;"Müller; Hans";x gives the
        /// three cells 1234, Müller; Hans and x.
        /// </summary>
        private static string[] SplitCsvLine(string line, char sep)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }
                // A separator ends the current cell only outside quotes; the collected cell text
                // is trimmed.
                if (c == sep && !inQuotes)
                {
                    result.Add(sb.ToString().Trim());
                    sb.Clear();
                    continue;
                }
                sb.Append(c);
            }
            // The last cell is always added, so a trailing separator yields an empty final cell
            // and an empty line would yield one empty cell.
            result.Add(sb.ToString().Trim());
            return result.ToArray();
        }

        #endregion

        #region Werte-Parsen

        /// <summary>
        /// Erkennt Ja/Nein-Werte in unterschiedlichsten Schreibweisen.
        /// Ergibt <c>null</c>, wenn der Wert nicht eindeutig ist.
        /// </summary>
        public static bool? ParseBool(string? value)
        {
            // Empty or whitespace input counts as "not given" (null), which Apply treats as "keep
            // the existing value".
            if (string.IsNullOrWhiteSpace(value))
                return null;
            // The value is trimmed and lowercased before it is compared with the yes/no constants
            // from Lits. Anything not in either list returns null, not false.
            switch (value.Trim().ToLowerInvariant())
            {
                case Lits.YesJa:
                case Lits.YesJ:
                case Lits.YesX:
                case Lits.YesTrue:
                case Lits.YesYes:
                case Lits.YesY:
                case Lits.YesOne:
                case Lits.YesWahr:
                    return true;
                case Lits.NoFalse:
                case Lits.NoNein:
                case Lits.NoN:
                case Lits.NoNo:
                case Lits.NoZero:
                case Lits.NoFalsch:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Macht aus einem Text eine gültige ISSI (nur die letzten 7 Ziffern).
        /// </summary>
        public static int ParseIssi(string? value)
        {
            // Returns 0 for empty input; 0 serves as "no ISSI" throughout, see the > 0 checks in
            // FindExisting, IsSameContact and Apply.
            if (string.IsNullOrWhiteSpace(value))
                return 0;
            // Keeps digits only, so spaces, prefixes like "+" and separators inside the number are
            // ignored.
            string digits = new string(value.Where(char.IsDigit).ToArray());
            // Only the last seven digits count. For "+49 123 4567890" the digits are
            // "491234567890" (12 long), which is cut to "4567890", giving 4567890.
            if (digits.Length > 7)
                digits = digits.Substring(digits.Length - 7);
            // If no digit is left the empty string fails TryParse and the result is 0.
            return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var issi) ? issi : 0;
        }

        /// <summary>
        /// Writes the display names of the contact's qualifications joined with a string-table
        /// separator; ParseQualifications turns such names back into GUIDs on import.
        /// </summary>
        private static string QualificationsText(Subscriber k)
            => string.Join(StringTable.GetCachedString59(), k.QualificationEntries().Select(q => q.Name));

        /// <summary>
        /// Accepts ',', ';' and '|' as separators and resolves each part first by name, then by
        /// GUID. Parts that match no known qualification are dropped silently.
        /// </summary>
        private static List<string> ParseQualifications(string? value)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(value))
                return result;
            foreach (var part in value.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string text = part.Trim();
                if (text.Length == 0)
                    continue;
                // Because both lookups are tried, a file can carry either readable names (as the
                // export writes them) or GUIDs.
                var q = Qualification.ByName(text) ?? Qualification.ByGuid(text);
                string? guid = q?.Guid;
                // Each GUID is stored once, compared case-insensitively, so "Atemschutz;
                // atemschutz" yields a single entry.
                if (guid != null && guid.Length > 0 && !result.Contains(guid, StringComparer.OrdinalIgnoreCase))
                    result.Add(guid);
            }
            return result;
        }

        #endregion

        #region Zeilen zu Kontakten umwandeln

        /// <summary>
        /// Wandelt die eingelesenen Zeilen anhand der Spaltenzuordnung in Kontakte um.
        /// </summary>
        /// <param name="mapping">Feld je Spalte (Index = Spaltennummer).</param>
        /// <param name="firstRowIsHeader">Die erste Zeile ist eine Überschrift.</param>
        public static List<SubscriberImportRow> BuildRows(List<string[]> table, SubscriberField[] mapping, bool firstRowIsHeader)
        {
            var result = new List<SubscriberImportRow>();
            // Skips row 0 when it is the header, so the header text never becomes a contact.
            for (int i = firstRowIsHeader ? 1 : 0; i < table.Count; i++)
            {
                var cells = table[i];
                var row = new SubscriberImportRow();
                // Cells beyond the mapping length are ignored. A shorter row leaves the remaining
                // fields unset (null), which Apply treats as "keep existing". If two columns map
                // to the same field, the later column overwrites the earlier one.
                for (int col = 0; col < cells.Length && col < mapping.Length; col++)
                {
                    string value = cells[col];
                    // Text fields take the cell as is, yes/no fields go through ParseBool, and the
                    // ISSI goes through ParseIssi. IstFahrzeug and IstSirene stay as raw text and
                    // are only parsed in Apply.
                    switch (mapping[col])
                    {
                        case SubscriberField.Issi:
                            row.Issi = ParseIssi(value);
                            break;
                        case SubscriberField.Name:
                            row.Name = value;
                            break;
                        case SubscriberField.Vorname:
                            row.FirstName = value;
                            break;
                        case SubscriberField.Nachname:
                            row.LastName = value;
                            break;
                        case SubscriberField.Gruppe:
                            row.Group = value;
                            break;
                        case SubscriberField.Telefon:
                            row.Phone = value;
                            break;
                        case SubscriberField.Email:
                            row.Email = value;
                            break;
                        case SubscriberField.Geburtsdatum:
                            row.Birthday = value;
                            break;
                        case SubscriberField.ShowOnMonitor:
                            row.ShowOnMonitor = ParseBool(value);
                            break;
                        case SubscriberField.InSenderliste:
                            row.ShowInSenderList = ParseBool(value);
                            break;
                        case SubscriberField.Mitzaehlen:
                            row.Count = ParseBool(value);
                            break;
                        case SubscriberField.EingehendeVerarbeiten:
                            row.ProcessIncoming = ParseBool(value);
                            break;
                        case SubscriberField.Schwellenwerte:
                            row.NotificationThresholds = ParseBool(value);
                            break;
                        case SubscriberField.IstFahrzeug:
                            row.IstFahrzeug = value;
                            break;
                        case SubscriberField.IstSirene:
                            row.IstSirene = value;
                            break;
                        case SubscriberField.Bild:
                            row.ImagePath = value;
                            break;
                        case SubscriberField.Qualifikationen:
                            row.Qualifications = value;
                            break;
                        case SubscriberField.LetzteSprechgruppe:
                            row.LastTalkGroup = value;
                            break;
                        case SubscriberField.DiveraKey:
                            row.DiveraKey = value;
                            break;
                        case SubscriberField.BrivoZaKey:
                            row.BrivoZaKey = value;
                            break;
                        case SubscriberField.DeAlarmUserId:
                            row.DeAlarmUserId = value;
                            break;
                        case SubscriberField.FlorixId:
                            row.FlorixId = value;
                            break;
                        case SubscriberField.WeitereIssis:
                            row.MoreIssis = value;
                            break;
                        case SubscriberField.Permissions:
                            row.ActionPermissions = value;
                            break;
                        case SubscriberField.Permissions2:
                            row.ActionPermissions2 = value;
                            break;
                        case SubscriberField.Guid:
                            row.Guid = value;
                            break;
                    }
                }
                // Rows that fail SubscriberImportRow.IsValid are dropped silently, so the result
                // can have fewer entries than the table.
                if (row.IsValid)
                    result.Add(row);
            }
            return result;
        }

        #endregion

        #region Namen & Gültigkeit

        /// <summary>
        /// Namen kommen aus den verschiedensten Quellen – Groß-/Kleinschreibung,
        /// führende/folgende Leerzeichen oder geschützte Leerzeichen
        /// unterscheiden sich daher oft, meinen aber dasselbe Gerät.
        /// </summary>
        public static string NormalizeName(string? name)
        {
            // Null or blank names return the shared fallback text from StringTable, so all empty
            // names compare equal to each other.
            if (string.IsNullOrWhiteSpace(name))
                return StringTable.GetCachedString20();
            var sb = new StringBuilder();
            bool lastWasSpace = false;
            foreach (char c in name.Trim())
            {
                bool space = char.IsWhiteSpace(c) || c == '\u00A0';
                if (space)
                {
                    if (!lastWasSpace)
                        sb.Append(' ');
                    lastWasSpace = true;
                }
                else
                {
                    sb.Append(char.ToLowerInvariant(c));
                    lastWasSpace = false;
                }
            }
            // Trimmed again because a trailing whitespace run would still leave one space behind.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Compares names after NormalizeName, so casing, surrounding spaces and repeated spaces do
        /// not matter.
        /// </summary>
        public static bool SameName(string? a, string? b)
            => NormalizeName(a) == NormalizeName(b);

        /// <summary>
        /// Prüft, ob schon ein Kontakt mit diesem Namen vorhanden ist.
        /// </summary>
        /// <param name="ignore">Kontakt, der beim Vergleich ausgelassen wird (z. B. der gerade bearbeitete).</param>
        public static bool NameExists(string name, Subscriber? ignore = null)
        {
            // An empty normalized name never counts as taken, so blank names are never reported as
            // duplicates.
            string wanted = NormalizeName(name);
            if (wanted.Length == 0)
                return false;
            // Linear scan over the whole contact list that normalizes every name on each call. The
            // contact passed as ignore is skipped by reference, so a contact being edited does not
            // collide with itself.
            return Subscriber.SubscriberList.Any(c => !ReferenceEquals(c, ignore) && NormalizeName(c._Name) == wanted);
        }

        /// <summary>
        /// Liefert einen Namen, der noch nicht vergeben ist. Bei Bedarf wird ein fortlaufender
        /// Zusatz angehängt.
        /// </summary>
        public static string MakeUniqueName(string? name, Subscriber? ignore = null)
        {
            // A blank input is replaced by Lits.DefaultContactName, and that replacement is also
            // checked for uniqueness.
            string baseName = string.IsNullOrWhiteSpace(name) ? Lits.DefaultContactName : name.Trim();
            if (!NameExists(baseName, ignore))
                return baseName;

            // Bis zu 999 versuchen – danach mit Zufallszeichen enden.
            for (int i = 2; i < 1000; i++)
            {
                // Builds the candidate from the base name, a string-table prefix, the counter
                // starting at 2, and a string-table suffix. The first free candidate is returned.
                string candidate = $"{baseName}{StringTable.GetCachedString284()}{i}{StringTable.GetCachedString126()}";
                if (!NameExists(candidate, ignore))
                    return candidate;
            }
            // After 998 taken candidates the name gets a string-table separator plus the first 4
            // hex characters of a new GUID ("N" format has no hyphens); this result is not checked
            // with NameExists.
            return baseName + StringTable.GetCachedString94() + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        /// <summary>
        /// Name, unter dem der Kontakt angezeigt/abgeglichen wird: Vorname Nachname,
        /// falls vorhanden, sonst das Feld "Name".
        /// </summary>
        public static string EffectiveName(SubscriberImportRow row)
        {
            // First and last name combined win whenever the combination is non-empty; the plain
            // Name field is used only otherwise and is trimmed.
            string combined = NameFormatter.Combine(row.FirstName, row.LastName);
            return combined.Length > 0 ? combined : (row.Name ?? StringTable.GetCachedString20()).Trim();
        }

        /// <summary>
        /// Fasst Zeilen mit demselben Namen zusammen – die erste gewinnt.
        ///
        /// Alle vorkommenden ISSIs werden gesammelt: die der nachfolgenden Zeile bleibt als
        /// zusätzliche ISSI erhalten, statt verloren zu gehen – andernfalls kommt sie
        /// beim passenden Gerät nicht mehr an.
        /// </summary>
        public static List<SubscriberImportRow> MergeSameNames(List<SubscriberImportRow> rows, out int merged)
        {
            // Merged counts the rows absorbed into an earlier row, so rows.Count equals
            // result.Count plus merged.
            merged = 0;
            var result = new List<SubscriberImportRow>();
            var seen = new Dictionary<string, SubscriberImportRow>();
            foreach (var row in rows)
            {
                // The key is the normalized effective name, so "Hans Müller" and " hans  müller"
                // collapse into one entry.
                string key = NormalizeName(EffectiveName(row));
                // Rows with an empty key are always kept and never registered, so nameless rows
                // are never merged with each other.
                if (key.Length == 0 || !seen.TryGetValue(key, out var first))
                {
                    result.Add(row);
                    if (key.Length > 0)
                        seen[key] = row;
                    continue;
                }
                // Only the ISSIs of the later row survive; all its other fields are discarded.
                // Example: first row ISSI 100, later row ISSI 200 with more ISSIs "300" gives the
                // first row ISSI 100 and more ISSIs 200 and 300.
                MergeIssis(first, row);
                merged++;
            }
            return result;
        }

        /// <summary>
        /// Überträgt alle ISSIs der zweiten Zeile auf die erste – ohne Dubletten.
        /// </summary>
        private static void MergeIssis(SubscriberImportRow primary, SubscriberImportRow other)
        {
            // Collects ISSIs in order of first appearance and skips zero, negative and repeated
            // values.
            var all = new List<int>();
            void Add(int issi)
            {
                if (issi > 0 && !all.Contains(issi))
                    all.Add(issi);
            }
            // Erst die der bestehenden Zeile, also bevorzugt dort gewinnen.
            Add(primary.Issi);
            // The primary row's extra ISSIs are added right after its main ISSI, so they come
            // before anything from the other row.
            foreach (int extra in IssiList(primary.MoreIssis))
                Add(extra);
            // Dann die der nachfolgenden Zeile.
            Add(other.Issi);
            foreach (int extra in IssiList(other.MoreIssis))
                Add(extra);

            // Nothing positive was found in either row, so both ISSI fields stay as they were.
            if (all.Count == 0)
                return;
            // The first collected value becomes the main ISSI. If the primary had no ISSI, the
            // first valid extra or the other row's ISSI moves up.
            primary.Issi = all[0];
            // With a single ISSI the existing MoreIssis text is left untouched; otherwise it is
            // rebuilt from all remaining values with a string-table separator.
            if (all.Count > 1)
                primary.MoreIssis = string.Join(StringTable.TextAt959(), all.Skip(1));
        }

        /// <summary>
        /// Splits on ',', ';' and '|'. Parts that are not integers or are not positive are skipped,
        /// so "12; x; -3|45" yields 12 and 45.
        /// </summary>
        private static IEnumerable<int> IssiList(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                yield break;
            foreach (var part in text.Split(',', ';', '|'))
            {
                if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0)
                    yield return value;
            }
        }

        /// <summary>
        /// Sucht einen bestehenden Kontakt zur Zeile – anhand vorhandener Schlüssel oder des Namens.
        /// </summary>
        public static Subscriber? FindExisting(SubscriberImportRow row)
        {
            // Lookup order is GUID, then ISSI, then name; the first hit wins, so a known GUID
            // beats a conflicting ISSI.
            if (!string.IsNullOrWhiteSpace(row.Guid))
            {
                var byGuid = Subscriber.ByGuid(row.Guid);
                if (byGuid != null)
                    return byGuid;
            }
            // Matches only the main ISSI of the existing contacts, not their additional ISSIs.
            if (row.Issi > 0)
            {
                var byIssi = Subscriber.SubscriberList.FirstOrDefault(c => c._Issi == row.Issi);
                if (byIssi != null)
                    return byIssi;
            }
            // The fallback uses only row.Name; a row that has just first and last name and no ISSI
            // or GUID finds nothing here.
            if (!string.IsNullOrWhiteSpace(row.Name))
            {
                return Subscriber.SubscriberList.FirstOrDefault(c => SameName(c._Name, row.Name));
            }
            return null;
        }

        /// <summary>
        /// Ein Name allein reicht als Erkennung nicht aus – einen Namen gibt es
        /// mehrfach. Als passend gilt nur, wenn ISSI und Name (soweit angegeben) übereinstimmen.
        /// </summary>
        public static bool IsSameContact(Subscriber existing, SubscriberImportRow row)
        {
            // A missing value on the row side counts as a match. A row with neither name nor ISSI
            // therefore matches every contact.
            bool nameMatches = string.IsNullOrWhiteSpace(row.Name) || SameName(existing._Name, row.Name);
            // ISSI 0 or below means "not given" (see ParseIssi), so only a positive ISSI has to be
            // equal.
            bool issiMatches = row.Issi <= 0 || existing._Issi == row.Issi;
            return nameMatches && issiMatches;
        }

        /// <summary>
        /// Bei mehreren, kommagetrennten Gruppen zählt die erste.
        /// </summary>
        public static string FirstGroup(string? field)
        {
            // Splits on ',', ';' and '|' and returns the first non-blank trimmed part, e.g. " ,Zug
            // 1; Zug 2" gives "Zug 1". Null or an all-blank field gives the string-table fallback.
            return (field ?? StringTable.GetCachedString20()).Split(',', ';', '|')
                .Select(g => g.Trim())
                .FirstOrDefault(g => g.Length > 0) ?? StringTable.GetCachedString20();
        }

        /// <summary>
        /// Erkennt ein Geburtsdatum in den häufigsten Schreibweisen:
        /// 1975-03-21 · 21.03.1975 · 21/03/1975 · 1975-03-21T00:00:00 (JSON) · leer.
        /// </summary>
        public static DateTime? ParseBirthday(string? text)
        {
            // Null becomes the string-table fallback before trimming, so the checks below never
            // see null.
            text = (text ?? StringTable.GetCachedString20()).Trim();
            // Empty text or text starting with Lits.EmptyDatePrefix means "no birthday" and
            // returns null.
            if (text.Length == 0 || text.StartsWith(Lits.EmptyDatePrefix, StringComparison.Ordinal))
                return null;

            // Only the first 10 characters are matched against the exact format from TextAt950, so
            // a JSON value like "1975-03-21T00:00:00" is cut to its date part before parsing.
            if (DateTime.TryParseExact(text.Length > 10 ? text.Substring(0, 10) : text,
                    StringTable.TextAt950(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return day.Date;

            // Anything the exact format rejects goes to Functions.TryParseDate. Either way only
            // the date part is kept, and unparseable text returns null.
            return Functions.TryParseDate(text, out var parsed) ? parsed.Date : (DateTime?)null;
        }

        /// <summary>
        /// Formats with a string-table pattern in the invariant culture; a null birthday returns
        /// the string-table fallback text.
        /// </summary>
        public static string FormatBirthday(DateTime? day)
            => day?.ToString(StringTable.GetCachedString30(), CultureInfo.InvariantCulture) ?? StringTable.GetCachedString20();

        /// <summary>
        /// Überträgt eine eingelesene Zeile auf einen vorhandenen Kontakt.
        /// Nur gefüllte Felder werden überschrieben – so verliert man bestehende
        /// Daten nicht, wenn die Datei einzelne Spalten nicht enthält.
        /// </summary>
        public static void Apply(Subscriber target, SubscriberImportRow row)
        {
            // Field order matters here: the ISSI is set first so that the additional-ISSI filter
            // further down compares against the new value.
            if (row.Issi > 0)
                target._Issi = row.Issi;
            // Either name part switches to first/last-name mode and then overwrites both parts; a
            // missing part becomes the trimmed fallback text. In that case _Name is left
            // untouched, and row.Name is only used when both parts are blank.
            if (!string.IsNullOrWhiteSpace(row.FirstName) || !string.IsNullOrWhiteSpace(row.LastName))
            {
                target._FirstName = (row.FirstName ?? StringTable.GetCachedString20()).Trim();
                target._LastName = (row.LastName ?? StringTable.GetCachedString20()).Trim();
            }
            else if (!string.IsNullOrWhiteSpace(row.Name))
            {
                target._Name = row.Name.Trim();
            }

            // These fields check only for null, so a mapped column whose cell is empty still
            // overwrites: an empty Email sets an empty email and an empty birthday clears
            // _Birthday through ParseBirthday.
            if (row.Group != null)
                target._group = FirstGroup(row.Group);
            if (row.Phone != null)
                target._telephone = Functions.NormalizePhoneNumber(row.Phone);
            if (row.Email != null)
                target.email = row.Email;
            if (row.Birthday != null)
                target._Birthday = ParseBirthday(row.Birthday);
            // Yes/no fields change only when ParseBool gave a definite answer; null from an
            // unknown or empty value keeps the current setting.
            if (row.ShowOnMonitor.HasValue)
                target._ShowOnMonitor = row.ShowOnMonitor.Value;
            if (row.ShowInSenderList.HasValue)
                target.ShowInSenderList = row.ShowInSenderList.Value;
            if (row.Count.HasValue)
                target.count_or_not = row.Count.Value;
            if (row.ProcessIncoming.HasValue)
                target.ProcessIncomingData = row.ProcessIncoming.Value;
            if (row.NotificationThresholds.HasValue)
                target.GetNotificationWarningThresholds = row.NotificationThresholds.Value;
            // A present but blank qualification text yields an empty list and so clears the
            // qualifications.
            if (row.Qualifications != null)
                target._Qualifications = ParseQualifications(row.Qualifications);
            if (!string.IsNullOrWhiteSpace(row.ImagePath))
                target._ImagePath = row.ImagePath;
            if (!string.IsNullOrWhiteSpace(row.LastTalkGroup))
                target._LastSprechgruppe = row.LastTalkGroup;
            // An unparseable text keeps the current flag because the ?? falls back to the existing
            // value.
            if (row.IstFahrzeug != null)
                target.IstFahrzeug = ParseBool(row.IstFahrzeug) ?? target.IstFahrzeug;
            if (row.IstSirene != null)
                target.IstSirene = ParseBool(row.IstSirene) ?? target.IstSirene;
            if (!string.IsNullOrWhiteSpace(row.DiveraKey))
                target.divera_key = row.DiveraKey;
            // Besides copying a given key, this step also creates a new key through
            // BrivoZaContactSync.GenerateKey whenever the row has none and Subscriber.HasKey
            // rejects the stored one.
            if (!string.IsNullOrWhiteSpace(row.BrivoZaKey))
                target.BrivoZaKey = row.BrivoZaKey;
            else if (!Subscriber.HasKey(target.BrivoZaKey))
                target.BrivoZaKey = Alarmmonitor.Class.SendDataToWeb.BrivoZaContactSync.GenerateKey();
            if (!string.IsNullOrWhiteSpace(row.FlorixId))
                target.florix_id = row.FlorixId;
            if (!string.IsNullOrWhiteSpace(row.DeAlarmUserId))
                target.dealarm_userid = row.DeAlarmUserId;
            // Splits on ',' only, drops unparseable and non-positive entries and the contact's
            // (possibly just updated) main ISSI, then removes duplicates. For "200, 100, 200" with
            // main ISSI 100 the list becomes 200.
            if (row.MoreIssis != null)
            {
                target._MoreIssis = row.MoreIssis
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0)
                    .Where(v => v > 0 && v != target._Issi)
                    .Distinct()
                    .ToList();
            }
            // Present permission text replaces the whole set, and an empty text clears it.
            if (row.ActionPermissions != null)
                target.ActionPermissions = ParsePermissions(row.ActionPermissions);
            if (row.ActionPermissions2 != null)
                target.ActionPermissions2 = ParsePermissions(row.ActionPermissions2);

            // A GUID is adopted only if the contact has none yet and no contact already owns it,
            // so an import cannot give one GUID to two contacts or replace an existing one.
            if (!string.IsNullOrWhiteSpace(row.Guid) && string.IsNullOrWhiteSpace(target._Guid)
                && Subscriber.ByGuid(row.Guid) == null)
            {
                target._Guid = row.Guid.Trim();
            }
        }

        /// <summary>
        /// Splits on ',' with trimming and removes empty entries; the set compares
        /// case-insensitively, so "Alarm, alarm" holds one entry.
        /// </summary>
        private static HashSet<string> ParsePermissions(string? value)
            => new HashSet<string>(
                (value ?? StringTable.GetCachedString20()).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);

        #endregion

        #region JSON

        /// <summary>
        /// Kontaktliste als JSON speichern – von der Software selbst aufgebaut, damit die Spalten
        /// beim Einlesen verlässlich erkannt werden.
        /// </summary>
        public static void ExportJson(string path, IEnumerable<Subscriber>? kontakte = null)
        {
            // Without an explicit list the whole Subscriber.SubscriberList is exported. List
            // fields are joined into single strings with the TextAt959 separator, and the GUID
            // comes from EnsureGuid.
            var rows = (kontakte ?? Subscriber.SubscriberList).Select(c => new SubscriberExportRow
            {
                Issi = c._Issi,
                Name = c._Name,
                Vorname = c._FirstName,
                Nachname = c._LastName,
                Gruppe = c._group,
                Telefon = c._telephone,
                EMail = c.email,
                Geburtsdatum = FormatBirthday(c._Birthday),
                AufMonitor = c._ShowOnMonitor,
                InKontaktliste = c.ShowInSenderList,
                Mitzaehlen = c.count_or_not,
                EingehendeVerarbeiten = c.ProcessIncomingData,
                Warnschwellen = c.GetNotificationWarningThresholds,
                Fahrzeug = c.IstFahrzeug,
                Sirene = c.IstSirene,
                Bild = c._ImagePath,
                Qualifikationen = QualificationsText(c),
                LetzteSprechgruppe = c._LastSprechgruppe,
                DiveraKey = c.divera_key,
                BrivoZaKey = c.BrivoZaKey,
                DeAlarmUserId = c.dealarm_userid,
                FlorixId = c.florix_id,
                WeitereIssis = string.Join(StringTable.TextAt959(), c._MoreIssis),
                Berechtigungen = string.Join(StringTable.TextAt959(), c.ActionPermissions),
                Berechtigungen2 = string.Join(StringTable.TextAt959(), c.ActionPermissions2),
                Guid = c.EnsureGuid()
            }).ToList();
            // Json.WriteIndented serializes the rows and the file is written as UTF-8, replacing
            // any existing file.
            File.WriteAllText(path, Json.WriteIndented(rows), Encoding.UTF8);
        }

        /// <summary>
        /// Liest eine Kontaktliste aus einer JSON-Datei ein.
        /// </summary>
        public static List<SubscriberImportRow> ReadJson(string path)
        {
            var result = new List<SubscriberImportRow>();
            // Expects a top-level array of objects. Each object is read as a key-to-element
            // dictionary, so key names decide the fields, not their position.
            var entries = Json.Read<List<Dictionary<string, JsonElement>>>(File.ReadAllText(path, Encoding.UTF8));
            // A null result from Json.Read gives an empty list.
            if (entries is null)
                return result;
            foreach (var entry in entries)
            {
                var row = new SubscriberImportRow();
                foreach (var item in entry)
                {
                    // Non-string values are turned into text first, so numbers, booleans and
                    // strings share the same parsers as CSV cells.
                    string value = ValueText(item.Value);
                    // Each key goes through the same GuessField rules as a CSV header. Keys like
                    // "EMail", "AufMonitor" or "WeitereIssis" normalize to "email", "aufmonitor"
                    // and "weitereissis", which map to Email, ShowOnMonitor and WeitereIssis.
                    switch (GuessField(item.Key))
                    {
                        case SubscriberField.Issi:
                            row.Issi = ParseIssi(value);
                            break;
                        case SubscriberField.Name:
                            row.Name = value;
                            break;
                        case SubscriberField.Vorname:
                            row.FirstName = value;
                            break;
                        case SubscriberField.Nachname:
                            row.LastName = value;
                            break;
                        case SubscriberField.Gruppe:
                            row.Group = value;
                            break;
                        case SubscriberField.Telefon:
                            row.Phone = value;
                            break;
                        case SubscriberField.Email:
                            row.Email = value;
                            break;
                        case SubscriberField.Geburtsdatum:
                            row.Birthday = value;
                            break;
                        case SubscriberField.ShowOnMonitor:
                            row.ShowOnMonitor = ParseBool(value);
                            break;
                        case SubscriberField.InSenderliste:
                            row.ShowInSenderList = ParseBool(value);
                            break;
                        case SubscriberField.Mitzaehlen:
                            row.Count = ParseBool(value);
                            break;
                        case SubscriberField.EingehendeVerarbeiten:
                            row.ProcessIncoming = ParseBool(value);
                            break;
                        case SubscriberField.Schwellenwerte:
                            row.NotificationThresholds = ParseBool(value);
                            break;
                        case SubscriberField.IstFahrzeug:
                            row.IstFahrzeug = value;
                            break;
                        case SubscriberField.IstSirene:
                            row.IstSirene = value;
                            break;
                        case SubscriberField.Bild:
                            row.ImagePath = value;
                            break;
                        case SubscriberField.Qualifikationen:
                            row.Qualifications = value;
                            break;
                        case SubscriberField.LetzteSprechgruppe:
                            row.LastTalkGroup = value;
                            break;
                        case SubscriberField.DiveraKey:
                            row.DiveraKey = value;
                            break;
                        case SubscriberField.BrivoZaKey:
                            row.BrivoZaKey = value;
                            break;
                        case SubscriberField.DeAlarmUserId:
                            row.DeAlarmUserId = value;
                            break;
                        case SubscriberField.FlorixId:
                            row.FlorixId = value;
                            break;
                        case SubscriberField.WeitereIssis:
                            row.MoreIssis = value;
                            break;
                        case SubscriberField.Permissions:
                            row.ActionPermissions = value;
                            break;
                        case SubscriberField.Permissions2:
                            row.ActionPermissions2 = value;
                            break;
                        case SubscriberField.Guid:
                            row.Guid = value;
                            break;
                    }
                }
                // As in BuildRows, objects whose row fails IsValid are dropped without notice.
                if (row.IsValid)
                    result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Converts a JSON value into the text the field parsers expect.
        /// </summary>
        private static string ValueText(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString() ?? StringTable.GetCachedString20();
                // JSON booleans become the Lits constants that ParseBool also lists, so true and
                // false keep their meaning.
                case JsonValueKind.True:
                    return Lits.YesTrue;
                case JsonValueKind.False:
                    return Lits.NoFalse;
                // Null and undefined become the fallback text. Fields set this way are not null
                // and will overwrite on Apply where only a null check is made.
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return StringTable.GetCachedString20();
                // Numbers, arrays and objects are passed as raw JSON text. A number like 1234567
                // reaches ParseIssi as "1234567", and an array keeps its brackets and quotes.
                default:
                    return element.GetRawText();
            }
        }

        #endregion

        /// <summary>
        /// Exportzeile für die Kontaktliste – Spaltennamen, die beim Einlesen
        /// wiedererkannt werden.
        /// </summary>
        public sealed class SubscriberExportRow
        {
            public int Issi { get; set; }
            public string Name { get; set; }
            public string Vorname { get; set; }
            public string Nachname { get; set; }
            public string Gruppe { get; set; }
            public string Telefon { get; set; }
            public string EMail { get; set; }
            public string Geburtsdatum { get; set; }
            public bool AufMonitor { get; set; }
            public bool InKontaktliste { get; set; }
            public bool Mitzaehlen { get; set; }
            public bool EingehendeVerarbeiten { get; set; }
            public bool Warnschwellen { get; set; }
            public bool Fahrzeug { get; set; }
            public bool Sirene { get; set; }
            public string Bild { get; set; }
            /// <summary>
            /// Only this property has an initial value, the string-table fallback; every other one
            /// is filled from the contact in ExportJson.
            /// </summary>
            public string Qualifikationen { get; set; } = StringTable.GetCachedString20();
            public string LetzteSprechgruppe { get; set; }
            public string DiveraKey { get; set; }
            public string BrivoZaKey { get; set; }
            public string DeAlarmUserId { get; set; }
            public string FlorixId { get; set; }
            public string WeitereIssis { get; set; }
            public string Berechtigungen { get; set; }
            public string Berechtigungen2 { get; set; }
            public string Guid { get; set; }
        }

        #region CSV

        /// <summary>
        /// Writes a fixed header line from Lits.CsvHeader followed by one line per contact, joined
        /// with a string-table separator, as UTF-8 text that replaces any existing file.
        /// </summary>
        public static void ExportCsv(string path, IEnumerable<Subscriber>? kontakte = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Lits.CsvHeader);
            // Booleans are written as two string-table values, one for true and one for false, and
            // not as true/false.
            string yes = StringTable.GetCachedString310();
            string no = StringTable.GetCachedString14();
            foreach (var c in kontakte ?? Subscriber.SubscriberList)
            {
                // The ISSI and the yes/no values are written unquoted; every text value goes
                // through Csv, and list fields are first joined with the TextAt959 separator.
                sb.AppendLine(string.Join(StringTable.GetCachedString19(), new[]
                {
                    c._Issi.ToString(), Csv(c._Name), Csv(c._FirstName), Csv(c._LastName), Csv(c._group), Csv(c._telephone), Csv(c.email), Csv(FormatBirthday(c._Birthday)),
                    c._ShowOnMonitor ? yes : no, c.ShowInSenderList ? yes : no, c.count_or_not ? yes : no, c.ProcessIncomingData ? yes : no,
                    c.GetNotificationWarningThresholds ? yes : no, c.IstFahrzeug ? yes : no, c.IstSirene ? yes : no,
                    Csv(c._ImagePath), Csv(QualificationsText(c)), Csv(c._LastSprechgruppe), Csv(c.divera_key), Csv(c.BrivoZaKey), Csv(c.dealarm_userid), Csv(c.florix_id),
                    Csv(string.Join(StringTable.TextAt959(), c._MoreIssis)), Csv(string.Join(StringTable.TextAt959(), c.ActionPermissions)), Csv(string.Join(StringTable.TextAt959(), c.ActionPermissions2)), Csv(c.EnsureGuid())
                }));
            }
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Empty or null text becomes the fallback value. Text containing ';' or a double quote is
        /// wrapped in the GetCachedString205 text, with each inner occurrence of that text replaced
        /// by TextAt1090; other text is returned unchanged.
        /// </summary>
        private static string Csv(string value)
        {
            if (string.IsNullOrEmpty(value))
                return StringTable.GetCachedString20();
            return value.Contains(';') || value.Contains('"')
                ? StringTable.GetCachedString205() + string.Join(StringTable.TextAt1090(), value.Split(StringTable.GetCachedString205())) + StringTable.GetCachedString205()
                : value;
        }
        #endregion
    }
}
