/*
 * Shows one alarm action's permission for every subscriber or every API as a checkable list and
 * writes the chosen state back when OK is clicked. The constructor picks the texts by
 * PermissionType and wires the events. When the window loads, one PermissionItem wrapper is built
 * per subscriber or API, and each change to a wrapper's Allowed updates the count and reruns the
 * filter. Edits stay in the wrappers until SaveRights copies them into the subscriber or API
 * permission sets and persists them, so closing the window any other way leaves the models
 * unchanged. The list box shows a filtered copy of _items, while the count and saving always use
 * the full collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.TCP;
namespace Alarmmonitor.Form.SettingsUI;

/// <summary>
/// Eigenschaftenfenster zur Rechteverwaltung für Aktionen und API-Aktionen.
/// </summary>
public partial class FormActionPermissions : Window
{
    /// <summary>
    /// The action whose Id is added to or removed from each permission set.
    /// </summary>
    private readonly AlarmAction _action;
    private readonly PermissionType _permissionType;
    /// <summary>
    /// Holds one wrapper per subscriber or API; the list box usually shows a filtered copy, not
    /// this collection.
    /// </summary>
    private readonly ObservableCollection<PermissionItem> _items = [];

    /// <summary>
    /// Initialisiert das Rechtefenster für eine Aktion.
    /// </summary>
    /// <param name="action">Bearbeitete Aktion.</param>
    /// <param name="permissionType">Art der bearbeiteten Rechte.</param>
    public FormActionPermissions(AlarmAction action, PermissionType permissionType)
    {
        InitializeComponent();
        _action = action;
        _permissionType = permissionType;
        SetText();
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The list box is bound to the full collection here, but each run of ApplyRightsFilter
        // replaces it with a filtered list.
        itemsListBox.ItemsSource = _items;
        actionNameText.Text = action._Name;
        // The items are built only after the window has loaded, which is after the constructor has
        // set the texts.
        Loaded += (_, _) => RefreshRights();
        searchBox.TextChanged += (_, _) => ApplyRightsFilter();
        selectAllButton.Click += (_, _) => SetAllVisibleRights(true);
        deselectAllButton.Click += (_, _) => SetAllVisibleRights(false);
        toggleAllButton.Click += (_, _) => ToggleAllVisibleRights();
        okButton.Click += (_, _) => SaveRights();
        allowedOnlyCheckBox.Checked += AllowedOnlyCheckBox_CheckedChanged;
        allowedOnlyCheckBox.Unchecked += AllowedOnlyCheckBox_CheckedChanged;
    }
    private void SetText()
    {
        // Any other PermissionType value leaves the texts from the XAML as they are.
        switch (_permissionType)
        {
            case PermissionType.ActionPermissions:
                Title = Properties.Strings.Form_actionPermissions;
                allowedOnlyCheckBox.Content = Properties.Strings.Form_actionPermissions_showAllowed;
                descriptionText.Text = Properties.Strings.Form_actionPermissions_actionAllowed;
                hintText.Text = Properties.Strings.Form_actionPermissions_actionAllowedCount;
                break;
            case PermissionType.ActionPermissions2:
                Title = Properties.Strings.Form_actionPermissions2;
                allowedOnlyCheckBox.Content = Properties.Strings.Form_actionPermissions_showAllowed;
                descriptionText.Text = Properties.Strings.Form_actionPermissions2_actionAllowed;
                hintText.Text = Properties.Strings.Form_actionPermissions2_actionAllowedCount;
                break;
            case PermissionType.ApiActionPermissions:
                Title = Properties.Strings.Form_apiActionPermissions;
                allowedOnlyCheckBox.Content = Properties.Strings.Form_apiActionPermissions_showAllowed;
                descriptionText.Text = Properties.Strings.Form_apiActionPermissions_actionAllowed;
                hintText.Text = Properties.Strings.Form_apiActionPermissions_actionAllowedCount;
                break;
        }
    }

    private void RefreshRights()
    {
        // Clearing first keeps a second call from adding duplicate entries.
        _items.Clear();
        if (_permissionType == PermissionType.ApiActionPermissions)
            AddApiRights();
        else
            AddRights();
        UpdateRightsCount();
        ApplyRightsFilter();
    }
    private void AddRights()
    {
        foreach (Subscriber subscriber in Subscriber.SubscriberList.OrderBy(entry => entry._Name))
        {
            // Only non-API types reach this method: ActionPermissions reads the first set, and any
            // other type reads ActionPermissions2.
            bool allowed = _permissionType == PermissionType.ActionPermissions ? subscriber.ActionPermissions.Contains(_action.Id) : subscriber.ActionPermissions2.Contains(_action.Id);
            PermissionItem item = new(subscriber) { Allowed = allowed };
            // Subscribing here makes every checkbox change update the count and rerun the filter.
            item.PropertyChanged += PermissionItemPropertyChanged;
            _items.Add(item);
        }
    }

    private void AddApiRights()
    {
        // API.LoadApis is called before API_List is read, each time the list is rebuilt.
        API.LoadApis();
        foreach (API api in API.API_List.OrderBy(entry => entry.Ac_Name))
        {
            bool allowed = api.ActionPermissions.Contains(_action.Id);
            PermissionItem item = new(api) { Allowed = allowed };
            item.PropertyChanged += PermissionItemPropertyChanged;
            _items.Add(item);
        }
    }
    private void AllowedOnlyCheckBox_CheckedChanged(object sender, RoutedEventArgs e) => ApplyRightsFilter();

    /// <summary>
    /// Counts across all items, not only the shown ones: with 10 subscribers of which 3 are
    /// allowed, the text is 3 whatever the filter shows.
    /// </summary>
    private void UpdateRightsCount() => countText.Text = _items.Count(item => item.Allowed).ToString();

    private void PermissionItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The wrapper raises only Allowed, but other names are ignored anyway.
        if (e.PropertyName != nameof(PermissionItem.Allowed))
            return;
        UpdateRightsCount();
        ApplyRightsFilter();
    }

    private void ApplyRightsFilter()
    {
        string search = (searchBox.Text ?? string.Empty).Trim();
        IEnumerable<PermissionItem> visibleItems = _items;
        // With "allowed only" checked, an item that is unchecked drops out of the list at once,
        // because each change reruns this filter.
        if (allowedOnlyCheckBox.IsChecked == true)
            visibleItems = visibleItems.Where(item => item.Allowed);
        // Matches the name, group or ISSI text without regard to case: the search 12 shows a
        // subscriber with ISSI 1234, while API items have an empty ISSI text and match only on
        // their name or the fixed API group label.
        if (!string.IsNullOrWhiteSpace(search))
            visibleItems = visibleItems.Where(item => item.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) || item.DisplayGroup.Contains(search, StringComparison.OrdinalIgnoreCase) || item.IssiText.Contains(search, StringComparison.OrdinalIgnoreCase));

        // A new list is assigned each time, so the box shows a snapshot, and the bulk buttons read
        // the shown items from it.
        itemsListBox.ItemsSource = visibleItems.ToList();
    }
    private void SetAllVisibleRights(bool allowed)
    {
        // Only the items shown by the search and "allowed only" filter are changed; the shown list
        // is copied first because each change reruns the filter.
        foreach (PermissionItem item in itemsListBox.ItemsSource.Cast<PermissionItem>().ToList())
            item.Allowed = allowed;
        // Items.Refresh redraws the rows of the current source so their checkboxes show the new
        // values.
        UpdateRightsCount();
        itemsListBox.Items.Refresh();
    }
    private void ToggleAllVisibleRights()
    {
        // Like SetAllVisibleRights, this flips only shown items; with "allowed only" checked, each
        // flip to false reruns the filter, so the shown list is copied before this loop runs.
        foreach (PermissionItem item in itemsListBox.ItemsSource.Cast<PermissionItem>().ToList())
            item.Allowed = !item.Allowed;
        UpdateRightsCount();
        itemsListBox.Items.Refresh();
    }

    /// <summary>
    /// Runs only from the OK button; the window closes with DialogResult true after the data is
    /// written.
    /// </summary>
    private void SaveRights()
    {
        if (_permissionType == PermissionType.ApiActionPermissions)
            SaveApiRights();
        else
            SaveActionRights();
        DialogResult = true;
        Close();
    }
    private void SaveActionRights()
    {
        // Every item is written, hidden ones included, so a filter never drops a change.
        foreach (PermissionItem item in _items)
        {
            if (item.Subscriber == null)
                continue;
            // The subscriber's own set is changed in place, before Subscriber.WriteUser is called.
            HashSet<string> rights = _permissionType == PermissionType.ActionPermissions ? item.Subscriber.ActionPermissions : item.Subscriber.ActionPermissions2;
            if (item.Allowed)
            {
                // Only this action's Id is added or removed; other ids in the set stay as they
                // are.
                if (!rights.Contains(_action.Id)) rights.Add(_action.Id);
            }
            else
                rights.Remove(_action.Id);
        }

        Subscriber.WriteUser();
    }

    private void SaveApiRights()
    {
        foreach (PermissionItem item in _items)
        {
            // Wrappers built from subscribers have no Api and are skipped.
            if (item.Api == null) continue;
            if (item.Allowed)
            {
                if (!item.Api.ActionPermissions.Contains(_action.Id)) item.Api.ActionPermissions.Add(_action.Id);
            }
            else
                item.Api.ActionPermissions.Remove(_action.Id);
        }
        API.SaveApis();
    }
    /// <summary>
    /// Wraps either a subscriber or an API but never both, since each constructor sets one field;
    /// the display properties choose their source by which field is set.
    /// </summary>
    private sealed class PermissionItem : INotifyPropertyChanged
    {
        private bool _allowed;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2213:Disposable fields should be disposed", Justification = "<Ausstehend>")]
        private readonly Subscriber? _subscriber;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2213:Disposable fields should be disposed", Justification = "<Ausstehend>")]
        private readonly API? _api;
        /// <summary>
        /// Backing delegate for the explicit event accessors below.
        /// </summary>
        private PropertyChangedEventHandler? _propertyChanged;

        public PermissionItem(Subscriber subscriber) => _subscriber = subscriber;
        public PermissionItem(API api) => _api = api;
        public Subscriber? Subscriber => _subscriber;
        public API? Api => _api;
        /// <summary>
        /// For an API the name is Ac_Name, or an empty string if that is null.
        /// </summary>
        public string DisplayName => _subscriber != null ? _subscriber.DisplayName : _api?.Ac_Name ?? string.Empty;
        public string DisplayGroup => _subscriber != null ? _subscriber._group ?? string.Empty : Properties.Strings.Form_Api_Name;
        public int Issi => _subscriber != null ? _subscriber._Issi : 0;
        public string IssiText => _subscriber != null ? _subscriber._Issi.ToString() : string.Empty;

        public bool Allowed
        {
            get => _allowed;
            set
            {
                // Setting the same value raises no event, so a checkbox that does not change does
                // not rerun the count and the filter.
                if (_allowed == value) return;
                _allowed = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add => _propertyChanged += value;
            remove => _propertyChanged -= value;
        }

        /// <summary>
        /// CallerMemberName supplies "Allowed" when this is called from that setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
