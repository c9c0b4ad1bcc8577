using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Weather;
using Alarmmonitor.Form.Weather;

namespace AlarmJobs
{
    /// <summary>
    /// Weather-station data: one instance is one reading, the static part holds all readings and
    /// the figures the weather tab, the weather window, its PDF and the send window show.
    /// The readings live in BatchIndex: a standalone monitor or the server reads the station file
    /// (Settings.PathWeatherData, one record a line in the BatchIndex field order) into it, which
    /// also hands them to the clients; a client (Settings.UseWeatherDataNetwork) gets them from
    /// the server. Every minute the readings are rebuilt and the screens refreshed.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class ServiceStarter
    {
        /// <summary>Date (ddMMyyyy) and time (HH'h'mm) of the reading.</summary>
        public string ReadingDate = "", ReadingTime = "";
        /// <summary>Temperature, humidity, wind, gust, dew point, pressure.</summary>
        public float Temperature, Humidity, WindSpeed, WindGust, DewPoint, Pressure;
        /// <summary>Wind direction.</summary>
        public string WindDirection = "";
        private BatchIndex.Record _record = new BatchIndex.Record();

        /// <summary>All readings, oldest first.</summary>
        public static List<ServiceStarter> Readings = new List<ServiceStarter>();

        public sealed class StatsSnapshot
        {
            /// <summary>Temperature min/avg/max, humidity min/avg, wind avg/max, rain total.</summary>
            public float TempMin, TempAvg, TempMax, HumMin, HumAvg, WindAvg, WindMax, RainTotal;
        }

        private static Timer? _timer;
        private static DateTime _lastReport = DateTime.MinValue;
        private static readonly string[] BeaufortNames =
        {
            "Windstille", "leiser Zug", "leichte Brise", "schwache Brise", "mäßige Brise", "frische Brise", "starker Wind",
            "steifer Wind", "stürmischer Wind", "Sturm", "schwerer Sturm", "orkanartiger Sturm", "Orkan"
        };
        private static readonly float[] BeaufortLimits = { 1, 6, 12, 20, 29, 39, 50, 62, 75, 89, 103, 118 };

        // ── Loading ─────────────────────────────────────────────────────────

        /// <summary>First load at start-up: fills the weather tab and starts the minute refresh.</summary>
        public static Task LoadAndStartAsync() => Task.Run(() => { Load(); _ = ScreenWeatherData.ScreenWeatherDataInit(); Start(); });

        /// <summary>(Re)starts the minute refresh of the readings and the screens.</summary>
        public static void Start()
        {
            _timer?.Dispose();
            _timer = new Timer(_ => Refresh(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        private static void Refresh()
        {
            try
            {
                Load();
                _ = ScreenWeatherData.RefreshWeatherData();
                FormWeather.RefreshFromData();
                CheckFault();
                Report();
            }
            catch (Exception ex)
            {
                Log.AddLine("ServiceStarter: " + ex.Message, Log.Mode.most);
            }
        }

        private static void Load()
        {
            if (!Settings.UseWeatherDataNetwork && File.Exists(Settings.PathWeatherData))
            {
                using var stream = new FileStream(Settings.PathWeatherData, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                BatchIndex.ReplaceAll(reader.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList());
            }
            Readings = BatchIndex.GetArchiveRecords().Select(r => new ServiceStarter
            {
                _record = r,
                ReadingDate = r.MeasurementTime.ToString("ddMMyyyy", CultureInfo.InvariantCulture),
                ReadingTime = r.MeasurementTime.ToString("HH'h'mm", CultureInfo.InvariantCulture),
                Temperature = r.OutTemp, Humidity = r.Humidity, WindSpeed = r.WindSpeed, WindGust = r.WindGust, DewPoint = r.DewPoint, Pressure = r.Pressure, WindDirection = r.WindDir
            }).ToList();
        }

        /// <summary>No new reading for 30 minutes is a fault of the station; noted once a day.</summary>
        private static void CheckFault()
        {
            bool faulty = Latest == null || Latest._record.MeasurementTime < DateTime.Now.AddMinutes(-30);
            if (faulty == WeatherFaultState.IsFaulty) return;
            WeatherFaultState.IsFaulty = faulty;
            if (faulty)
            {
                WeatherFaultState.LastDetected = DateTime.Now;
                WeatherFaultState.FaultCounter++;
                if (!Settings.WeatherDataFaultyDayMarker)
                {
                    Settings.WeatherDataFaultyDayMarker = true;
                    Log.AddLine("Wetterstation: keine neuen Daten seit " + (Latest?._record.MeasurementTime.ToString("g") ?? "-"), Log.Mode.most);
                }
            }
            WeatherFaultState.PersistFaultState();
        }

        /// <summary>Sends the weather text to the water-level/weather group every WeatherReportMinutes and once a day when fire weather begins.</summary>
        private static void Report()
        {
            if (Readings.Count == 0) return;
            bool due = Settings.WeatherReportActive && DateTime.Now - _lastReport >= TimeSpan.FromMinutes(Math.Max(1, Settings.WeatherReportMinutes));
            bool fire = !Settings.WeatherDataDayMarker && HasFireWeather(true);
            if (!due && !fire) return;
            _lastReport = DateTime.Now;
            if (fire) Settings.WeatherDataDayMarker = true;
            _ = SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.PegelWeather, SendMsgToTelegram.TextPicture.Text, GetSummaryText());
        }

        /// <summary>Writes the PDF report to path and returns the path of the file.</summary>
        public static Task<string> WriteReportAsync(string path) => Task.Run(() => ReportGenerator.CreateReport(path));

        // ── Current values ───────────────────────────────────────────────────

        private static ServiceStarter? Latest => Readings.Count > 0 ? Readings[Readings.Count - 1] : null;
        private static string Num(float value, string format = "0.0") => value.ToString(format, CultureInfo.CurrentCulture);
        private static float Parse(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out float v) ? v : 0f;

        /// <summary>The value of the reading closest to hours ago.</summary>
        private static float Before(int hours, Func<BatchIndex.Record, float> value)
        {
            DateTime at = DateTime.Now.AddHours(-hours);
            return Readings.Count == 0 ? 0f : value(Readings.OrderBy(r => Math.Abs((r._record.MeasurementTime - at).Ticks)).First()._record);
        }

        private static string Trend(float change, string format = "+0.0;-0.0;0.0") => change.ToString(format, CultureInfo.CurrentCulture) + " " + (change > 0 ? "↑" : change < 0 ? "↓" : "→");

        public static string GetTemperature() => Num(Latest?.Temperature ?? 0f);
        public static string GetHumidity() => Num(Latest?.Humidity ?? 0f, "0");
        public static string GetWindSpeed() => Num(Latest?.WindSpeed ?? 0f);
        public static string GetWindDirection() => Latest?.WindDirection ?? "";

        /// <summary>Highest gust of the last hours.</summary>
        public static string GetGust(int hours)
        {
            DateTime since = DateTime.Now.AddHours(-hours);
            return Num(Readings.Where(r => r._record.MeasurementTime >= since).Select(r => r.WindGust).DefaultIfEmpty(Latest?.WindGust ?? 0f).Max());
        }

        public static int GetBeaufortScore() => BeaufortLimits.Count(limit => (Latest?.WindSpeed ?? 0f) >= limit);
        public static string GetBeaufortName() => GetBeaufortScore() + " Bft";
        public static string GetBeaufortStatus(int score) => BeaufortNames[Math.Clamp(score, 0, BeaufortNames.Length - 1)];

        public static string GetRain60() => Num(BatchIndex.GetHourRainInches(1));
        public static string GetRain24() => Num(BatchIndex.GetHourRainInches(24));
        public static string GetRainDay() => Num(BatchIndex.GetDayRainInches());
        public static string GetRainMonth() => Num(BatchIndex.GetMonthRainInches());

        public static string GetRainIntensity()
        {
            float rate = Latest?._record.RainRate ?? 0f;
            return rate <= 0 ? "kein Regen" : rate < 2.5f ? "leichter Regen" : rate < 10f ? "mäßiger Regen" : rate < 50f ? "starker Regen" : "sehr starker Regen";
        }

        public static string GetTemperatureTrend(int hours) => Trend((Latest?.Temperature ?? 0f) - Before(hours, r => r.OutTemp));
        public static string GetPressureTrend(int hours) => Trend((Latest?.Pressure ?? 0f) - Before(hours, r => r.Pressure));

        /// <summary>Pressure expected in ahead hours, continued from its change over the last window hours.</summary>
        public static string GetForecastTrend(int ahead, int window)
        {
            float now = Latest?.Pressure ?? 0f;
            float slope = window > 0 ? (now - Before(window, r => r.Pressure)) / window : 0f;
            return Num(now + slope * ahead) + " hPa " + (slope > 0.3f ? "↑" : slope < -0.3f ? "↓" : "→");
        }

        // ── Days (offset 0 = today, -1 = yesterday) ──────────────────────────

        private static BatchIndex.DayStats Day(int offset) => BatchIndex.GetTodayStats(-offset);

        public static string GetMedianWind(int offset)
        {
            DateTime day = DateTime.Today.AddDays(offset);
            List<float> winds = Readings.Where(r => r._record.MeasurementTime.Date == day).Select(r => r.WindSpeed).OrderBy(v => v).ToList();
            return Num(winds.Count == 0 ? 0f : winds[winds.Count / 2]);
        }

        public static string GetMaxTemperature(int offset) => Num(Day(offset).TempMax);
        public static string GetAverageTemperature(int offset) => Num(Day(offset).TempAvg);
        public static string GetMaxWind(int offset) => Num(Day(offset).WindMax);
        public static string GetAverageWind(int offset) => Num(Day(offset).WindAvg);
        public static string GetMinHumidity(int offset) => Num(Day(offset).HumMin, "0");
        public static string GetAverageHumidity(int offset) => Num(Day(offset).HumAvg, "0");

        public static StatsSnapshot GetDayStats(int offset)
        {
            BatchIndex.DayStats s = Day(offset);
            return new StatsSnapshot { TempMin = s.TempMin, TempAvg = s.TempAvg, TempMax = s.TempMax, HumMin = s.HumMin, HumAvg = s.HumAvg, WindAvg = s.WindAvg, WindMax = s.WindMax, RainTotal = s.RainTotal };
        }

        /// <summary>Fire-weather state (30-30-30 rule) now, or with today on today's extremes.</summary>
        public static bool HasFireWeather(bool today) => BatchIndex.GetFireWeatherUiState(today);

        /// <summary>0–100: how near a day came to 30 °C, 30 % humidity and 30 km/h wind.</summary>
        public static int GetFireWeatherScore(int offset)
        {
            BatchIndex.DayStats s = Day(offset);
            if (s.TempMax == 0 && s.HumMin == 0 && s.WindMax == 0) return 0;
            double t = Math.Clamp((s.TempMax - 10) / 20.0, 0, 1), h = Math.Clamp((70 - s.HumMin) / 40.0, 0, 1), w = Math.Clamp(s.WindMax / 40.0, 0, 1);
            return (int)Math.Round((t + h + w) / 3 * 100);
        }

        public static System.Drawing.Color GetTemperatureColor(string value) => Band(Parse(value) >= 30, Parse(value) >= 25);
        public static System.Drawing.Color GetWindColor(string value) => Band(Parse(value) >= 30, Parse(value) >= 20);
        public static System.Drawing.Color GetHumidityColor(string value) => Band(Parse(value) < 30, Parse(value) < 40);
        private static System.Drawing.Color Band(bool high, bool raised) => high ? System.Drawing.Color.Red : raised ? System.Drawing.Color.Orange : System.Drawing.Color.Green;

        // ── Names of the weather window, the report and the send window ──────

        /// <summary>Felt temperature (THW index).</summary>
        public static string GetFeltTemperature(int decimals) => (Latest?._record.ThwIndex ?? 0f).ToString("F" + decimals, CultureInfo.CurrentCulture);
        public static string GetPressure() => Num(Latest?.Pressure ?? 0f);
        /// <summary>Direction of the pressure over the last three hours: -1, 0 or 1.</summary>
        public static int GetPressureDirection() => Math.Sign(Math.Round((Latest?.Pressure ?? 0f) - Before(3, r => r.Pressure), 1));
        public static string GetTrendArrow(int trend) => trend > 0 ? "↑" : trend < 0 ? "↓" : "→";
        public static string GetBeaufortDescription() => GetBeaufortName() + " (" + GetBeaufortStatus(GetBeaufortScore()) + ")";
        public static string GetHumidityTrend(int hours) => Trend((Latest?.Humidity ?? 0f) - Before(hours, r => r.Humidity), "+0;-0;0");
        public static string GetWindTrend(int hours) => Trend((Latest?.WindSpeed ?? 0f) - Before(hours, r => r.WindSpeed));

        /// <summary>The current values as one short text (SDS, Telegram).</summary>
        public static string GetSummaryText()
        {
            ServiceStarter? last = Latest;
            if (last == null) return "";
            return Settings.NameWeatherData + " " + last._record.MeasurementTime.ToString("dd.MM. HH:mm", CultureInfo.CurrentCulture) + ": " + GetTemperature() + " °C, " + GetHumidity() + " %, Wind " + GetWindSpeed() + " km/h "
                + GetWindDirection() + ", Böen " + GetGust(1) + " km/h, " + GetPressure() + " hPa, Regen 24h " + GetRain24() + " mm" + (HasFireWeather(false) ? ", Waldbrandwetter" : "");
        }
    }
}
