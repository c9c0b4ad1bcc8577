/*
 * Carries the data of one trigger event from the code that raises it to TriggerEngine and on to
 * each alarm action. It holds status, vehicle, texts, sender, TETRA identity, level reading, call
 * details, position, group, emergency and birthday data. Several string properties start from
 * StringTable.GetCachedString20() rather than null. The nullable position, level and date fields
 * stay null until a source sets them, and Copy gives a duplicate that can be changed on its own.
 */
using System;
using Localization;

namespace Alarmmonitor.Class.Trigger
{
    public class TriggerContext
    {
        public string Status { get; set; }
        public string Vehicle { get; set; }
        public string VehicleStatus { get; set; }
        public string AlarmText { get; set; }
        public string SdsText { get; set; }
        public string SenderName { get; set; }

        public bool MonitorStart { get; set; }
        public bool IsTetra { get; set; }
        /// <summary>
        /// Defaults to 0 here, while TriggerEngine.Execute passes -1 only when no context exists at
        /// all.
        /// </summary>
        public int Issi { get; set; }
        public string SourceDevice { get; set; } = StringTable.GetCachedString20();

        public bool IgnorePermissions { get; set; }
        /// <summary>
        /// Passed with IgnorePermissions to AlarmAction.Evaluate; a missing context counts as not
        /// allowed.
        /// </summary>
        public bool IsAllowed { get; set; }
        public string PegelName { get; set; }
        public double? PegelValue { get; set; }
        public string UsbInput { get; set; }
        public string CallNumber { get; set; } = StringTable.GetCachedString20();
        public string CallName { get; set; } = StringTable.GetCachedString20();
        public string CallDirection { get; set; } = StringTable.GetCachedString20();
        public int CallSeconds { get; set; }

        public double? Lat { get; set; }
        public double? Lng { get; set; }
        public DateTime? PositionTime { get; set; }
        public int? SpeedKmh { get; set; }
        public double? Direction { get; set; }
        public double? PositionAccuracy { get; set; }

        public string Group { get; set; } = StringTable.GetCachedString20();

        public DateTime? EmergencySince { get; set; }
        public string EmergencyInfo { get; set; } = StringTable.GetCachedString20();
        public DateTime? Birthday { get; set; }
        public int? Age { get; set; }
        public string BirthdayName { get; set; } = StringTable.GetCachedString20();

        public TriggerContext Copy()
        {
            // MemberwiseClone copies each field; strings are immutable and the other members are
            // value types, so no property is shared with the original.
            return (TriggerContext)MemberwiseClone();
        }
    }
}
