/*
 * Describes a map marker at a latitude/longitude position, with symbol, colour, group and attached
 * documents. Like the other map records, it carries a change stamp and a deletion flag. Display
 * name and coordinate text are computed on read and skipped by JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.Maps
{
    public class Kartenmarker : IKartenDatensatz
    {
        public string Id { get; set; } = Guid.NewGuid().ToString(global::Localization.StringTable.GuidFormat());
        public string Name { get; set; } = global::Localization.StringTable.GetCachedString20();
        public string Beschreibung { get; set; } = global::Localization.StringTable.GetCachedString20();
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string Symbol { get; set; } = global::Localization.StringTable.DefaultMarkerSymbol();
        public string Farbe { get; set; } = global::Localization.StringTable.GetCachedString20();
        public string Gruppe { get; set; } = global::Localization.StringTable.GetCachedString20();
        public List<Kartendokument> Dokumente { get; set; } = [];
        public DateTime GeaendertUtc { get; set; } = DateTime.UtcNow;
        public string GeaendertVon { get; set; } = global::Localization.StringTable.GetCachedString20();
        public bool Geloescht { get; set; }

        [JsonIgnore]
        public string Anzeige =>
            string.IsNullOrWhiteSpace(Name)
                ? global::Localization.StringTable.UnnamedLabel()
                : Name;

        [JsonIgnore]
        public string KoordinatenText =>
            Lat.ToString(global::Localization.StringTable.CoordinateFormat())
            + global::Localization.StringTable.GetCachedString59()
            + Lon.ToString(global::Localization.StringTable.CoordinateFormat());

        public Kartenmarker Kopie()
        {
            // Shallow copy only. The copy shares the Dokumente list and its Kartendokument objects
            // with the original, so changes to documents on one show on the other.
            return (Kartenmarker)MemberwiseClone();
        }
    }
}
