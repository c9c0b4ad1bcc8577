using System;

namespace AlarmJobs
{
    /// <summary>An alarm action that a calendar event fires at its time (set by ScreenCalendar).</summary>
    internal sealed class W
    {
        /// <summary>Name of the alarm action.</summary>
        public string qaj = string.Empty;
        /// <summary>When it fires.</summary>
        public DateTime A;
        /// <summary>UUID of the calendar event.</summary>
        public string? a;
        /// <summary>Fired.</summary>
        public bool qak;
    }
}
