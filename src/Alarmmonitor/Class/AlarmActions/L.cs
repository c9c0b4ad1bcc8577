using Alarmmonitor.Global;

namespace Alarmmonitor.Class.AlarmActions
{
    /// <summary>Kurzform fuer die Texte der <see cref="TranslationSource"/>.</summary>
    public static class L
    {
        public static string Get(string key) => TranslationSource.Instance[key];
    }
}
