namespace Alarmmonitor.Class.Maps
{
    /// <summary>Farben der amtlichen Grenzen (wie KartenZeichnung.ZeichneGebiet sie zeichnet).</summary>
    public static class Farben
    {
        /// <summary>Gemeinde: lila.</summary>
        public const string Gebiet = "#AB47BC";

        /// <summary>Ortsteil: blau.</summary>
        public const string Ortsteil = "#42A5F5";
    }
}
