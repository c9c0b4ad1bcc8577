/*
 * Edits Settings.IcsURL. OK saves the setting, then restarts IcsSync monitoring, writes the
 * calendar CSV and closes. Cancel closes without changes.
 */
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Screens;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormIcsUrl : Window
    {
        public FormIcsUrl()
        {
            InitializeComponent();
            icsUrlTextBox.Text = Settings.IcsURL;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Settings.IcsURL = icsUrlTextBox.Text;
            Settings.SaveXML();
            DialogResult = true;            
            global::AlarmJobs.IcsSync.StartMonitoring();
            ScreenCalendar.WriteCsv();
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
