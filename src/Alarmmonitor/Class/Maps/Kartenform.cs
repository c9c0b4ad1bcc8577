/*
 * Defines map records that each carry an Id, a change stamp and a deletion flag: shapes made of
 * points with styling and optional expiry, and saved map views with layer switches and
 * hidden-entry lists. A container bundles markers, shapes and views. Display text is recomputed on
 * read and left out of JSON. Each Kopie replaces its record's lists so a copy's lists are
 * independent of the original's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.Maps
{
    public static class Kartenformart
    {
        public const string Kreis = "Kreis";
        public const string Rechteck = "Rechteck";
        public const string Linie = "Linie";
        public const string Flaeche = "Fläche";
        public const string Ausbreitung = "Ausbreitung";
        public const string Grenze = "Grenze";

        /// <summary>
        /// Built from the string table once, when the class is first used; the literal constants
        /// above are separate values.
        /// </summary>
        public static readonly string[] Alle =
        [
            global::Localization.StringTable.ShapeKind1(),
            global::Localization.StringTable.ShapeKind2(),
            global::Localization.StringTable.ShapeKind3(),
            global::Localization.StringTable.ShapeKind4(),
            global::Localization.StringTable.ShapeKind5(),
            global::Localization.StringTable.ShapeKind6()
        ];
    }

    public class Kartenform : IKartenDatensatz
    {
        public string Id { get; set; } = Guid.NewGuid().ToString(global::Localization.StringTable.GuidFormat());
        public string Name { get; set; } = global::Localization.StringTable.GetCachedString20();
        /// <summary>
        /// Starts as the same table string as the first entry of Kartenformart.Alle.
        /// </summary>
        public string Art { get; set; } = global::Localization.StringTable.ShapeKind1();
        public List<Kartenpunkt> Punkte { get; set; } = [];
        public double RadiusMeter { get; set; }
        public double RichtungGrad { get; set; }
        public double OeffnungGrad { get; set; } = 60;
        public string Farbe { get; set; } = global::Localization.StringTable.DefaultShapeColor();
        public double Deckkraft { get; set; } = 0.25;
        public double Linienstaerke { get; set; } = 3;
        public string Einsatznummer { get; set; }
        public DateTime? GueltigBis { get; set; }

        /// <summary>
        /// A shape without GueltigBis never expires. Otherwise it is valid only while the expiry
        /// lies after DateTime.Now, which is local time. GueltigBis is compared as-is, with no
        /// time-zone conversion.
        /// </summary>
        [JsonIgnore]
        public bool Gilt =>
            GueltigBis == null || GueltigBis.Value > DateTime.Now;

        public string Beschreibung { get; set; } = global::Localization.StringTable.GetCachedString20();
        public DateTime GeaendertUtc { get; set; } = DateTime.UtcNow;
        public string GeaendertVon { get; set; } = global::Localization.StringTable.GetCachedString20();
        public bool Geloescht { get; set; }

        [JsonIgnore]
        public string Anzeige
        {
            get
            {
                // The shape kind stands in for a blank name. The operation number and expiry parts
                // are dropped when unset. The expired suffix appears only when GueltigBis is set
                // and has passed.
                string n = string.IsNullOrWhiteSpace(Name) ? Art : Name;
                string e = string.IsNullOrWhiteSpace(Einsatznummer)
                    ? global::Localization.StringTable.GetCachedString20()
                    : global::Localization.StringTable.OperationNumberPrefix() + Einsatznummer;
                string g = GueltigBis == null
                    ? global::Localization.StringTable.GetCachedString20()
                    : global::Localization.StringTable.ValidUntilPrefix() + GueltigBis.Value.ToString(global::Localization.StringTable.ValidUntilFormat());

                return n + e + g + (Gilt ? global::Localization.StringTable.GetCachedString20() : global::Localization.StringTable.ExpiredSuffix());
            }
        }

        public Kartenpunkt? Mittelpunkt()
        {
            // Returns the plain mean of the latitudes and of the longitudes, so points (50, 8) and
            // (52, 10) give (51, 9). A null or empty list gives null.
            return Punkte == null || Punkte.Count == 0
                ? null
                : new Kartenpunkt(
                    Punkte.Average(d => d.Lat),
                    Punkte.Average(d => d.Lon));
        }

        public Kartenform Kopie()
        {
            // MemberwiseClone copies the Punkte reference too, so it is replaced by a new list of
            // new points built from each Lat and Lon. Unlike Mittelpunkt, this needs a non-null
            // Punkte, since Select throws on null.
            Kartenform k = (Kartenform)MemberwiseClone();
            k.Punkte = Punkte.Select(d => new Kartenpunkt(d.Lat, d.Lon)).ToList();
            return k;
        }
    }

    public class Kartenansicht : IKartenDatensatz
    {
        public string Id { get; set; } = Guid.NewGuid().ToString(global::Localization.StringTable.GuidFormat());
        public string Name { get; set; } = global::Localization.StringTable.GetCachedString20();
        public bool EbeneEinsaetze { get; set; } = true;
        public bool EbeneAlarme { get; set; } = true;
        public bool EbeneEinsatzmittel { get; set; } = true;
        public bool EbeneMarker { get; set; } = true;
        public bool EbeneFormen { get; set; } = true;
        public bool Beschriftungen { get; set; } = true;
        public List<string> VersteckteEinsaetze { get; set; } = [];
        public List<string> VersteckteMarker { get; set; } = [];
        public List<string> VersteckteGruppen { get; set; } = [];
        public double Lat { get; set; }
        public double Lon { get; set; }
        public int Zoom { get; set; } = 13;
        public string Kartentyp { get; set; } = global::Localization.StringTable.DefaultMapType();
        public DateTime GeaendertUtc { get; set; } = DateTime.UtcNow;
        public string GeaendertVon { get; set; } = global::Localization.StringTable.GetCachedString20();
        public bool Geloescht { get; set; }

        [JsonIgnore]
        public string Anzeige =>
            string.IsNullOrWhiteSpace(Name)
                ? global::Localization.StringTable.UnnamedLabel()
                : Name;

        /// <summary>
        /// Picks between two table strings only by whether Id is null or empty. A new view always
        /// has a generated Id, so the first branch needs Id to be cleared or deserialized as empty.
        /// </summary>
        [JsonIgnore]
        public string Zeichen =>
            string.IsNullOrEmpty(Id)
                ? global::Localization.StringTable.TextAt969()
                : global::Localization.StringTable.GetCachedString342();

        public Kartenansicht Kopie()
        {
            Kartenansicht k = (Kartenansicht)MemberwiseClone();
            // New lists with the same strings, so hiding or showing entries on the copy leaves the
            // original view unchanged.
            k.VersteckteEinsaetze = [.. VersteckteEinsaetze];
            k.VersteckteMarker = [.. VersteckteMarker];
            k.VersteckteGruppen = [.. VersteckteGruppen];
            return k;
        }
    }

    /// <summary>
    /// Bundles the three record lists in one object, each starting empty rather than null.
    /// </summary>
    public class LagekarteInhalt
    {
        public List<Kartenmarker> Marker { get; set; } = [];
        public List<Kartenform> Formen { get; set; } = [];
        public List<Kartenansicht> Ansichten { get; set; } = [];
    }
}
