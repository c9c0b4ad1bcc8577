/*
 * Provides a WPF window for editing a list of AAO entries, each holding a term (Begriff) and an
 * ordered list of vehicles that can be switched on or off. On construction the entries come from
 * AaoStore.Load, are reconciled against the non-headline rows of
 * ResourceStatus.ResourceStatusList, and are bound to entryListBox. Selecting an entry shows its
 * term and binds its Vehicles to vehicleListBox. Both lists can be reordered by drag and drop, and
 * entries can be added, deleted, copied and pasted. Save writes the whole list back through
 * AaoStore.Save, while the static members forward vehicle add, remove, rename and resource-status
 * sync to AaoStore.
 */
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Form.Styles;
using Localization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static Alarmmonitor.Class.Log;

namespace Alarmmonitor.Form.SettingsUI
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormSettingsAAO : Window
    {
        /// <summary>
        /// Backing collection for entryListBox; being observable, adds, removes and moves made by
        /// the handlers below show up in the list without rebinding.
        /// </summary>
        public ObservableCollection<AAOEntry> AAOList = new ObservableCollection<AAOEntry>();
        /// <summary>
        /// Set on mouse press over an entry and read by Element_MouseMove to decide whether a drag
        /// of the entry list may start.
        /// </summary>
        private AAOEntry? draggedItem = null;
        private AAOVehicle? draggedVehicle = null;
        /// <summary>
        /// Deep copy taken by miCopy_Click; it stays null until the first copy, so paste does
        /// nothing before then.
        /// </summary>
        private AAOEntry? copiedEntry = null;
        /// <summary>
        /// Press position shared by both lists; the move handlers compare against it to detect a
        /// drag past the system drag thresholds.
        /// </summary>
        private Point dragStartPoint;

        public FormSettingsAAO()
        {
            InitializeComponent();
            // Loading must happen before the list is bound so the first selection below already
            // sees the data.
            LoadSettingsData();
            entryListBox.ItemsSource = AAOList;
            // Selecting index 0 raises lbxElement_SelectionChanged, which fills the name box and
            // the vehicle list for that entry.
            if (AAOList.Count > 0) entryListBox.SelectedIndex = 0;
        }

        private void LoadSettingsData()
        {
            AAOList.Clear();

            List<AAOEntry> loaded = AaoStore.Load();

            // With nothing stored, one default entry is created from the current resource list
            // with all vehicles enabled; no merge is needed because it is already built from that
            // list.
            if (loaded.Count == 0)
            {
                AAOList.Add(InitializeAAO(StringTable.TextAt1077()));
            }
            else
            {
                foreach (AAOEntry entry in loaded) AAOList.Add(entry);
                // Stored entries may be out of date with the resource list, so they are reconciled
                // before display.
                MergeNewVehicles();
            }
        }

        /// <summary>
        /// Fügt ein Fahrzeug in alle AAO-Begriffe ein, falls noch nicht vorhanden.
        /// </summary>
        public static void AddVehicle(string vehicleName) => AaoStore.AddVehicle(vehicleName);

        /// <summary>
        /// Entfernt ein Fahrzeug aus allen AAO-Begriffen.
        /// </summary>
        public static void RemoveVehicle(string vehicleName) => AaoStore.RemoveVehicle(vehicleName);

        /// <summary>
        /// Übernimmt Fahrzeugnamen unmittelbar aus der Ressourcenstatus-Datei.
        /// </summary>
        public static void SyncVehiclesFromResourceStatus()
        {
            try
            {
                if (!File.Exists(StringTable.TextAt1078())) return;

                // Skips the first line as a header, splits each row on semicolons and keeps rows
                // with at least six fields whose sixth field is either not a valid bool or false.
                // For example, a row with sixth field "True" is dropped, while "false" or "x" keep
                // the row. The first field is taken as the name, blank names are removed and
                // duplicates are collapsed case-insensitively.
                var vehicles = File.ReadAllLines(StringTable.TextAt1078(), global::System.Text.Encoding.UTF8)
                    .Skip(1)
                    .Select(l => l.Split(';', StringSplitOptions.None))
                    .Where(p => p.Length >= 6)
                    .Where(p =>
                    {
                        bool someFlag;

                        return !bool.TryParse(p[5], out someFlag) || !someFlag;
                    })
                    .Select(p => p[0])
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                AaoStore.SyncVehiclesFromResourceStatus(vehicles);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers never see an exception from this sync.
                Class.Log.AddLine(ex.ToString(), Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.TextAt1079(), StringTable.TextAt1080());
            }
        }

        private AAOEntry InitializeAAO(string begriff)
        {
            AAOEntry AAO = new AAOEntry { Begriff = begriff };
            foreach (ResourceStatus item in ResourceStatus.ResourceStatusList)
            {
                // Headline rows are not vehicles and are left out.
                if (item.Headline) continue;
                AAO.Vehicles.Add(new AAOVehicle { Fahrzeugname = item._NameVehicle, IsEnabled = true });
            }
            return AAO;
        }

        /// <summary>
        /// Makes each entry's vehicle set match the non-headline resource names: missing names are
        /// appended disabled and names no longer present are removed, with both checks ignoring
        /// case. For example, an entry with A, B against names B, C ends up as B, C with C disabled
        /// and B keeping its flag and position.
        /// </summary>
        private void MergeNewVehicles()
        {
            var allFromCsv = ResourceStatus.ResourceStatusList
                .Where(rs => !rs.Headline)
                .Select(rs => rs._NameVehicle)
                .Distinct()
                .ToList();

            foreach (AAOEntry aao in AAOList)
            {
                foreach (string name in allFromCsv)
                {
                    // The existence check ignores case while Distinct above does not, so two names
                    // differing only in case add just one vehicle to an entry lacking both.
                    bool exists = aao.Vehicles.Any(v => v.Fahrzeugname.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (!exists)
                    {
                        aao.Vehicles.Add(new AAOVehicle { Fahrzeugname = name, IsEnabled = false });
                    }
                }

                // Collected into a list first because removing from Vehicles while enumerating it
                // would throw.
                var toRemove = aao.Vehicles
                    .Where(v => !allFromCsv.Any(name => name.Equals(v.Fahrzeugname, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                foreach (var v in toRemove) aao.Vehicles.Remove(v);
            }
        }

        /// <summary>
        /// Benennt ein Fahrzeug in allen AAO-Begriffen um.
        /// </summary>
        public static void RenameVehicle(string oldName, string newName) => AaoStore.RenameVehicle(oldName, newName);

        private void lbxElement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (entryListBox.SelectedItem is not AAOEntry selectedAAO) return;
            nameTextBox.Text = selectedAAO.Begriff;
            // Binds the entry's own collection, so checkbox and reorder changes act directly on
            // the entry; a term typed into nameTextBox is only written back by btnSave_Click.
            vehicleListBox.ItemsSource = selectedAAO.Vehicles;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            AAOEntry newAAO = new AAOEntry { Begriff = StringTable.TextAt1081() };
            foreach (ResourceStatus rs in ResourceStatus.ResourceStatusList)
            {
                if (rs.Headline) continue;
                // Unlike the default entry, a new entry starts with every vehicle disabled.
                newAAO.Vehicles.Add(new AAOVehicle { Fahrzeugname = rs._NameVehicle, IsEnabled = false });
            }

            AAOList.Add(newAAO);
            // Selecting the new entry triggers lbxElement_SelectionChanged so it is shown at once.
            entryListBox.SelectedItem = newAAO;
        }

        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            if (entryListBox.SelectedItem is not AAOEntry selectedAAO) return;
            AAOList.Remove(selectedAAO);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the currently selected entry receives the text box value, since the text
                // box shows one entry at a time.
                if (entryListBox.SelectedItem is AAOEntry selectedAAO) selectedAAO.Begriff = nameTextBox.Text;
                // The whole list is saved in its current order, including drag-and-drop
                // reordering.
                AaoStore.Save(AAOList);
            }
            catch (System.Exception ex)
            {
                AddLine(ex.ToString(), Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.hn(), StringTable.TextAt1080());
                DarkMessageBox.Show(StringTable.TextAt1082()
                + Environment.NewLine + Environment.NewLine + ex.Message,
                StringTable.GetCachedString26(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
            }
        }

        private void btnSimulation_Click(object sender, RoutedEventArgs e)
        {
            FormAaoSimulation simForm = new FormAaoSimulation { Owner = this };
            simForm.Show();
        }

        // Drag & Drop für Begriff-Liste
        private void Element_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragStartPoint = e.GetPosition(null);
            // The press may land on any child of the row, so the visual tree is walked up to the
            // ListBoxItem whose DataContext is the entry.
            ListBoxItem? item = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
            if (item != null) draggedItem = (AAOEntry)item.DataContext;
        }

        private void Element_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || draggedItem == null) return;
            Point currentPosition = e.GetPosition(null);
            if (Math.Abs(currentPosition.X - dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(currentPosition.Y - dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // Blocks until the drop ends; the entry object itself is the drag data, which
                // Element_Drop reads back by its type.
                DragDrop.DoDragDrop(entryListBox, draggedItem, DragDropEffects.Move);
            }
        }

        private void Element_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void Element_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(AAOEntry))) return;
            AAOEntry? sourceItem = e.Data.GetData(typeof(AAOEntry)) as AAOEntry;
            // The element under the cursor inherits the row's DataContext, which identifies the
            // target entry.
            AAOEntry? targetItem = (((FrameworkElement)e.OriginalSource).DataContext) as AAOEntry;
            if (sourceItem == null || targetItem == null || sourceItem == targetItem) return;
            int sourceIndex = AAOList.IndexOf(sourceItem);
            int targetIndex = AAOList.IndexOf(targetItem);
            if (sourceIndex < 0 || targetIndex < 0) return;
            // Move puts the source at the target's index and shifts the rest: with A, B, C,
            // dropping A on C calls Move(0, 2) and gives B, C, A.
            AAOList.Move(sourceIndex, targetIndex);
            entryListBox.SelectedItem = sourceItem;
        }

        // Drag & Drop für Fahrzeugnamen Liste
        private void ElementItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragStartPoint = e.GetPosition(null);
            ListBoxItem? item = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
            if (item != null) draggedVehicle = (AAOVehicle)item.DataContext;
        }

        private void ElementItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || draggedVehicle == null) return;
            Point currentPosition = e.GetPosition(null);
            if (Math.Abs(currentPosition.X - dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(currentPosition.Y - dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                DragDrop.DoDragDrop(vehicleListBox, draggedVehicle, DragDropEffects.Move);
            }
        }

        private void ElementItem_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void ElementItem_Drop(object sender, DragEventArgs e)
        {
            // Reordering applies to the selected entry's Vehicles; the IndexOf checks below return
            // early when either vehicle is not in that collection.
            if (entryListBox.SelectedItem is not AAOEntry selectedAAO) return;
            if (!e.Data.GetDataPresent(typeof(AAOVehicle))) return;
            AAOVehicle? source = e.Data.GetData(typeof(AAOVehicle)) as AAOVehicle;
            AAOVehicle? target = (((FrameworkElement)e.OriginalSource).DataContext) as AAOVehicle;
            if (source == null || target == null || source == target) return;
            int sourceIndex = selectedAAO.Vehicles.IndexOf(source);
            int targetIndex = selectedAAO.Vehicles.IndexOf(target);
            if (sourceIndex < 0 || targetIndex < 0) return;
            selectedAAO.Vehicles.Move(sourceIndex, targetIndex);
            vehicleListBox.SelectedItem = source;
        }

        /// <summary>
        /// Starts with the element itself and climbs visual parents until one of type T is found,
        /// or returns null at the root.
        /// </summary>
        private T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            DependencyObject? traversal = current;
            while (traversal != null)
            {
                if (traversal is T found) return found;
                traversal = VisualTreeHelper.GetParent(traversal);
            }
            return null;
        }

        private void SearchFahrzeuge_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (entryListBox.SelectedItem is not AAOEntry selectedAAO) return;

            // Lower-casing both sides makes the match case-insensitive; for example "lf" matches a
            // vehicle named "LF 10".
            string filter = vehicleSearchBox.Text.Trim().ToLower();

            if (string.IsNullOrWhiteSpace(filter))
            {
                vehicleListBox.ItemsSource = selectedAAO.Vehicles;
            }
            else
            {
                List<AAOVehicle> filtered = selectedAAO.Vehicles
                    .Where(v => !string.IsNullOrWhiteSpace(v.Fahrzeugname)
                                && v.Fahrzeugname.ToLower().Contains(filter))
                    .ToList();

                // The filtered list is a snapshot, so later additions or removals in Vehicles are
                // not shown until the filter is cleared, but toggling a checkbox still changes the
                // same vehicle objects.
                vehicleListBox.ItemsSource = filtered;
            }
        }

        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = false;
        }

        private void miCopy_Click(object sender, RoutedEventArgs e)
        {
            if (entryListBox.SelectedItem is not AAOEntry selectedAAO) return;
            // Copies every vehicle into new objects so later edits to the source entry do not
            // change the clipboard copy; a suffix from StringTable is appended to the term.
            copiedEntry = new AAOEntry
            {
                Begriff = selectedAAO.Begriff + StringTable.TextAt1083()
            };

            foreach (AAOVehicle v in selectedAAO.Vehicles)
            {
                copiedEntry.Vehicles.Add(new AAOVehicle
                {
                    Fahrzeugname = v.Fahrzeugname,
                    IsEnabled = v.IsEnabled
                });
            }
        }

        private void miPaste_Click(object sender, RoutedEventArgs e)
        {
            if (copiedEntry == null) return;

            // Each paste builds fresh objects again, so pasting twice gives two independent
            // entries rather than two references to copiedEntry.
            AAOEntry newAAO = new AAOEntry
            {
                Begriff = copiedEntry.Begriff
            };

            foreach (AAOVehicle v in copiedEntry.Vehicles)
            {
                newAAO.Vehicles.Add(new AAOVehicle
                {
                    Fahrzeugname = v.Fahrzeugname,
                    IsEnabled = v.IsEnabled
                });
            }

            AAOList.Add(newAAO);
            entryListBox.SelectedItem = newAAO;
        }
    }

    /// <summary>
    /// Bindable AAO entry whose VehicleCount is refreshed through property notifications whenever
    /// its vehicle collection or a vehicle's enabled flag changes.
    /// </summary>
    public class AAOEntry : INotifyPropertyChanged
    {
        private string _entry = null!;
        private ObservableCollection<AAOVehicle> _vehicles = new ObservableCollection<AAOVehicle>();

        public string Begriff
        {
            get => _entry;
            set
            {
                _entry = value;
                OnPropertyChanged(StringTable.TextAt1085());
            }
        }

        /// <summary>
        /// Computed on each read; for example three vehicles with two enabled give 2.
        /// </summary>
        public int VehicleCount => Vehicles.Count(v => v.IsEnabled == true);

        public ObservableCollection<AAOVehicle> Vehicles
        {
            get => _vehicles;
            set => _vehicles = value;
        }

        public AAOEntry()
        {
            // Subscribes to the collection created by the field initializer so vehicles added
            // later get their change handler attached.
            Vehicles.CollectionChanged += Vehicles_CollectionChanged;
        }

        private void Vehicles_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Attaching on add and detaching on remove keeps this entry listening only to vehicles
            // it currently holds.
            if (e.NewItems != null)
                foreach (AAOVehicle item in e.NewItems)
                    item.PropertyChanged += Vehicle_PropertyChanged;

            if (e.OldItems != null)
                foreach (AAOVehicle item in e.OldItems)
                    item.PropertyChanged -= Vehicle_PropertyChanged;

            // Any collection change can alter the enabled count, so a notification is raised under
            // the same name used in Vehicle_PropertyChanged.
            OnPropertyChanged(StringTable.TextAt1086());
        }

        private void Vehicle_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Matches the name AAOVehicle raises from its IsEnabled setter, so toggling a vehicle
            // refreshes the entry's count.
            if (e.PropertyName == StringTable.TextAt1087())
            {
                OnPropertyChanged(StringTable.TextAt1086());
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string? propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }

    public class AAOVehicle : INotifyPropertyChanged
    {
        /// <summary>
        /// Fahrzeugname raises no change notification; only IsEnabled does.
        /// </summary>
        private string _fahrzeugname;
        public string Fahrzeugname
        {
            get => _fahrzeugname;
            set => _fahrzeugname = value;
        }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                // Raised on every set, even when the value does not change, which makes the owning
                // AAOEntry re-raise its count notification.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.TextAt1087()));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Plain settings record for a tile with visibility, action, title, image and sort order;
    /// ActionId starts from a cached StringTable value unless assigned.
    /// </summary>
    public class TileCfg
    {
        public bool Show { get; set; }
        public string ActionName { get; set; }
        public string? Title { get; set; }
        public string? ImagePath { get; set; }
        public int Order { get; set; }
        public string ActionId { get; set; } = StringTable.GetCachedString20();
    }
}
