using Alarmmonitor.Class.Trigger;

namespace Alarmmonitor.Class.AlarmActions
{
    /// <summary>
    /// Runs the triggers with a week schedule (UseWeekSchedule, the chosen weekdays,
    /// WeekScheduleTime "HH:mm") once on each chosen day at that time; LastWeekScheduleRun,
    /// saved with the triggers, keeps a day from running twice.
    /// </summary>
    public static class ScheduledJobs
    {
        public static async Task Run()
        {
            while (true)
            {
                DateTime now = DateTime.Now;
                foreach (TriggerItem trigger in TriggerManager.TriggerList.ToArray())
                {
                    if (!trigger.Enabled || !trigger.UseWeekSchedule || !IsScheduledOn(trigger, now.DayOfWeek)) continue;
                    // The minute of the time is the window; the loop checks twice a minute.
                    if (!TimeSpan.TryParse(trigger.WeekScheduleTime, out TimeSpan time)
                        || now.TimeOfDay < time || now.TimeOfDay >= time + TimeSpan.FromMinutes(1)
                        || trigger.LastWeekScheduleRun.Date == now.Date) continue;
                    trigger.LastWeekScheduleRun = now;
                    try { TriggerManager.Save(); } catch (Exception ex) { Log.AddLine("ScheduledJobs: " + ex.Message, Log.Mode.most); }
                    await TriggerEngine.Execute(trigger, new TriggerContext());
                }
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        }

        private static bool IsScheduledOn(TriggerItem trigger, DayOfWeek day) => day switch
        {
            DayOfWeek.Monday => trigger.Monday,
            DayOfWeek.Tuesday => trigger.Tuesday,
            DayOfWeek.Wednesday => trigger.Wednesday,
            DayOfWeek.Thursday => trigger.Thursday,
            DayOfWeek.Friday => trigger.Friday,
            DayOfWeek.Saturday => trigger.Saturday,
            _ => trigger.Sunday,
        };
    }
}
