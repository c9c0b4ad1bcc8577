/*
 * Edits the weather-station settings in a window: the constructor copies each stored value into
 * its control and wires both buttons, and Save writes the controls back to Settings, persists them
 * with SaveXML and closes the window, so closing the window any other way leaves the old values in
 * place.
 */
using System.Windows;
using Alarmmonitor.Class;
using Microsoft.Win32;

namespace Alarmmonitor.Form.Weather
{
    /// <summary>Settings of the weather-station data (source, name, Telegram report).</summary>
    public partial class FrmWeatherSettings : Window
    {
        public FrmWeatherSettings()
        {
            InitializeComponent();
            UseWeatherDataCheckBox.IsChecked = Settings.UseWeatherData;
            UseNetworkCheckBox.IsChecked = Settings.UseWeatherDataNetwork;
            NameTextBox.Text = Settings.NameWeatherData;
            PathTextBox.Text = Paths.ToStored(Settings.PathWeatherData);
            ReportCheckBox.IsChecked = Settings.WeatherReportActive;
            ReportMinutesTextBox.Text = Settings.WeatherReportMinutes.ToString();
            BrowseButton.Click += (_, _) =>
            {
                var dialog = new OpenFileDialog();
                // ShowDialog returns false when the dialog is cancelled, which leaves the path box
                // unchanged.
                if (dialog.ShowDialog() == true) PathTextBox.Text = dialog.FileName;
            };
            SaveButton.Click += (_, _) => Save();
        }

        private void Save()
        {
            // IsChecked is nullable, so a box in the undetermined state saves as false.
            Settings.UseWeatherData = UseWeatherDataCheckBox.IsChecked == true;
            Settings.UseWeatherDataNetwork = UseNetworkCheckBox.IsChecked == true;
            Settings.NameWeatherData = NameTextBox.Text;
            Settings.PathWeatherData = Paths.Resolve(PathTextBox.Text);
            Settings.WeatherReportActive = ReportCheckBox.IsChecked == true;
            // Text that is not a whole number skips only this setting and keeps the earlier
            // minutes, while the other fields are still saved.
            if (int.TryParse(ReportMinutesTextBox.Text, out int minutes)) Settings.WeatherReportMinutes = minutes;
            Settings.SaveXML();
            Close();
        }
    }
}
