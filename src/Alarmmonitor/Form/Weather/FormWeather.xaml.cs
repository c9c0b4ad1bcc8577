/*
 * Weather window that shows the last entry of ServiceStarter.Readings and can save or email a PDF
 * report of it. The most recently constructed window is kept in a static field, so RefreshFromData
 * can redraw it from other threads. Redraws are skipped when the reading's date, time and station
 * name match what is already shown. Closing hides the window rather than destroying it.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Form.Messaging;
using AlarmJobs;
using Localization;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Alarmmonitor.Form.Weather
{
    public partial class FormWeather : Window
    {
        private static FormWeather? _instance;
        /// <summary>
        /// Key of the reading currently displayed; UpdateWeatherDisplay compares against it to
        /// avoid redrawing unchanged data.
        /// </summary>
        private string _displayKey = StringTable.GetCachedString20();

        public FormWeather()
        {
            InitializeComponent();
            _instance = this;
            WindowPlacement.Apply(this, Settings.LocationWeather, Settings.SizeWeather);

            // The first draw passes force, so it happens even if the key already matches.
            Loaded += (_, _) => UpdateWeatherDisplay(true);
            Closing += (s, e) => { e.Cancel = true; Hide(); };

            SaveButton.Click += CreatePdfWeather_Click;
            EmailButton.Click += SendEmailWeather_Click;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update synchronously on the UI thread, and the null check
        /// makes this a no-op before any window exists.
        /// </summary>
        public static void RefreshFromData()
            => _instance?.Dispatcher.Invoke(() => _instance.UpdateWeatherDisplay(false));

        private void UpdateWeatherDisplay(bool force = false)
        {
            // With no readings only the no-data panel is shown; the value fields keep whatever
            // they showed before.
            if (ServiceStarter.Readings.Count <= 0)
                NoDataBorder.Visibility = Visibility.Visible;
            else
            {
                NoDataBorder.Visibility = Visibility.Collapsed;
                List<ServiceStarter> entries = ServiceStarter.Readings;
                ServiceStarter last = entries[entries.Count - 1];
                // Including the station name means that renaming it in Settings also triggers a
                // redraw for the same reading.
                string key = last.ReadingDate + StringTable.GetCachedString159() + last.ReadingTime + StringTable.GetCachedString159() + Settings.NameWeatherData;
                if (!force && key == _displayKey)
                    return;
                _displayKey = key;
                // Date and time are expected as day, month, four-digit year, then hours, a literal
                // h and minutes: "05032024" and "14h30" show as 05-03-2024 14:30. Any other text
                // is shown raw.
                if (DateTime.TryParseExact(last.ReadingDate + "_" + last.ReadingTime, "ddMMyyyy_HH\\hmm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
                    DateText.Text = result.ToString("dd-MM-yyyy HH:mm");
                else
                    DateText.Text = last.ReadingDate + "_" + last.ReadingTime;
                CityText.Text = Settings.NameWeatherData;
                CountryText.Text = Settings.WeatherWarningsLocation;
                TemperatureText.Text = ServiceStarter.GetTemperature();
                FeelsLikeText.Text = ServiceStarter.GetFeltTemperature(1);
                ConditionText.Text = ServiceStarter.GetRainIntensity();
                // The pressure direction index selects the arrow shown next to the pressure value.
                int pressureIndex = ServiceStarter.GetPressureDirection();
                ForecastText.Text = ServiceStarter.GetPressure() + " hPa (" + ServiceStarter.GetTrendArrow(pressureIndex) + ")";
                WindSpeedText.Text = ServiceStarter.GetWindSpeed();
                WindDirectionText.Text = ServiceStarter.GetWindDirection();
                HumidityText.Text = ServiceStarter.GetHumidity();
                PressureText.Text = ServiceStarter.GetPressure();
                UvIndexText.Text = ServiceStarter.GetBeaufortDescription();
                VisibilityText.Text = ServiceStarter.GetTemperatureTrend(3);
                DewPointText.Text = ServiceStarter.GetPressureTrend(3);
                CloudText.Text = ServiceStarter.GetMedianWind(0);
                SunriseText.Text = ServiceStarter.GetForecastTrend(2, 6);
                bool isFireRisk = ServiceStarter.HasFireWeather(false);
                StatusText.Text = isFireRisk ? "FIRE RISK" : "FIRE RISK-FREE";
                // When fire weather is reported, the alert colour comes from the fire score;
                // otherwise a fixed colour is used.
                AlertBorder.Background = isFireRisk ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(ScreenWeatherData.ScoreToColorHex(ServiceStarter.GetFireWeatherScore(0)))) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5cb85c"));
                if (isFireRisk)
                {
                    // The fire-day list is only bound and shown when there is a fire risk.
                    FireDaysList.ItemsSource = ScreenWeatherData.FireDays;
                    FireDaysBorder.Visibility = Visibility.Visible;
                }
                else
                    FireDaysBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Does nothing without readings. Otherwise it suggests a file name ending in the reading's
        /// timestamp, so 05-03-2024 14:30 becomes ...-20240305-1430, and writes the report only if
        /// the dialog is confirmed.
        /// </summary>
        private async void CreatePdfWeather_Click(object sender, RoutedEventArgs e)
        {
            if (ServiceStarter.Readings.Count == 0)
                return;
            List<ServiceStarter> entries = ServiceStarter.Readings;
            ServiceStarter last = entries[entries.Count - 1];
            DateTime dt = DateTime.ParseExact(last.ReadingDate + "_" + last.ReadingTime, "ddMMyyyy_HH\\hmm", System.Globalization.CultureInfo.InvariantCulture);

            var dlg = new SaveFileDialog
            {
                Filter = StringTable.Nz(),
                FileName = $"{StringTable.zO()}{Settings.NameWeatherData}-{dt:yyyyMMdd-HHmm}",
                DefaultExt = "pdf"
            };

            if (dlg.ShowDialog() == true)
                await ServiceStarter.WriteReportAsync(dlg.FileName);
        }

        /// <summary>
        /// Unlike the save handler, this writes the report straight to a built path without asking,
        /// then attaches the path that WriteReportAsync returns.
        /// </summary>
        private async void SendEmailWeather_Click(object sender, RoutedEventArgs e)
        {
            if (ServiceStarter.Readings.Count == 0)
                return;
            List<ServiceStarter> entries = ServiceStarter.Readings;
            ServiceStarter last = entries[entries.Count - 1];
            string pdfPath = Path.Combine(StringTable.GetCachedString195(), $"{StringTable.zO()}{Settings.NameWeatherData}-{last.ReadingDate}-{string.Join(StringTable.GetCachedString108(), (last.ReadingTime ?? StringTable.GetCachedString20()).Split(StringTable.GetCachedString90()))}{StringTable.zP()}");
            string attachmentPath = await ServiceStarter.WriteReportAsync(pdfPath);

            // The body comes from a file when it exists and falls back to a StringTable value
            // otherwise.
            string body = File.Exists(StringTable.Hs())
                ? await File.ReadAllTextAsync(StringTable.Hs())
                : StringTable.GetCachedString20();

            DateTime dt = DateTime.ParseExact(last.ReadingDate + "_" + last.ReadingTime, "ddMMyyyy_HH\\hmm", System.Globalization.CultureInfo.InvariantCulture);
            string subject = $"{StringTable.BCa()}{Settings.NameWeatherData}{StringTable.BCB()}{dt.ToString(StringTable.GetCachedString30())}{StringTable.BCb()}{dt.ToString(StringTable.GetCachedString31())}{StringTable.apq()}";

            // The email dialog is modal and owned by this window.
            var dialog = new EmailDialogWindow(subject, body, Settings.EmailDisplayName, attachmentPath);
            dialog.Owner = this;
            dialog.ShowDialog();
        }
    }
}
