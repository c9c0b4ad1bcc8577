/*
 * Finds the administrative area that contains a coordinate by querying a web geoprocessing service
 * and testing the returned polygons against the point. HoleAsync checks two in-memory caches
 * first: found areas, which are matched by point-in-polygon, and keys of points whose lookup came
 * back empty. Only then does it fetch over the network, one request at a time and spaced by a
 * fixed pause. The result is a Gebiet that can test points itself and turn its largest ring into a
 * Kartenform for the map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Liest die Verwaltungsgrenzen aus einem amtlichen Open-Data-Portal.
    /// </summary>
    public static class Gebietsgrenzen
    {
        /// <summary>
        /// One shared client for every request, with a 20-second timeout and the application's user
        /// agent.
        /// </summary>
        private static readonly HttpClient Http = Bereit();

        private static HttpClient Bereit()
        {
            HttpClient c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd(AlarmJobs.UserAgentProvider.UserAgent);
            return c;
        }

        /// <summary>
        /// Schranke lets only one fetch run at a time, and ZuletztUm and Pause are read and written
        /// only while it is held, so requests start at least 1.1 seconds apart.
        /// </summary>
        private static readonly SemaphoreSlim Schranke = new SemaphoreSlim(1, 1);
        private static DateTime ZuletztUm = DateTime.MinValue;
        private static readonly TimeSpan Pause = TimeSpan.FromSeconds(1.1);

        /// <summary>Nachgeschlagene Gebiete laufen nicht ab, und leer gebliebene Anfragen werden
        /// nicht wiederholt.</summary>
        private static readonly List<Gebiet> Bestand = new List<Gebiet>();
        /// <summary>
        /// Keys built by Prüf for points that produced no area, so those points are not fetched
        /// again until Vergessen clears the set.
        /// </summary>
        private static readonly HashSet<string> Leer = new HashSet<string>();

        /// <summary>Der letzte Fehler, knapp, für die Oberfläche.</summary>
        public static string LetzterFehler { get; private set; } = "";

        /// <summary>Wird ohne Netzzugriff geliefert: ein Gebiet, das schon einmal nachgeschlagen
        /// wurde.</summary>
        public static Gebiet AusBestand(double lat, double lon, Stufe stufe)
        {
            lock (Bestand)
            {
                // Returns the first cached area of the requested level whose bounding box and
                // rings contain the point, or null.
                return Bestand.FirstOrDefault(g => g.Stufe == stufe && g.Enthaelt(lat, lon));
            }
        }

        /// <summary>
        /// Rounds to four decimals with invariant formatting, so nearby points share one
        /// negative-cache key, e.g. Gemeinde at 52.512345/13.404999 gives
        /// "Gemeinde/52.5123/13.4050".
        /// </summary>
        private static string Prüf(double lat, double lon, Stufe stufe)
            => $"{stufe}/{lat.ToString("F4", CultureInfo.InvariantCulture)}/" + lon.ToString("F4", CultureInfo.InvariantCulture);

        /// <summary>Das Gebiet, in dem ein Punkt liegt.</summary>
        public static async Task<Gebiet?> HoleAsync(double lat, double lon, Stufe stufe)
        {
            Gebiet? schon = AusBestand(lat, lon, stufe);
            if (schon != null) return schon;

            string prüf = Prüf(lat, lon, stufe);
            lock (Leer)
            {
                if (Leer.Contains(prüf)) return null;
            }
            // When the network is known to be offline, the method returns without adding the key
            // to Leer, so the lookup is tried again later.
            if (Alarmmonitor.Class.SendDataToWeb.Internet.KnownOffline())
                return null;

            await Schranke.WaitAsync();
            try
            {
                // Checked again after waiting, because another caller may have cached a matching
                // area while this one was blocked.
                Gebiet? k2 = AusBestand(lat, lon, stufe);
                if (k2 != null) return k2;

                TimeSpan warten = DateTime.UtcNow - ZuletztUm;
                if (warten < Pause) await Task.Delay(Pause - warten);
                ZuletztUm = DateTime.UtcNow;

                Gebiet? gefundenes = await AbrufenAsync(lat, lon, stufe);
                if (gefundenes == null)
                {
                    // Empty results, including areas with no usable name, are remembered so later
                    // calls for this key return at once.
                    lock (Leer) Leer.Add(prüf);
                    return null;
                }
                lock (Bestand)
                {
                    // Duplicates are detected by Schluessel and Stufe, because two different
                    // points can resolve to the same area.
                    if (!Bestand.Any(g => g.Schluessel == gefundenes.Schluessel && g.Stufe == gefundenes.Stufe))
                        Bestand.Add(gefundenes);
                }
                return gefundenes;
            }
            catch (Exception ex)
            {
                // Exceptions are not added to Leer, so a failed fetch is retried on the next call;
                // the log entry is passed a 15-minute span and a fixed id.
                LetzterFehler = ex.Message;
                Log.AddLine($"Gebietsgrenze nicht abgerufen: {ex.Message}", Log.Mode.most, Log.Type.error,
                    null, null, TimeSpan.FromMinutes(15), "GebietsgrenzenFehler");
                return null;
            }
            finally
            {
                // Released in finally so that an early return or an exception cannot leave the
                // semaphore held.
                Schranke.Release();
            }
        }

        /// <summary>
        /// Sent as the error-threshold query value: 10 for Gemeinde and 14 for Ortsteil.
        /// </summary>
        private static int EckenJe(Stufe stufe) => stufe == Stufe.Gemeinde ? 10 : 14;

        private static async Task<Gebiet?> AbrufenAsync(double lat, double lon, Stufe stufe)
        {
            // The bounding box is a single point given as lon,lat,lon,lat, and at most ten
            // features are requested.
            string link = "https://osgis.bkg.bund.de/geoproc/geoprocessing/api/collections/vg250_hg.vg250_gem/items?f=json&limit=10&bbox="
                + lon.ToString(CultureInfo.InvariantCulture) + ","
                + lat.ToString(CultureInfo.InvariantCulture) + ","
                + lon.ToString(CultureInfo.InvariantCulture) + ","
                + lat.ToString(CultureInfo.InvariantCulture) + "&error-threshold="
                + EckenJe(stufe).ToString() + "&error-metric=MAD";

            string text = await Http.GetStringAsync(link);
            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement wurzel = doc.RootElement;
            if (wurzel.ValueKind != JsonValueKind.Object || !wurzel.TryGetProperty("features", out JsonElement merkmale))
                return null;

            List<List<Kartenpunkt>> ringe = new List<List<Kartenpunkt>>();
            JsonElement treffer = default;
            if (merkmale.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement merkmal in merkmale.EnumerateArray())
                {
                    if (merkmal.ValueKind != JsonValueKind.Object || !merkmal.TryGetProperty("geometry", out JsonElement geo)) continue;
                    List<List<Kartenpunkt>> r = Geometrie(geo);
                    // A throwaway Gebiet with unlimited bounds is used here so that only the ring
                    // test decides. The first feature whose rings contain the point is taken.
                    if (r.Count == 0 || !new Gebiet { Ringe = r, MinLat = double.MinValue, MaxLat = double.MaxValue, MinLon = double.MinValue, MaxLon = double.MaxValue }.Enthaelt(lat, lon)) continue;
                    ringe = r;
                    treffer = merkmal;
                    break;
                }
            }
            if (ringe.Count == 0) return null;

            // The name is looked up first at the feature's top level, then in its properties under
            // a fallback list of keys that depends on the level.
            string name = Zeichenkette(treffer, "bezeichnung");
            JsonElement eigenschaften = treffer.TryGetProperty("properties", out JsonElement gefunden) ? gefunden : default;
            if (name.Length == 0 && eigenschaften.ValueKind == JsonValueKind.Object)
            {
                name = stufe == Stufe.Gemeinde
                    ? Zeichenkette(eigenschaften, "gen", "bez", "name", "gmdname")
                    : Zeichenkette(eigenschaften, "GMID", "gmdname", "gmd_name", "nbd", "name");
            }
            if (name.Length == 0) return null;

            string über = eigenschaften.ValueKind == JsonValueKind.Object
                ? stufe == Stufe.Gemeinde
                    ? Zeichenkette(eigenschaften, "gemname", "gen_name", "landkreis")
                    : Zeichenkette(eigenschaften, "gen", "bez", "name")
                : "";
            // A parent name that matches the area's own name, ignoring case, is dropped so that
            // Anzeige does not repeat it.
            if (string.Equals(über, name, StringComparison.CurrentCultureIgnoreCase)) über = "";

            List<Kartenpunkt> alle = ringe.SelectMany(r => r).ToList();
            // The bounding box spans the points of every ring, and Schluessel combines the
            // top-level ars and gid values, giving "/" when both are missing.
            return new Gebiet
            {
                Schluessel = Zeichenkette(treffer, "ars") + "/" + Zeichenkette(treffer, "gid"),
                Name = name,
                Uebergeordnet = über,
                Stufe = stufe,
                Ringe = ringe,
                MinLat = alle.Min(p => p.Lat),
                MaxLat = alle.Max(p => p.Lat),
                MinLon = alle.Min(p => p.Lon),
                MaxLon = alle.Max(p => p.Lon),
            };
        }

        /// <summary>
        /// Only strings and numbers yield text; a missing key, null or any other JSON kind yields
        /// "".
        /// </summary>
        private static string Zeichenkette(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out JsonElement wert)) return "";
            return wert.ValueKind switch
            {
                JsonValueKind.String => wert.GetString() ?? "",
                JsonValueKind.Number => wert.ToString(),
                _ => ""
            };
        }

        /// <summary>
        /// Tries the keys in order and returns the first non-empty value, or "" if none has one.
        /// </summary>
        private static string Zeichenkette(JsonElement element, params string[] namen)
        {
            foreach (string n in namen)
            {
                string t = Zeichenkette(element, n);
                if (t.Length > 0) return t;
            }
            return "";
        }

        /// <summary>
        /// For a Polygon each ring is added; for a MultiPolygon the rings of all parts are added to
        /// the same flat list. Any other geometry type yields an empty list.
        /// </summary>
        private static List<List<Kartenpunkt>> Geometrie(JsonElement merkmale)
        {
            var ergebnis = new List<List<Kartenpunkt>>();
            if (merkmale.ValueKind != JsonValueKind.Object || !merkmale.TryGetProperty("coordinates", out JsonElement koord))
                return ergebnis;

            string art = Zeichenkette(merkmale, "type");
            if (art == "Polygon")
            {
                foreach (JsonElement ring in koord.EnumerateArray()) Ring(ergebnis, ring);
            }
            else if (art == "MultiPolygon")
            {
                foreach (JsonElement teil in koord.EnumerateArray())
                {
                    foreach (JsonElement ring in teil.EnumerateArray()) Ring(ergebnis, ring);
                }
            }
            return ergebnis;
        }

        private static void Ring(List<List<Kartenpunkt>> ziel, JsonElement ring)
        {
            if (ring.ValueKind != JsonValueKind.Array) return;
            var punkte = new List<Kartenpunkt>();
            foreach (JsonElement paar in ring.EnumerateArray())
            {
                if (paar.ValueKind != JsonValueKind.Array || paar.GetArrayLength() < 2) continue;
                // GeoJSON positions are [lon, lat], so the order is swapped for Kartenpunkt(lat,
                // lon), and any third value is ignored.
                punkte.Add(new Kartenpunkt(paar[1].GetDouble(), paar[0].GetDouble()));
            }
            // Rings with fewer than three valid positions are dropped, because they cannot enclose
            // a point.
            if (punkte.Count >= 3) ziel.Add(punkte);
        }

        /// <summary>
        /// Clears both caches, so later calls fetch again, including for points that had returned
        /// nothing.
        /// </summary>
        public static void Vergessen()
        {
            lock (Bestand) Bestand.Clear();
            lock (Leer) Leer.Clear();
        }

        /// <summary>Eine Gemeinde oder ein Ortsteil.</summary>
        public sealed class Gebiet
        {
            public string Schluessel { get; init; } = "";
            public string Name { get; init; } = "";
            public string Uebergeordnet { get; init; } = "";
            public Stufe Stufe { get; init; }
            public List<List<Kartenpunkt>> Ringe { get; init; } = new List<List<Kartenpunkt>>();
            public double MinLat { get; init; }
            public double MaxLat { get; init; }
            public double MinLon { get; init; }
            public double MaxLon { get; init; }

            /// <summary>
            /// Shows "Name (Uebergeordnet)" when a parent name exists, otherwise just Name.
            /// </summary>
            public string Anzeige => string.IsNullOrWhiteSpace(Uebergeordnet) ? Name : $"{Name} ({Uebergeordnet})";

            public bool Enthaelt(double lat, double lon)
            {
                // The cheap bounding-box check runs first; the point counts as inside if any ring
                // contains it.
                if (lat < MinLat || lat > MaxLat || lon < MinLon || lon > MaxLon) return false;
                return Ringe.Any(r => Im(r, lat, lon));
            }

            /// <summary>
            /// Even-odd ray casting toward larger longitude. The straddle test keeps the divisor
            /// non-zero. Example: ring (0,0),(0,1),(1,1),(1,0) and point (0.5,0.5): only the edge
            /// (0,1)-(1,1) crosses at lon 1 &gt; 0.5, so there is one toggle and the point is
            /// inside.
            /// </summary>
            private static bool Im(List<Kartenpunkt> ring, double lat, double lon)
            {
                bool innerhalb = false;
                for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                {
                    if ((ring[i].Lat > lat) != (ring[j].Lat > lat)
                        && lon < (ring[j].Lon - ring[i].Lon) * (lat - ring[i].Lat) / (ring[j].Lat - ring[i].Lat) + ring[i].Lon)
                    {
                        innerhalb = !innerhalb;
                    }
                }
                return innerhalb;
            }

            public Kartenform AlsForm()
            {
                // The ring with the most points is used as the outline; an area without rings
                // gives a shape with no points.
                List<Kartenpunkt> aussen = Ringe
                    .OrderByDescending(r => r.Count)
                    .FirstOrDefault() ?? new List<Kartenpunkt>();

                var forms = new Kartenform
                {
                    Art = "Umkreis",
                    Name = Anzeige,
                    Beschreibung = $"Amtliche Grenze ({Schluessel})",
                    Punkte = aussen.Select(p => new Kartenpunkt(p.Lat, p.Lon)).ToList(),
                    Farbe = Stufe == Stufe.Gemeinde ? Farben.Gebiet : Farben.Ortsteil,
                    Deckkraft = 0.08,
                    GueltigBis = DateTime.Today.AddDays(1).AddSeconds(-1),
                };
                return forms;
            }
        }

        public enum Stufe
        {
            Gemeinde,
            Ortsteil
        }
    }
}
