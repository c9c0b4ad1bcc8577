namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Woher die Kacheln der Grundkarte kommen: eine Adresse mit {z}/{x}/{y} (http(s) oder Datei)
    /// oder ein Ordner mit z/x/y.png. Die Einstellung MapTileType ist diese Adresse; "OSM" (Vorgabe)
    /// steht für den OpenStreetMap-Kachelserver.
    /// </summary>
    public sealed record MapTileSource(string Adresse)
    {
        public static MapTileSource Street =>
            new(string.IsNullOrWhiteSpace(Settings.MapTileType) || Settings.MapTileType == Strings.Settings_tileServer_OSM
                ? "https://tile.openstreetmap.org/{z}/{x}/{y}.png"
                : Settings.MapTileType);
    }
}
