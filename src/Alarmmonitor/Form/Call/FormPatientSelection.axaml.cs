/*
 * Shows the given patient strings in a list with the first one preselected, and returns the chosen
 * entry in SelectedPatient when the dialog closes with true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Alarmmonitor.Form.Call;

public partial class FormPatientSelection : Window
{
    public string SelectedPatient { get; private set; } = null;

    public FormPatientSelection(List<string> patients, string title = "Patient auswählen")
    {
        InitializeComponent();

        Title = title;
        patientList.ItemsSource = patients;

        if (patients.Count > 0)
        {
            patientList.SelectedIndex = 0;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, OK does nothing and the dialog stays open.
        if (patientList.SelectedItem == null)
            return;

        SelectedPatient = patientList.SelectedItem.ToString() ?? string.Empty;
        DialogResult = true;
        Close();
    }

    private void PatientList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click takes the same path as the OK button.
        Ok_Click(sender, new RoutedEventArgs());
    }
}
