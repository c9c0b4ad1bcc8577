using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Alarmmonitor.Class;
using Localization;

namespace AlarmJobs
{
    /// <summary>
    /// One water-level gauge that the monitor watches: its name at the water authority's gauge
    /// service (OutputFolder, also the name of its history file), the two warning levels, whether
    /// crossing them is reported, and the poll interval. The list is a data file that the server
    /// hands on to its clients.
    /// </summary>
    internal sealed class Threshold
    {
        public string OutputFolder { get; set; } = "";
        public double Warning1 { get; set; }
        public double Warning2 { get; set; }
        public bool IsActive { get; set; } = true;
        public int IntervalMinutes { get; set; } = 15;

        public static List<Threshold> Items = new List<Threshold>();
        public static List<Threshold> Alle => Items;

        private static string FilePath => StringTable.ThresholdFileKey();

        public static void Init() => Load();

        public static void Load()
        {
            try
            {
                Items = File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Threshold>>(File.ReadAllText(FilePath)) ?? new List<Threshold>() : new List<Threshold>();
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.ToString(), Log.Mode.most);
                Items = new List<Threshold>();
            }
        }

        public static void Save()
        {
            try
            {
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Items, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.ToString(), Log.Mode.most);
            }
        }

        /// <summary>0 below Warning1, 1 from Warning1, 2 from Warning2 (a level of 0 is not set).</summary>
        public int LevelOf(double value) => Warning2 > 0 && value >= Warning2 ? 2 : Warning1 > 0 && value >= Warning1 ? 1 : 0;
    }
}
