using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form.Pegel;

namespace AlarmJobs
{
    /// <summary>
    /// One water-level gauge (one entry of Threshold.Items) with its readings and calibration
    /// table. A standalone monitor or the server polls the gauges at the water authority's
    /// gauge service (PEGELONLINE), keeps the readings in the per-gauge history file and hands
    /// them to the clients; a client (Settings.UseNetworkForPegel) reads the history files that
    /// the server's batches fill.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class PegelRecord
    {
        private const string GaugeService = "https://www.pegelonline.wsv.de/webservices/rest-api/v2/stations/";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public string Name = "";
        /// <summary>Water level readings.</summary>
        public Sample History = new Sample();
        /// <summary>Water temperature readings, where the gauge measures it.</summary>
        public Sample Messreihe_Temperatur = new Sample();
        /// <summary>Calibration table (level to corrected value).</summary>
        public Calibration Correction = new Calibration();
        private int _level;

        public string ImageName => Name;
        public Sample Messreihe => History;
        public Calibration PegelLevels => Correction;

        private static List<PegelRecord> _records = new List<PegelRecord>();
        public static System.Timers.Timer PollTimer = new System.Timers.Timer(TimeSpan.FromMinutes(15).TotalMilliseconds);

        public static List<PegelRecord> GetAll() => _records.ToList();
        public static List<PegelRecord> Get() => GetAll();
        public static List<PegelRecord> YieldPegelImages() => GetAll();

        private string HistoryFile => Path.Combine(ReadingIndex.TagHistoryDir(), Name + ".csv");
        private string CalibrationFile => Path.Combine(ReadingIndex.TagHistoryDir(), Name + "_Kalibrierung.csv");

        /// <summary>Builds the gauges from the threshold list, reads their files and starts polling.</summary>
        public static void Load()
        {
            _records = Threshold.Items.Where(t => !string.IsNullOrWhiteSpace(t.OutputFolder)).Select(t => new PegelRecord { Name = t.OutputFolder }).ToList();
            PollTimer.Stop();
            PollTimer.Interval = TimeSpan.FromMinutes(Math.Max(1, Threshold.Items.FirstOrDefault()?.IntervalMinutes ?? 15)).TotalMilliseconds;
            PollTimer.Elapsed -= OnPoll;
            PollTimer.Elapsed += OnPoll;
            PollTimer.Start();
            _ = ReadFilesAsync().ContinueWith(_ => GetDataFromHighwaysAuthorityToStream());
        }

        private static void OnPoll(object? sender, System.Timers.ElapsedEventArgs e) => GetDataFromHighwaysAuthorityToStream();

        private static async Task ReadFilesAsync()
        {
            foreach (PegelRecord record in GetAll())
            {
                await record.Correction.LoadAsync(record.CalibrationFile);
                if (File.Exists(record.HistoryFile)) await record.History.LoadFromFileAsync(record.HistoryFile, record.Correction);
            }
        }

        /// <summary>Fetches the current readings (a client re-reads the history files) and refreshes the screens.</summary>
        public static void GetDataFromHighwaysAuthorityToStream() => _ = PollAsync();

        private static async Task PollAsync()
        {
            try
            {
                if (Settings.UseNetworkForPegel) await ReadFilesAsync();
                else foreach (PegelRecord record in GetAll()) await record.FetchAsync();
                ScreensPegel.Renew();
                FormPegel.LoadGroupBox();
            }
            catch (Exception ex)
            {
                Log.AddLine("PegelRecord: " + ex.Message, Log.Mode.most);
            }
        }

        private async Task FetchAsync()
        {
            (DateTime at, double value)? level = await CurrentAsync("W");
            if (level == null) return;
            (DateTime at, double value)? temperature = await CurrentAsync("WT");
            History.AddSample(level.Value.at, level.Value.value, Correction.Entries.Count > 0 ? Correction.Lookup(level.Value.value) : (double?)null);
            if (temperature != null) Messreihe_Temperatur.AddSample(temperature.Value.at, temperature.Value.value, null);
            WriteBatcher.Enqueue(Name, level.Value.at, level.Value.value, temperature?.value);
            ReadingIndex.Add(Name, level.Value.at, level.Value.value, temperature?.value);
            await ReportLevelAsync(level.Value.value);
        }

        private async Task<(DateTime at, double value)?> CurrentAsync(string series)
        {
            try
            {
                using HttpResponseMessage response = await Http.GetAsync(GaugeService + Uri.EscapeDataString(Name) + "/" + series + "/currentmeasurement.json");
                if (!response.IsSuccessStatusCode) return null;
                using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                return (json.RootElement.GetProperty("timestamp").GetDateTime(), json.RootElement.GetProperty("value").GetDouble());
            }
            catch (Exception ex)
            {
                if (series == "W") Log.AddLine("PegelRecord " + Name + ": " + ex.Message, Log.Mode.most);
                return null;
            }
        }

        /// <summary>Reports a rise into a higher warning level of an active threshold to the water-level/weather group.</summary>
        private async Task ReportLevelAsync(double value)
        {
            Threshold? rule = Threshold.Items.FirstOrDefault(t => t.OutputFolder == Name);
            int level = rule?.LevelOf(value) ?? 0;
            if (rule != null && rule.IsActive && level > _level)
                await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.PegelWeather, SendMsgToTelegram.TextPicture.Text, Name + ": " + value + " cm, Warnstufe " + level);
            _level = level;
        }
    }
}
