namespace Alarmmonitor.Class
{
    /// <summary>
    /// Duty rotation of the crews (the "dienstplan.xml" that the stations synchronise). The first
    /// commit ships neither the file's reader nor its format, so there is no assignment to show.
    /// </summary>
    public static class DutyRotationData
    {
        /// <summary>Shows the crew assigned by the duty rotation at alarm time; without a duty plan nothing.</summary>
        public static void UpdateDutyRotationAssignedDisplay()
        {
        }
    }
}
