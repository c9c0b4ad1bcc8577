/*
 * Holds the configured alarm entries in a static list that is loaded from and saved to a UTF-8
 * file, together with one shared global access key. Each entry has a name, a numeric GSSI, an
 * access key and exactly five sub-address slots. ReadCsv rebuilds the list and the key from the
 * file, splitting lines on ';'. SaveCsv writes them back in the layout ReadCsv expects: a key
 * line, a second line that reading skips, then one line per entry. Pad5 normalises sub-addresses
 * on both paths, so each entry always has five fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace Alarmmonitor.Class.Alarm
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class DIVERAAlarm
    {
        public string _name = null;
        public int _gssi;
        public string _acceskey = null;
        public List<string> subadress = new List<string>();
        public DateTime _alarmedAt;
        /// <summary>
        /// Set to false on every load, so alarm state never survives a reload.
        /// </summary>
        public bool isAlarmed;
        public bool IsActive => isAlarmed;

        public DIVERAAlarm()
        {
        }

        const string CSV_FILE = "data/DIVERA.csv";

        /// <summary>
        /// Shared by all entries; reset on each load and overwritten only when the first line
        /// carries the key prefix.
        /// </summary>
        public static string GlobalAccessKey = Localization.StringTable.GetCachedString20();
        public static List<DIVERAAlarm> alarm_list = new();

        /// <summary>
        /// Clears the list before anything else, so a missing or unreadable file leaves the list
        /// empty rather than stale.
        /// </summary>
        public static void ReadCsv()
        {
            alarm_list.Clear();
            GlobalAccessKey = Localization.StringTable.GetCachedString20();

            // A missing file is logged and the method returns with the list empty and the key
            // reset.
            if (!File.Exists(Localization.StringTable.GetString5165()))
            {
                Log.AddLine(Localization.StringTable.GetString5166() + Localization.StringTable.GetString5165(), Log.Mode.most, Localization.StringTable.GetCachedString65(), null, null, default, null, Localization.StringTable.aBI(), Localization.StringTable.GetString5167());
                return;
            }

            try
            {
                // Blank lines are dropped before indexing, so the key and heading positions count
                // only non-blank lines.
                var lines = File.ReadAllLines(Localization.StringTable.GetString5165(), System.Text.Encoding.UTF8).Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
                if (lines.Count == 0) return;

                int startIndex = 0;

                if (lines[0].StartsWith(Localization.StringTable.GetString5168(), System.StringComparison.OrdinalIgnoreCase))
                {
                    // Takes everything after the prefix, trimmed, as the global key.
                    GlobalAccessKey = lines[0].Substring(Localization.StringTable.GetString5168().Length).Trim();
                    startIndex = 1;
                }

                // Starts one past startIndex, skipping the heading line; without a key line, the
                // first line is skipped as the heading.
                for (int i = startIndex + 1; i < lines.Count; i++)
                {
                    var parts = lines[i].Split(';');

                    // Lines with fewer than eight fields are skipped silently; fields beyond the
                    // eighth are ignored.
                    if (parts.Length < 8)
                    {
                        continue;
                    }

                    var a = new DIVERAAlarm();

                    a._name = parts[0]?.Trim() ?? Localization.StringTable.GetCachedString20();
                    // A GSSI that does not parse becomes 0 instead of failing the load.
                    a._gssi = int.TryParse(parts[1], out int g) ? g : 0;
                    a._acceskey = parts[2]?.Trim() ?? Localization.StringTable.GetCachedString20();

                    // Fields four to eight become the five sub-address slots, with blank values
                    // replaced and the rest trimmed.
                    a.subadress = Pad5(new List<string>()
                    {
                        parts[3], parts[4], parts[5], parts[6], parts[7]
                    });

                    a.isAlarmed = false;
                    a._alarmedAt = DateTime.MinValue;

                    alarm_list.Add(a);
                }
            }
            catch (Exception e)
            {
                Log.AddLine(Localization.StringTable.GetString5169() + e.ToString(), Log.Mode.most, Localization.StringTable.GetCachedString65(), null, null, default, null, Localization.StringTable.aBI(), Localization.StringTable.GetString5167());
            }
        }

        public static void SaveCsv()
        {
            try
            {
                // Writes the key line and a fixed second line first, which ReadCsv reads back as
                // the key and the skipped heading.
                var lines = new List<string> { Localization.StringTable.GetString5168() + GlobalAccessKey, Localization.StringTable.GetString5170() };

                foreach (var a in alarm_list)
                {
                    // Pads or trims the stored list so every saved line has exactly eight fields,
                    // the minimum ReadCsv accepts.
                    var sa = Pad5(a.subadress);

                    lines.Add(
                        $"{a._name ?? Localization.StringTable.GetCachedString20()}{Localization.StringTable.GetCachedString19()}{a._gssi}{Localization.StringTable.GetCachedString19()}{a._acceskey ?? Localization.StringTable.GetCachedString20()}{Localization.StringTable.GetCachedString19()}" +
                        $"{sa[0]}{Localization.StringTable.GetCachedString19()}{sa[1]}{Localization.StringTable.GetCachedString19()}{sa[2]}{Localization.StringTable.GetCachedString19()}{sa[3]}{Localization.StringTable.GetCachedString19()}{sa[4]}"
                    );
                }

                // Overwrites the whole file; any failure is logged and the in-memory list is kept
                // unchanged.
                File.WriteAllLines(Localization.StringTable.GetString5165(), lines, System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                Log.AddLine(Localization.StringTable.GetString5171() + e.ToString(), Log.Mode.most, Localization.StringTable.GetCachedString65(), null, null, default, null, Localization.StringTable.GetString5172(), Localization.StringTable.GetString5167());
            }
        }

        /// <summary>
        /// Returns a new list of exactly five entries; a null input yields five placeholder values.
        /// </summary>
        static List<string> Pad5(List<string>? values)
        {
            // Trims each value and replaces blank or null values with a placeholder text, e.g.
            // ["1", " "] becomes ["1", placeholder].
            var a = values?.Select(v => string.IsNullOrWhiteSpace(v) ? Localization.StringTable.gO() : v.Trim()).ToList() ?? [];
            while (a.Count < 5) a.Add(Localization.StringTable.gO());
            // Keeps only the first five values; for instance, seven inputs lose the last two.
            if (a.Count > 5) a = a.Take(5).ToList();
            return a;
        }
    }
}
