/*
 * Edits a list of TETRA group evaluation rows in memory and stores them in a semicolon-separated
 * text file under Data. When the window loads, it fills the dropdowns, reads the file (creating it
 * with a header if it is missing) and selects the first row. A side panel shows the selected row
 * and writes edits back into it before a selection change, an add or a save. Saving rewrites the
 * whole file and then calls SubGroups.ReadCsv. Closing only hides the window, so the instance and
 * its rows persist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Alarm;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormTetraGroups : Window
    {
        /// <summary>
        /// The path is relative, so it resolves against the process's current working directory.
        /// </summary>
        private static readonly string FilePath = Path.Combine("Data", "TetraGroup.txt");

        // (Anzeige-Text, Anzeigen-Wert)
        private static readonly (string Label, int Value)[] AnzeigenOptions =
        {
            ("0: An / Aus",  0),
            ("1: Immer An",  1),
            ("2: Immer Aus", 2),
        };

        private readonly ObservableCollection<EvalRow> _rows = new();
        /// <summary>
        /// This is the row the panel shows; CommitFields writes into it, so it must change only
        /// after a commit.
        /// </summary>
        private EvalRow? _selected;

        public FormTetraGroups()
        {
            InitializeComponent();
            groupsList.ItemsSource = _rows;

            // The dropdowns are filled before loading because ShowRow selects subgroup items by
            // their text.
            Loaded  += (_, _) => { InitDropdowns(); LoadFromFile(); if (_rows.Count > 0) groupsList.SelectedIndex = 0; };
            // Close is cancelled and the window is hidden instead, so reopening it shows the same
            // rows.
            Closing += (_, e) => { e.Cancel = true; Hide(); };
            // Selecting the new row raises SelectionChanged, which puts it into the panel.
            addButton.Click        += (_, _) => { CommitFields(); var o = new EvalRow { Name = "Neue Gruppe" }; _rows.Add(o); groupsList.SelectedItem = o; };
            removeButton.Click   += (_, _) => { if (_selected == null) return; _rows.Remove(_selected); if (_rows.Count > 0) groupsList.SelectedIndex = 0; else ClearFields(); };
            saveButton.Click  += (_, _) => { CommitFields(); SaveToFile(); SubGroups.ReadCsv(); };
            addRecipientButton.Click    += (_, _) =>
            {
                if (_selected == null) return;
                var dlg = new FormJob(FormJob.JobDialogMode.ContactOnly, false);
                if (dlg.ShowDialog() != true) return;
                var sub = dlg.SelectedSubscriber;
                if (sub == null) return;

                // The id returned here is what gets stored and saved for the recipient.
                string tsi = sub.EnsureGuid();

                // Each stored id is resolved to a subscriber and compared with the chosen one, so
                // the same subscriber is not added twice.
                bool exists = _selected.AlarmMailRecipients.Any(id =>
                    Subscriber.Resolve(id, id) == sub);
                if (exists) return;

                _selected.AlarmMailRecipients.Add(tsi);
                RefreshMailList();
            };
            recipientsList.MouseDoubleClick += (_, _) =>
            {
                if (_selected == null) return;
                if (recipientsList.SelectedItem is not RecipientItem2 item) return;
                // This removes the raw id string that the double-clicked entry wraps.
                _selected.AlarmMailRecipients.Remove(item.GetRecipient());
                RefreshMailList();
            };
            // Commit runs before _selected changes, so panel edits land in the previously selected
            // row.
            groupsList.SelectionChanged += (_, _) => { CommitFields(); _selected = groupsList.SelectedItem as EvalRow; ShowRow(); };

            groupsList.ContextMenuOpening += (_, e) =>
            {
                var source = e.OriginalSource as DependencyObject;
                // This walks up the visual tree from the clicked element; a click on empty space
                // finds no ListBoxItem, and the menu is suppressed.
                while (source != null && source is not ListBoxItem)
                    source = System.Windows.Media.VisualTreeHelper.GetParent(source);

                ListBoxItem? item = source as ListBoxItem;
                if (item == null || item.DataContext is not EvalRow row)
                {
                    e.Handled = true;
                    return;
                }

                // The menu is rebuilt each time it opens, and it serializes the row under the
                // cursor rather than _selected.
                groupsList.ContextMenu = SendToTargetMenu.CreateContextMenu(
                    "TCP.Send",
                    () => System.Text.Json.JsonSerializer.Serialize(row));
            };
        }

        // ---- Dropdowns befüllen -------------------------------------------------
        private void InitDropdowns()
        {
            subgroupComboBox.Items.Clear();
            // The items read " 1" to " 64" with a leading space, and Subgruppe stores that exact
            // text, e.g. " 5".
            for (int i = 1; i <= 64; i++) subgroupComboBox.Items.Add($" {i}");
            anzeigenComboBox.Items.Clear();
            // Item positions match AnzeigenOptions indices, which ShowRow and CommitFields rely
            // on.
            foreach (var opt in AnzeigenOptions) anzeigenComboBox.Items.Add(opt.Label);
        }

        // ---- Datei-I/O ----------------------------------------------------------
        private void LoadFromFile()
        {
            _rows.Clear();
            if (!File.Exists(FilePath))
                File.WriteAllText(FilePath, "GSSI;subgroup;Anzeigen;EvalInstanz;ResetDIVERA;Telegram\n");

            foreach (string line in File.ReadAllLines(FilePath).Skip(1))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] p = line.Split(';');
                // Lines with fewer than six fields are skipped. An optional seventh field holds
                // '|'-separated recipient ids with empty entries dropped, e.g. "a||b" gives [a,
                // b]. Unparsable numbers become 0 and unparsable bools become false.
                if (p.Length < 6) continue;
                _rows.Add(new EvalRow
                {
                    Gssi         = p[0],
                    Subgruppe    = p[1],
                    Anzeigen     = int.TryParse(p[2], out int a) ? a : 0,
                    Name  = p[3],
                    ResetDIVERA  = bool.TryParse(p[4], out bool r) && r,
                    Telegram     = bool.TryParse(p[5], out bool t) && t,
                    AlarmMailRecipients = p.Length > 6 ? p[6].Split('|', StringSplitOptions.RemoveEmptyEntries).ToList() : new()
                });
            }
        }

        private void SaveToFile()
        {
            var sb = new StringBuilder();
            sb.AppendLine("GSSI;subgroup;Anzeigen;EvalInstanz;ResetDIVERA;Telegram;AlarmMails");
            foreach (var r in _rows)
            {
                string mails = string.Join('|', r.AlarmMailRecipients); // 1 Zeile pro Eval → '|' sicher
                // Bools are written as True/False, which bool.TryParse reads back on load.
                sb.AppendLine($"{r.Gssi};{r.Subgruppe};{r.Anzeigen};{r.Name};{r.ResetDIVERA};{r.Telegram};{mails}");
            }
            File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
        }

        // ---- Seitenpanel Modell <-> UI -----------------------------------------
        private void ShowRow()
        {
            if (_selected == null) { ClearFields(); return; }
            nameBox.Text  = _selected.Name;
            gssiBox.Text = _selected.Gssi;
            subgroupComboBox.SelectedItem  = _selected.Subgruppe;
            // The option is looked up by value; an unknown value such as 7 falls back to index 0.
            int ai = Array.FindIndex(AnzeigenOptions, x => x.Value == _selected.Anzeigen);
            anzeigenComboBox.SelectedIndex  = ai >= 0 ? ai : 0;
            resetDiveraCheckBox.IsChecked   = _selected.ResetDIVERA;
            telegramCheckBox.IsChecked      = _selected.Telegram;
            RefreshMailList();
        }

        private void CommitFields()
        {
            if (_selected == null) return;
            _selected.Name  = nameBox.Text;
            _selected.Gssi = gssiBox.Text;
            _selected.Subgruppe  = subgroupComboBox.SelectedItem?.ToString() ?? "";
            int ai = anzeigenComboBox.SelectedIndex;
            // An index of -1, left after ClearFields, is saved as value 0.
            _selected.Anzeigen = (ai >= 0 && ai < AnzeigenOptions.Length) ? AnzeigenOptions[ai].Value : 0;
            _selected.ResetDIVERA = resetDiveraCheckBox.IsChecked == true;
            _selected.Telegram    = telegramCheckBox.IsChecked    == true;
            // The ListBox redraws its items so that a changed name appears in the list.
            groupsList.Items.Refresh();
        }

        private void RefreshMailList()
        {
            // Clearing the source first forces a rebuild from fresh wrappers.
            recipientsList.ItemsSource = null;
            if (_selected == null) return;
            recipientsList.ItemsSource = _selected.AlarmMailRecipients.Select(id =>
            {
                var item = new RecipientItem2();
                item.SetRecipient(id);
                return item;
            }).ToList();
        }

        private void ClearFields()
        {
            nameBox.Text = gssiBox.Text = "";
            // Index -1 clears both selections.
            subgroupComboBox.SelectedIndex = anzeigenComboBox.SelectedIndex = -1;
            resetDiveraCheckBox.IsChecked = telegramCheckBox.IsChecked = false;
            recipientsList.ItemsSource = null;
        }

        // Anzeigetext: aufgelöster Teilnehmer (Name oder ISSI), sonst roher String.
        private sealed class RecipientItem2
        {
            private string recipient = "";
            public string GetRecipient() => recipient;
            public void SetRecipient(string value) => recipient = value;
            /// <summary>
            /// The ListBox displays this text; when the id resolves to no subscriber, the raw id is
            /// shown.
            /// </summary>
            public override string ToString()
                => Subscriber.Resolve(GetRecipient(), GetRecipient())?.DisplayNameOrIssi ?? GetRecipient();
        }
    }
}
