/*
 * Edits the trigger entries held in the shared TriggerManager.TriggerList through a sorted,
 * search-filtered list box and a panel of detail controls. The field `selected` holds the entry
 * being edited and every handler works on it. Showing an entry copies its fields into the controls
 * (LBTriggerName_SelectionChanged), and saving copies them back (CheckOnChanged) after the name
 * checks. Saving then re-sorts the shared list, persists it with TriggerManager.Save and rebuilds
 * the list box through LoadTriggerList. Add, copy and delete change the shared list directly, but
 * only copy, delete and save call TriggerManager.Save. Vehicle choices are the one setting written
 * to the entry as soon as their dialog closes; all other edits wait for the save button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Alarmmonitor.Class;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Trigger;
using Alarmmonitor.Form.Actions;
using Alarmmonitor.Form.Styles;
using Alarmmonitor.Resources;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormTrigger : Window
    {
        /// <summary>
        /// The entry whose values fill the detail controls; assigned only from the list box
        /// selection, so it becomes null whenever the selection is cleared, and every editing
        /// handler returns early on null.
        /// </summary>
        TriggerItem? selected;
        /// <summary>
        /// Default collection view of the list box's current items; because LoadTriggerList binds a
        /// new list each time, this view and its filter must be fetched again after every reload.
        /// </summary>
        ICollectionView? _triggerView;

        /// <summary>
        /// When selectActionName is given, the window opens with the first trigger whose action
        /// list holds that name, compared case-insensitively.
        /// </summary>
        public FormTrigger(string selectActionName = null!)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Focus is set after loading, when the search box is part of the visual tree and can
            // take it.
            Loaded += (_, _) => searchBox.Focus();

            // Both status combos use the same list, so their values are chosen from one set.
            vehicleStatusCombo.ItemsSource = Status.StatusList;
            tetraStatusCombo.ItemsSource = Status.StatusList;

            // The USB items must exist before any trigger is shown, because showing one matches
            // its stored UsbInput against these items and falls back to not-set when it finds no
            // match.
            FillComboBoxUsbInput();
            // `selected` is still null here, so LoadTriggerList selects the first row when the
            // list is not empty.
            LoadTriggerList(selected);

            if (!string.IsNullOrWhiteSpace(selectActionName))
            {
                // markiere den Auslöser in der die die Aktion vorhanden ist              
                var select = TriggerManager.TriggerList.FirstOrDefault(x => x.Actions.Any(m => string.Equals(m, selectActionName, StringComparison.OrdinalIgnoreCase)));

                if (select is not null)
                {
                    // The list box holds the same instances as TriggerManager.TriggerList, so
                    // selecting the found object by reference works.
                    triggerList.SelectedItem = select;
                }
            }

            searchBox.TextChanged += TBTriggerSearch_TextChanged;
            // The view is fetched again and the filter set once more, after the TextChanged
            // handler has been attached.
            _triggerView = CollectionViewSource.GetDefaultView(triggerList.ItemsSource);
            _triggerView.Filter = FilterTriggerList;
        }

        /// <summary>
        /// Filter for the list view: items that are not TriggerItem are hidden, blank or
        /// whitespace-only search text shows every trigger, and otherwise the trimmed text must
        /// occur in the name or the action text, ignoring case; for example, " pump " becomes
        /// "pump" and matches a trigger named "Pump North".
        /// </summary>
        bool FilterTriggerList(object item)
        {
            if (item is not TriggerItem trigger)
            {
                return false;
            }

            var searchText = searchBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return true;
            }

            return trigger.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                || trigger.ActionsText.Contains(searchText, StringComparison.OrdinalIgnoreCase);
        }

        private void TBTriggerSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh applies the filter to every item again; the null check covers a call made
            // before a view exists.
            _triggerView?.Refresh();
        }

        // Füllt den CB für UsbInput
        void FillComboBoxUsbInput()
        {
            // Clearing first keeps a repeated call from adding the seven entries a second time.
            usbInputCombo.Items.Clear();
            usbInputCombo.Items.Add(FormTriggerResources.TriggerNot_set);
            usbInputCombo.Items.Add(FormTriggerResources.TriggerDis1Id);
            usbInputCombo.Items.Add(FormTriggerResources.TriggerDis2Id);
            usbInputCombo.Items.Add(FormTriggerResources.TriggerDis3Id);
            usbInputCombo.Items.Add(FormTriggerResources.TriggerDis4Id);
            usbInputCombo.Items.Add(FormTriggerResources.TriggerDis5Id);
            usbInputCombo.Items.Add(FormTriggerResources.TriggerDis6Id);
        }

        // Lädt die Liste für die Namen der Auslöser
        private void LoadTriggerList(TriggerItem? select = null)
        {
            // Detaching the old source clears the selection, which also resets `selected`; callers
            // that need the edited entry afterwards hold their own reference, as
            // BtSaveTrigger_Click does.
            triggerList.ItemsSource = null;

            // The list box gets a sorted snapshot, so entries later added to
            // TriggerManager.TriggerList stay hidden until the next reload.
            triggerList.ItemsSource = TriggerManager.TriggerList.OrderBy(x => x.Name).ToList();
            // A new source list has a new default view, so the filter is set again to keep the
            // current search text in effect.
            _triggerView = CollectionViewSource.GetDefaultView(triggerList.ItemsSource);
            _triggerView.Filter = FilterTriggerList;

            if (select is not null)
            {
                // An entry hidden by the current filter cannot be selected here, which is why
                // BtAddTrigger_Click clears the search box first when its new entry would not
                // match.
                triggerList.SelectedItem = select;
            }
            else
            {
                // Rebinding leaves no selection, so without a requested entry the first row is
                // chosen and the detail panel is not left empty.
                if (triggerList.Items.Count > 0 && triggerList.SelectedIndex < 0)
                {
                    triggerList.SelectedIndex = 0;
                }
            }
        }

        // Neuer Auslöser erstellen
        private void BtAddTrigger_Click(object sender, RoutedEventArgs e)
        {
            // The new entry starts enabled, with the default name from the resources; its name is
            // checked for uniqueness only when it is saved.
            var groupMember = new TriggerItem() { Name = FormTriggerResources.TriggerNew, Enabled = true };

            TriggerManager.TriggerList.Add(groupMember);
            // Re-sorting assigns a new list object to TriggerManager.TriggerList; the entry is not
            // persisted until a later save, copy or delete calls TriggerManager.Save.
            TriggerManager.TriggerList = TriggerManager.TriggerList.OrderBy(x => x.Name).ToList();
            // If the current search text would hide the new entry, the text is cleared; that
            // raises TextChanged and refreshes the view before the entry is selected.
            if (!FilterTriggerList(groupMember))
            {
                searchBox.Text = string.Empty;
            }
            LoadTriggerList(groupMember);

            triggerList.ScrollIntoView(groupMember);
        }

        private void LBTriggerName_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The right-click may land on a text block or border inside the row, so the code walks
            // up the visual tree to the enclosing ListBoxItem.
            var sourceObject = e.OriginalSource as DependencyObject;

            while (sourceObject != null && sourceObject is not ListBoxItem)
            {
                sourceObject = VisualTreeHelper.GetParent(sourceObject);
            }

            if (sourceObject is not ListBoxItem listBoxItem)
            {
                // Clicks on empty space or on rows without a TriggerItem mark the event handled,
                // so no menu opens.
                e.Handled = true;
                return;
            }

            if (listBoxItem.DataContext is not TriggerItem triggerItem)
            {
                e.Handled = true;
                return;
            }

            // A new menu is built on every opening, so its callback always refers to the row under
            // the pointer; the callback passes that trigger to Json.Write.
            triggerList.ContextMenu = SendToTargetMenu.CreateContextMenu(
                FormTriggerResources.CopyAlarm,
                () => Json.Write<TriggerItem>(triggerItem));
        }

        // Wenn ein Name im ListBox gewählt wird
        private void LBTriggerName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only copies values from the entry into the controls; control edits not yet saved are
            // overwritten when another trigger is chosen, except vehicle choices, which were
            // already written to the entry.
            selected = triggerList.SelectedItem as TriggerItem;
            if (selected is null)
            {
                return;
            }

            nameBox.Text = selected.Name;
            enabledCheck.IsChecked = selected.Enabled;
            runOnMonitorStartCheck.IsChecked = selected.RunOnMonitorStart;
            runOnAlarmEndCheck.IsChecked = selected.RunOnAlarmEnd;
            useAlarmNotContainsCheck.IsChecked = selected.UseAlarmNotContains;
            alarmNotContainsBox.Text = selected.AlarmNotContains;
            useStatusValueCheck.IsChecked = selected.UseStatusValue;
            // A null StatusValue is shown as the not-set text.
            statusValueBox.Text = selected.StatusValue?.ToString() ?? FormTriggerResources.TriggerNot_set;

            // Geraetewahl fuer StatusValue aus der zentralen Resolver-Logik aufbauen.
            var radioDeviceOptions = new List<RadioDeviceOption>
            {
                new()
                {
                    // The all-radios entry uses the not-set text as its key, the same value
                    // CheckOnChanged stores when no device is chosen.
                    Key = FormTriggerResources.TriggerNot_set,
                    Name = FormTriggerResources.TriggerComboAllRadio
                }
            };
            // The resolver's standard entry is left out: the all-radios entry above stands for it. A
            // stored key of a device that is gone finds no match and falls back to the first entry.
            radioDeviceOptions.AddRange(RadioDeviceResolver.GetOptions(includeDefault: false));

            sourceDeviceCombo.ItemsSource = radioDeviceOptions;
            // A null StatusSourceDevice is treated as the not-set key and matched
            // case-insensitively; with no match, the first entry (all radios) is selected.
            sourceDeviceCombo.SelectedItem = sourceDeviceCombo.Items.OfType<RadioDeviceOption>()
                                                .FirstOrDefault(x => string.Equals(x.Key, selected.StatusSourceDevice ?? FormTriggerResources.TriggerNot_set, StringComparison.OrdinalIgnoreCase))
                                                ?? sourceDeviceCombo.Items.OfType<RadioDeviceOption>().FirstOrDefault();
            useAllVehiclesCheck.IsChecked = selected.UseAllVehicles;
            useAllTetraCheck.IsChecked = selected.UseAllTetra;
            useTetraStatusCheck.IsChecked = selected.UseTetraStatus;

            // The stored status text is matched against the values of the shared StatusList items.
            tetraStatusCombo.SelectedValue = selected.TetraStatus;

            useEmergencyCheck.IsChecked = selected.UseEmergency;
            usePositionChangedCheck.IsChecked = selected.UsePositionChanged;
            useVehicleStatusCheck.IsChecked = selected.UseVehicleStatus;

            vehicleStatusCombo.SelectedValue = selected.VehicleStatus;

            useAlarmCheck.IsChecked = selected.UseAlarm;
            useAlarmContainsCheck.IsChecked = selected.UseAlarmContains;
            alarmContainsBox.Text = selected.AlarmContains;
            useAlarmStartsWithCheck.IsChecked = selected.UseAlarmStartsWith;
            alarmStartsWithBox.Text = selected.AlarmStartsWith;
            useSdsCheck.IsChecked = selected.UseSds;
            useSdsContainsCheck.IsChecked = selected.UseSdsContains;
            sdsContainsBox.Text = selected.SdsContains;
            useSdsStartsWithCheck.IsChecked = selected.UseSdsStartsWith;
            sdsStartsWithBox.Text = selected.SdsStartsWith;

            pagerNoSignalCheck.IsChecked = selected.PagerNoSignal;
            wrongPasswordCheck.IsChecked = selected.WrongPassword;
            weatherStationErrorCheck.IsChecked = selected.WeatherStationError;
            waterLevelWarning1Check.IsChecked = selected.WaterLevelWarning1;
            waterLevelWarning2Check.IsChecked = selected.WaterLevelWarning2;
            pagerConnectedCheck.IsChecked = selected.PagerConnected;
            pagerDisconnectedCheck.IsChecked = selected.PagerDisconnected;
            serverConnectedCheck.IsChecked = selected.ServerConnected;
            serverDisconnectedCheck.IsChecked = selected.ServerDisconnected;

            useWeekScheduleCheck.IsChecked = selected.UseWeekSchedule;
            mondayCheck.IsChecked = selected.Monday;
            tuesdayCheck.IsChecked = selected.Tuesday;
            wednesdayCheck.IsChecked = selected.Wednesday;
            thursdayCheck.IsChecked = selected.Thursday;
            fridayCheck.IsChecked = selected.Friday;
            saturdayCheck.IsChecked = selected.Saturday;
            sundayCheck.IsChecked = selected.Sunday;
            weekScheduleTimeBox.Text = selected.WeekScheduleTime;

            // Setzt die Auflistung der Aktionen ein
            actionList.Items.Clear();
            // The list box is rebuilt from the entry's Actions; changes made to it reach the entry
            // only through CheckOnChanged on save.
            foreach (var item in selected.Actions)
            {
                actionList.Items.Add(item);
            }

            useUsbInputCheck.IsChecked = selected.UseUsbInput;
            // Items.Contains compares the strings exactly, so a stored value that differs from the
            // current resource strings is shown as not-set.
            usbInputCombo.SelectedItem = usbInputCombo.Items.Contains(selected.UsbInput) ? selected.UsbInput : FormTriggerResources.TriggerNot_set;

            callIncomingCheck.IsChecked = selected.CallIncoming;
            callAnsweredCheck.IsChecked = selected.CallAnswered;
            callEndedCheck.IsChecked = selected.CallEnded;
            callMissedCheck.IsChecked = selected.CallMissed;
            callAbortedCheck.IsChecked = selected.CallAborted;
        }

        // Hier lassen sich die einzelnden Aktionen in die Liste einfügen des gewählten Auslöers im ListBox
        private void BtnTriggerAddAction_Click(object sender, RoutedEventArgs e)
        {
            if (selected is null)
            {
                return;
            }

            FormSelectAction form = new()
            {
                Owner = this
            };

            // ShowDialog returns a nullable bool; only true counts as a confirmed choice.
            var selectedName = form.ShowDialog();

            if (selectedName != true)
            {
                return;
            }

            if (form.SelectedAction is null)
            {
                return;
            }

            var actionName = form.SelectedAction._Name;
            // The duplicate check uses exact, case-sensitive string equality, and the name is
            // added only to the list box; the entry's Actions change on save.
            if (actionList.Items.Cast<string>().Any(x => x.Equals(actionName)))
            {
                return;
            }

            actionList.Items.Add(actionName);
        }

        // Fahrzeuge des Auslösers wählen (zählen, wenn "Alle Fahrzeuge" nicht gesetzt ist)
        private void BtnTriggerVehicles_Click(object sender, RoutedEventArgs e)
        {
            if (selected is null)
            {
                return;
            }

            // The dialog works on a copy, so cancelling leaves the entry's vehicles unchanged; a
            // null list is treated as empty.
            FormSelectVehicles form = new()
            {
                Owner = this,
                SelectedVehicles = new List<string>(selected.Vehicles ?? new List<string>())
            };
            if (form.ShowDialog() == true)
            {
                // Written to the entry at once, without the save button; it is persisted with the
                // next TriggerManager.Save.
                selected.Vehicles = form.SelectedVehicles;
            }
        }

        // Öffnet das Form für die Aktionen
        private void BtnTriggerDoAction_Click(object sender, RoutedEventArgs e)
        {
            FormAction form = new()
            {
                Owner = this
            };
            // The action window opens without blocking, even when the trigger has no actions; it
            // then preselects the first listed action, if that name exists in
            // AlarmAction.ActionList, compared case-insensitively.
            form.Show();

            if (actionList.Items.Count == 0)
            {
                return;
            }

            var name = actionList.Items[0]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var action = AlarmAction.ActionList
                .FirstOrDefault(x => string.Equals(x._Name, name, StringComparison.OrdinalIgnoreCase));

            if (action is not null)
            {
                form.SelectAction(action);
            }
        }

        // Löschen der gewählten Aktionen aus der Liste
        private void BtnTriggerActionDelete_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a list first, because removing items changes
            // SelectedItems while it would be enumerated.
            var selectedItems = actionList.SelectedItems.Cast<object>().ToList();

            foreach (var item in selectedItems)
                actionList.Items.Remove(item);
        }

        private void BtnTriggerAdd_Click(object sender, RoutedEventArgs e)
        {
            BtAddTrigger_Click(sender, e);
        }

        // Löschen der gewählten Auslöser
        private void BtnTriggerShowAction_Click(object sender, RoutedEventArgs e)
        {
            // All highlighted triggers are collected; if none are found, the edited entry is used,
            // and with neither there is nothing to delete.
            var selectedTriggers = triggerList.SelectedItems?.OfType<TriggerItem>().ToList() ?? new List<TriggerItem>();
            if (selectedTriggers.Count == 0 && selected is not null)
            {
                selectedTriggers.Add(selected);
            }

            if (selectedTriggers.Count == 0)
            {
                return;
            }

            // One trigger uses a fixed prompt; several put the count before the resource text, so
            // three triggers give "3" followed by that text.
            var title = selectedTriggers.Count == 1
                ? FormTriggerResources.TriggerOpenAction
                : $"{selectedTriggers.Count}{FormTriggerResources.TriggerItemsSelected}";

            // Sicherheitsabfrage
            if (DarkMessageBox.Show(title, FormTriggerResources.TriggerWarning, DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Warning)
                != DarkMessageBoxResult.Yes)
            {
                return;
            }

            // Entries are removed by reference from the shared list, then saved; the reload
            // without a requested entry selects the first row.
            foreach (var trigger in selectedTriggers)
            {
                TriggerManager.TriggerList.Remove(trigger);
            }

            TriggerManager.Save();
            LoadTriggerList();
        }

        private void BtnCopyTrigger_Click(object sender, RoutedEventArgs e)
        {
            if (selected is null)
            {
                return;
            }

            // Every field is copied one by one, so a property added to TriggerItem is not copied
            // until it is listed here; Vehicles and Actions get new lists so the copy shares no
            // list with its source. Values come from the stored entry, not from unsaved control
            // edits.
            TriggerItem groupMember = new()
            {
                Name = selected.Name + FormTriggerResources.TriggerCopyNameSuffix,
                Enabled = selected.Enabled,
                RunOnMonitorStart = selected.RunOnMonitorStart,
                UseAlarmNotContains = selected.UseAlarmNotContains,
                AlarmNotContains = selected.AlarmNotContains,
                UseAllTetra = selected.UseAllTetra,
                UseTetraStatus = selected.UseTetraStatus,
                TetraStatus = selected.TetraStatus,
                UseStatusValue = selected.UseStatusValue,
                StatusValue = selected.StatusValue,
                StatusSourceDevice = selected.StatusSourceDevice,
                UseAllVehicles = selected.UseAllVehicles,
                RunOnAlarmEnd = selected.RunOnAlarmEnd,
                Vehicles = new List<string>(selected.Vehicles),
                UseVehicleStatus = selected.UseVehicleStatus,
                VehicleStatus = selected.VehicleStatus,
                UseEmergency = selected.UseEmergency,
                UsePositionChanged = selected.UsePositionChanged,
                UseAlarm = selected.UseAlarm,
                UseAlarmContains = selected.UseAlarmContains,
                AlarmContains = selected.AlarmContains,
                UseAlarmStartsWith = selected.UseAlarmStartsWith,
                AlarmStartsWith = selected.AlarmStartsWith,
                UseSds = selected.UseSds,
                UseSdsContains = selected.UseSdsContains,
                SdsContains = selected.SdsContains,
                UseSdsStartsWith = selected.UseSdsStartsWith,
                SdsStartsWith = selected.SdsStartsWith,
                PagerNoSignal = selected.PagerNoSignal,
                WrongPassword = selected.WrongPassword,
                WeatherStationError = selected.WeatherStationError,
                WaterLevelWarning1 = selected.WaterLevelWarning1,
                WaterLevelWarning2 = selected.WaterLevelWarning2,
                PagerConnected = selected.PagerConnected,
                PagerDisconnected = selected.PagerDisconnected,
                ServerConnected = selected.ServerConnected,
                ServerDisconnected = selected.ServerDisconnected,
                UseWeekSchedule = selected.UseWeekSchedule,
                Monday = selected.Monday,
                Tuesday = selected.Tuesday,
                Wednesday = selected.Wednesday,
                Thursday = selected.Thursday,
                Friday = selected.Friday,
                Saturday = selected.Saturday,
                Sunday = selected.Sunday,
                WeekScheduleTime = selected.WeekScheduleTime,
                UseUsbInput = selected.UseUsbInput,
                UsbInput = selected.UsbInput,
                CallIncoming = selected.CallIncoming,
                CallAnswered = selected.CallAnswered,
                CallEnded = selected.CallEnded,
                CallMissed = selected.CallMissed,
                CallAborted = selected.CallAborted,
                Actions = new List<string>(selected.Actions)
            };

            // The copy is added, sorted in by name and persisted; the reload selects the first
            // row, not the copy.
            TriggerManager.TriggerList.Add(groupMember);
            TriggerManager.TriggerList = TriggerManager.TriggerList.OrderBy(x => x.Name).ToList();

            TriggerManager.Save();
            LoadTriggerList();
        }

        // Änderungen im Auslöser werden übertragen
        private void CheckOnChanged()
        {
            if (selected is null)
            {
                return;
            }

            selected.Name = nameBox.Text;
            selected.Enabled = enabledCheck.IsChecked.GetValueOrDefault();
            selected.UseAllTetra = useAllTetraCheck.IsChecked.GetValueOrDefault();
            selected.UseTetraStatus = useTetraStatusCheck.IsChecked.GetValueOrDefault();
            // A combo with no selection stores the not-set text instead of null.
            selected.TetraStatus = tetraStatusCombo.SelectedValue?.ToString() ?? FormTriggerResources.TriggerNot_set;
            selected.RunOnAlarmEnd = runOnAlarmEndCheck.IsChecked.GetValueOrDefault();
            selected.UseAlarmNotContains = useAlarmNotContainsCheck.IsChecked.GetValueOrDefault();
            selected.AlarmNotContains = alarmNotContainsBox.Text;
            selected.RunOnMonitorStart = runOnMonitorStartCheck.IsChecked.GetValueOrDefault();
            selected.UseStatusValue = useStatusValueCheck.IsChecked.GetValueOrDefault();
            selected.StatusValue = statusValueBox.Text;
            selected.StatusSourceDevice = (sourceDeviceCombo.SelectedItem as RadioDeviceOption)?.Key ?? FormTriggerResources.TriggerNot_set;
            selected.UseAllVehicles = useAllVehiclesCheck.IsChecked.GetValueOrDefault();
            selected.UseEmergency = useEmergencyCheck.IsChecked.GetValueOrDefault();
            selected.UsePositionChanged = usePositionChangedCheck.IsChecked.GetValueOrDefault();
            selected.UseVehicleStatus = useVehicleStatusCheck.IsChecked.GetValueOrDefault();
            selected.VehicleStatus = vehicleStatusCombo.SelectedValue?.ToString() ?? FormTriggerResources.TriggerNot_set;
            selected.UseAlarm = useAlarmCheck.IsChecked.GetValueOrDefault();
            selected.UseAlarmContains = useAlarmContainsCheck.IsChecked.GetValueOrDefault();
            selected.AlarmContains = alarmContainsBox.Text;
            selected.UseAlarmStartsWith = useAlarmStartsWithCheck.IsChecked.GetValueOrDefault();
            selected.AlarmStartsWith = alarmStartsWithBox.Text;
            selected.UseSds = useSdsCheck.IsChecked.GetValueOrDefault();
            selected.UseSdsContains = useSdsContainsCheck.IsChecked.GetValueOrDefault();
            selected.SdsContains = sdsContainsBox.Text;
            selected.UseSdsStartsWith = useSdsStartsWithCheck.IsChecked.GetValueOrDefault();
            selected.SdsStartsWith = sdsStartsWithBox.Text;
            selected.PagerNoSignal = pagerNoSignalCheck.IsChecked.GetValueOrDefault();
            selected.WrongPassword = wrongPasswordCheck.IsChecked.GetValueOrDefault();
            selected.WeatherStationError = weatherStationErrorCheck.IsChecked.GetValueOrDefault();
            selected.WaterLevelWarning1 = waterLevelWarning1Check.IsChecked.GetValueOrDefault();
            selected.WaterLevelWarning2 = waterLevelWarning2Check.IsChecked.GetValueOrDefault();
            selected.PagerConnected = pagerConnectedCheck.IsChecked.GetValueOrDefault();
            selected.PagerDisconnected = pagerDisconnectedCheck.IsChecked.GetValueOrDefault();
            selected.ServerConnected = serverConnectedCheck.IsChecked.GetValueOrDefault();
            selected.ServerDisconnected = serverDisconnectedCheck.IsChecked.GetValueOrDefault();

            selected.UseWeekSchedule = useWeekScheduleCheck.IsChecked.GetValueOrDefault();
            selected.Monday = mondayCheck.IsChecked.GetValueOrDefault();
            selected.Tuesday = tuesdayCheck.IsChecked.GetValueOrDefault();
            selected.Wednesday = wednesdayCheck.IsChecked.GetValueOrDefault();
            selected.Thursday = thursdayCheck.IsChecked.GetValueOrDefault();
            selected.Friday = fridayCheck.IsChecked.GetValueOrDefault();
            selected.Saturday = saturdayCheck.IsChecked.GetValueOrDefault();
            selected.Sunday = sundayCheck.IsChecked.GetValueOrDefault();
            selected.WeekScheduleTime = weekScheduleTimeBox.Text;

            // The action list is replaced as a whole, in the order shown in the list box.
            selected.Actions = actionList.Items.Cast<string>().ToList();

            selected.UseUsbInput = useUsbInputCheck.IsChecked.GetValueOrDefault();
            selected.CallIncoming = callIncomingCheck.IsChecked.GetValueOrDefault();
            selected.CallAnswered = callAnsweredCheck.IsChecked.GetValueOrDefault();
            selected.CallEnded = callEndedCheck.IsChecked.GetValueOrDefault();
            selected.CallMissed = callMissedCheck.IsChecked.GetValueOrDefault();
            selected.CallAborted = callAbortedCheck.IsChecked.GetValueOrDefault();
            // The chosen display string itself is stored, which the lookup on display relies on.
            selected.UsbInput = usbInputCombo.SelectedItem?.ToString() ?? FormTriggerResources.TriggerNot_set;
        }

        // Änderungen im Auslöser werden gespeichert
        private void BtSaveTrigger_Click(object sender, RoutedEventArgs e)
        {
            // Both checks run before anything is written, so a rejected save leaves the entry as
            // it was.
            if (string.IsNullOrWhiteSpace(nameBox.Text)) // Wenn der Name zu kurz ist
            {
                DarkMessageBox.Show(FormTriggerResources.TriggerNamesmaller, FormTriggerResources.TriggerError, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
                return;
            }

            // Other entries are skipped by reference, and names are compared ignoring case, so
            // "Pump" is refused when "PUMP" already exists; the text is compared as typed, without
            // trimming.
            if (TriggerManager.TriggerList.Any(x => x != selected && string.Equals(x.Name, nameBox.Text, StringComparison.OrdinalIgnoreCase))) // Wenn der Name nicht unique ist
            {
                DarkMessageBox.Show(FormTriggerResources.TriggerDublicate, FormTriggerResources.strError, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
                return;
            }

            CheckOnChanged();

            // Kept in a local because the reload clears the selection and with it `selected`.
            var select = selected;
            // Sorting again places a renamed entry by its new name.
            TriggerManager.TriggerList = TriggerManager.TriggerList.OrderBy(x => x.Name).ToList();

            TriggerManager.Save();
            LoadTriggerList(null);

            // Wieder den Namen des vorherigen auswählen
            if (select is not null)
            {
                // Overrides the first-row choice made by LoadTriggerList, so the saved entry stays
                // selected.
                triggerList.SelectedItem = select;
            }
        }

        // Wenn im Uhrzeittextfelder den Fokus verliert dann wird es formatiert
        private void TBTime_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Blank input stores the not-set text; other input is formatted by
            // Functions.FormatTime, and the formatted text, not the raw input, is checked with
            // Functions.TryParseTime.
            var value = (textBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                textBox.Text = FormTriggerResources.TriggerNot_set;
                return;
            }

            var formatted = Functions.FormatTime(value, false);
            if (!Functions.TryParseTime(formatted, out _, false))
            {
                // Invalid input stays as typed, so the user can correct it.
                ShowInvalidTime(textBox);
                return;
            }

            textBox.Text = formatted;
        }

        private static void ShowInvalidTime(TextBox textBox)
        {
            DarkMessageBox.Show(FormTriggerResources.TriggerTimeFormatError, FormTriggerResources.strTimeFormatError, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
            // Focus returns to the box with its text selected, so the next keystrokes replace the
            // bad value.
            textBox.Focus();
            textBox.SelectAll();
        }

        private void TBTime_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Selecting all on keyboard focus lets a new time replace the old one instead of
                // adding to it.
                textBox.SelectAll();
            }
        }

        private void ClickToTime_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Only the first click on an unfocused box sets focus here; a box that already has
            // focus keeps normal caret placement.
            if (!textBox.IsKeyboardFocusWithin)
            {
                textBox.Focus();
            }
        }
    }
}
