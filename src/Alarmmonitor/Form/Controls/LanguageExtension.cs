namespace Alarmmonitor.Form.Controls
{
    /// <summary>Fenstertexte nach Schlüssel; dieselben wie <see cref="Alarmmonitor.Class.Maps.LanguageManager"/>.</summary>
    public static class LanguageExtension
    {
        public static string Get(string key) => Alarmmonitor.Class.Maps.LanguageManager.T(key);
    }
}
