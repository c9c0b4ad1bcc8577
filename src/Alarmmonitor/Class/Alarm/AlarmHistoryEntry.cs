/*
 * Holds one history record: when a set of change lines was logged, and for which alarm.
 */
#nullable enable

namespace Alarmmonitor.Class.Alarm;

internal class AlarmHistoryEntry
{
    public DateTime Timestamp { get; set; }
    public Guid AlarmId { get; set; }
    public string Einsatznummer { get; set; } = "";
    public FullAlarmData.AlarmSource Source { get; set; }
    public List<string> Changes { get; set; } = new();
}
