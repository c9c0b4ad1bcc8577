namespace Alarmmonitor.Class.Alarm
{
    /// <summary>Field separator of the CSV lines the data files use.</summary>
    public static class FormatEntry
    {
        public const string Delimiter = ";";
    }
}
