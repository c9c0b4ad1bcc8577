using System;
using System.Collections.Generic;
using System.Linq;

namespace Alarmmonitor.Class.Alarm
{
    /// <summary>Ein Schweregrad eines Alarms; die ID ist die Stufe im Callout (0 = niedrigste).</summary>
    public class SeverityInfo
    {
        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Short { get; set; } = string.Empty;
        /// <summary>Mit Sondersignal.</summary>
        public bool Sosi { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>Die Schweregrade, in der Reihenfolge ihrer ID (Index = ID).</summary>
    public static class Severity
    {
        public static readonly SeverityInfo P0 = new() { ID = 0, Name = "Information", Short = "P0" };
        public static readonly SeverityInfo P1 = new() { ID = 1, Name = "Alarm mit Sondersignal", Short = "P1", Sosi = true };
        public static readonly SeverityInfo P2 = new() { ID = 2, Name = "Alarm ohne Sondersignal", Short = "P2" };

        public static readonly List<SeverityInfo> All = new() { P0, P1, P2 };

        /// <summary>Sucht nach ID, Kurzname oder Name; Unbekanntes ergibt die niedrigste Stufe.</summary>
        public static SeverityInfo GetSeverity(string? value)
        {
            value = (value ?? string.Empty).Trim();
            return All.FirstOrDefault(s => s.ID.ToString() == value
                                           || string.Equals(s.Short, value, StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase))
                   ?? All[0];
        }
    }
}
