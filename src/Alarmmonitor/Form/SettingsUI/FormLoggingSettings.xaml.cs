/*
 * Edits whether logging is on and which of three log levels applies. LogMode is stored as the
 * string form of the combo index, so the order of the added items defines the meaning of each
 * stored value. UpdateState enables the level combo only while the logging box is checked. OK
 * writes both values and saves. Cancel and Default only re-run UpdateState and change no values.
 */
using System.Windows;

using Alarmmonitor.Class;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormLoggingSettings : Window
    {
        public FormLoggingSettings()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Init();
        }

        private void Init()
        {
            UseLogCheckBox.IsChecked = Settings.UseLog;

            LogModeComboBox.Items.Clear();
            LogModeComboBox.Items.Add("Only log required");
            LogModeComboBox.Items.Add("Log all messages");
            LogModeComboBox.Items.Add("Log all messages and raw data");

            // A stored mode that is not an integer falls back to index 1.
            if (int.TryParse(Settings.LogMode, out var mode))
            {
                LogModeComboBox.SelectedIndex = mode;
            }
            else
            {
                LogModeComboBox.SelectedIndex = 1;  // Default "Log all messages"
            }
            UpdateState();
        }

        private void UpdateState()
        {
            LogModeComboBox.IsEnabled = UseLogCheckBox.IsChecked ?? false;
        }

        private void Btn_ok_Click(object sender, RoutedEventArgs e)
        {
            Settings.UseLog = UseLogCheckBox.IsChecked ?? false;
            Settings.LogMode = LogModeComboBox.SelectedIndex.ToString();
            Settings.SaveXML();
        }

        private void Btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            UpdateState();
        }

        private void Btn_default_Click(object sender, RoutedEventArgs e)
        {
            UpdateState();
        }
    }
}
