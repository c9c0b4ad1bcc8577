/*
 * Shows current weather readings and fire-weather figures on a WPF tab of the monitor form and can
 * save that tab as a PNG file. All work on the control goes through the application dispatcher.
 * EnsureControl creates ScreenWeatherDataControl and places it in the weather tab, and
 * PushSnapshot copies the latest values from ServiceStarter into its view model. Init forces a
 * full push, a refresh pushes only when the signature of the latest reading has changed, and
 * SaveImage forces a push before rendering. The static fields hold the form, that signature and a
 * flag that keeps image saves from overlapping.
 */
using AlarmJobs;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;
using Localization;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace Alarmmonitor.Class.Screens
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class ScreenWeatherData
    {

        /// <summary>
        /// Read once when the type is initialized; EnsureControl checks it for null before using
        /// it.
        /// </summary>
        static FormMonitor frm = FormMonitor.GetThis()!;

        /// <summary>
        /// Holds the last signature built by PushSnapshot; an unforced push with the same signature
        /// does nothing.
        /// </summary>
        static string lastSignature = "";

        /// <summary>
        /// Set only once the control has been placed in the weather tab.
        /// </summary>
        private static bool _bShown;
        private static ScreenWeatherDataControl? s_weatherUi;
        private static bool _saveBusy;

        public static System.Collections.ObjectModel.ObservableCollection<FireWeatherDayViewModel> FireDays
        {
            get
            {
                // Runs synchronously on the UI thread, so the control and its view model exist
                // before the collection is returned.
                System.Windows.Application.Current.Dispatcher.Invoke(() => EnsureControl());
                return s_weatherUi!.ViewModel.FireDays;
            }
        }

        public static System.Threading.Tasks.Task ScreenWeatherDataInit()
        {
            // Queued at Background priority; the returned task completes when the queued work has
            // run.
            var op = System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                EnsureControl();
                PushSnapshot(force: true);
            }));
            return op.Task;
        }

        public static System.Threading.Tasks.Task RefreshWeatherData()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                // The readings count is checked on a pool thread, and the returned task ends once
                // the UI work is queued, not when it has run.
                if (ServiceStarter.Readings.Count == 0) return;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    EnsureControl();
                    PushSnapshot(force: false);
                }));
            });
        }

        public static bool SaveImage(string path, int width = 1600, int height = 900)
        {
            var app = Application.Current;
            if (app == null) return false;
            // This check runs before entering the dispatcher and only saves a round trip; the
            // check inside runs on the UI thread, where the flag is set and cleared.
            if (_saveBusy) return false;

            return app.Dispatcher.Invoke<bool>(() =>
            {
                if (_saveBusy) return false;
                _saveBusy = true;
                try
                {
                    EnsureControl();

                    var ui = s_weatherUi;
                    if (ui == null) return false;

                    // Forced so the image shows the newest values even when the signature is
                    // unchanged.
                    PushSnapshot(force: true);

                    double w = ui.ActualWidth;
                    double h = ui.ActualHeight;

                    bool hasPresentation = PresentationSource.FromVisual(ui) != null;
                    // The on-screen size is used only when it is at least 50 × 50 and the control
                    // is connected to a presentation source. Otherwise the control is laid out
                    // off-screen at the requested size, 1600 × 900 by default.
                    bool usableLayout = w >= 50 && h >= 50 && hasPresentation;

                    if (!usableLayout)
                    {
                        w = width;
                        h = height;
                        ui.Measure(new Size(w, h));
                        ui.Arrange(new Rect(0, 0, w, h));
                        ui.UpdateLayout();
                    }

                    // Rendered at 96 DPI, so one pixel equals one device-independent unit of the
                    // layout size.
                    var bmp = new RenderTargetBitmap((int)w, (int)h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(ui);

                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(bmp));

                    var directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                    // The PNG is written to a ".tmp" file and then moved over the target, so the
                    // target path never holds a partly written image.
                    var tmp = path + ".tmp";
                    using (var stream = File.Create(tmp))
                    {
                        png.Save(stream);
                    }
                    File.Move(tmp, path, overwrite: true);

                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure is logged and returned as false; the finally block clears the
                    // busy flag in every case.
                    Log.AddLine("Wetterseite screenshot save failed: " + ex.Message, Log.Mode.minimal, "Alarmmonitor", null, null, default, null, "Wetterseite speichern", "Fehler");
                    return false;
                }
                finally
                {
                    _saveBusy = false;
                }
            });
        }




        private static void EnsureControl()
        {
            if (_bShown) return;

            s_weatherUi = new ScreenWeatherDataControl();

            if (frm == null) return;

            frm.TabShell.TabWeather.Content = s_weatherUi;
            Screens.WpfBars[frm.TabShell.TabWeather] = s_weatherUi.progressIndicator;
            _bShown = true;
        }

        private static void PushSnapshot(bool force)
        {
            var ws = ServiceStarter.Readings;
            if (ws.Count == 0) return;

            var w = ws[ws.Count - 1];

            // Wind direction, Beaufort, trends and the per-day fire figures are not part of the
            // signature, so a change limited to them shows only on a forced push.
            string sig =
                w.ReadingDate + "|" + w.ReadingTime + "|" + ServiceStarter.GetTemperature() + "|" + ServiceStarter.GetHumidity() + "|" + ServiceStarter.GetWindSpeed() + "|" +
                ServiceStarter.GetGust(1) + "|" + ServiceStarter.GetRain60() + "|" + ServiceStarter.GetRain24() + "|" + ServiceStarter.GetRainDay() + "|" + ServiceStarter.GetRainMonth() + "|" +
                ServiceStarter.HasFireWeather(false);

            if (!force && sig == lastSignature) return;
            lastSignature = sig;

            var vm = s_weatherUi!.ViewModel;
            vm.IsLoading = false;
            // The date and time are parsed with the invariant culture and shown in the current
            // culture; if parsing fails, the raw joined text is shown instead.
            if (DateTime.TryParseExact(w.ReadingDate + StringTable.GetCachedString94() + w.ReadingTime, StringTable.WeatherStampParseFormat(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                vm.Stand = dt.ToString(StringTable.WeatherStampDisplayFormat(), CultureInfo.CurrentCulture);
            }
            else
            {
                vm.Stand = w.ReadingDate + StringTable.GetCachedString94() + w.ReadingTime;
            }

            vm.Temp = ServiceStarter.GetTemperature();
            vm.Hum = ServiceStarter.GetHumidity();
            vm.Wind = ServiceStarter.GetWindSpeed();
            vm.Gust = ServiceStarter.GetGust(1);
            vm.Dir = ServiceStarter.GetWindDirection();
            string bName = ServiceStarter.GetBeaufortName();
            int bScore = ServiceStarter.GetBeaufortScore();
            string bFull = ServiceStarter.GetBeaufortStatus(bScore);
            vm.Beaufort = bName + StringTable.GetCachedString284() + bFull + StringTable.GetCachedString126();
            vm.R60 = ServiceStarter.GetRain60();
            vm.R24 = ServiceStarter.GetRain24();
            vm.RDay = ServiceStarter.GetRainDay();
            vm.RMonth = ServiceStarter.GetRainMonth();
            vm.RainInt = ServiceStarter.GetRainIntensity();
            vm.TrendT = ServiceStarter.GetTemperatureTrend(3);
            vm.TrendP = ServiceStarter.GetPressureTrend(3);
            vm.MedianToday = ServiceStarter.GetMedianWind(0);
            vm.Forecast2h = ServiceStarter.GetForecastTrend(2, 6);
            bool fwValid = ServiceStarter.HasFireWeather(false);
            vm.FwState = fwValid ? StringTable.FireWeatherActiveText() : StringTable.FireWeatherInactiveText();
            vm.FireWeatherVisible = fwValid;
            // Without valid fire weather, the card gets the default colour and the day rows below
            // keep their previous values.
            vm.FwCardColor = fwValid ? ScoreToColorHex(ServiceStarter.GetFireWeatherScore(0)) : StringTable.FireWeatherDefaultColor();
            if (fwValid)
            {
                // Offsets -2, -1 and 0 fill the first three rows with the day before yesterday,
                // yesterday and today. With fewer rows, only those present are filled, and rows
                // beyond the third are left unchanged.
                int[] offsets = { -2, -1, 0 };
                for (int idx = 0; idx < offsets.Length && idx < vm.FireDays.Count; idx++)
                {
                    var row = vm.FireDays[idx];
                    int o = offsets[idx];
                    int s = ServiceStarter.GetFireWeatherScore(o);
                    // The day label is formatted in the current culture, as a weekday abbreviation
                    // followed by "dd.MM." and then the score.
                    row.Day = $"{DateTime.Now.AddDays(o):ddd, dd.MM.}{StringTable.FireDayScoreSeparator()}{s}{StringTable.GetCachedString126()}";
                    row.TMax = ServiceStarter.GetMaxTemperature(o);
                    row.TAvg = ServiceStarter.GetAverageTemperature(o);
                    row.WMax = ServiceStarter.GetMaxWind(o);
                    row.WAvg = ServiceStarter.GetAverageWind(o);
                    row.HMin = ServiceStarter.GetMinHumidity(o);
                    row.HAvg = ServiceStarter.GetAverageHumidity(o);
                    row.ScoreColor = ScoreToColorHex(s);
                    row.TMaxColor = ToHex(ServiceStarter.GetTemperatureColor(row.TMax));
                    row.TAvgColor = ToHex(ServiceStarter.GetTemperatureColor(row.TAvg));
                    row.WMaxColor = ToHex(ServiceStarter.GetWindColor(row.WMax));
                    row.WAvgColor = ToHex(ServiceStarter.GetWindColor(row.WAvg));
                    row.HMinColor = ToHex(ServiceStarter.GetHumidityColor(row.HMin));
                    row.HAvgColor = ToHex(ServiceStarter.GetHumidityColor(row.HAvg));
                }
            }
        }

        public static string ScoreToColorHex(int score)
        {
            // The thresholds are inclusive lower bounds: 75 and above, 50–74, 25–49, and below 25.
            // A score of 60 gives the high colour.
            if (score >= 75) return StringTable.ScoreColorVeryHigh();
            if (score >= 50) return StringTable.ScoreColorHigh();
            if (score >= 25) return StringTable.ScoreColorModerate();
            return StringTable.ScoreColorLow();
        }

        private static string ToHex(System.Drawing.Color c)
        {
            // Alpha is dropped: R=255, G=128, B=0 gives "#FF8000".
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
    }
}
