using System.Globalization;

namespace Alarmmonitor.Class.Fuenfton
{
    /// <summary>
    /// Die aktuelle Sprache der Oberfläche (zweistelliger Code).
    /// </summary>
    public static class LocalizationService
    {
        public static string CurrentLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    }
}
