/*
 * Plain holder for an incident address: municipality, district, street, house number, object and
 * optional coordinates.
 */
namespace Alarmmonitor.Form.Call
{
    public class AddressData
    {
        public string? Gemeinde { get; set; } = null;
        public string? Ortsteil { get; set; } = null;
        public string? Straße { get; set; } = null;
        public string? Hausnummer { get; set; } = null;
        public string? Objekt { get; set; } = null;
        public double? Lat { get; set; }
        public double? Lng { get; set; }
    }
}
