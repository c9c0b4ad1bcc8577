namespace Alarmmonitor.Class.AlarmActions
{
    public static class LanguageClass
    {
        /// <summary>The text, or an empty string for null.</summary>
        public static string NonNull(string? text) => text ?? string.Empty;
    }
}
