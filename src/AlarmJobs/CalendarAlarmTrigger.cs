using System;

namespace AlarmJobs
{
    /// <summary>An alarm action that a calendar event fires at its time (set by ScreenCalendar).</summary>
    internal sealed class CalendarAlarmTrigger
    {
        /// <summary>Name of the alarm action.</summary>
        public string ActionName = string.Empty;
        /// <summary>When it fires.</summary>
        public DateTime Time;
        /// <summary>UUID of the calendar event.</summary>
        public string? EventUid;
        /// <summary>Fired.</summary>
        public bool Fired;
    }
}
