/*
 * Turns weather data held by BatchIndex into JSON strings: the latest reading, rain totals,
 * today's statistics and a time-limited slice of archive records. Each public method reads from
 * BatchIndex, copies the fields it needs into one of the small DTO classes nested below, and
 * passes that to System.Text.Json, whose JsonPropertyName attributes fix the camelCase keys. The
 * class keeps no state of its own, so the methods can be called in any order, and each call reads
 * BatchIndex again.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Localization;

namespace AlarmJobs
{
    internal static class WeatherReports
    {
        public static string SerializeCurrent()
        {
            var current = BatchIndex.GetCurrentWeather();
            // With no current reading, the result is whatever StringTable.EmptyJson returns rather
            // than a serialized DTO full of zeros.
            if (current == null) return StringTable.EmptyJson();

            // The copy is field by field, so a value added to the source record only reaches the
            // JSON once it is added both here and to CurrentWeatherDto.
            var payload = new CurrentWeatherDto
            {
                Date = current.Date, Time = current.Time, OutTemp = current.OutTemp,
                HiTemp = current.HiTemp, LowTemp = current.LowTemp, Humidity = current.Humidity,
                DewPoint = current.DewPoint, WindSpeed = current.WindSpeed, WindGust = current.WindGust,
                WindDir = current.WindDir, WindRun = current.WindRun, WindChill = current.WindChill,
                HeatIndex = current.HeatIndex, ThwIndex = current.ThwIndex, Pressure = current.Pressure,
                Rain = current.Rain, RainRate = current.RainRate, InTemp = current.InTemp,
                InHumidity = current.InHumidity, Density = current.Density, Emc = current.Emc,
                WindSample = current.WindSample, WindTx = current.WindTx, IssRecept = current.IssRecept, Arc = current.Arc
            };
            return JsonSerializer.Serialize(payload);
        }

        public static string SerializeRain()
        {
            // Hour and Day24 come from the same method with hour counts 1 and 24, while Day and
            // Month use their own methods, so the "day" and "day24" keys may hold different
            // totals.
            return JsonSerializer.Serialize(new RainDto
            {
                Hour = BatchIndex.GetHourRainInches(1),
                Day = BatchIndex.GetDayRainInches(),
                Day24 = BatchIndex.GetHourRainInches(24),
                Month = BatchIndex.GetMonthRainInches()
            });
        }

        public static string SerializeStats()
        {
            // Temperature, humidity, wind and rain all come from this single stats object fetched
            // once per call. FireWeather is read through a separate BatchIndex call.
            var stats = BatchIndex.GetTodayStats(0);
            return JsonSerializer.Serialize(new StatsDto
            {
                Temperature = new TemperatureStatsDto { Min = stats.TempMin, Max = stats.TempMax, Avg = stats.TempAvg },
                Humidity = new HumidityStatsDto { Min = stats.HumMin, Avg = stats.HumAvg },
                Wind = new WindStatsDto { Max = stats.WindMax, Avg = stats.WindAvg },
                Rain = new RainTotalDto { Total = stats.RainTotal },
                FireWeather = BatchIndex.GetFireWeatherUiState(false)
            });
        }

        public static string SerializeHistory(int hoursBack)
        {
            // The cutoff is based on local time. For example, hoursBack = 24 at 15:00 gives 15:00
            // the previous day, and a record stamped exactly then is kept because the filter uses
            // >=. Zero keeps only records stamped at or after the moment of the call, and a
            // negative value moves the cutoff into the future.
            var cutoff = DateTime.Now.AddHours(-hoursBack);
            
            // Sorting ascending puts the entries oldest first. OrderBy is stable, so records with
            // equal timestamps keep their archive order.
            var chartData = BatchIndex.GetArchiveRecords()
                .Where(r => r.MeasurementTime >= cutoff)
                .OrderBy(r => r.MeasurementTime)
                .Select(r => new HistoryEntryDto 
                {
                    Date = r.Date, 
                    Time = r.Time, 
                    Temp = r.OutTemp,
                    Humidity = r.Humidity, 
                    Wind = r.WindSpeed,
                    Gust = r.WindGust,
                    Rain = r.Rain, 
                    Pressure = r.Pressure
                })
                .ToList();

            // If no record passes the filter, the empty list serializes as [].
            return JsonSerializer.Serialize(chartData);
        }

        /// <summary>
        /// The int fields serialize as JSON integers and the float fields as numbers. Date, Time
        /// and WindDir are nullable strings and serialize as null when the source leaves them
        /// unset.
        /// </summary>
        public sealed class CurrentWeatherDto { [JsonPropertyName("date")] public string? Date { get; set; } [JsonPropertyName("time")] public string? Time { get; set; } [JsonPropertyName("outTemp")] public float OutTemp { get; set; } [JsonPropertyName("hiTemp")] public float HiTemp { get; set; } [JsonPropertyName("lowTemp")] public float LowTemp { get; set; } [JsonPropertyName("humidity")] public float Humidity { get; set; } [JsonPropertyName("dewPoint")] public float DewPoint { get; set; } [JsonPropertyName("windSpeed")] public float WindSpeed { get; set; } [JsonPropertyName("windGust")] public float WindGust { get; set; } [JsonPropertyName("windDir")] public string? WindDir { get; set; } [JsonPropertyName("windRun")] public float WindRun { get; set; } [JsonPropertyName("windChill")] public float WindChill { get; set; } [JsonPropertyName("heatIndex")] public float HeatIndex { get; set; } [JsonPropertyName("thwIndex")] public float ThwIndex { get; set; } [JsonPropertyName("pressure")] public float Pressure { get; set; } [JsonPropertyName("rain")] public float Rain { get; set; } [JsonPropertyName("rainRate")] public float RainRate { get; set; } [JsonPropertyName("inTemp")] public float InTemp { get; set; } [JsonPropertyName("inHumidity")] public float InHumidity { get; set; } [JsonPropertyName("density")] public float Density { get; set; } [JsonPropertyName("emc")] public float Emc { get; set; } [JsonPropertyName("windSample")] public int WindSample { get; set; } [JsonPropertyName("windTx")] public int WindTx { get; set; } [JsonPropertyName("issRecept")] public int IssRecept { get; set; } [JsonPropertyName("arc")] public int Arc { get; set; } }
        public sealed class RainDto { [JsonPropertyName("hour")] public float Hour { get; set; } [JsonPropertyName("day")] public float Day { get; set; } [JsonPropertyName("day24")] public float Day24 { get; set; } [JsonPropertyName("month")] public float Month { get; set; } }
        public sealed class TemperatureStatsDto { [JsonPropertyName("min")] public float Min { get; set; } [JsonPropertyName("max")] public float Max { get; set; } [JsonPropertyName("avg")] public float Avg { get; set; } }
        public sealed class HumidityStatsDto { [JsonPropertyName("min")] public float Min { get; set; } [JsonPropertyName("avg")] public float Avg { get; set; } }
        public sealed class WindStatsDto { [JsonPropertyName("max")] public float Max { get; set; } [JsonPropertyName("avg")] public float Avg { get; set; } }
        public sealed class RainTotalDto { [JsonPropertyName("total")] public float Total { get; set; } }
        /// <summary>
        /// The nested objects start as new instances, so a StatsDto that is never filled in still
        /// serializes them as objects with zeroed fields instead of null.
        /// </summary>
        public sealed class StatsDto { [JsonPropertyName("temperature")] public TemperatureStatsDto Temperature { get; set; } = new(); [JsonPropertyName("humidity")] public HumidityStatsDto Humidity { get; set; } = new(); [JsonPropertyName("wind")] public WindStatsDto Wind { get; set; } = new(); [JsonPropertyName("rain")] public RainTotalDto Rain { get; set; } = new(); [JsonPropertyName("fireWeather")] public bool FireWeather { get; set; } }
        /// <summary>
        /// This class uses shorter keys than CurrentWeatherDto (temp, wind, gust instead of
        /// outTemp, windSpeed, windGust), so clients must read history entries under these names.
        /// </summary>
        public sealed class HistoryEntryDto 
        { 
            [JsonPropertyName("date")]
            public string? Date { get; set; } 
            [JsonPropertyName("time")]
            public string? Time { get; set; } 
            [JsonPropertyName("temp")]
            public float Temp { get; set; } 
            [JsonPropertyName("humidity")]
            public float Humidity { get; set; } 
            [JsonPropertyName("wind")]
            public float Wind { get; set; } 
            [JsonPropertyName("gust")]
            public float Gust { get; set; } 
            [JsonPropertyName("rain")]
            public float Rain { get; set; } 
            [JsonPropertyName("pressure")]
            public float Pressure { get; set; } 
        }
    }
}
