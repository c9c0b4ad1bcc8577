/*
 * Edits one map marker in a dialog. The constructor works on a copy of a passed marker (from
 * Kopie()) or on a new one, fills the inputs and centres the preview map. Input handlers then
 * write into that working marker and redraw its single preview pin. Attached documents are tracked
 * in three lists: the one shown, files added in this session, and stored files removed in this
 * session. This lets Save delete removed files after storing the marker, while Cancel deletes only
 * files added here. Delete removes the marker's stored documents and then the marker itself, and
 * Geaendert and Marker show the outcome after closing.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Maps;
using Alarmmonitor.Form.Controls;
using Alarmmonitor.Form.Styles;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using Localization;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alarmmonitor.Form.SettingsUI
{
    /// <summary>Dialog für einen einzelnen Kartenmarker (Detailansicht).</summary>
    [SupportedOSPlatform("windows")]
    public partial class FormKartenmarker : Window
    {
        /// <summary>
        /// Working marker that every input writes into: the result of Kopie() for an existing
        /// marker, or a fresh instance for a new one.
        /// </summary>
        private readonly Kartenmarker marker;
        /// <summary>
        /// True when no marker was passed in; it chooses the window title and hides the Delete
        /// button.
        /// </summary>
        private readonly bool isNew;
        /// <summary>
        /// Bound to DocumentList; its changes refresh the count text, and on Save it becomes
        /// marker.Dokumente.
        /// </summary>
        private readonly ObservableCollection<Kartendokument> documents = new ObservableCollection<Kartendokument>();
        /// <summary>In diesem Dialog neu hinzugefügte Dokumente – bei Abbruch wieder entfernen.</summary>
        private readonly List<Kartendokument> addedDocuments = new List<Kartendokument>();
        /// <summary>In diesem Dialog entfernte, bereits gespeicherte Dokumente – erst beim Speichern löschen.</summary>
        private readonly List<Kartendokument> removedDocuments = new List<Kartendokument>();
        /// <summary>
        /// Stays false while the constructor fills the boxes, so TextChanged events raised
        /// meanwhile neither overwrite the coordinates nor redraw the map before it is centred.
        /// </summary>
        private bool updatesEnabled = false;
        /// <summary>True wenn gespeichert oder gelöscht wurde.</summary>
        public bool Geaendert { get; private set; }

        /// <summary>Der bearbeitete Marker (bei Übernehmen gespeichert).</summary>
        public Kartenmarker Marker => marker;

        public FormKartenmarker(Kartenmarker? vorhanden, double? lat = null, double? lon = null)
        {
            InitializeComponent();
            isNew = vorhanden == null;
            marker = vorhanden?.Kopie() ?? new Kartenmarker();
            // Both values are needed; passing only one leaves the marker's coordinates unchanged.
            if (lat.HasValue && lon.HasValue)
            {
                marker.Lat = lat.Value;
                marker.Lon = lon.Value;
            }

            Title = isNew ? StringTable.IX() : StringTable.Iw();
            DeleteButton.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;

            LoadGroups();
            LoadSymbols();

            NameBox.Text = marker.Name;
            GroupBox.Text = marker.Gruppe;
            DescriptionBox.Text = marker.Beschreibung;
            ColorBox.Text = marker.Farbe;
            LatBox.Text = marker.Lat.ToString(StringTable.hv(), System.Globalization.CultureInfo.CurrentCulture);
            LonBox.Text = marker.Lon.ToString(StringTable.hv(), System.Globalization.CultureInfo.CurrentCulture);

            documents.Clear();
            // A null document list is treated as empty.
            foreach (var d in marker.Dokumente ?? new List<Kartendokument>())
                documents.Add(d);
            DocumentList.ItemsSource = documents;
            // Subscribed after the initial fill, so the count is set once explicitly by the next
            // call.
            documents.CollectionChanged += (_, __) => UpdateDocumentCount();
            UpdateDocumentCount();

            Map.ShowHomeMarker = false;
            // A 0/0 position counts as unset and gets the wider zoom 13; any other position gets
            // 17. Example: a new marker without lat/lon, with home stored as 48.1/11.5, is moved
            // to 48.1/11.5 at zoom 13. The boxes are refilled because they were written with 0
            // above.
            int zoom = (marker.Lat == 0 && marker.Lon == 0) ? 13 : 17;
            if (marker.Lat == 0 && marker.Lon == 0 && (Settings.RouteHomeLat != 0 || Settings.RouteHomeLon != 0))
            {
                marker.Lat = Settings.RouteHomeLat;
                marker.Lon = Settings.RouteHomeLon;
                LatBox.Text = marker.Lat.ToString(StringTable.hv(), System.Globalization.CultureInfo.CurrentCulture);
                LonBox.Text = marker.Lon.ToString(StringTable.hv(), System.Globalization.CultureInfo.CurrentCulture);
            }
            Map.SetCenter(marker.Lat, marker.Lon, zoom);
            // Enabled only now, so this call draws the first pin at the final position.
            updatesEnabled = true;
            UpdateMarker();
            NameBox.Focus();
        }

        private void LoadGroups()
        {
            // Offers the already stored group names as suggestions; free text stays possible.
            GroupBox.ItemsSource = LagekarteSpeicher.Gruppen();
        }

        /// <summary>Aktualisiert die Auswahl der Symbole (vorgegebene und eigene Icons).</summary>
        private void LoadSymbols()
        {
            // Built-in symbols come first, then imported ones labelled with a prefix plus their
            // file name; the list is rebuilt on every call, including after an import.
            var symbole = Kartensymbole.Vorgegeben
                .Select(s => new SymbolEntry(s.Schluessel, s.Anzeige)).ToList();
            symbole.AddRange(Kartensymbole.EigeneSchluessel()
                .Select(s => new SymbolEntry(s, StringTable.BcT() + Kartensymbole.DateinameVon(s))));

            SymbolBox.ItemsSource = symbole;
            SymbolBox.DisplayMemberPath = StringTable.Is();
            // Falls back to the Vorgabe entry when the stored key is not in the list, as the map
            // draws it. The fallback does not change marker.Symbol until the user picks something.
            SymbolBox.SelectedItem = symbole.FirstOrDefault(s => s.Key == marker.Symbol)
                ?? symbole.FirstOrDefault(s => s.Key == Kartensymbole.Vorgabe) ?? symbole[0];
            // Picking an entry stores its key in the marker and redraws the pin.
            SymbolBox.SelectionChanged += (_, __) =>
            {
                if (SymbolBox.SelectedItem is SymbolEntry s)
                {
                    marker.Symbol = s.Key;
                    UpdateMarker();
                }
            };
        }

        private void UpdateDocumentCount()
        {
            // Zero, one and more documents each get their own text; for 3 the number is followed
            // by the plural suffix.
            DocumentCountText.Text = documents.Count == 0 ? StringTable.Iy()
                : documents.Count == 1 ? StringTable.IY()
                : documents.Count + StringTable.Ix();
        }

        private void UpdateMarker()
        {
            // Ignored while the constructor is still filling the inputs.
            if (!updatesEnabled) return;
            // Replaces all pins with one built from the current state; the title comes straight
            // from NameBox, and blank text gives no title.
            Map.SetMarkers(new[] { new StaticMapControl.MapMarker
            {
                Lat = marker.Lat,
                Lon = marker.Lon,
                Title = string.IsNullOrWhiteSpace(NameBox.Text) ? null : NameBox.Text,
                Symbol = marker.Symbol,
                Color = Kartensymbole.FarbeVon(marker)
            }});
        }

        private void Coordinates_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!updatesEnabled) return;
            // Both boxes must parse; while either holds invalid text, the marker keeps its last
            // valid position. The map recentres at its current zoom.
            if (TryParseCoordinate(LatBox.Text, out double lat) && TryParseCoordinate(LonBox.Text, out double lon))
            {
                marker.Lat = lat;
                marker.Lon = lon;
                Map.SetCenter(lat, lon, Map.Zoom);
                UpdateMarker();
            }
        }

        /// <summary>
        /// The current culture is tried first, then the invariant one. For example, in a
        /// comma-decimal culture "48,1" parses on the first try, while "48.1" fails there
        /// (NumberStyles.Float allows no group separators) and parses as 48.1 on the second.
        /// </summary>
        private static bool TryParseCoordinate(string text, out double wert) =>
            double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out wert)
            || double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out wert);

        private void ColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Not gated by updatesEnabled, so the initial fill already sets the preview swatch;
            // UpdateMarker itself still returns early then.
            marker.Farbe = ColorBox.Text?.Trim() ?? StringTable.GetCachedString20();
            var c = Kartensymbole.FarbeVon(marker);
            // The swatch shows the colour FarbeVon resolves for the marker, not the raw text.
            ColorPreview.Background = new SolidColorBrush(Color.FromRgb(c.Red, c.Green, c.Blue));
            UpdateMarker();
        }

        private void PickColor_Click(object sender, RoutedEventArgs e)
        {
            // The picker starts from a default colour when the box is blank; a result is written
            // to ColorBox, which raises ColorBox_TextChanged.
            var neu = ColorPickerWindow.PickHex(
                string.IsNullOrWhiteSpace(ColorBox.Text) ? StringTable.hW() : ColorBox.Text, this);
            if (neu != null) ColorBox.Text = neu;
        }

        private void SymbolFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = StringTable.IZ(),
                Filter = StringTable.Iz()
            };
            if (dialog.ShowDialog(this) != true) return;

            // Uebernehmen returns the symbol key of the imported file, or null when the import
            // failed.
            string? ergebnis = Kartensymbole.Uebernehmen(dialog.FileName);
            if (ergebnis == null)
            {
                DarkMessageBox.Show(StringTable.iA(), StringTable.ia(),
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
                return;
            }
            marker.Symbol = ergebnis;
            // Rebuilding the list makes the new key available, and because marker.Symbol is
            // already set, it becomes the selected entry.
            LoadSymbols();
            UpdateMarker();
        }

        private void AddDocuments_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = StringTable.iB(),
                Multiselect = true,
                Filter = StringTable.ib()
            };
            if (dialog.ShowDialog(this) != true) return;

            var fehler = new List<string>();
            // Each file is imported on its own; failures are collected by file name and reported
            // together in one message after the loop.
            foreach (var datei in dialog.FileNames)
            {
                var d = LagekarteSpeicher.DokumentUebernehmen(datei);
                if (d == null)
                {
                    fehler.Add(Path.GetFileName(datei));
                    continue;
                }
                documents.Add(d);
                // Also recorded as added so Cancel or RemoveDocument_Click can delete the stored
                // copy again.
                addedDocuments.Add(d);
            }
            if (fehler.Count > 0)
                DarkMessageBox.Show(StringTable.iC() + Environment.NewLine + string.Join(Environment.NewLine, fehler),
                    StringTable.ia(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
        }

        private void OpenDocument_Click(object sender, RoutedEventArgs e) => OpenDocument();

        private void DocumentList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenDocument();

        /// <summary>
        /// Runs as async void from the two handlers above. A document without a local file but with
        /// a WebUrl is fetched first, and the status text reports progress. The existence check is
        /// repeated because a fetch can report success without leaving a file at the expected path.
        /// </summary>
        private async void OpenDocument()
        {
            if (DocumentList.SelectedItem is not Kartendokument d) return;
            string datei = LagekarteSpeicher.DokumentPfad(d);
            // hinterlegtes Dokument ggf. vorab vom Server holen (mit synchronisiert)
            if (!File.Exists(datei) && !string.IsNullOrWhiteSpace(d.WebUrl))
            {
                StatusText.Text = d.Name + StringTable.Bct();
                bool ok = await LagekarteSync.DokumentHolenAsync(d);
                StatusText.Text = ok ? StringTable.GetCachedString20() : d.Name + StringTable.BcU();
                if (!ok) return;
            }
            if (!File.Exists(datei))
            {
                DarkMessageBox.Show(StringTable.Bcu(), StringTable.ia(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
                return;
            }
            // Windows öffnet das Dokument mit dem jeweils zugeordneten Programm (Word, Excel, Bildbetrachter, …)
            try
            {
                // UseShellExecute hands the full path to the shell, which picks the program
                // associated with the file type.
                Process.Start(new ProcessStartInfo(Path.GetFullPath(datei)) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(StringTable.BcV() + ex.Message, StringTable.ia(),
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
            }
        }

        private void RemoveDocument_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no document is selected or when the user does not confirm.
            var dok = DocumentList.SelectedItem as Kartendokument;
            if (dok == null) return;
            if (DarkMessageBox.Show(dok.Name + StringTable.ic(), StringTable.ia(),
                DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Question, this) != DarkMessageBoxResult.Yes) return;

            documents.Remove(dok);
            // Files added in this session are removed at once; files already attached are removed
            // only on save, so cancelling the dialog keeps them.
            if (addedDocuments.Remove(dok))
                LagekarteSpeicher.DokumentEntfernen(dok);
            else
                removedDocuments.Add(dok);
        }

        /// <summary>
        /// Checks run in order: a name is required, then both coordinates are parsed again from the
        /// boxes. The boxes may hold text that never passed parsing, so the marker's last valid
        /// position is not trusted.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                DarkMessageBox.Show(StringTable.iD(), StringTable.ia(),
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                NameBox.Focus();
                return;
            }
            if (!TryParseCoordinate(LatBox.Text, out double lat) || !TryParseCoordinate(LonBox.Text, out double lon))
            {
                DarkMessageBox.Show(StringTable.id(), StringTable.ia(),
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                return;
            }

            marker.Name = NameBox.Text.Trim();
            marker.Gruppe = (GroupBox.Text ?? StringTable.GetCachedString20()).Trim();
            marker.Beschreibung = DescriptionBox.Text ?? StringTable.GetCachedString20();
            marker.Farbe = (ColorBox.Text ?? StringTable.GetCachedString20()).Trim();
            marker.Lat = lat;
            marker.Lon = lon;
            // A new list is created, so later changes to the bound collection don't reach the
            // stored marker.
            marker.Dokumente = documents.ToList();

            // The marker is stored first; only then are files removed in this session deleted, so
            // a stored marker no longer lists them.
            LagekarteSpeicher.MarkerSichern(marker);
            foreach (var d in removedDocuments)
                LagekarteSpeicher.DokumentEntfernen(d);
            Geaendert = true;
            DialogResult = true;
            Close();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (DarkMessageBox.Show(StringTable.Ih() + marker.Anzeige + StringTable.II(), StringTable.ia(),
                DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Question, this) != DarkMessageBoxResult.Yes) return;

            // Deletes the files of the marker's document list, then the marker by its Id.
            foreach (var d in marker.Dokumente ?? new List<Kartendokument>())
                LagekarteSpeicher.DokumentEntfernen(d);
            LagekarteSpeicher.MarkerLoeschen(marker.Id);
            Geaendert = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // neu hinzugefügte Dokumente wieder entfernen
            foreach (var d in addedDocuments)
                LagekarteSpeicher.DokumentEntfernen(d);
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Pairs a symbol key with its label; ToString returns the label so the combo box shows
        /// readable text.
        /// </summary>
        private sealed class SymbolEntry
        {
            public SymbolEntry(string key, string displayName)
            {
                Key = key;
                DisplayName = displayName;
            }

            public string Key { get; }

            public string DisplayName { get; }

            public override string ToString() => DisplayName;
        }
    }
}
