/*
 * A WPF window for editing a list of text templates that are stored in a file, shown in
 * TemplateList through a bound observable collection. The constructor binds the list and loads the
 * file. The add, delete and reorder buttons change only the in-memory list, and nothing is written
 * until the save button rewrites the whole file. Loading splits the file into blocks on a
 * separator string and decodes a placeholder string back into line breaks, so the encoding in
 * SaveTemplates must match what LoadTemplates expects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Alarmmonitor.Form.Styles;
using Localization;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormTextTemplates : Window
    {
        /// <summary>
        /// Observable, so every Add, Remove or Insert below shows up in the list box without manual
        /// refreshing.
        /// </summary>
        private readonly ObservableCollection<string> _templates = new();
        private readonly string _filePath = StringTable.GetCachedString280();

        public FormTextTemplates()
        {
            InitializeComponent();
            // The binding must exist before LoadTemplates fills the collection.
            TemplateList.ItemsSource = _templates;
            LoadTemplates();
        }

        private void LoadTemplates()
        {
            _templates.Clear();
            // A missing file is not an error; the window simply starts with an empty list.
            if (!File.Exists(_filePath)) return;
            
            var rawContent = File.ReadAllText(_filePath, Encoding.UTF8).Replace(StringTable.GetCachedString93(), StringTable.GetCachedString20());
            // Empty blocks are dropped, so runs of separators never yield blank templates.
            var blocks = rawContent.Split(new[] { StringTable.GetCachedString281() }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var block in blocks)
            {
                // Each stored block keeps its line breaks as a placeholder string, which is turned
                // back into real newlines here.
                var formatted = block.Replace(StringTable.GetCachedString282(), Environment.NewLine);
                _templates.Add(formatted);
            }
        }

        private void SaveTemplates()
        {
            var sb = new StringBuilder();
            foreach (var t in _templates)
            {
                // Line breaks inside a template are encoded as the same placeholder that
                // LoadTemplates decodes, so each template is written on a single line.
                var prepared = t.Replace(StringTable.GetCachedString93(), StringTable.GetCachedString20())
                                .Replace(StringTable.GetCachedString95(), StringTable.GetCachedString282());
                sb.AppendLine(prepared);
                // The blank line after each template is what separates the blocks in the file.
                sb.AppendLine();
            }
            File.WriteAllText(_filePath, sb.ToString(), Encoding.UTF8);
        }

        #region Toolbar Buttons
        
        private void BtnAddFromTextBox_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NewTemplateTextBox.Text)) return;
            // Surrounding whitespace is trimmed, and duplicate templates are allowed.
            _templates.Add(NewTemplateTextBox.Text.Trim());
            NewTemplateTextBox.Clear();
        }

        private void BtnDeleteTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (TemplateList.SelectedItem is not string selected) return;
            
            if (DarkMessageBox.Show("Vorlage wirklich löschen?", "Löschen", DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Question, null) == DarkMessageBoxResult.Yes)
            {
                _templates.Remove(selected);
            }
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            int index = TemplateList.SelectedIndex;
            // An index of -1 (no selection) or 0 (already at the top) leaves the list unchanged;
            // for example, index 2 moves the item to 1.
            if (index <= 0) return;
            var item = _templates[index];
            _templates.RemoveAt(index);
            _templates.Insert(index - 1, item);
            // Reselecting the item keeps it highlighted so the button can be pressed repeatedly.
            TemplateList.SelectedIndex = index - 1;
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            int index = TemplateList.SelectedIndex;
            // With three items, index 2 is already last and is not moved.
            if (index < 0 || index >= _templates.Count - 1) return;
            var item = _templates[index];
            _templates.RemoveAt(index);
            _templates.Insert(index + 1, item);
            TemplateList.SelectedIndex = index + 1;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveTemplates();
                
                // Visual feedback for save
                SaveButton.Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)); // Green
                // This one-shot timer restores the original color after 800 ms.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
                timer.Tick += (s, args) => {
                    SaveButton.Background = new SolidColorBrush(Color.FromRgb(0, 48, 160)); // Orginal Blue
                    timer.Stop();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                // If writing fails, the in-memory list is kept, so the user can try saving again.
                DarkMessageBox.Show("Fehler beim Speichern: " + ex.Message, StringTable.GetCachedString26(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, null);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
