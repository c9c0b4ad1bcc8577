using Alarmmonitor.Class.Alarm;

namespace AlarmJobs
{
    /// <summary>DIVERA-Alarm mit freiem Text aus dem Sendefenster (FrmSend).</summary>
    internal static class RcX
    {
        public static Task<bool> A(DIVERAAlarm alarm, string text) => DiveraDispatcher.SendMessageAsync(alarm._acceskey, text);
    }
}
