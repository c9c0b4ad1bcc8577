namespace Alarmmonitor.Form.Alarm
{
    public partial class FormCallout
    {
        /// <summary>
        /// Die Texte dieses Fensters nach Schluessel ("FormCallout.AllCalls", …). Als Typ im
        /// Fenster verdeckt er den Namensraum Localization nur hier.
        /// </summary>
        private static class Localization
        {
            public static string txt(string key) => Alarmmonitor.Class.Maps.LanguageManager.T(key);
        }
    }
}
