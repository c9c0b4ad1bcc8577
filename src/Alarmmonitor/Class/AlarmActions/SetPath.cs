/*
 * Holds the relative location of the trigger rules file, resolved against the working directory.
 */
namespace Alarmmonitor.Class.AlarmActions
{
    /// <summary>Die Datei der Trigger-Regeln.</summary>
    public static class SetPath
    {
        public static readonly string SettingsAlarmTrigger = Path.Combine("data", "Trigger.json");
    }
}
