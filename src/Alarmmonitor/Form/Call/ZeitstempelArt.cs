using Alarmmonitor.Class.Call;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Arten der Zeitstempel, die die Einsatzliste anzeigt.
    /// </summary>
    public static class ZeitstempelArt
    {
        public const string Zugeteilt = CallStamps.Zuteilung;
        public const string Alarmiert = CallStamps.Alarmierung;
        public const string Eroeffnet = "eröffnet";
    }
}
