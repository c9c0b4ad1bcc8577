namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// Ablageorte des Netzwerks: data ist das Datenverzeichnis des Programms.
    /// </summary>
    public static class Params
    {
        public const string data = Settings.dataDir;
    }
}
