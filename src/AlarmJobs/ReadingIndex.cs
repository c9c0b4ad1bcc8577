using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Localization;

namespace AlarmJobs
{
    /// <summary>
    /// Measured values per tag (water levels and the like) as the monitor server hands them to its
    /// clients: a client stores what it receives here (and, through WriteBatcher, in one CSV
    /// history file per tag); the server sends a newly connected client the values of the
    /// resync window.
    /// </summary>
    internal static class ReadingIndex
    {
        private static readonly ConcurrentDictionary<string, ConcurrentQueue<(DateTime At, double Value, double? Secondary)>> ByTag = new(StringComparer.OrdinalIgnoreCase);

        public static void Add(string tagId, DateTime at, double value, double? secondary) =>
            ByTag.GetOrAdd(tagId, _ => new ConcurrentQueue<(DateTime, double, double?)>()).Enqueue((at, value, secondary));

        /// <summary>Sends the readings of the last maxAgeMinutes as one batch line (id;timestamp;value[;secondary] joined by '|').</summary>
        public static void SendRecent(int maxAgeMinutes, Action<string> send)
        {
            DateTime since = DateTime.Now.AddMinutes(-maxAgeMinutes);
            List<string> entries = new List<string>();
            foreach (KeyValuePair<string, ConcurrentQueue<(DateTime At, double Value, double? Secondary)>> tag in ByTag)
                foreach ((DateTime at, double value, double? secondary) in tag.Value.Where(r => r.At >= since))
                    entries.Add(tag.Key + ";" + at.ToString(StringTable.ReadingTimestampFormat(), CultureInfo.InvariantCulture) + ";" + value.ToString(CultureInfo.InvariantCulture)
                        + (secondary.HasValue ? ";" + secondary.Value.ToString(CultureInfo.InvariantCulture) : string.Empty));
            if (entries.Count > 0) send(StringTable.ReadingBatchPrefix() + string.Join("|", entries));
        }

        /// <summary>Folder of the per-tag history files below the data folder; created when missing.</summary>
        public static string TagHistoryDir() =>
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, StringTable.GetCachedString232(), "history")).FullName;
    }
}
