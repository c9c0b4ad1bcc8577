/*
 * Loads the contact groups from a semicolon-separated file into the shared GroupsOnMonitorList,
 * writes them back, and derives MonitorGroup.MonitorGroupsList from the groups flagged for the
 * monitor. ReadCsv gives a GUID to each row that lacks one, and WriteIfGuidsAdded saves those
 * GUIDs only when EnsureGuid has set the shared _guidsAdded flag. Both ReadCsv and Write end by
 * rebuilding the monitor groups, so the monitor list follows the group list after every load or
 * save.
 */
using System.Globalization;
using System.Text;
using Alarmmonitor.Class;

namespace Alarmmonitor
{
    /// <summary>
    /// Eine Kontaktgruppe (z. B. Löschzug, Atemschutz). Gruppen mit _ShowOnMonitor erscheinen mit
    /// ihrer Verfügbarkeit auf dem Monitor (MonitorGroup). Gespeichert in data/GroupsOnMonitor.csv:
    /// Name;Kurzname;AufMonitor;InSds;Guid;Geändert(UTC, ISO 8601).
    /// </summary>
    public class GroupsOnMonitor
    {
        public string _GroupName = "";
        public string _GroupNameShort = "";
        public bool _ShowOnMonitor = true;
        public bool _InSds = true;
        public string _Guid = "";
        public DateTime? _ModifiedUtc;

        /// <summary>
        /// Shared list read by all lookups and by BuildMonitorGroups. ReadCsv empties it and fills
        /// it again.
        /// </summary>
        public static List<GroupsOnMonitor> GroupsOnMonitorList = new();

        /// <summary>
        /// A relative path, so it resolves against the process's current working directory.
        /// </summary>
        const string CSV_FILE = "data/GroupsOnMonitor.csv";
        /// <summary>
        /// Set by EnsureGuid and cleared only after a successful Write. If a write fails, the flag
        /// stays set and the next WriteIfGuidsAdded tries again.
        /// </summary>
        private static bool _guidsAdded;

        public override string ToString() => _GroupName;

        public static string NewGuid() => Guid.NewGuid().ToString();

        /// <summary>
        /// The argument is trimmed and matched case-insensitively against the stored GUID. With
        /// duplicates, the first entry in the list wins.
        /// </summary>
        public static GroupsOnMonitor? ByGuid(string? guid) =>
            string.IsNullOrWhiteSpace(guid) ? null
                : GroupsOnMonitorList.FirstOrDefault(g => string.Equals(g._Guid, guid.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Both sides are trimmed and compared case-insensitively, so " lz1 " finds "LZ1".
        /// </summary>
        public static GroupsOnMonitor? ByName(string? name) =>
            string.IsNullOrWhiteSpace(name) ? null
                : GroupsOnMonitorList.FirstOrDefault(g => string.Equals(g._GroupName?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Gibt die GUID der Gruppe zurück und vergibt eine, wenn sie fehlt (gespeichert mit WriteIfGuidsAdded).</summary>
        public static string EnsureGuid(GroupsOnMonitor group)
        {
            // A GUID that is only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(group._Guid))
            {
                group._Guid = NewGuid();
                _guidsAdded = true;
            }
            return group._Guid;
        }

        public static void WriteIfGuidsAdded()
        {
            if (_guidsAdded) Write();
        }

        public static void ReadCsv()
        {
            // The list is cleared before reading. If reading fails, the error is logged and the
            // list holds only the rows added so far.
            GroupsOnMonitorList.Clear();
            try
            {
                if (File.Exists(CSV_FILE))
                {
                    foreach (string line in File.ReadAllLines(CSV_FILE, Encoding.UTF8))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Missing trailing fields keep the field defaults. For example,
                        // "Löschzug;LZ" gives a group shown on the monitor and included in SDS,
                        // with a fresh GUID.
                        string[] p = line.Split(';');
                        var g = new GroupsOnMonitor { _GroupName = p[0].Trim() };
                        if (p.Length > 1) g._GroupNameShort = p[1].Trim();
                        // bool.TryParse ignores case, so the "True"/"False" that Write produces
                        // reads back. Unparsable text leaves the default true.
                        if (p.Length > 2 && bool.TryParse(p[2], out bool show)) g._ShowOnMonitor = show;
                        if (p.Length > 3 && bool.TryParse(p[3], out bool sds)) g._InSds = sds;
                        if (p.Length > 4) g._Guid = p[4].Trim();
                        // RoundtripKind keeps the UTC kind carried by the "o" format that Write
                        // uses.
                        if (p.Length > 5 && DateTime.TryParse(p[5], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var mod)) g._ModifiedUtc = mod;
                        if (string.IsNullOrWhiteSpace(g._Guid)) EnsureGuid(g);
                        GroupsOnMonitorList.Add(g);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddLine("GroupsOnMonitor.ReadCsv: " + ex, Log.Mode.most);
            }
            // Saves the newly assigned GUIDs. Write rebuilds the monitor groups itself, so in that
            // case they are built twice.
            WriteIfGuidsAdded();
            BuildMonitorGroups();
        }

        public static void Write()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(CSV_FILE))!);
                // The column order matches what ReadCsv expects. Semicolons inside names become
                // commas so they cannot shift the columns. A null modification time is written as
                // an empty field.
                File.WriteAllLines(CSV_FILE, GroupsOnMonitorList.Select(g => string.Join(";",
                    (g._GroupName ?? "").Replace(";", ","), (g._GroupNameShort ?? "").Replace(";", ","), g._ShowOnMonitor, g._InSds, g._Guid ?? "",
                    g._ModifiedUtc?.ToString("o", CultureInfo.InvariantCulture) ?? "")), Encoding.UTF8);
                _guidsAdded = false;
            }
            catch (Exception ex)
            {
                Log.AddLine("GroupsOnMonitor.Write: " + ex, Log.Mode.most);
            }
            // Runs even after a failed write, so the monitor still reflects the list in memory.
            BuildMonitorGroups();
        }

        /// <summary>Die Gruppen, die auf dem Monitor stehen, in der Reihenfolge der Liste.</summary>
        private static void BuildMonitorGroups()
        {
            // An existing MonitorGroup with the same name is reused and keeps its state. New names
            // get a new object. Hidden or removed groups drop out, and the order follows
            // GroupsOnMonitorList.
            MonitorGroup.MonitorGroupsList = GroupsOnMonitorList.Where(g => g._ShowOnMonitor)
                .Select(g => MonitorGroup.MonitorGroupsList.FirstOrDefault(m => m._Name == g._GroupName) ?? new MonitorGroup { _Name = g._GroupName })
                .ToList();
            foreach (var mg in MonitorGroup.MonitorGroupsList)
            {
                // Each name comes from a group in the list, so the lookup finds a group.
                var g = ByName(mg._Name)!;
                // An empty short name falls back to the full name.
                mg._NameShort = string.IsNullOrWhiteSpace(g._GroupNameShort) ? g._GroupName : g._GroupNameShort;
                mg.InSds = g._InSds;
            }
            MonitorGroup.RecountTotals();
        }
    }
}
