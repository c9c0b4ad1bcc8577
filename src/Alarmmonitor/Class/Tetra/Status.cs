/*
 * Holds the status meanings from data/Status.csv in the shared static StatusList, with lookups by
 * numeric code, by code text and by name. ReadCsv builds a new list from the file and then swaps
 * it in. WriteCsv swaps in the given list first and then saves it. All lookups read whatever
 * StatusList holds at that moment, so they find nothing until one of the two has run.
 * ResolveTextColor picks a readable text colour when none is configured.
 */
using System.Globalization;
using System.Text;
using Alarmmonitor.Class.Alarm;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>
    /// Eine Statusbedeutung, wie sie in data/Status.csv steht: Code (dezimal oder hexadezimal),
    /// Name, DIVERA-Status, Farben, Dezimalanzeige und wie der Status zaehlt.
    /// </summary>
    public class Status
    {
        public string _Guid = string.Empty;
        public string _status = string.Empty;
        public string _diveraStatus = string.Empty;
        public string _statusName = string.Empty;
        public string _Color = string.Empty;
        public string _TextColor = string.Empty;
        public int _statusDecimal;
        public bool _Show = true;
        public bool _CountsAsAvailable;
        public bool _CountsOnAlarm;
        public bool _IsAvailability;
        public bool _IsAlarmResponse;
        public DateTime _ModifiedUtc;

        public string StatusValue => _status;
        public string StatusName => _statusName;
        public string Color => _Color;
        public override string ToString() => _statusName;

        public static List<Status> StatusList = new();

        private static readonly string FilePath = Path.Combine("data", "Status.csv");
        private const string Header = "Guid;Status;DiveraStatus;Name;Color;TextColor;Decimal;Show;CountsAsAvailable;CountsOnAlarm;IsAvailability;IsAlarmResponse;ModifiedUtc";

        /// <summary>Der Wert des Codes: dezimal, wenn er sich so lesen laesst, sonst hexadezimal; -1 wenn keins geht.</summary>
        private int Value =>
            int.TryParse(_status, out int d) ? d
            : int.TryParse(_status, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int h) ? h : -1;

        /// <summary>
        /// Compares the parsed code, so "10" and "0A" both match 10; decimal wins when both
        /// readings work, and the first matching entry is returned.
        /// </summary>
        public static Status? FindByValue(int value) => StatusList.FirstOrDefault(s => s.Value == value);

        /// <summary>
        /// False when no status has that value or when the one found does not count as available.
        /// </summary>
        public static bool IsAvailable(int value) => FindByValue(value)?._CountsAsAvailable == true;

        /// <summary>
        /// Compares the code text, not its value, so "0A" and "10" differ here. Only the argument
        /// is trimmed here, because ReadCsv already trims stored codes.
        /// </summary>
        public static bool CountsInAlarm(string? status) =>
            StatusList.Any(s => s._CountsOnAlarm && string.Equals(s._status, status?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns the code exactly as stored (decimal or hex), or an empty string when no name
        /// matches.
        /// </summary>
        public static string GetHexStatusCodeFromName(string name) =>
            StatusList.FirstOrDefault(s => string.Equals(s._statusName, name, StringComparison.OrdinalIgnoreCase))?._status ?? string.Empty;

        /// <summary>Fahrzeug (oder unbekannter Absender) oder Einsatzkraft.</summary>
        public static string Icon(bool vehicle) => vehicle ? "🚒" : "👤";

        public static string IconForIssi(int issi) => Icon(ResourceStatus.IsVehicle(issi));

        /// <summary>Die Textfarbe, sonst Schwarz auf hellem und Weiss auf dunklem Hintergrund.</summary>
        public static string ResolveTextColor(string? textColor, string? backColor)
        {
            // A configured text colour is used unchanged, without checking it.
            if (!string.IsNullOrWhiteSpace(textColor)) return textColor;
            try
            {
                var c = System.Drawing.ColorTranslator.FromHtml(backColor ?? string.Empty);
                // Weighted brightness with the usual 0.299/0.587/0.114 factors. Yellow #FFFF00
                // gives 225.9, above 150, so the text is black; blue #0000FF gives 29.1, so the
                // text is white.
                return c.R * 0.299 + c.G * 0.587 + c.B * 0.114 > 150 ? "#000000" : "#FFFFFF";
            }
            catch
            {
                // If FromHtml throws on the background colour, the text falls back to white.
                return "#FFFFFF";
            }
        }

        public static string NewGuid() => Guid.NewGuid().ToString();

        /// <summary>
        /// The default DateTime is written as an empty field; any other value is written as an
        /// invariant round-trip UTC string.
        /// </summary>
        public static string FormatUtc(DateTime value) =>
            value == default ? string.Empty : value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

        /// <summary>
        /// Empty or unreadable text gives default, the same value FormatUtc writes as empty.
        /// </summary>
        public static DateTime ParseUtc(string? text) =>
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : default;

        public static void ReadCsv()
        {
            // Filled separately and assigned at the end. If reading throws, the rows read so far
            // still replace the list, and a missing file leaves it empty.
            var list = new List<Status>();
            try
            {
                if (File.Exists(FilePath))
                {
                    // The first line is the header and is skipped.
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8).Skip(1))
                    {
                        string[] p = line.Split(';');
                        // Rows need the seven fields up to Decimal; later columns are optional.
                        if (p.Length < 7) continue;
                        // Only a trimmed "1" counts as true; a missing column is false.
                        bool Flag(int i) => i < p.Length && p[i].Trim() == "1";
                        // Show stays true when the row ends after Decimal; once more columns
                        // exist, it also needs "1".
                        list.Add(new Status
                        {
                            _Guid = p[0],
                            _status = p[1].Trim(),
                            _diveraStatus = p[2],
                            _statusName = p[3],
                            _Color = p[4],
                            _TextColor = p[5],
                            _statusDecimal = int.TryParse(p[6], out int dec) ? dec : 0,
                            _Show = p.Length <= 7 || Flag(7),
                            _CountsAsAvailable = Flag(8),
                            _CountsOnAlarm = Flag(9),
                            _IsAvailability = Flag(10),
                            _IsAlarmResponse = Flag(11),
                            _ModifiedUtc = p.Length > 12 ? ParseUtc(p[12]) : default
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddLine("Status.ReadCsv: " + ex, Log.Mode.most);
            }
            StatusList = list;
        }

        public static void WriteCsv(List<Status> list)
        {
            // The in-memory list changes even if the write below fails.
            StatusList = list;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var lines = new List<string> { Header };
                // The fields are joined in the same order as Header, with booleans written as "1"
                // or "0" so ReadCsv can read them back.
                lines.AddRange(list.Select(s => string.Join(";", s._Guid, s._status, s._diveraStatus, s._statusName, s._Color, s._TextColor,
                    s._statusDecimal.ToString(CultureInfo.InvariantCulture), s._Show ? "1" : "0", s._CountsAsAvailable ? "1" : "0",
                    s._CountsOnAlarm ? "1" : "0", s._IsAvailability ? "1" : "0", s._IsAlarmResponse ? "1" : "0", FormatUtc(s._ModifiedUtc))));
                File.WriteAllLines(FilePath, lines, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.AddLine("Status.WriteCsv: " + ex, Log.Mode.most);
            }
        }
    }
}
