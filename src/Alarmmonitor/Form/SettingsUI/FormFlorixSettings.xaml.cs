/*
 * Edits the Florix connection settings held in the shared static Class.Settings. The constructor
 * copies the stored values into the controls, and SaveSettings writes them back and persists them
 * with SaveXML. Each password has two controls, a masked PasswordBox and a plain TextBox, and a
 * flag records which one is shown. The toggle handlers copy the value across before swapping the
 * controls, and saving reads whichever one is visible. Opening the mapping window saves first and
 * reuses a single static window instance.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Alarmmonitor.Form.SettingsUI;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class FormFlorixSettings : Window
{
    /// <summary>
    /// True while the plain TextBox for the account password is shown; SaveSettings uses it to pick
    /// which control holds the current value.
    /// </summary>
    bool passwordVisible;
    bool certificatePasswordVisible;
    /// <summary>
    /// Static, so it is shared by every instance of this settings window; a second mapping window
    /// is not created while one is still loaded.
    /// </summary>
    static FormFlorixMapping? mappingWindow;
    #region OnLoad
    public FormFlorixSettings()
    {
        InitializeComponent();
        // LoadSettings fills both the PasswordBox and the TextBox of each pair, so either control
        // can be shown first without copying.
        this.LoadSettings();
    }
    #endregion

    #region AusgefülltenSettingsLaden
    private void LoadSettings()
    {
        useFlorixCheckBox.IsChecked = Class.Settings.UseFlorix;
        usernameTextBox.Text = Class.Settings.FlorixUsername;
        passwordBox.Password = Class.Settings.FlorixPassword;
        passwordTextBox.Text = Class.Settings.FlorixPassword;
        idTextBox.Text = Class.Settings.FlorixId;
        certificatePasswordBox.Password = Class.Settings.FlorixZertifikatPassword;
        certificatePasswordTextBox.Text = Class.Settings.FlorixZertifikatPassword;
    }
    #endregion

    private void TogglePassword_Click(object sender, RoutedEventArgs e)
    {
        // Copy from the control that was visible into the one about to be shown, so edits made in
        // either are kept across the swap.
        passwordVisible = !passwordVisible;
        if (passwordVisible)
        {
            passwordTextBox.Text = passwordBox.Password;
            passwordTextBox.Visibility = Visibility.Visible;
            passwordBox.Visibility = Visibility.Hidden;
        }
        else
        {
            passwordBox.Password = passwordTextBox.Text;
            passwordTextBox.Visibility = Visibility.Hidden;
            passwordBox.Visibility = Visibility.Visible;
        }
    }

    private void ToggleCertificatePassword_Click(object sender, RoutedEventArgs e)
    {
        certificatePasswordVisible = !certificatePasswordVisible;
        if (certificatePasswordVisible)
        {
            certificatePasswordTextBox.Text = certificatePasswordBox.Password;
            certificatePasswordTextBox.Visibility = Visibility.Visible;
            certificatePasswordBox.Visibility = Visibility.Hidden;
        }
        else
        {
            certificatePasswordBox.Password = certificatePasswordTextBox.Text;
            certificatePasswordTextBox.Visibility = Visibility.Hidden;
            certificatePasswordBox.Visibility = Visibility.Visible;
        }
    }
    #region Daten-Mapping
    private void Mapping_Click(object sender, RoutedEventArgs e)
    {
        // Saves first so the mapping window works from the values just entered here.
        this.SaveSettings();
        // A closed window reports IsLoaded as false and cannot be shown again, so a new one is
        // created; otherwise the existing window is restored and brought forward.
        if (mappingWindow == null || !mappingWindow.IsLoaded)
        {
            mappingWindow = new FormFlorixMapping();
        }
        mappingWindow.Show();
        if (mappingWindow.WindowState == WindowState.Minimized) mappingWindow.WindowState = WindowState.Normal;
        mappingWindow.Activate();
    }
    #endregion

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        this.SaveSettings();
    }

    #region Daten Speichern 
    private void SaveSettings()
    {
        Alarmmonitor.Class.Settings.UseFlorix = useFlorixCheckBox.IsChecked ?? false;
        Alarmmonitor.Class.Settings.FlorixUsername = usernameTextBox.Text;
        // Reads from the visible control, because the hidden one is only refreshed when the toggle
        // runs.
        Alarmmonitor.Class.Settings.FlorixPassword = passwordVisible ? passwordTextBox.Text : passwordBox.Password;
        Alarmmonitor.Class.Settings.FlorixId = idTextBox.Text;
        Alarmmonitor.Class.Settings.FlorixZertifikatPassword = certificatePasswordVisible ? certificatePasswordTextBox.Text : certificatePasswordBox.Password;
        Class.Settings.SaveXML();
    } 
    #endregion
}
