/*
 * Edits the qualification catalogue, which is read from a CSV file whose fields are split on
 * semicolons, and holds it in a static list that other code looks up by Guid, name or bit. LoadCsv
 * fills Qualification.Qualifications from the file, and the window copies those same object
 * references into an observable collection for the list view, so text-box edits change the shared
 * objects at once. Additions and removals touch only the window's collection until Save is
 * clicked. UpdateList then stamps every entry, replaces the static list, writes the file and after
 * that handles queued deletions against the subscribers.
 */
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Styles;
using Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormQualification : Window
    {
        /// <summary>
        /// Built once when the type is initialised; Save creates the directory part before writing,
        /// so a missing folder is not an error.
        /// </summary>
        private static readonly string CsvPath = Path.Combine(StringTable.GetCachedString232(), StringTable.TextAt986());

        public class Qualification : INotifyPropertyChanged
        {
            /// <summary>
            /// Shared by every window and by the lookups below; UpdateList assigns a new list here,
            /// so code holding the old reference keeps seeing the old entries.
            /// </summary>
            public static List<Qualification> Qualifications = new List<Qualification>();

            private string? _name = null;
            private string? _colorHex = null;
            private string? _textColorHex = null;
            private int _bit;

            /// <summary>Stabile Identität. Wird beim Anlegen einmalig vergeben und danach nie geändert.</summary>
            public string? Guid;

            /// <summary>UTC-Zeitpunkt der letzten Änderung.</summary>
            public DateTime? ModifiedUtc;

            public string? Name { get => _name; set { _name = value; Notify(StringTable.eB()); } }
            public string? ColorHex
            {
                get => _colorHex;
                // Normalises before storing, so the field only ever holds what NormalizeHex
                // returns, and raises two change notifications so that bindings depending on the
                // colour refresh as well.
                set { _colorHex = NormalizeHex(value); Notify(StringTable.Bcx()); Notify(StringTable.BcY()); }
            }
            public string? TextColorHex
            {
                get => _textColorHex;
                set { _textColorHex = NormalizeHex(value); Notify(StringTable.Bcy()); Notify(StringTable.BcZ()); }
            }
            public int Bit { get => _bit; set { _bit = value; Notify(StringTable.Bcz()); } }

            public System.Windows.Media.Brush? BackgroundBrush =>
                new System.Windows.Media.BrushConverter().ConvertFromString(ColorHex) as System.Windows.Media.Brush;

            public System.Windows.Media.Brush? ForegroundBrush =>
                new System.Windows.Media.BrushConverter().ConvertFromString(TextColorHex) as System.Windows.Media.Brush;

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>Neue Guid als String.</summary>
            public static string NewGuid() => System.Guid.NewGuid().ToString();

            /// <summary>Findet eine Qualifikation anhand ihrer stabilen Guid; null bei unbekannter Guid
            /// oder leerem Eingabeargument.</summary>
            public static Qualification? ByGuid(string guid)
            {
                if (string.IsNullOrWhiteSpace(guid)) return null;
                // Compares case-insensitively but does not trim the argument, unlike ByName.
                return Qualifications.FirstOrDefault(q =>
                    string.Equals(q.Guid, guid, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>Findet eine Qualifikation anhand ihres Namens; null bei unbekanntem Namen
            /// oder leerem Eingabeargument.</summary>
            public static Qualification? ByName(string name)
            {
                if (string.IsNullOrWhiteSpace(name)) return null;
                // Only the argument is trimmed; stored names are compared as they are.
                var n = name.Trim();
                return Qualifications.FirstOrDefault(q =>
                    string.Equals(q.Name, n, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>Findet eine Qualifikation anhand ihrer Bit-Nummer; null bei unbekannter Bit-Nummer.</summary>
            public static Qualification? ByBit(int bit) =>
                Qualifications.FirstOrDefault(q => q.Bit == bit);

            /// <summary>UTC-Zeitpunkt als kanonischer CSV-Text; leerer Text ohne Wert.</summary>
            public static string FormatUtc(DateTime? utc)
            {
                if (!utc.HasValue) return StringTable.GetCachedString20();
                var v = utc.Value;
                // A value of kind Unspecified is treated as local time by ToUniversalTime, so
                // callers should pass UTC or local values.
                v = v.ToUniversalTime();
                return v.ToString(StringTable.aBK(), CultureInfo.InvariantCulture);
            }

            /// <summary>Liest den CSV-Text als UTC-Zeitpunkt; null bei Leer-Text oder Parse-Fehler.</summary>
            public static DateTime? ParseUtc(string? text)
            {
                if (string.IsNullOrWhiteSpace(text)) return null;
                // Text without an offset is taken as UTC and the result is returned as UTC, so a
                // FormatUtc → ParseUtc round trip keeps the same instant.
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                    return null;
                return dt;
            }

            private void Notify(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private static string? NormalizeHex(string? input)
        {
            // Example: "#abc" keeps "abc" after the first character is cut, is expanded to
            // "aabbcc", and comes back as the prefix plus "AABBCC".
            input = (input ?? StringTable.GetCachedString20()).Trim();
            // Empty or whitespace-only input returns the default colour as it stands, without the
            // prefix and upper-casing below.
            if (string.IsNullOrEmpty(input)) return StringTable.TextAt983();
            if (input[0] != '#') input = StringTable.FF() + input;
            var hex = input.Substring(1);
            if (hex.Length == 3) hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
            // Any length other than 3 or 6 after the first character is dropped, for example
            // "#12345", and replaced by the fallback.
            if (hex.Length != 6) hex = StringTable.TextAt984();
            return StringTable.FF() + hex.ToUpperInvariant();
        }

        private readonly ObservableCollection<Qualification> _items = new ObservableCollection<Qualification>();
        private Qualification? _current = null;
        /// <summary>
        /// GUIDs of entries removed since the last save; they are acted on only after the file is
        /// written in UpdateList.
        /// </summary>
        private readonly List<string> _pendingDeletedGuids = new List<string>();

        public FormQualification()
        {
            InitializeComponent();
            QualificationList.ItemsSource = _items;
            // Reloads from disk and clears the static list first, so entries added to it in memory
            // but never saved are discarded when the window opens.
            LoadCsv();
            RefreshList();
        }

        private void RefreshList()
        {
            _items.Clear();
            foreach (var q in Qualification.Qualifications) _items.Add(q);
        }

        public static void LoadCsv()
        {
            Qualification.Qualifications.Clear();
            if (!File.Exists(CsvPath)) return;

            var lines = File.ReadAllLines(CsvPath, Encoding.UTF8);
            var anyGuidWasMissing = false;
            foreach (var line in lines.Skip(1)) // Kopfzeile überspringen
            {
                // Example: "A;B;#F00;#FFF;3;g;t" has 7 parts; the first two are joined back into
                // the name "A;B" and the last five stay as colours, bit, Guid and time.
                var parts = line.Split(';');
                // Extra fields come from semicolons in the name; the last five columns stay fixed.
                if (parts.Length > 6)
                    parts = new[] { string.Join(";", parts.Take(parts.Length - 5)) }
                        .Concat(parts.Skip(parts.Length - 5)).ToArray();
                // Rows with fewer than four fields are skipped silently; an unparseable bit
                // becomes 0.
                if (parts.Length < 4) continue;
                var q = new Qualification
                {
                    Name = parts[0],
                    ColorHex = NormalizeHex(parts[1]),
                    TextColorHex = NormalizeHex(parts[2]),
                    Bit = int.TryParse(parts[3], out var b) ? b : 0
                };
                // A row without a Guid keeps a null Guid here; it gets one only when Save runs
                // below.
                if (parts.Length > 4 && !string.IsNullOrWhiteSpace(parts[4]))
                    q.Guid = parts[4].Trim();
                else
                    anyGuidWasMissing = true;
                if (parts.Length > 5) q.ModifiedUtc = Qualification.ParseUtc(parts[5]);
                Qualification.Qualifications.Add(q);
            }

            // Migration: Zeilen aus einer alten CSV ohne Guid-Spalte erhalten beim Speichern ihre Guid;
            // persistieren, damit die Guid bei jedem künftigen Laden identisch bleibt.
            if (anyGuidWasMissing) Save();
        }

        public static void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine(StringTable.TextAt980());
            // Rows are written in bit order, whatever order the list has in memory.
            foreach (var q in Qualification.Qualifications.OrderBy(x => x.Bit))
            {
                // Fehlende Guid wird beim Schreiben generiert.
                if (string.IsNullOrWhiteSpace(q.Guid)) q.Guid = Qualification.NewGuid();
                sb.AppendLine(string.Join(StringTable.GetCachedString19(), q.Name, q.ColorHex, q.TextColorHex, q.Bit.ToString(), q.Guid,
                    Qualification.FormatUtc(q.ModifiedUtc)));
            }
            Directory.CreateDirectory(StringTable.GetCachedString232());
            File.WriteAllText(CsvPath, sb.ToString(), Encoding.UTF8);
        }

        private void UpdateList()
        {
            // Every remaining entry is stamped with the same save time, whether or not it was
            // edited.
            foreach (var q in _items) q.ModifiedUtc = DateTime.UtcNow;
            Qualification.Qualifications = _items.ToList();
            Save();
            // Runs after Save, so the catalogue file is written before subscriber data is changed.
            foreach (var guid in _pendingDeletedGuids) ApplyDeletedQualification(guid);
            _pendingDeletedGuids.Clear();
        }

        private void listQualifications_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting the boxes below fires their TextChanged handlers, which write the same
            // values back into _current.
            _current = QualificationList.SelectedItem as Qualification;
            if (_current == null) return;
            NameBox.Text = _current.Name;
            ColorBox.Text = _current.ColorHex;
            TextColorBox.Text = _current.TextColorHex;
        }

        private void txtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_current == null) return;
            _current.Name = NameBox.Text;
        }

        private void txtColor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_current == null) return;
            _current.ColorHex = ColorBox.Text;
        }

        private void txtTextColor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_current == null) return;
            _current.TextColorHex = TextColorBox.Text;
        }

        private void btnPickColor_Click(object sender, RoutedEventArgs e)
        {
            var hex = ColorPickerWindow.PickHex(ColorBox.Text, this);
            // A null result means nothing was picked, and the box keeps its text.
            if (hex != null) ColorBox.Text = hex;
        }

        private void btnPickTextColor_Click(object sender, RoutedEventArgs e)
        {
            var hex = ColorPickerWindow.PickHex(TextColorBox.Text, this);
            if (hex != null) TextColorBox.Text = hex;
        }

        private void btnAddQualification_Click(object sender, RoutedEventArgs e)
        {
            var add = new Qualification
            {
                Name = StringTable.TextAt981(), ColorHex = StringTable.TextAt982(), TextColorHex = StringTable.TextAt983(),
                Bit = GetNextFreeBit(), Guid = Qualification.NewGuid(), ModifiedUtc = DateTime.UtcNow
            };
            _items.Add(add);
            QualificationList.SelectedItem = add;
        }

        private void btnRemoveQualification_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            var deletedGuid = _current.Guid;
            // The catalogue file, the sync record and the subscriber cleanup are only updated on
            // Speichern.
            _items.Remove(_current);
            _current = null;
            // Entries without a Guid cannot be referenced by subscribers, so nothing is queued for
            // them.
            if (string.IsNullOrWhiteSpace(deletedGuid)) return;
            _pendingDeletedGuids.Add(deletedGuid);
        }

        private void ApplyDeletedQualification(string deletedGuid)
        {
            // Logs the deletion for the web sync before stripping it from subscribers.
            BrivoZaSettingsSync.RecordDeletedQualification(deletedGuid);

            int strippedFrom = 0;
            foreach (var all in Subscriber.SubscriberList)
            {
                // Subscribers store qualification GUIDs, matched here case-insensitively;
                // strippedFrom counts subscribers changed, not GUIDs removed.
                int removed = all._Qualifications.RemoveAll(q =>
                    string.Equals(q, deletedGuid, StringComparison.OrdinalIgnoreCase));
                if (removed > 0) strippedFrom++;
            }

            if (strippedFrom > 0)
            {
                // The subscriber store is written only when at least one subscriber changed.
                Subscriber.WriteUser();
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            UpdateList();
        }

        private int GetNextFreeBit()
        {
            // Example: with bits {0, 1, 3} in use the loop returns 2; with all 0–63 taken it
            // returns 0 even though 0 is in use.
            var used = _items.Select(q => q.Bit).ToHashSet();
            for (int bit = 0; bit < 64; bit++)
                if (!used.Contains(bit)) return bit;
            return 0;
        }
    }
}
