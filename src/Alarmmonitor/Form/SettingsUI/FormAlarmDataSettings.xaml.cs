/*
 * Edits the settings for the alarm data import. The two options and the web server folder path are
 * read from Class.Settings when the window opens, and they are written back and saved with SaveXML
 * when Save is clicked.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Windows;

using Paths = Alarmmonitor.Class.Paths;

namespace Alarmmonitor.Form.SettingsUI;
/// <summary>
/// Einstellungsfenster für den Alarmdatenimport.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class FormAlarmDataSettings : Window
{
    /// <summary>
    /// Initialisiert das Fenster und lädt die gespeicherten Einstellungen.
    /// </summary>
    public FormAlarmDataSettings()
    {
        InitializeComponent();
        LoadSettings();
    }
    private void LoadSettings()
    {
        useWebServerCheckBox.IsChecked = Class.Settings.UseWebServerAlarmData;
        useNetworkCheckBox.IsChecked = Class.Settings.UseNetworkForAlarm;
        // The path is shown in the form that Paths.ToStored returns and is turned back with
        // Paths.Resolve when saving.
        webServerPathTextBox.Text = Paths.ToStored(Class.Settings.WebServerAlarmDataPath);
    }
    private void SaveSettings()
    {
        Class.Settings.UseWebServerAlarmData = useWebServerCheckBox.IsChecked == true;
        Class.Settings.UseNetworkForAlarm = useNetworkCheckBox.IsChecked == true;
        Class.Settings.WebServerAlarmDataPath = Paths.Resolve(webServerPathTextBox.Text);
        Class.Settings.SaveXML();
    }
    private void BtnBrowseWebServerPath_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog openFolderDialog = new();
        if (openFolderDialog.ShowDialog() == true)
            webServerPathTextBox.Text = openFolderDialog.FolderName;
    }
    /// <summary>
    /// Saves without closing the window.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e) => SaveSettings();
}
