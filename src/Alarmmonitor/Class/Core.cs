namespace Alarmmonitor.Class
{
    /// <summary>Feste Werte, die die Einstellungen beim Laden und Speichern brauchen.</summary>
    public static class Core
    {
        public const string SettingsPath = "data/Settings.xml";
        /// <summary>Trennt die Listen in der Settings.xml; LoadXML zerlegt sie an '|'.</summary>
        public const string Separator2 = "|";
        public const string DefaultBrivoZaAlarmTitle = "Alarm";
    }
}
