/*
 * Plain data holder for one response record: ISSI, name, type, source id, status and timestamp;
 * Typ starts as an empty string.
 */
using System;

namespace Alarmmonitor.Class.Alarm
{
    public class AlarmResponseData
    {
        public int Issi { get; set; }
        public string Name { get; set; }
        public string Typ { get; set; } = string.Empty;
        public string SourceId { get; set; }
        public string Status { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
