/*
 * Holds one latitude and longitude pair, set through the properties or together through the
 * two-argument constructor.
 */
namespace Alarmmonitor.Class.Maps
{
    /// <summary>Ein Punkt auf der Karte.</summary>
    public class Kartenpunkt
    {
        public double Lat { get; set; }
        public double Lon { get; set; }

        public Kartenpunkt()
        {
        }

        public Kartenpunkt(double lat, double lon)
        {
            Lat = lat;
            Lon = lon;
        }
    }
}
