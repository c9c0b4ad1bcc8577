namespace Alarmmonitor.Class.UpdateChecker
{
    /// <summary>Kind of a subscriber response to an alarm (AlarmResponseData.Typ, info column of the list).</summary>
    public static class ResponseType
    {
        public const string Alarm = "Alarm";
        public const string DeAlarm = "DeAlarm";
    }
}
