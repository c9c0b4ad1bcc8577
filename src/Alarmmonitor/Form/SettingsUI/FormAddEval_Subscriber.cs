/*
 * Provides two modal windows for importing subscribers from a table of rows. FormSubscriberImport
 * lets the user map each column to a subscriber field. It checks that ISSI or Name is mapped and
 * hands the resulting rows back through Rows once the user confirms. FormSubscriberConflict shows
 * one existing contact next to one incoming row and returns the user's choice through Decision and
 * ApplyToAll. Each window reports success through DialogResult, so callers open it with ShowDialog
 * and read its properties only after it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.Tetra;
using Microsoft.Win32;

namespace Alarmmonitor.Form.SettingsUI
{
    /// <summary>Was mit einem Import-Eintrag geschieht, der mit einem vorhandenen Kontakt kollidiert.</summary>
    public enum ConflictDecision { Skip, Overwrite, AddNew, Cancel }

    /// <summary>
    /// Entscheidungsdialog bei Konflikten: gleiche ISSI, aber unterschiedlicher Name
    /// (oder andere Richtung). User waehlt pro Zeile.
    /// </summary>
    public partial class FormSubscriberConflict : Window
    {
        /// <summary>
        /// Stays Skip when the window is closed without pressing any of the four buttons.
        /// </summary>
        public ConflictDecision Decision { get; private set; } = ConflictDecision.Skip;
        public bool ApplyToAll => ApplyToAllCheckBox.IsChecked == true;

        /// <summary>
        /// The button handlers are wired here, so the choice is only known after the dialog
        /// returns; Cancel is the only button that leaves DialogResult false.
        /// </summary>
        public FormSubscriberConflict(Subscriber existing, SubscriberImportRow incoming)
        {
            InitializeComponent();
            SummaryText.Text = DescribeConflict(existing, incoming);
            ExistingDetailsText.Text = BuildInfo(existing._Issi, existing.DisplayName, existing._group, existing._telephone, existing.email);
            IncomingDetailsText.Text = BuildInfo(incoming.Issi, incoming.Name, incoming.Group, incoming.Phone, incoming.Email);
            OverwriteButton.Click += (s, e) => Done(ConflictDecision.Overwrite);
            SkipButton.Click += (s, e) => Done(ConflictDecision.Skip);
            AddNewButton.Click += (s, e) => Done(ConflictDecision.AddNew);
            CancelButton.Click += (s, e) => { Decision = ConflictDecision.Cancel; DialogResult = false; Close(); };
        }

        /// <summary>
        /// The checks run in a fixed order, and a combined difference wins over a single one. An
        /// incoming ISSI of 0 or below never counts as different, so existing ISSI 1234 against
        /// incoming 0 reduces to the name check or the plain "already present" message.
        /// </summary>
        private static string DescribeConflict(Subscriber existing, SubscriberImportRow incoming)
        {
            bool nameDiff = !SubscriberTransfer.SameName(existing._Name, incoming.Name);
            bool issiDiff = incoming.Issi > 0 && existing._Issi != incoming.Issi;

            if (nameDiff && issiDiff) return "Der Eintrag \"" + existing.DisplayName + "\" hat einen anderen Namen und eine andere ISSI.";
            if (nameDiff) return $"Unter ISSI {incoming.Issi} ist kein Eintrag hinterlegt.";
            if (issiDiff) return $"\"{existing.DisplayName}\" ist bereits unter ISSI {existing._Issi} bekannt,\nnicht {incoming.Issi}.";
            return "Der Eintrag \"" + existing.DisplayName + "\" ist bereits vorhanden.";
        }

        /// <summary>
        /// ISSI and Name always appear, with "-" when the ISSI is 0 or less or the name is blank.
        /// The other parts appear only when they are non-blank. For example, (0, "Wache", "",
        /// "112", null) gives "ISSI: -   Name: Wache   Tel: 112".
        /// </summary>
        private static string BuildInfo(int issi, string name, string group, string phone, string email)
        {
            var parts = new List<string> { $"ISSI: {(issi > 0 ? issi.ToString() : "-")}", $"Name: {(string.IsNullOrWhiteSpace(name) ? "-" : name)}" };
            if (!string.IsNullOrWhiteSpace(group)) parts.Add($"Gruppe: {group}");
            if (!string.IsNullOrWhiteSpace(phone)) parts.Add($"Tel: {phone}");
            if (!string.IsNullOrWhiteSpace(email)) parts.Add($"Mail: {email}");
            return string.Join("   ", parts);
        }

        private void Done(ConflictDecision decision)
        {
            Decision = decision;
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Spalten-Zuordnung fuer CSV/XLSX-Import. Pro Spalte waehlt der User
    /// was sie bedeutet (ISSI / Name / Gruppe / Telefon), plus eine Vorschau
    /// mit einem Beispielwert.
    /// </summary>
    public partial class FormSubscriberImport : Window
    {
        public List<SubscriberImportRow> Rows { get; private set; } = new();

        /// <summary>
        /// Raw rows as passed in, including a possible header row, which is why the header text
        /// counts every row.
        /// </summary>
        private List<string[]> table;
        /// <summary>
        /// Holds one combo per column in column order; GetMapping relies on index i of this list
        /// meaning column i of the table.
        /// </summary>
        private readonly List<ComboBox> columnCombos = new();

        /// <summary>
        /// Rebuild runs before the checkbox handlers are attached, so the initial layout is built
        /// exactly once.
        /// </summary>
        public FormSubscriberImport(string path, List<string[]> table)
        {
            InitializeComponent();
            this.table = table;
            HeaderText.Text = Path.GetFileName(path) + $"  -  {table.Count} Datenzeilen erkannt";
            Rebuild();
            FirstRowHeaderCheckBox.Checked += (s, e) => Rebuild();
            FirstRowHeaderCheckBox.Unchecked += (s, e) => Rebuild();
            CancelButton.Click += (s, e) => { DialogResult = false; Close(); };
            ImportButton.Click += (s, e) => OnImport();
        }

        /// <summary>
        /// Panel and combo list are cleared together so they stay aligned with the columns. With an
        /// empty table nothing is built and UpdatePreview is not called.
        /// </summary>
        private void Rebuild()
        {
            MappingPanel.Children.Clear();
            columnCombos.Clear();
            if (table.Count == 0) return;

            bool hasHeader = FirstRowHeaderCheckBox.IsChecked == true;
            // Uses the widest row so columns present only in some ragged rows still get a mapping.
            int maxCols = table.Max(r => r.Length);
            string[] header = table[0];
            // The sample comes from the first data row: index 1 with a header, index 0 without. If
            // only the header row exists, the header itself serves as the sample.
            string[] first = table.Count > (hasHeader ? 1 : 0) ? table[hasHeader ? 1 : 0] : header;

            for (int col = 0; col < maxCols; col++)
            {
                string title = hasHeader && col < header.Length ? header[col] : $"Spalte {col + 1}";
                string sample = col < first.Length ? first[col] : "";

                Grid row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                TextBlock titleBlock = new TextBlock
                {
                    Text = title,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                Grid.SetColumn(titleBlock, 0);
                row.Children.Add(titleBlock);

                ComboBox combo = new ComboBox
                {
                    Height = 32,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                combo.SetResourceReference(FrameworkElement.StyleProperty, "ElevensMiddlePointIndPercentageStyle");
                // Items are added in enum order, so a combo's SelectedIndex cast to
                // SubscriberField gives the chosen field.
                foreach (SubscriberField field in Enum.GetValues(typeof(SubscriberField)))
                    combo.Items.Add(SubscriberTransfer.FieldLabel(field));
                // The selection is set before SelectionChanged is subscribed, so building the rows
                // does not trigger a preview per column; one UpdatePreview runs after the loop.
                combo.SelectedIndex = hasHeader ? (int)SubscriberTransfer.GuessField(title) : 0;
                combo.SelectionChanged += (s, e) => UpdatePreview();
                Grid.SetColumn(combo, 1);
                row.Children.Add(combo);
                columnCombos.Add(combo);

                TextBlock previewBlock = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(sample) ? "" : "z.B. " + sample,
                    Foreground = System.Windows.Media.Brushes.Gainsboro,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(12, 0, 0, 0),
                };
                Grid.SetColumn(previewBlock, 2);
                row.Children.Add(previewBlock);

                MappingPanel.Children.Add(row);
            }

            UpdatePreview();
        }

        private SubscriberField[] GetMapping()
        {
            // An unselected combo (index -1) is clamped to 0, the first SubscriberField value.
            return columnCombos.Select(c => (SubscriberField)Math.Max(0, c.SelectedIndex)).ToArray();
        }

        private void UpdatePreview()
        {
            SubscriberField[] map = GetMapping();
            // Without an ISSI or Name column no row can be identified, so the import button is
            // disabled before BuildRows is even called.
            bool hasKey = map.Contains(SubscriberField.Issi) || map.Contains(SubscriberField.Name);
            if (!hasKey)
            {
                StatusText.Text = "Ordne mindestens eine Spalte 'ISSI' oder 'Name' zu, sonst kann keine Zeile eingetragen werden.";
                ImportButton.IsEnabled = false;
                return;
            }
            List<SubscriberImportRow> rows = SubscriberTransfer.BuildRows(table, map, FirstRowHeaderCheckBox.IsChecked == true);
            StatusText.Text = $"{rows.Count} Zeilen werden zum Import angeboten.";
            ImportButton.IsEnabled = rows.Count > 0;
        }

        private void OnImport()
        {
            // Rows are built again from the current mapping rather than reusing the preview
            // result, so the returned rows match the final combo state.
            Rows = SubscriberTransfer.BuildRows(table, GetMapping(), FirstRowHeaderCheckBox.IsChecked == true);
            DialogResult = true;
            Close();
        }
    }
}
