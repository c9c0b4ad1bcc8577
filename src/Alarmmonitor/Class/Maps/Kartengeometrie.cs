/*
 * Spherical-earth calculations for map shapes: great-circle distance, bearing, destination point,
 * path length and approximate area, plus the unit-formatted texts built from them. Umriss turns a
 * stored shape (circle, spread cone, rectangle or point list) into the polygon or polyline that is
 * drawn and measured. MasseKurz and MasseText combine Umriss with Laenge or Flaeche to label
 * shapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Geometrie auf der Kugel für Kartenformen: Entfernung, Peilung, Umriss, Länge, Fläche und
    /// deren Texte.
    /// </summary>
    public static class Kartengeometrie
    {
        /// <summary>
        /// Mean earth radius in metres, used by every distance, destination and area calculation.
        /// </summary>
        private const double Erdradius = 6371000;

        private static double Rad(double grad) => grad * Math.PI / 180;

        /// <summary>Großkreisentfernung in Metern.</summary>
        public static double Entfernung(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = Rad(lat2 - lat1);
            double dLon = Rad(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                       + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Haversine formula. Min(1) keeps rounding error from pushing the value above 1, where
            // Asin would return NaN.
            return 2 * Erdradius * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        public static double Entfernung(Kartenpunkt a, Kartenpunkt b) => Entfernung(a.Lat, a.Lon, b.Lat, b.Lon);

        /// <summary>Anfangspeilung von Punkt 1 zu Punkt 2 in Grad (0 = Nord, im Uhrzeigersinn, 0..360).</summary>
        public static double Peilung(double lat1, double lon1, double lat2, double lon2)
        {
            double dLon = Rad(lon2 - lon1);
            double y = Math.Sin(dLon) * Math.Cos(Rad(lat2));
            double x = Math.Cos(Rad(lat1)) * Math.Sin(Rad(lat2)) - Math.Sin(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Cos(dLon);
            // Atan2 yields -180..180°, and adding 360 then taking the remainder maps this to
            // 0..360. For example, a result of -90° becomes 270°, which is west.
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        /// <summary>Der Punkt in gegebener Entfernung und Richtung.</summary>
        public static Kartenpunkt Ziel(Kartenpunkt start, double richtungGrad, double meter)
        {
            // Angular distance in radians along the great circle.
            double d = meter / Erdradius;
            double r = Rad(richtungGrad);
            double lat1 = Rad(start.Lat);
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(r));
            double lon2 = Rad(start.Lon) + Math.Atan2(Math.Sin(r) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
            return new Kartenpunkt(lat2 * 180 / Math.PI, lon2 * 180 / Math.PI);
        }

        /// <summary>Summe der Teilstrecken einer Punktfolge in Metern.</summary>
        public static double Laenge(IReadOnlyList<Kartenpunkt> punkte)
        {
            double summe = 0;
            // Open path with no closing segment. Zero or one point gives 0.
            for (int i = 1; i < punkte.Count; i++) summe += Entfernung(punkte[i - 1], punkte[i]);
            return summe;
        }

        /// <summary>Linien sind offen, alle anderen Formen sind Flächen.</summary>
        public static bool IstFlaeche(Kartenform form) => form.Art != Kartenformart.Linie;

        /// <summary>
        /// Die zu zeichnenden Punkte: Kreis und Ausbreitung (Kegel mit Öffnung um die Richtung) aus
        /// Mittelpunkt und Radius, Rechteck aus zwei Gegenecken, sonst die gespeicherten Punkte.
        /// </summary>
        public static List<Kartenpunkt> Umriss(Kartenform form)
        {
            List<Kartenpunkt> punkte = form.Punkte ?? new List<Kartenpunkt>();
            if (punkte.Count == 0) return new List<Kartenpunkt>();
            // A spread with an opening of 360° or more is drawn as a full circle.
            bool kegel = form.Art == Kartenformart.Ausbreitung && form.OeffnungGrad < 360;
            if (form.Art == Kartenformart.Kreis || form.Art == Kartenformart.Ausbreitung)
            {
                // With no radius there is nothing to draw, so the result is empty.
                if (form.RadiusMeter <= 0) return new List<Kartenpunkt>();
                // Example: direction 90°, opening 60° gives a start of 60°, an arc of 60° and
                // max(4, 12) = 12 steps of 5°.
                double von = kegel ? form.RichtungGrad - form.OeffnungGrad / 2 : 0;
                double bogen = kegel ? form.OeffnungGrad : 360;
                // Roughly one point per 5° of arc, but at least 4 steps. A 10° opening therefore
                // gets 4 steps of 2.5°. A full circle gets 72 steps, and its last point repeats
                // the first.
                int schritte = Math.Max(4, (int)Math.Ceiling(bogen / 5));
                var umriss = new List<Kartenpunkt>();
                // A cone starts at the centre, so the outline runs apex, arc, and back to the
                // apex.
                if (kegel) umriss.Add(punkte[0]);
                for (int i = 0; i <= schritte; i++) umriss.Add(Ziel(punkte[0], von + bogen * i / schritte, form.RadiusMeter));
                return umriss;
            }
            if (form.Art == Kartenformart.Rechteck && punkte.Count >= 2)
            {
                Kartenpunkt a = punkte[0], b = punkte[1];
                // The two stored points are opposite corners. The other two corners follow lines
                // of latitude and longitude, and the four are listed in order around the
                // rectangle.
                return [a, new Kartenpunkt(a.Lat, b.Lon), b, new Kartenpunkt(b.Lat, a.Lon)];
            }
            // Lines, other polygons and rectangles with fewer than two points return the stored
            // list itself.
            return punkte;
        }

        /// <summary>Fläche eines geschlossenen Umrisses in m² (lokal eben genähert).</summary>
        public static double Flaeche(IReadOnlyList<Kartenpunkt> ring)
        {
            if (ring.Count < 3) return 0;
            // Projects onto a plane around the mean latitude, scaling longitude by its cosine,
            // then applies the shoelace formula. The first point does not need to repeat, because
            // j pairs the last point with the first.
            double lat0 = Rad(ring.Average(p => p.Lat));
            double summe = 0;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                double xi = Rad(ring[i].Lon) * Math.Cos(lat0) * Erdradius, yi = Rad(ring[i].Lat) * Erdradius;
                double xj = Rad(ring[j].Lon) * Math.Cos(lat0) * Erdradius, yj = Rad(ring[j].Lat) * Erdradius;
                summe += xj * yi - xi * yj;
            }
            // The absolute value makes the result independent of the winding direction.
            return Math.Abs(summe) / 2;
        }

        /// <summary>
        /// Example: 850 gives "850 m", 2345 gives "2.35 km" and 12345 gives "12.3 km", with the
        /// decimal separator of the current culture.
        /// </summary>
        public static string EntfernungText(double meter) =>
            meter < 1000
                ? Math.Round(meter).ToString("0", CultureInfo.CurrentCulture) + " m"
                : (meter / 1000).ToString(meter < 10000 ? "0.00" : "0.0", CultureInfo.CurrentCulture) + " km";

        /// <summary>
        /// 1 ha = 10,000 m² and 1 km² = 1,000,000 m². For example, 25,000 m² gives "2.5 ha".
        /// </summary>
        public static string FlaecheText(double qm) =>
            qm < 10000
                ? qm.ToString("0", CultureInfo.CurrentCulture) + " m²"
                : qm < 1000000
                    ? (qm / 10000).ToString("0.0", CultureInfo.CurrentCulture) + " ha"
                    : (qm / 1000000).ToString("0.00", CultureInfo.CurrentCulture) + " km²";

        /// <summary>Kurzes Maß für die Beschriftung auf der Karte.</summary>
        public static string MasseKurz(Kartenform form)
        {
            if (form.Art == Kartenformart.Kreis) return "r " + EntfernungText(form.RadiusMeter);
            if (form.Art == Kartenformart.Ausbreitung) return "r " + EntfernungText(form.RadiusMeter) + " · " + Math.Round(form.RichtungGrad) + "°";
            // Circle and spread are handled above. Other areas show their outline's area, and
            // lines show their length.
            return IstFlaeche(form) ? FlaecheText(Flaeche(Umriss(form))) : EntfernungText(Laenge(Umriss(form)));
        }

        /// <summary>Die Maße einer Form, zeilenweise, für den Bearbeiten-Dialog.</summary>
        public static string MasseText(Kartenform form)
        {
            List<Kartenpunkt> umriss = Umriss(form);
            if (!IstFlaeche(form)) return "Länge: " + EntfernungText(Laenge(umriss));
            string flaeche = "Fläche: " + FlaecheText(Flaeche(umriss));
            if (form.Art == Kartenformart.Kreis)
                return "Radius: " + EntfernungText(form.RadiusMeter) + "\nUmfang: " + EntfernungText(2 * Math.PI * form.RadiusMeter) + "\n" + flaeche;
            if (form.Art == Kartenformart.Ausbreitung)
                return "Radius: " + EntfernungText(form.RadiusMeter) + "\nRichtung: " + Math.Round(form.RichtungGrad) + "°\nÖffnung: "
                       + Math.Round(form.OeffnungGrad) + "°\n" + flaeche;
            // The perimeter adds the closing segment from the last point back to the first. With
            // fewer than two points it is 0.
            return flaeche + "\nUmfang: " + EntfernungText(umriss.Count < 2 ? 0 : Laenge(umriss) + Entfernung(umriss[^1], umriss[0]));
        }
    }
}
