using System.Collections.Generic;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>Ein Punkt für die Kartenbilder: Position in WGS84 und Beschriftung.</summary>
    public record MapPoint(double Latitude, double Longitude, string Label);

    /// <summary>
    /// Was StaticMapRenderer zeichnen soll: Bildgröße, Marker und optional die Route von Start
    /// nach Destination mit Infobox.
    /// </summary>
    public class MapRenderRequest
    {
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>Der Renderer arbeitet auf Width x Height mal diesem Faktor und verkleinert danach.</summary>
        public int SupersampleFactor { get; set; } = 1;

        public List<MapPoint> Marker { get; } = new();

        public MapPoint? Start { get; set; }
        public MapPoint? Destination { get; set; }
        public bool ShowRoute { get; set; }
        public bool ShowInfoBox { get; set; }
    }
}
