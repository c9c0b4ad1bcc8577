using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Localization;

namespace AlarmJobs
{
    /// <summary>
    /// Archive records of the weather station as the monitor server hands them to its clients.
    /// One item is one record, its fields separated by ';' in this order: date, time, outside
    /// temperature, high, low, humidity, dew point, wind speed, gust, wind direction, wind run,
    /// wind chill, heat index, THW index, pressure, rain, rain rate, inside temperature, inside
    /// humidity, air density, EMC, wind samples, wind transmitter, ISS reception, archive interval.
    /// </summary>
    internal static class BatchIndex
    {
        internal sealed class Record
        {
            public string Date = "", Time = "", WindDir = "";
            public DateTime MeasurementTime;
            public float OutTemp, HiTemp, LowTemp, Humidity, DewPoint, WindSpeed, WindGust, WindRun, WindChill, HeatIndex, ThwIndex, Pressure, Rain, RainRate, InTemp, InHumidity, Density, Emc;
            public int WindSample, WindTx, IssRecept, Arc;
        }

        internal sealed class DayStats
        {
            public float TempMin, TempMax, TempAvg, HumMin, HumAvg, WindMax, WindAvg, RainTotal;
        }

        private static readonly object Sync = new object();
        private static List<string> _items = new List<string>();

        public static void ReplaceAll(List<string> items)
        {
            lock (Sync) _items = new List<string>(items);
        }

        public static void Add(string item)
        {
            lock (Sync) _items.Add(item);
        }

        /// <summary>Sends the records of the last maxAgeMinutes to a client as one index line.</summary>
        public static void SendRecent(int maxAgeMinutes, Action<string> send)
        {
            DateTime since = DateTime.Now.AddMinutes(-maxAgeMinutes);
            List<string> items;
            lock (Sync) items = _items.Where(item => Parse(item) is Record r && r.MeasurementTime >= since).ToList();
            if (items.Count > 0) send(StringTable.BatchIndexPrefix() + string.Join("|", items));
        }

        public static List<Record> GetArchiveRecords()
        {
            lock (Sync) return _items.Select(Parse).OfType<Record>().OrderBy(r => r.MeasurementTime).ToList();
        }

        public static Record? GetCurrentWeather() => GetArchiveRecords().LastOrDefault();

        public static float GetHourRainInches(int hours) => RainSince(DateTime.Now.AddHours(-hours));

        public static float GetDayRainInches() => RainSince(DateTime.Today);

        public static float GetMonthRainInches() => RainSince(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));

        /// <summary>Statistics of one day: 0 = today, 1 = yesterday …</summary>
        public static DayStats GetTodayStats(int daysBack)
        {
            DateTime day = DateTime.Today.AddDays(-daysBack);
            List<Record> records = GetArchiveRecords().Where(r => r.MeasurementTime.Date == day).ToList();
            if (records.Count == 0) return new DayStats();
            return new DayStats
            {
                TempMin = records.Min(r => r.LowTemp), TempMax = records.Max(r => r.HiTemp), TempAvg = records.Average(r => r.OutTemp),
                HumMin = records.Min(r => r.Humidity), HumAvg = records.Average(r => r.Humidity),
                WindMax = records.Max(r => r.WindGust), WindAvg = records.Average(r => r.WindSpeed),
                RainTotal = records.Sum(r => r.Rain)
            };
        }

        /// <summary>Fire weather by the 30-30-30 rule on the latest record (or, with today, on today's extremes): at least 30 degrees, under 30 % humidity, wind of at least 30.</summary>
        public static bool GetFireWeatherUiState(bool today)
        {
            if (today)
            {
                DayStats stats = GetTodayStats(0);
                return stats.TempMax >= 30 && stats.HumMin < 30 && stats.WindMax >= 30;
            }
            Record? current = GetCurrentWeather();
            return current != null && current.OutTemp >= 30 && current.Humidity < 30 && current.WindSpeed >= 30;
        }

        private static float RainSince(DateTime since) => GetArchiveRecords().Where(r => r.MeasurementTime >= since).Sum(r => r.Rain);

        private static Record? Parse(string item)
        {
            string[] f = item.Split(';');
            if (f.Length < 25 || !DateTime.TryParse(f[0] + " " + f[1], CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out DateTime at)) return null;
            float F(int i) => float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
            int I(int i) => int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
            return new Record
            {
                Date = f[0], Time = f[1], MeasurementTime = at,
                OutTemp = F(2), HiTemp = F(3), LowTemp = F(4), Humidity = F(5), DewPoint = F(6), WindSpeed = F(7), WindGust = F(8), WindDir = f[9],
                WindRun = F(10), WindChill = F(11), HeatIndex = F(12), ThwIndex = F(13), Pressure = F(14), Rain = F(15), RainRate = F(16),
                InTemp = F(17), InHumidity = F(18), Density = F(19), Emc = F(20), WindSample = I(21), WindTx = I(22), IssRecept = I(23), Arc = I(24)
            };
        }
    }
}
