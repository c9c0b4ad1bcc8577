namespace Alarmmonitor.Class.Call
{
    /// <summary>
    /// Arten der Zeitstempel, die ein Einsatz für seine Einsatzmittel führt.
    /// </summary>
    public static class CallStamps
    {
        public const string Zuteilung = "zugeteilt";
        public const string Alarmierung = "alarmiert";
        public const string Entbinden = "entbunden";
    }
}
