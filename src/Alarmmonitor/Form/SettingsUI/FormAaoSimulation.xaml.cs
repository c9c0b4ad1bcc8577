/*
 * Lets the user type an alarm query and watch, live, which vehicles
 * ScreenAlarmmonitor.GetVehiclesForAlarm returns for it. Each text change runs the lookup again,
 * shows whether the AAO validated, and replaces the list contents.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.Screens;

namespace Alarmmonitor.Form.SettingsUI;

[SupportedOSPlatform("windows")]
public partial class FormAaoSimulation : Window
{
    public ObservableCollection<string> ResultVehicles { get; }
        = new ObservableCollection<string>();

    public FormAaoSimulation()
    {
        InitializeComponent();

        // The list is bound to the observable collection, so the later Clear and Add calls update
        // the display without setting ItemsSource again.
        ResultsListBox.ItemsSource = ResultVehicles;
    }

    // ---------- Ereignisse ----------
    private void InputTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateResults();
    }

    // ---------- Logik ----------
    private void UpdateResults()
    {
        string input = QueryTextBox.Text ?? string.Empty;

        List<string> html = ScreenAlarmmonitor.GetVehiclesForAlarm(input, out string? validationText);

        // Validierung
        StatusTextBlock.Text = string.IsNullOrWhiteSpace(validationText)
            ? "AAO valid"
            : "AAO invalid: " + validationText;

        // Ergebnis
        ResultVehicles.Clear();
        foreach (string t in html)
            ResultVehicles.Add(t);
    }
}
