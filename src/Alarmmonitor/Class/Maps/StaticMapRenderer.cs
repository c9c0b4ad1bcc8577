/*
 * Renders static map images with SkiaSharp on Web Mercator slippy-map tiles and provides drawing
 * primitives that other map code can reuse. Coordinates are projected to world pixels for a zoom
 * level. A MapViewport fixes the top-left world pixel, and ToScreen subtracts it to get the canvas
 * coordinates that every drawing method uses. RenderAsync ties the parts together: it optionally
 * fetches a route from OpenRouteService or the public OSRM server and fits a zoom to the markers
 * and route. It then loads the covering tiles concurrently, paints tiles, route, markers, labels
 * and info box, and downsamples the result. All downloads share one HttpClient.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Zeichnet Karten mit SkiaSharp: Web-Mercator-Projektion mit 256-px-Kacheln, Kacheln laden,
    /// Marker, Beschriftungen, Route samt Infokasten, und ganze Kartenbilder (PNG) um Marker und Route.
    /// </summary>
    public static class StaticMapRenderer
    {
        /// <summary>
        /// Tile edge in pixels. The world is Kachel·2^zoom pixels wide, for example 256 at zoom 0
        /// and 33,554,432 at zoom 17.
        /// </summary>
        private const int Kachel = 256;

        /// <summary>
        /// One client serves both tile and route downloads. The 20-second timeout makes a stalled
        /// download fail, and RenderAsync then logs and skips it.
        /// </summary>
        private static readonly HttpClient http = AlarmJobs.UserAgentProvider.AddUserAgent(new HttpClient { Timeout = TimeSpan.FromSeconds(20) });

        /// <summary>Der sichtbare Ausschnitt: Zoom, Größe in Pixeln und linke obere Ecke in Weltpixeln.</summary>
        public class MapViewport
        {
            public int Zoom { get; init; }
            public int Width { get; init; }
            public int Height { get; init; }
            /// <summary>
            /// World-pixel coordinates of the top-left corner. ToScreen subtracts these from a
            /// point's world pixels, and MinTileX/MinTileY are the tile indices holding this
            /// corner, which can be negative past the left or top edge of the world.
            /// </summary>
            public float MinPixelX { get; init; }
            public float MinPixelY { get; init; }
            public int MinTileX { get; init; }
            public int MinTileY { get; init; }
            public double CenterLat { get; init; }
            public double CenterLon { get; init; }
        }

        /// <summary>Eine berechnete Route: Linie, ggf. Alternative, Länge, Fahrzeit und befahrene Straßen.</summary>
        public class RouteInfo
        {
            /// <summary>
            /// Stored as (latitude, longitude), the reverse of GeoJSON order; Linie swaps the
            /// values while parsing.
            /// </summary>
            public List<(double Lat, double Lon)> Points { get; init; } = [];
            public List<(double Lat, double Lon)>? AlternativePoints { get; init; }
            public double DistanceMeters { get; init; }
            public double DurationSeconds { get; init; }
            public List<string> Strassen { get; init; } = [];
        }

        #region Projektion

        /// <summary>
        /// Web Mercator forward projection. x is linear in longitude with no wrapping, so −180 maps
        /// to 0 and +180 maps to the full world width. The sine is clamped to ±0.9999 so the
        /// logarithm stays finite, which caps latitude at roughly ±89.2°. Example at zoom 0: lat 0
        /// and lon 0 give sin 0 and log(1) = 0, so the point lands at (128, 128), the centre of the
        /// single tile.
        /// </summary>
        private static (double X, double Y) Welt(double lat, double lon, int zoom)
        {
            double groesse = Kachel * Math.Pow(2, zoom);
            double sin = Math.Clamp(Math.Sin(lat * Math.PI / 180), -0.9999, 0.9999);
            return ((lon + 180) / 360 * groesse,
                    (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * groesse);
        }

        public static SKPoint LatLonToPixel(double lat, double lon, int zoom)
        {
            var (x, y) = Welt(lat, lon, zoom);
            return new SKPoint((float)x, (float)y);
        }

        /// <summary>
        /// Inverse of Welt. Longitude comes straight out of x. Latitude comes from atan(sinh(n)),
        /// where n runs from π at the top edge to −π at the bottom. Example: py at half the world
        /// size gives n = 0 and latitude 0.
        /// </summary>
        public static (double Lat, double Lon) PixelToLatLon(double px, double py, int zoom)
        {
            double groesse = Kachel * Math.Pow(2, zoom);
            double lon = px / groesse * 360 - 180;
            double n = Math.PI - 2 * Math.PI * py / groesse;
            double lat = 180 / Math.PI * Math.Atan(Math.Sinh(n));
            return (lat, lon);
        }

        /// <summary>
        /// Subtracts half the image size from the centre's world pixels. Example at zoom 0, 256×256
        /// around (0, 0): the centre is (128, 128), so MinPixel and MinTile are both (0, 0).
        /// Math.Floor instead of a cast keeps a corner at −10 on tile −1 rather than tile 0.
        /// </summary>
        public static MapViewport CreateViewport(double lat, double lon, int zoom, int width, int height)
        {
            var (x, y) = Welt(lat, lon, zoom);
            float minX = (float)(x - width / 2.0);
            float minY = (float)(y - height / 2.0);
            return new MapViewport
            {
                Zoom = zoom,
                Width = width,
                Height = height,
                MinPixelX = minX,
                MinPixelY = minY,
                MinTileX = (int)Math.Floor(minX / Kachel),
                MinTileY = (int)Math.Floor(minY / Kachel),
                CenterLat = lat,
                CenterLon = lon
            };
        }

        /// <summary>Bildschirmposition eines Punktes im Ausschnitt.</summary>
        public static SKPoint ToScreen(double lat, double lon, MapViewport viewport)
        {
            var (x, y) = Welt(lat, lon, viewport.Zoom);
            return new SKPoint((float)(x - viewport.MinPixelX), (float)(y - viewport.MinPixelY));
        }

        #endregion

        #region Kacheln und Route laden

        /// <summary>
        /// Lädt eine Kachel aus der Quelle: eine Adresse mit {z}/{x}/{y} (http(s) oder Datei) oder ein
        /// Ordner mit z/x/y.png. x wird um die Welt herumgeführt; y außerhalb der Welt ist ein Fehler.
        /// </summary>
        public static async Task<SKBitmap> LoadTile(int zoom, int x, int y, MapTileSource source)
        {
            int n = 1 << zoom;
            if (y < 0 || y >= n) throw new ArgumentOutOfRangeException(nameof(y));
            // Wraps x around the world and turns negative remainders positive. At zoom 2 (n = 4),
            // x = −1 becomes 3 and x = 5 becomes 1. y is not wrapped; the check above throws for
            // rows above or below the world.
            x = (x % n + n) % n;
            // A source containing {z} is used as an address template. Anything else is treated as
            // a folder and extended to folder/{z}/{x}/{y}.png.
            string adresse = source.Adresse.Contains("{z}") ? source.Adresse : Path.Combine(source.Adresse, "{z}", "{x}", "{y}.png");
            adresse = adresse.Replace("{z}", zoom.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
            byte[] daten = adresse.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || adresse.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? await http.GetByteArrayAsync(adresse)
                : await File.ReadAllBytesAsync(Paths.Resolve(adresse));
            // Decode returns null for bytes that are not an image. That case becomes an
            // InvalidDataException carrying the address.
            return SKBitmap.Decode(daten) ?? throw new InvalidDataException(adresse);
        }

        /// <summary>Route von Start zu Ziel über den eingestellten Routendienst.</summary>
        public static Task<RouteInfo> LoadRoute(double startLat, double startLon, double destLat, double destLon)
            => LoadRoute([(startLat, startLon), (destLat, destLon)], Settings.Wege2RouteProvider, Settings.Wege2RouteApiKey);

        /// <summary>
        /// Route über alle Stationen der Reihe nach. Wirft bei Netz- oder Dienstfehlern und wenn keine
        /// Route gefunden wurde.
        /// </summary>
        public static async Task<RouteInfo> LoadRoute(IReadOnlyList<(double Lat, double Lon)> stops, Wege2RouteProvider provider, string apiKey)
        {
            // Formats a stop as "lon,lat" with the invariant culture, so decimals use a point even
            // under a German culture. Example: (52.5, 13.4) becomes "13.4,52.5".
            static string K((double Lat, double Lon) p) => p.Lon.ToString(CultureInfo.InvariantCulture) + "," + p.Lat.ToString(CultureInfo.InvariantCulture);

            // OpenRouteService branch: the stops go in a JSON POST body and only the first feature
            // is read. AlternativePoints stays null here.
            if (provider == Wege2RouteProvider.OpenRouteService)
            {
                using var anfrage = new HttpRequestMessage(HttpMethod.Post, "https://api.openrouteservice.org/v2/directions/driving-car/geojson")
                {
                    Content = new StringContent("{\"coordinates\":[" + string.Join(",", stops.Select(p => "[" + K(p) + "]")) + "]}", Encoding.UTF8, "application/json")
                };
                // The key is sent as the raw Authorization value. TryAddWithoutValidation skips
                // header format checks on it.
                anfrage.Headers.TryAddWithoutValidation("Authorization", apiKey);
                using HttpResponseMessage antwort = await http.SendAsync(anfrage);
                // A non-success status throws before the body is parsed. Missing JSON properties
                // throw later from GetProperty.
                antwort.EnsureSuccessStatusCode();
                using JsonDocument ors = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync());
                JsonElement route = ors.RootElement.GetProperty("features")[0];
                JsonElement eigenschaften = route.GetProperty("properties");
                return new RouteInfo
                {
                    Points = Linie(route.GetProperty("geometry")),
                    DistanceMeters = eigenschaften.GetProperty("summary").GetProperty("distance").GetDouble(),
                    DurationSeconds = eigenschaften.GetProperty("summary").GetProperty("duration").GetDouble(),
                    Strassen = Strassen(eigenschaften.GetProperty("segments"))
                };
            }

            // OSRM branch: the stops are joined with ';' in the path. overview=full returns the
            // whole line, and steps=true fills the legs with the steps that Strassen reads.
            // Alternatives are requested only for exactly two stops.
            string link = "https://router.project-osrm.org/route/v1/driving/" + string.Join(";", stops.Select(K))
                + "?overview=full&geometries=geojson&steps=true&alternatives=" + (stops.Count == 2 ? "true" : "false");
            using JsonDocument osrm = JsonDocument.Parse(await http.GetStringAsync(link));
            JsonElement routen = osrm.RootElement.GetProperty("routes");
            // An empty routes array is turned into an exception, so no route and a network error
            // reach callers the same way.
            if (routen.GetArrayLength() == 0) throw new InvalidDataException("keine Route");
            JsonElement erste = routen[0];
            return new RouteInfo
            {
                Points = Linie(erste.GetProperty("geometry")),
                AlternativePoints = routen.GetArrayLength() > 1 ? Linie(routen[1].GetProperty("geometry")) : null,
                DistanceMeters = erste.GetProperty("distance").GetDouble(),
                DurationSeconds = erste.GetProperty("duration").GetDouble(),
                Strassen = Strassen(erste.GetProperty("legs"))
            };
        }

        /// <summary>GeoJSON-LineString (Längengrad, Breitengrad) als Punktliste.</summary>
        private static List<(double Lat, double Lon)> Linie(JsonElement geometrie)
            => geometrie.GetProperty("coordinates").EnumerateArray().Select(p => (p[1].GetDouble(), p[0].GetDouble())).ToList();

        /// <summary>Die Straßennamen der Abbiegeschritte in Fahrtreihenfolge, ohne direkte Wiederholungen.</summary>
        private static List<string> Strassen(JsonElement abschnitte)
        {
            var namen = new List<string>();
            foreach (JsonElement abschnitt in abschnitte.EnumerateArray())
            {
                foreach (JsonElement schritt in abschnitt.GetProperty("steps").EnumerateArray())
                {
                    string name = schritt.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "" : "";
                    // Walks legs (OSRM) or segments (ORS) and their steps in order. Empty names
                    // and "-" are dropped, and a name equal to the last kept one is skipped.
                    // Example: A, A, -, B, A becomes A, B, A, because only adjacent repeats
                    // disappear.
                    if (name.Length > 0 && name != "-" && (namen.Count == 0 || namen[^1] != name)) namen.Add(name);
                }
            }
            return namen;
        }

        #endregion

        #region Zeichnen

        public static void DrawRoute(SKCanvas canvas, IReadOnlyList<(double Lat, double Lon)> points, MapViewport viewport,
            float scale, SKColor? color, bool alternative)
        {
            if (points.Count < 2) return;
            using SKPathBuilder builder = new SKPathBuilder();
            builder.MoveTo(ToScreen(points[0].Lat, points[0].Lon, viewport));
            for (int i = 1; i < points.Count; i++) builder.LineTo(ToScreen(points[i].Lat, points[i].Lon, viewport));
            using SKPath pfad = builder.Detach();

            // The main route gets a white casing so it stays visible on any tile.
            if (!alternative)
            {
                using SKPaint rand = new SKPaint
                {
                    Color = SKColors.White, StrokeWidth = 9 * scale, IsAntialias = true, Style = SKPaintStyle.Stroke,
                    StrokeJoin = SKStrokeJoin.Round, StrokeCap = SKStrokeCap.Round
                };
                // The white casing is 9·scale wide under a 6·scale line, which leaves a 1.5·scale
                // white edge on each side. It is drawn first so the coloured line lies on top.
                // Alternatives get no casing, a 4·scale width and dashes of 12 on and 8 off.
                canvas.DrawPath(pfad, rand);
            }
            using SKPaint linie = new SKPaint
            {
                Color = color ?? new SKColor(30, 136, 229),
                StrokeWidth = (alternative ? 4 : 6) * scale,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeJoin = SKStrokeJoin.Round,
                StrokeCap = SKStrokeCap.Round,
                PathEffect = alternative ? SKPathEffect.CreateDash(new[] { 12f * scale, 8f * scale }, 0) : null
            };
            canvas.DrawPath(pfad, linie);
        }

        /// <summary>Infokasten oben rechts: Entfernung, Fahrzeit, mit <paramref name="since"/> (Abfahrt) die Gesamtzeit seitdem, und die Straßen der Route.</summary>
        public static void DrawInfoBox(SKCanvas canvas, RouteInfo info, float scale, float topOffset, DateTime? since = null)
        {
            // Drive time is rounded to whole minutes but shown as at least 1. Example: 29 s gives
            // round(0.48) = 0, which is shown as 1. 150 s gives 2.5, which Math.Round rounds to
            // even, so 2.
            var zeilen = new List<string>
            {
                "Entfernung: " + Kartengeometrie.EntfernungText(info.DistanceMeters),
                "Fahrzeit: " + Math.Max(1, (int)Math.Round(info.DurationSeconds / 60)) + " min"
            };
            // Uses local DateTime.Now and truncates to whole minutes, so 4 min 59 s shows as 4.
            if (since != null) zeilen.Add("Gesamtzeit: " + (int)(DateTime.Now - since.Value).TotalMinutes + " min");
            if (info.Strassen.Count > 0) zeilen.Add("Über:");
            zeilen.AddRange(info.Strassen.Take(8).Select(s => "  " + s));

            using SKFont font = new SKFont { Size = 16 * scale };
            using SKPaint text = new SKPaint { Color = SKColors.White, IsAntialias = true };
            float zeile = 22 * scale;
            // Width is the widest line plus 12·scale padding on each side, but at least 200·scale.
            // The list is never empty, because the first two lines are always added.
            float breite = Math.Max(200 * scale, zeilen.Max(z => font.MeasureText(z)) + 24 * scale);
            // The box is anchored to the current clip. Inside RenderAsync's scaled canvas, it
            // therefore sits 16 px from the right edge of the output width.
            float rechts = canvas.LocalClipBounds.Right - 16 * scale;
            SKRect kasten = new SKRect(rechts - breite, 16 * scale + topOffset, rechts, 16 * scale + topOffset + zeilen.Count * zeile + 16 * scale);
            using (SKPaint hintergrund = new SKPaint { Color = new SKColor(38, 46, 61, 230), IsAntialias = true })
            {
                canvas.DrawRoundRect(new SKRoundRect(kasten, 6 * scale, 6 * scale), hintergrund);
            }
            for (int i = 0; i < zeilen.Count; i++)
            {
                // Baselines fall at Top + (8 + 22·(i+1) − 6)·scale, so at scale 1 the first
                // baseline is 24 px below the box top.
                canvas.DrawText(zeilen[i], kasten.Left + 12 * scale, kasten.Top + 8 * scale + zeile * (i + 1) - 6 * scale, SKTextAlign.Left, font, text);
            }
        }

        public static void DrawMarker(SKCanvas canvas, double lat, double lon, MapViewport viewport, SKColor color,
            float scale, SKColor? borderColor, SKPoint offset)
        {
            SKPoint p = ToScreen(lat, lon, viewport) + offset;
            using SKPaint fuellung = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };
            using SKPaint rand = new SKPaint
            {
                Color = borderColor ?? SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3 * scale
            };
            canvas.DrawCircle(p, 9 * scale, fuellung);
            // Fill and stroke share the 9·scale radius, so half of the 3·scale border lies outside
            // the fill.
            canvas.DrawCircle(p, 9 * scale, rand);
        }

        /// <summary>Höhe einer Beschriftungszeile samt Abstand.</summary>
        public static float LabelLineHeight(float scale) => 26 * scale;

        /// <summary>Kasten einer Beschriftung: rechts neben dem Marker, oder links davon (rechtsbündig).</summary>
        public static SKRect GetLabelBounds(string text, double lat, double lon, MapViewport viewport, float scale,
            SKPoint offset, bool rightAligned)
        {
            using SKFont font = new SKFont { Size = 15 * scale };
            SKPoint p = ToScreen(lat, lon, viewport) + offset;
            float breite = font.MeasureText(text) + 10 * scale;
            // The box starts 14·scale from the marker centre, just past the radius plus half the
            // border. Right-aligned labels end that same distance to the left of the marker.
            float links = rightAligned ? p.X - 14 * scale - breite : p.X + 14 * scale;
            // The box is 24·scale tall, vertically centred on the marker, and as wide as the text
            // plus 10·scale. DrawText uses the same 15·scale font, so the two must change
            // together.
            return new SKRect(links, p.Y - 12 * scale, links + breite, p.Y + 12 * scale);
        }

        public static void DrawText(SKCanvas canvas, string text, double lat, double lon, MapViewport viewport,
            SKColor? color, float scale, SKPoint offset, bool rightAligned)
        {
            SKRect kasten = GetLabelBounds(text, lat, lon, viewport, scale, offset, rightAligned);
            using SKFont font = new SKFont { Size = 15 * scale };
            using (SKPaint hintergrund = new SKPaint { Color = new SKColor(38, 46, 61, 225), IsAntialias = true })
            {
                canvas.DrawRoundRect(new SKRoundRect(kasten, 4 * scale, 4 * scale), hintergrund);
            }
            using (SKPaint rand = new SKPaint { Color = color ?? SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f * scale })
            {
                canvas.DrawRoundRect(new SKRoundRect(kasten, 4 * scale, 4 * scale), rand);
            }
            using SKPaint schrift = new SKPaint { Color = SKColors.White, IsAntialias = true };
            canvas.DrawText(text, kasten.Left + 5 * scale, kasten.Bottom - 7 * scale, SKTextAlign.Left, font, schrift);
        }

        #endregion

        #region Kartenbild

        /// <summary>
        /// Rendert ein Kartenbild mit den Markern und, bei ShowRoute, der Route von Start zu Destination.
        /// Ohne Zoom wird der Ausschnitt so gewählt, dass alle Punkte hineinpassen. Bei SupersampleFactor
        /// größer 1 wird in dieser Vergrößerung gezeichnet und danach auf Width x Height verkleinert.
        /// Kacheln, die nicht geladen werden können, bleiben leer; eine fehlgeschlagene Route wird protokolliert
        /// und weggelassen.
        /// </summary>
        public static async Task<SKBitmap> RenderAsync(MapRenderRequest request, int? zoom = null)
        {
            int faktor = Math.Max(1, request.SupersampleFactor);
            RouteInfo? route = null;
            if (request.ShowRoute && request.Start != null && request.Destination != null)
            {
                // If the route fails, it is logged and the image is drawn without route and info
                // box.
                try
                {
                    route = await LoadRoute(request.Start.Latitude, request.Start.Longitude, request.Destination.Latitude, request.Destination.Longitude);
                }
                catch (Exception ex)
                {
                    Log.AddLine("Route: " + ex.Message, Log.Mode.most);
                }
            }

            // Markers and all route points together set the extent. With neither, the configured
            // home position becomes the single point, which ZoomFuer fits at zoom 17.
            var punkte = request.Marker.Select(m => (Lat: m.Latitude, Lon: m.Longitude)).Concat(route?.Points ?? new List<(double Lat, double Lon)>()).ToList();
            if (punkte.Count == 0) punkte.Add((Settings.RouteHomeLat, Settings.RouteHomeLon));
            double minLat = punkte.Min(p => p.Lat), maxLat = punkte.Max(p => p.Lat);
            double minLon = punkte.Min(p => p.Lon), maxLon = punkte.Max(p => p.Lon);
            int z = zoom ?? ZoomFuer(punkte, request.Width, request.Height, 60);
            MapViewport vp = CreateViewport((minLat + maxLat) / 2, (minLon + maxLon) / 2, z, request.Width, request.Height);

            // Tiles are drawn in output coordinates on a canvas scaled by the factor, so the map keeps
            // its extent and only lines, markers and text gain resolution.
            var kacheln = new List<(int X, int Y, Task<SKBitmap?> Bild)>();
            // Covers every tile the viewport touches. Example: MinPixelX 1000 and width 800 give
            // columns 3 (1000/256 = 3.9) through 7 (1800/256 = 7.03).
            for (int x = vp.MinTileX; x <= (int)Math.Floor((vp.MinPixelX + vp.Width) / Kachel); x++)
            {
                for (int y = vp.MinTileY; y <= (int)Math.Floor((vp.MinPixelY + vp.Height) / Kachel); y++)
                {
                    // Rows outside the world make LoadTile throw, and KachelOderNichts turns that
                    // into null, leaving the grey background in that area.
                    kacheln.Add((x, y, KachelOderNichts(z, x, y)));
                }
            }
            // KachelOderNichts catches load errors and returns null, so WhenAll completes normally
            // and the Result reads below do not block.
            await Task.WhenAll(kacheln.Select(k => k.Bild));

            using SKBitmap gross = new SKBitmap(request.Width * faktor, request.Height * faktor);
            using (SKCanvas canvas = new SKCanvas(gross))
            {
                canvas.Clear(new SKColor(230, 230, 230));
                // After scaling, every draw call below works in output coordinates with scale 1,
                // and only the resolution grows.
                canvas.Scale(faktor);
                foreach (var (x, y, bild) in kacheln)
                {
                    using SKBitmap? kachel = bild.Result;
                    if (kachel == null) continue;
                    canvas.DrawBitmap(kachel, new SKRect(x * Kachel - vp.MinPixelX, y * Kachel - vp.MinPixelY,
                        (x + 1) * Kachel - vp.MinPixelX, (y + 1) * Kachel - vp.MinPixelY), new SKSamplingOptions(SKFilterMode.Linear));
                }

                if (route != null)
                {
                    // The alternative is drawn first so the main route covers it where the two
                    // overlap.
                    if (route.AlternativePoints != null) DrawRoute(canvas, route.AlternativePoints, vp, 1f, new SKColor(255, 140, 0), true);
                    DrawRoute(canvas, route.Points, vp, 1f, null, false);
                }

                foreach (MapPoint m in request.Marker)
                {
                    // The start (home) is blue like the home marker of the interactive map, all others red.
                    SKColor farbe = ReferenceEquals(m, request.Start) ? new SKColor(30, 144, 255) : SKColors.Red;
                    // Only the very same MapPoint instance as Start turns blue. A separate record
                    // with equal values stays red, because ReferenceEquals ignores record
                    // equality. Each label is drawn right after its dot, so a later marker can
                    // cover an earlier label.
                    DrawMarker(canvas, m.Latitude, m.Longitude, vp, farbe, 1f, SKColors.White, default);
                    if (!string.IsNullOrWhiteSpace(m.Label)) DrawText(canvas, m.Label, m.Latitude, m.Longitude, vp, farbe, 1f, default, false);
                }

                if (request.ShowInfoBox && route != null) DrawInfoBox(canvas, route, 1f, 0f);
            }

            // gross is disposed on return, so with factor 1 a copy is handed out. Otherwise the
            // large bitmap is downsampled with linear mipmap sampling. The caller owns the
            // returned bitmap.
            return faktor == 1
                ? gross.Copy()
                : gross.Resize(new SKImageInfo(request.Width, request.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }

        private static async Task<SKBitmap?> KachelOderNichts(int zoom, int x, int y)
        {
            try
            {
                return await LoadTile(zoom, x, y, MapTileSource.Street);
            }
            catch (Exception ex)
            {
                // Logs zoom/x/y so a failing tile can be located. The null result makes
                // RenderAsync skip that tile.
                Log.AddLine("Kachel " + zoom + "/" + x + "/" + y + ": " + ex.Message, Log.Mode.most);
                return null;
            }
        }

        /// <summary>Der tiefste Zoom (höchstens 17), bei dem alle Punkte mit Rand ins Bild passen.</summary>
        private static int ZoomFuer(List<(double Lat, double Lon)> punkte, int breite, int hoehe, int rand)
        {
            // Tries zooms 17 down to 2 and returns the first whose projected span fits inside the
            // image minus the margin on each side. Example: 800×600 with margin 60 allows spans up
            // to 680×480. If nothing fits, including an image narrower than twice the margin, the
            // result is 1.
            for (int zoom = 17; zoom > 1; zoom--)
            {
                var px = punkte.Select(p => Welt(p.Lat, p.Lon, zoom)).ToList();
                if (px.Max(p => p.X) - px.Min(p => p.X) <= breite - 2 * rand && px.Max(p => p.Y) - px.Min(p => p.Y) <= hoehe - 2 * rand)
                    return zoom;
            }
            return 1;
        }

        public static byte[] ToPngBytes(SKBitmap bitmap)
        {
            using SKData daten = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            // Copies the encoded bytes out before the SKData is disposed.
            return daten.ToArray();
        }

        #endregion
    }
}
