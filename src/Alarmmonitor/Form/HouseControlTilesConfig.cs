/*
 * Reads the house control tile list from the semicolon-separated file at
 * Settings.HouseControlConfigPath into Item objects sorted by Order. A header row starting with
 * "Show;" is skipped, and rows with fewer than five fields are dropped. A missing file gives an
 * empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alarmmonitor.Class;

namespace Alarmmonitor.Form;

public static class HouseControlTilesConfig
{
    // ============================================================
    // Laden
    // ============================================================

    public static List<Item> Load()
    {
        var items = new List<Item>();

        var path = Settings.HouseControlConfigPath;

        if (!File.Exists(path))
            return items;

        var lines =
            File.ReadAllLines(path, Encoding.UTF8).ToList();

        int start =
            lines.Count > 0 && lines[0].StartsWith("Show;")
                ? 1
                : 0;

        for (int i = start; i < lines.Count; i++)
        {
            var fields = SplitLine(lines[i]);

            if (fields.Length < 5)
                continue;

            items.Add(new Item
            {
                Show = bool.TryParse(fields[0], out bool show) & show,
                StatusName = fields[1],
                Title = fields[2],
                ImagePath = fields[3],
                Order = int.TryParse(fields[4], out int order) ? order : i,
                ActionId = fields.Length > 5 ? fields[5] : null
            });
        }

        // OrderBy is stable, so rows with equal Order keep their file order.
        return items
            .OrderBy(x => x.Order)
            .ToList();
    }

    // ============================================================
    // Zeile zerlegen (Semikolon, Anführungszeichen)
    // ============================================================

    private static string[] SplitLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            // A quote toggles quoted mode, and inside quotes a doubled quote adds one literal
            // quote, so a;"b;c";"d""e" splits into a, b;c and d"e.
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ';' && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last field is always added, so a trailing semicolon yields an empty final field.
        fields.Add(current.ToString());

        return fields.ToArray();
    }

    /// <summary>
    /// Fields mirror the file columns; rows with Show false stay in the list but get no tile.
    /// </summary>
    public sealed class Item
    {
        public bool Show;
        public string? StatusName;
        public string? Title;
        public string? ImagePath;
        public int Order;
        public string? ActionId;
    }
}
