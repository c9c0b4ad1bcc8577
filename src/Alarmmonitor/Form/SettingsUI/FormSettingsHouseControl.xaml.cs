/*
 * Lets the user edit the tiles shown on the house-control screen, each tied to an alarm action,
 * and stores them as a semicolon-separated file. The constructor loads the file into the in-memory
 * tiles list. If there is no file, it first seeds the list from the action list and writes it out.
 * The editor fields only change a tile when Save is clicked, which copies them back, renumbers
 * Order from list position and rewrites the file. Drag-drop on the list box reorders the list. The
 * static rename method edits the file directly, without using the window's list.
 */
using Alarmmonitor.Class.AlarmActions;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormSettingsHouseControl : Window
    {
        public FormSettingsHouseControl()
        {
            // The combo box holds the actions' _Name strings, so a tile's ActionName is matched
            // against these strings when a tile is selected. LoadTiles must run before
            // UpdateListView so the list box binds to the loaded tiles.
            InitializeComponent();
            actionComboBox.ItemsSource = AlarmAction.ActionList
                .Select(x => x._Name).ToList();
            LoadTiles();
            UpdateListView();
        }

        /// <summary>
        /// Keeps file order, or insertion and drop order, which can differ from the Order values
        /// until ReorderTiles sets Order from each tile's position.
        /// </summary>
        List<TileCfg> tiles = new List<TileCfg>();
        /// <summary>
        /// RenameInHouseControl builds the same path, so both read and write the same file.
        /// </summary>
        private readonly string _csvPath = Path.Combine(
            Localization.StringTable.GetCachedString232(), Localization.StringTable.TextAt1088());

        private void LoadTiles()
        {
            // When the file is missing, seeds one hidden tile per action, with Order equal to the
            // action's index. These tiles have no ActionId; SaveTiles fills it in before writing.
            tiles.Clear();
            if (!File.Exists(_csvPath))
            {
                var initial = AlarmAction.ActionList
                    .Select((x, i) => new TileCfg
                    {
                        Show = false,
                        ActionName = x.Name,
                        Title = x.Name,
                        ImagePath = Localization.StringTable.GetCachedString20(),
                        Order = i
                    })
                    .ToList();
                tiles.AddRange(initial);
                SaveTiles();
                return;
            }

            // Baca semua baris, skip header otomatis.
            var allLines = File.ReadAllLines(_csvPath, System.Text.Encoding.UTF8).ToList();
            // An empty file leaves the list empty and, unlike a missing file, is not reseeded.
            if (allLines.Count == 0) return;

            // The first line is skipped as a header only if it starts with the string-table value;
            // otherwise it is read as data.
            int dataStart = allLines[0].StartsWith(Localization.StringTable.GetCachedString246()) ? 1 : 0;
            for (int i = dataStart; i < allLines.Count; i++)
            {
                string line = allLines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = ParseCsvLine(line);

                // Rows with fewer than five fields are dropped without notice. A Show value that
                // fails to parse becomes false. An Order that fails to parse falls back to the
                // line index, so the first data row after a header gets 1. ActionId is read only
                // when a sixth field is present.
                if (parts.Length >= 5)
                {
                    var tile = new TileCfg
                    {
                        Show = bool.TryParse(parts[0], out var s) && s,
                        ActionName = parts[1],
                        Title = parts[2],
                        ImagePath = parts[3],
                        Order = int.TryParse(parts[4], out var o) ? o : i,
                        ActionId = parts.Length > 5 ? parts[5] : Localization.StringTable.GetCachedString20(),
                    };
                    // reconcile tile warisan (ActionId kosong / rename)
                    var repaired = AlarmAction.Resolve(tile.ActionId, tile.ActionName);
                    // When Resolve finds an action, the tile takes that action's Id and Name, so a
                    // renamed action or an empty ActionId is updated in memory. The file itself
                    // changes only on the next save.
                    if (repaired != null) { tile.ActionId = repaired.Id; tile.ActionName = repaired.Name; }

                    tiles.Add(tile);
                }
            }
        }

        private void SaveTiles()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Localization.StringTable.TextAt1089());
            // Rows are written in Order sequence, not list sequence. The name is resolved first
            // and the stored ActionId is the fallback, and any match overwrites the tile's
            // ActionId before the row is written.
            foreach (var t in tiles.OrderBy(x => x.Order))
            {
                // backfill ActionId sebelum simpan
                var action = AlarmAction.Resolve(null, t.ActionName) ?? AlarmAction.ById(t.ActionId);
                if (action != null) t.ActionId = action.Id;
                sb.AppendLine(string.Join(Localization.StringTable.GetCachedString19(), new object[]
                {
                    t.Show,
                    EscapeCsv(t.ActionName),
                    EscapeCsv(t.Title),
                    EscapeCsv(t.ImagePath),
                    t.Order,
                    EscapeCsv(t.ActionId) }));
            }
            // Rewrites the whole file each time, header included.
            File.WriteAllText(_csvPath, sb.ToString(), System.Text.Encoding.UTF8);
        }

        // Rename aksi di ledger HouseControl bila oldName cocok.
        public static void RenameInHouseControl(string oldName, string newName)
        {
            // Only the second field (action name) of a matching row changes, and the name
            // comparison ignores case. Every field of a changed row goes through EscapeCsv again,
            // while unchanged rows are written back exactly as read. The file is written only if
            // at least one row matched.
            string path = Path.Combine(Localization.StringTable.GetCachedString232(), Localization.StringTable.TextAt1088());
            if (!File.Exists(path)) return;
            var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8).ToList();
            bool changed = false;
            int dataStart = 0;
            if (lines.Count > 0 && lines[0].StartsWith(Localization.StringTable.GetCachedString246())) dataStart = 1;
            for (int i = dataStart; i < lines.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var parts = ParseCsvLine(lines[i]);
                if (parts.Length < 5) continue;
                if (parts[1].Equals(oldName, StringComparison.OrdinalIgnoreCase))
                {
                    parts[1] = newName ?? Localization.StringTable.GetCachedString20();
                    lines[i] = string.Join(Localization.StringTable.GetCachedString19(), parts.Select(EscapeCsv));
                    changed = true;
                }
            }
            if (changed) File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
        }

        static string EscapeCsv(string input)
        {
            // A null input is treated as the string-table value. Input containing ';' or '"' is
            // split on one string-table value, rejoined with another and wrapped on both sides, so
            // ParseCsvLine can read the field back whole.
            if (input == null) input = Localization.StringTable.GetCachedString20();
            if (input.Contains(';') || input.Contains('"'))
                input = Localization.StringTable.GetCachedString205() + string.Join(Localization.StringTable.TextAt1090(), input.Split(Localization.StringTable.GetCachedString205())) + Localization.StringTable.GetCachedString205();
            return input;
        }

        // Parser quote-aware: pemisah ';' di luar quote dipakai sebagai delimiter.
        static string[] ParseCsvLine(string line)
        {
            var parts = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool inQuotes = false;
            // Semicolons inside quotes are kept, and a doubled quote inside quotes becomes one
            // literal quote. For example, a;"b;c";"d""e" gives the three fields a, b;c and d"e.
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"'); i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ';' && !inQuotes)
                {
                    parts.Add(sb.ToString()); sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }
            // The last field is always added, so an empty line gives one empty field and a
            // trailing ';' gives an empty final field.
            parts.Add(sb.ToString());
            return parts.ToArray();
        }

        void UpdateListView()
        {
            // Setting null first forces the list box to rebind. This also clears the selection,
            // which is why callers select the tile again afterwards.
            tileListBox.ItemsSource = null;
            tileListBox.ItemsSource = tiles.OrderBy(x => x.Order).ToList();
        }

        private void lvTiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tile = tileListBox.SelectedItem as TileCfg;
            if (tile == null) return;
            showCheckBox.IsChecked = tile.Show;
            // Selecting the tile loads its values into the editor; the tile itself changes only
            // when SaveCurrentTileEdits runs.
            actionComboBox.SelectedItem = tile.ActionName;
            titleTextBox.Text = tile.Title;
            imagePathTextBox.Text = tile.ImagePath;
            LoadPreviewImage(tile.ImagePath);
        }

        void LoadPreviewImage(string imagePath)
        {
            try
            {
                // A blank path, a missing file or any load error clears the preview instead of
                // throwing. A relative path is resolved against the folder of the executing
                // assembly.
                if (string.IsNullOrWhiteSpace(imagePath))
                {
                    previewImage.Source = null;
                    return;
                }

                string path;
                if (Path.IsPathRooted(imagePath))
                    path = imagePath;
                else
                {
                    string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Localization.StringTable.GetCachedString20();
                    path = Path.Combine(exeDir, imagePath);
                }

                if (!File.Exists(path))
                {
                    previewImage.Source = null;
                    return;
                }

                previewImage.Source = new BitmapImage(new Uri(path, UriKind.Absolute));
            }
            catch { previewImage.Source = null; }
        }

        private void txtImagePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reloads the preview on every keystroke as well as after browsing.
            LoadPreviewImage(imagePathTextBox.Text);
        }

        private void btnBrowseImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = Localization.StringTable.TextAt1091();
            if (dlg.ShowDialog() == true) imagePathTextBox.Text = dlg.FileName;
        }

        private void btnTambah_Click(object sender, RoutedEventArgs e)
        {
            // A new tile takes the first action's name and is added at the end. It stays in memory
            // until Save is clicked.
            var newTile = new TileCfg
            {
                Show = true,
                ActionName = AlarmAction.ActionList.FirstOrDefault()?.Name ?? Localization.StringTable.GetCachedString20(),
                Title = Localization.StringTable.TextAt981(),
                ImagePath = Localization.StringTable.GetCachedString20(),
                Order = tiles.Count,
            };
            tiles.Add(newTile);
            UpdateListView();
            tileListBox.SelectedItem = newTile;
        }

        private void btnHapus_Click(object sender, RoutedEventArgs e)
        {
            var tile = tileListBox.SelectedItem as TileCfg;
            if (tile == null) return;
            // The removal is renumbered and shown, but the file is not rewritten until Save.
            tiles.Remove(tile);
            ReorderTiles();
            UpdateListView();
        }

        private void btnSimpan_Click(object sender, RoutedEventArgs e)
        {
            // The selection is captured before UpdateListView clears it, so it can be restored
            // afterwards. Edits are copied back before renumbering and writing.
            var tile = tileListBox.SelectedItem as TileCfg;
            SaveCurrentTileEdits();
            ReorderTiles();
            this.SaveTiles();
            UpdateListView();
            tileListBox.SelectedItem = tile; 
        }

        private void SaveCurrentTileEdits()
        {
            var tile = tileListBox.SelectedItem as TileCfg;
            if (tile == null) return;
            tile.Show = showCheckBox.IsChecked == true;
            // Stores the chosen combo item's text, or the string-table value when nothing is
            // selected.
            tile.ActionName = actionComboBox.SelectedItem?.ToString() ?? Localization.StringTable.GetCachedString20();
            tile.Title = titleTextBox.Text;
            tile.ImagePath = imagePathTextBox.Text;
        }

        private void ReorderTiles()
        {
            // Order becomes the list position, so the list order (not earlier Order values)
            // decides the saved sequence.
            for (int i = 0; i < tiles.Count; i++)
                tiles[i].Order = i;
        }

        // Listener drag-drop ListBox
        Point _dragStart;

        private void lvTiles_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(null);
        }

        private void lvTiles_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            Point pos = e.GetPosition(null);
            // A drag starts only after the pointer moves 5 or more pixels on either axis from
            // where the button went down, so ordinary clicks still select items.
            if (Math.Abs(pos.X - _dragStart.X) < 5 && Math.Abs(pos.Y - _dragStart.Y) < 5) return;

            if (tileListBox.SelectedItem == null) return;
            DragDrop.DoDragDrop(tileListBox, tileListBox.SelectedItem, DragDropEffects.Move);
        }

        private void lvTiles_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
        }

        private void lvTiles_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(TileCfg))) return;

            var droppedTile = e.Data.GetData(typeof(TileCfg)) as TileCfg;
            // The drop target is found through the DataContext of the element under the pointer. A
            // drop that misses a tile, or lands on the dragged tile itself, does nothing.
            var targetItem = ((FrameworkElement)e.OriginalSource).DataContext as TileCfg;

            if (droppedTile != null && targetItem != null && droppedTile != targetItem)
            {
                int from = tiles.IndexOf(droppedTile);
                int to = tiles.IndexOf(targetItem);

                // The dragged tile is removed first and then inserted at the target's old index.
                // With A, B, C, dropping A on C gives B, C, A, and dropping C on A gives C, A, B.
                tiles.RemoveAt(from);
                tiles.Insert(to, droppedTile);
                ReorderTiles();
                UpdateListView();
                tileListBox.SelectedItem = droppedTile;
            }
        }
    }
}
