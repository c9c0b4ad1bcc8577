/*
 * Collects the radio cells that pagers and radios report, one list per device id, and tells
 * listeners whenever a list changes. Both parse entry points read the first three integers after
 * the colon through Parse and hand the new cell to Store. Store replaces an older entry with the
 * same LAC and frequency. The pager path also records the cell as RXCellName when that device's
 * list was empty. All access to the shared dictionary goes through one lock, and readers get
 * copies from Snapshot.
 */
using System.Globalization;
using Localization;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>
    /// Eine Funkzelle, die ein Gerät meldet (Pager: CINET-Zeilen, Funkgerät: GCLI-Zeilen).
    /// Die Zellen werden je Gerät gesammelt; CellsWindow zeigt sie an.
    /// </summary>
    public sealed class Cell
    {
        public string DeviceId { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public int Lac { get; init; }
        public int Frequency { get; init; }
        public int RxLevel { get; set; }
        public DateTime Updated { get; set; }

        /// <summary>Geräte-Id, unter der die Zellen des Pagers stehen.</summary>
        public static string P8GrDeviceId => StringTable.nF();

        /// <summary>Zelle, in der der Pager zuletzt gebucht war ("LAC/Frequenz").</summary>
        public static string? RXCellName { get; private set; }

        /// <summary>
        /// Raised after every Store and every ClearCells, outside the lock and with a null sender;
        /// ClearCells raises it even when the device had no entries.
        /// </summary>
        public static event EventHandler? CellsUpdated;

        private static readonly object _lock = new();
        /// <summary>
        /// Maps a device id to its cells, with keys compared without regard to case; a null id is
        /// stored and looked up as the empty string.
        /// </summary>
        private static readonly Dictionary<string, List<Cell>> _cells = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a copy of the list, so callers can enumerate it while Store changes the
        /// original; the Cell objects in it are the same instances.
        /// </summary>
        public static List<Cell> Snapshot(string deviceId)
        {
            lock (_lock)
                return _cells.TryGetValue(deviceId ?? "", out var list) ? list.ToList() : new List<Cell>();
        }

        public static void ClearCells(string deviceId)
        {
            lock (_lock)
                _cells.Remove(deviceId ?? "");
            CellsUpdated?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Zeile des Pagers: nach dem ':' LAC, Frequenz, Pegel (dBm); die erste Zeile ist die gebuchte Zelle.</summary>
        public static void ParseFromCinet(string line, string deviceId, string deviceName)
        {
            Cell? cell = Parse(line, deviceId, deviceName);
            if (cell == null) return;
            // The served cell is the first line that arrives while the device has no entries, so
            // after ClearCells the next CINET line sets RXCellName again; for example "+CINET:
            // 1234,392,-85" on an empty list gives "1234/392".
            bool first;
            lock (_lock)
                first = !_cells.TryGetValue(deviceId ?? "", out var list) || list.Count == 0;
            if (first) RXCellName = $"{cell.Lac}/{cell.Frequency}";
            Store(cell);
        }

        /// <summary>Zeile eines Funkgeräts: nach dem ':' LAC, Frequenz, Pegel (0..30).</summary>
        public static void ParseFromGcli(string line, string deviceId, string deviceName)
        {
            Cell? cell = Parse(line, deviceId, deviceName);
            if (cell != null) Store(cell);
        }

        private static Cell? Parse(string line, string deviceId, string deviceName)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            // Without a colon, IndexOf gives -1 and the whole line is parsed. Fields that are not
            // integers are skipped, so the first three that parse become LAC, frequency and level,
            // and any further numbers are ignored.
            int colon = line.IndexOf(':');
            var numbers = new List<int>();
            foreach (string part in line.Substring(colon + 1).Split(','))
                if (int.TryParse(part.Trim().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    numbers.Add(n);
            // A line with fewer than three numbers gives null, so nothing is stored and no event
            // is raised.
            if (numbers.Count < 3) return null;
            return new Cell { DeviceId = deviceId ?? "", DeviceName = deviceName ?? "", Lac = numbers[0], Frequency = numbers[1], RxLevel = numbers[2], Updated = DateTime.Now };
        }

        private static void Store(Cell cell)
        {
            lock (_lock)
            {
                if (!_cells.TryGetValue(cell.DeviceId, out var list))
                    _cells[cell.DeviceId] = list = new List<Cell>();
                // Removing the entry with the same LAC and frequency before adding keeps one entry
                // per cell and moves an updated cell to the end of the list.
                list.RemoveAll(c => c.Lac == cell.Lac && c.Frequency == cell.Frequency);
                list.Add(cell);
            }
            CellsUpdated?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>Befehle und Kennungen für die Zellabfrage von Pager und Funkgerät.</summary>
    public static class PagerMessages
    {
        public const string LanguageCode = "LAC";
        public const string LangFrequencyCode = "Frequenz";
        public const string CellDisplayRetrieve = "AT+CINET?";
        public const string RadioCellsQuery = "AT+GCLI?";
        public const string CellInfoPrefix = "+GCLI:";
        public const string CellIdentityPrefix = "+GCID:";
        public const string LabelCellServingPlmn = "Serving";
        public const string LogRadioCellsReadFailedPrefix = "Funkzellen lesen fehlgeschlagen: ";
    }

    public static class AppLoc
    {
        public const string Appname = "Alarmmonitor";
    }
}
