/*
 * Edits the shared static GroupsOnMonitor.GroupsOnMonitorList. The user can select groups, add
 * them, edit name, short name and flags, reorder them with buttons or drag and drop, and remove
 * them. After each change LoadGroups refills the list box from the static list, which resets the
 * selection to the first item, so callers reselect the affected group afterwards. Remove, Move and
 * Drop each call GroupsOnMonitor.Write, then FormMonitor.RebuildDisplays, then
 * BrivoZaSettingsSync.TriggerSoon. Save follows the same order but triggers sync only when
 * something changed. Add changes memory only, until a later action writes the list.
 */
using Alarmmonitor.Form.Styles;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormGroups : Window
    {
        /// <summary>
        /// Mouse-down position relative to the window, used for the 5-pixel drag threshold in
        /// ListBox_MouseMove.
        /// </summary>
        Point startPoint;
        /// <summary>
        /// Index of the item under the last mouse-down; -1 means no drag candidate.
        /// </summary>
        int _dragStartIndex = -1;

        public FormGroups()
        {
            InitializeComponent();
            Loaded += FormGroups_Loaded;
        }

        private void LoadGroups()
        {
            // Clearing Items fires SelectionChanged with no selection, and _selected becomes null.
            // Selecting index 0 then fires it again, so the edit fields show the first group.
            groupsList.Items.Clear();
            foreach (GroupsOnMonitor g in GroupsOnMonitor.GroupsOnMonitorList)
                groupsList.Items.Add(g);

            if (groupsList.Items.Count > 0)
                groupsList.SelectedIndex = 0;
        }

        GroupsOnMonitor _selected = null;

        private void LstGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selected = groupsList.SelectedItem as GroupsOnMonitor;
            // With no selection the text boxes keep their previous values.
            if (_selected == null) return;

            groupNameTextBox.Text = _selected._GroupName;
            groupNameShortTextBox.Text = _selected._GroupNameShort;
            showOnMonitorCheckBox.IsChecked = _selected._ShowOnMonitor;
            inSdsCheckBox.IsChecked = _selected._InSds;
        }

        private void lstGroups_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var group = groupsList.SelectedItem as GroupsOnMonitor;
            // Handled = true stops the menu from opening when nothing is selected. Otherwise the
            // menu is rebuilt on each opening, with a callback that serializes the captured group.
            if (group == null) { e.Handled = true; return; }
            groupsList.ContextMenu = Class.TCP.SendToTargetMenu.CreateContextMenu(
                "Grupp", () => Class.Json.Write(group));
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // A new group gets a fresh guid and timestamp and leaves _InSds at its default.
            GroupsOnMonitor newGroup = new GroupsOnMonitor
            {
                _GroupName = "Ny grupp",
                _GroupNameShort = "",
                _ShowOnMonitor = true,
                _Guid = GroupsOnMonitor.NewGuid(),
                _ModifiedUtc = DateTime.UtcNow
            };

            GroupsOnMonitor.GroupsOnMonitorList.Add(newGroup);
            LoadGroups();
            groupsList.SelectedItem = newGroup;
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;

            // Subscriber.RemoveGroup receives the name before the group leaves the list.
            Alarmmonitor.Class.Tetra.Subscriber.RemoveGroup(_selected._GroupName);
            GroupsOnMonitor.GroupsOnMonitorList.Remove(_selected);
            GroupsOnMonitor.Write();
            LoadGroups();
            FormMonitor.RebuildDisplays();
            BrivoZaSettingsSync.TriggerSoon();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;

            string oldName = _selected._GroupName;
            string newName = groupNameTextBox.Text;
            bool showOnMonitor = showOnMonitorCheckBox.IsChecked ?? false;
            bool inSds = inSdsCheckBox.IsChecked ?? false;

            // Compares case-sensitively. Example: "Alpha" to "alpha" counts as a change, so the
            // timestamp and sync are triggered. The rename check below ignores case, however, so
            // that edit does not call RenameGroup.
            bool isChanged =
                !string.Equals(oldName, newName, StringComparison.Ordinal) ||
                !string.Equals(_selected._GroupNameShort, groupNameShortTextBox.Text, StringComparison.Ordinal) ||
                _selected._ShowOnMonitor != showOnMonitor ||
                _selected._InSds != inSds;

            // The fields are overwritten even when nothing changed; only the timestamp depends on
            // isChanged.
            _selected._GroupName = newName;
            _selected._GroupNameShort = groupNameShortTextBox.Text;
            _selected._ShowOnMonitor = showOnMonitor;
            _selected._InSds = inSds;

            if (isChanged)
            {
                _selected._ModifiedUtc = DateTime.UtcNow;
            }

            if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                RenameGroup(oldName, newName);
            }

            GroupsOnMonitor.Write();
            LoadGroups();
            FormMonitor.RebuildDisplays();

            if (isChanged)
            {
                BrivoZaSettingsSync.TriggerSoon();
            }
        }

        private void RenameGroup(string oldName, string newName)
        {
            Subscriber.RenameGroup(oldName, newName);
            // Skipped when no subscriber window exists. BeginInvoke queues the reload on that
            // window's dispatcher and does not wait for it.
            FormMonitor.FrmSubscriber?.Dispatcher.BeginInvoke(new Action(() =>
                FormMonitor.FrmSubscriber.ReloadGroups()));
        }

        private void btnUp_Click(object sender, RoutedEventArgs e) => Move(-1);
        private void btnDown_Click(object sender, RoutedEventArgs e) => Move(1);

        /// <summary>
        /// direction is -1 for up and +1 for down. Example with three groups: up on index 0 gives j
        /// = -1 and nothing happens; down on index 1 removes the item and inserts it at 2.
        /// </summary>
        private void Move(int direction)
        {
            var item = groupsList.SelectedItem as GroupsOnMonitor;
            if (item == null) return;

            var list = GroupsOnMonitor.GroupsOnMonitorList;
            int i = list.IndexOf(item);
            int j = i + direction;

            // i is -1 when the selected object is no longer in the static list.
            if (i < 0 || j < 0 || j >= list.Count) return;

            list.RemoveAt(i);
            list.Insert(j, item);
            item._ModifiedUtc = DateTime.UtcNow;
            GroupsOnMonitor.Write();
            LoadGroups();
            FormMonitor.RebuildDisplays();
            groupsList.SelectedItem = item;
            groupsList.ScrollIntoView(item);
            BrivoZaSettingsSync.TriggerSoon();
        }

        private void ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Finds the ListBoxItem holding the clicked element. A click on empty list space gives
            // -1, so no drag can start.
            var container = groupsList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem;
            _dragStartIndex = container == null ? -1 : groupsList.ItemContainerGenerator.IndexFromContainer(container);
            startPoint = e.GetPosition(null);
        }

        private void ListBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragStartIndex < 0) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            Point currentPosition = e.GetPosition(null);
            // A drag starts only after the pointer moves at least 5 pixels on either axis.
            if (Math.Abs(currentPosition.X - startPoint.X) < 5 &&
                Math.Abs(currentPosition.Y - startPoint.Y) < 5) return;

            // DoDragDrop blocks until the drop finishes or is cancelled, so the reset below runs
            // after ListBox_Drop.
            DragDrop.DoDragDrop(groupsList, groupsList.Items[_dragStartIndex], DragDropEffects.Move);
            _dragStartIndex = -1;
        }

        private void ListBox_DragOver(object sender, DragEventArgs e)
        {
            // Other data types keep the default effects.
            if (e.Data.GetDataPresent(typeof(GroupsOnMonitor)))
                e.Effects = DragDropEffects.Move;
        }

        private void ListBox_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(GroupsOnMonitor))) return;

            var dropped = (GroupsOnMonitor)e.Data.GetData(typeof(GroupsOnMonitor));
            // A point below the last item maps to the last index; see GetDropIndex.
            int droppedIndex = GetDropIndex(e.GetPosition(groupsList));

            int oldIndex = GroupsOnMonitor.GroupsOnMonitorList.IndexOf(dropped);
            if (oldIndex < 0 || droppedIndex < 0 || oldIndex == droppedIndex) return;

            // Removing before inserting shifts the indices. Example: in [A,B,C,D], dropping A on C
            // gives [B,C,A,D], after C; dropping D on B gives [A,D,B,C], before B.
            GroupsOnMonitor.GroupsOnMonitorList.RemoveAt(oldIndex);
            GroupsOnMonitor.GroupsOnMonitorList.Insert(droppedIndex, dropped);
            dropped._ModifiedUtc = DateTime.UtcNow;
            GroupsOnMonitor.Write();
            LoadGroups();
            FormMonitor.RebuildDisplays();
            groupsList.SelectedItem = dropped;
            BrivoZaSettingsSync.TriggerSoon();
        }

        /// <summary>
        /// Hit-tests only the Y coordinate against each generated container; containers not yet
        /// generated are skipped. Returns Count - 1 when nothing matches, which is -1 for an empty
        /// list, and Drop treats that as a no-op.
        /// </summary>
        private int GetDropIndex(Point dropPosition)
        {
            for (int i = 0; i < groupsList.Items.Count; i++)
            {
                var visual = groupsList.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                if (visual == null) continue;

                // GetDescendantBounds supplies only the height; the top edge comes from
                // translating the container origin into list coordinates.
                var bounds = System.Windows.Media.VisualTreeHelper.GetDescendantBounds(visual);
                var topLeft = visual.TranslatePoint(new Point(), groupsList);
                if (dropPosition.Y >= topLeft.Y && dropPosition.Y <= topLeft.Y + bounds.Height)
                    return i;
            }

            return groupsList.Items.Count - 1;
        }

        private void FormGroups_Loaded(object sender, RoutedEventArgs e)
        {
            LoadGroups();
        }
    }
}
