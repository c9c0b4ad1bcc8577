/*
 * A vehicle-picking dialog lists the named, non-headline entries of
 * ResourceStatus.ResourceStatusList sorted by name and collects the chosen names in
 * SelectedVehicles, which a caller can fill beforehand. Check box events add or remove names
 * case-insensitively, and the search box narrows the list by substring. Assign-all and clear-all
 * rewrite SelectedVehicles before the list is rebuilt. Save and Cancel close with DialogResult
 * true or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;

namespace Alarmmonitor.Form.SettingsUI;

public partial class FormSelectVehicles : Window
{
    /// <summary>
    /// Full sorted list; filtering always starts from it, not from an earlier filtered result.
    /// </summary>
    private List<ResourceStatus> _allVehicles = new();

    /// <summary>
    ///     Liste der VRIC-Namen für die bereits gewählten Fahrzeuge.
    /// </summary>
    public List<string> SelectedVehicles = new();

    public FormSelectVehicles()
    {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        LoadVehicleList();
    }

    /// <summary>
    ///     Lädt die normierte Fahrzeugliste aus der ResourceStatus.
    /// </summary>
    private void LoadVehicleList()
    {
        _allVehicles = ResourceStatus.ResourceStatusList
            .Where(r => !r.Headline && !string.IsNullOrWhiteSpace(r._NameVehicle))
            .OrderBy(r => r._NameVehicle)
            .ToList();

        // Resetting to null first makes the list box rebuild its items even when the same list
        // instance is assigned again.
        VehicleListBox.ItemsSource = null;
        VehicleListBox.ItemsSource = _allVehicles;
    }


    private void ApplyFilterToListbox()
    {
        // Matching is a trimmed, lowercased substring test, so "hlf" matches "HLF 20".
        var s = (SearchTextBox.Text ?? "").Trim().ToLower();
        var filtered = _allVehicles;

        if (!string.IsNullOrWhiteSpace(s)) filtered = filtered.Where(f => (f._NameVehicle ?? "").ToLower().Contains(s)).ToList();

        VehicleListBox.ItemsSource = null;
        VehicleListBox.ItemsSource = filtered;

        foreach (var r in filtered)
            if (SelectedVehicles.Any(t => t.Equals(r._NameVehicle, StringComparison.OrdinalIgnoreCase)))
                VehicleListBox.SelectedItems.Add(r);
    }

    private void TextFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilterToListbox();
    }

    private void AssignAll_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the selection with each listed name once, then rebuilds so the boxes show it.
        SelectedVehicles = _allVehicles.Select(v => v.NameVehicle).Distinct().ToList();

        ApplyFilterToListbox();
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        SelectedVehicles.Clear();

        ApplyFilterToListbox();
    }


    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    // ---------- Checkbox-Events ----------

    private void CheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        if (cb.Tag is not ResourceStatus r) return;

        var veh = r.NameVehicle;
        if (string.IsNullOrWhiteSpace(veh)) return;

        var isChecked = cb.IsChecked == true;

        if (isChecked)
        {
            // Names stay unique ignoring case, so checking "hlf" while "HLF" is stored adds
            // nothing.
            if (!SelectedVehicles.Any(t => t.Equals(veh, StringComparison.OrdinalIgnoreCase))) SelectedVehicles.Add(veh);
        }
        else
        {
            // Unchecking removes every case variant of the name.
            SelectedVehicles.RemoveAll(t => t.Equals(veh, StringComparison.OrdinalIgnoreCase));
        }
    }

    private void CheckBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        if (cb.Tag is not ResourceStatus r) return;

        // Boxes created after a rebuild take their checked state from SelectedVehicles.
        cb.IsChecked = SelectedVehicles.Any(t => t.Equals(r.NameVehicle, StringComparison.OrdinalIgnoreCase));
    }
}
