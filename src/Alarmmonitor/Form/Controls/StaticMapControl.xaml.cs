/*
 * Draws an interactive tile map into a WriteableBitmap with SkiaSharp and turns mouse input into
 * panning, zooming, marker and shape hits, drawing and measuring tools, and area-boundary lookup.
 * Public setters and methods change shared state: the viewport, markers, route, shapes, tool
 * points and the detected area. Most of them end by calling Render, which rebuilds the viewport
 * for the current pixel size, draws tiles and overlays, and stores the drawn viewport in
 * _lastViewport for later hit tests and pixel-to-coordinate conversion. Tiles missing during
 * drawing are requested, loaded asynchronously into a bounded cache, and trigger another Render
 * when they arrive for the current zoom. Nothing is drawn until ResizeSurface has created the
 * bitmap from the control's actual size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Maps;
using Localization;
using SkiaSharp;
using Point = System.Windows.Point;

namespace Alarmmonitor.Form.Controls
{
    /// <summary>
    /// <para>Interaktive Kartenansicht auf Basis von SkiaSharp.</para>
    /// <para>Kacheln werden asynchron geladen und blockieren die UI nicht.</para>
    /// </summary>
    public partial class StaticMapControl : UserControl
    {
        /// <summary>
        /// Upper bound for every zoom clamp in this control; the Zoom setter, SetCenter, the wheel,
        /// the buttons and ZoomForBounds all keep the level within 1..MaxZoom.
        /// </summary>
        public const int MaxZoom = 19;

        /// <summary>
        /// Active tool. With Keins, clicks go to markers, shapes and map events. Kreis, Rechteck
        /// and Ausbreitung finish on the second point. Linie, Flaeche and Grenze finish on a double
        /// click, or on a right click once two points exist. Messen ends the same way but produces
        /// no shape.
        /// </summary>
        public enum Kartenwerkzeug
        {
            Keins = 0,
            Messen = 1,
            Kreis = 2,
            Rechteck = 3,
            Linie = 4,
            Flaeche = 5,
            Ausbreitung = 6,
            Grenze = 7,
        }

        /// <summary>
        /// Marker description with init-only properties. The class overrides no equality, so the
        /// offset dictionaries and the right-aligned set key on the exact instances passed to
        /// SetMarker or SetMarkers.
        /// </summary>
        public class MapMarker
        {
            public double Lat { get; init; }
            public double Lon { get; init; }
            public string? Title { get; init; }
            public string? Info { get; init; }
            public SKColor Color { get; init; } = SKColors.Red;
            public SKColor? BorderColor { get; init; }
            public object? Tag { get; init; }
            /// <summary>
            /// Pinned markers get the hand cursor but no hover tooltip; the first pinned marker
            /// with Info gets the persistent tooltip placed by AktualisiereAngeheftetenTooltip.
            /// </summary>
            public bool Pinned { get; init; }
            /// <summary>
            /// When non-blank, Render draws the marker through KartenZeichnung.ZeichneMarker with
            /// this symbol instead of StaticMapRenderer.DrawMarker.
            /// </summary>
            public string? Symbol { get; init; }
        }

        #region Private fields

        private readonly List<MapMarker> _marker = [];
        /// <summary>
        /// Rebuilt by BerechneMarkerVersatz on every Render: the dot shift per clustered marker,
        /// the label shift, and which labels are right-aligned. Hit tests and the pinned tooltip
        /// read the values from the last render.
        /// </summary>
        private Dictionary<MapMarker, SKPoint> _labelOffsets = new();
        private Dictionary<MapMarker, SKPoint> _labelLineIndexOffsets = new();
        private HashSet<MapMarker> _rightAlignedLabels = [];
        private List<(double Lat, double Lon)> _route = [];
        private const int TileCacheLimit = 400;
        /// <summary>
        /// Tile bitmaps keyed by (zoom, x, y). _tileCacheOrder records insertion order for eviction
        /// beyond TileCacheLimit. _loadingTiles holds keys with a download in flight, so each tile
        /// is requested once.
        /// </summary>
        private readonly Dictionary<(int zoom, int x, int y), SKBitmap> _tileCache = new();
        private readonly HashSet<(int zoom, int x, int y)> _loadingTiles = [];
        private readonly Queue<(int zoom, int x, int y)> _tileCacheOrder = new();
        /// <summary>
        /// _viewport is the camera (center, zoom, size) that setters and input handlers change.
        /// _lastViewport is what Render actually drew. The two differ by a 220 px horizontal shift
        /// while the route info box is shown, so clicks and hit tests use _lastViewport.
        /// </summary>
        private StaticMapRenderer.MapViewport _viewport;
        private StaticMapRenderer.MapViewport _lastViewport;
        /// <summary>
        /// Drag state kept between MouseMove events: whether a left-button pan is running and the
        /// last mouse position in DIPs.
        /// </summary>
        private bool _panning;
        private Point _lastMousePos;
        private StaticMapRenderer.RouteInfo? _routeInfo;
        private bool _routeLineVisible;
        private bool _showRouteInfoBox;
        private float _infoBoxTopOffset;

        /// <summary>
        /// Bitmap that Skia draws into. _pixelW and _pixelH are its device-pixel size and stay zero
        /// until the first ResizeSurface.
        /// </summary>
        private WriteableBitmap? _surface;
        private int _pixelW;
        private int _pixelH;
        private bool _interactive = true;
        private bool _showHomeMarker = true;
        private bool _showLabels = true;

        // Kartenformen
        private readonly List<Kartenform> _formen = [];
        /// <summary>
        /// Points clicked with the current tool. They are kept after a measurement ends so the
        /// result stays drawn, and cleared when a tool is chosen, a shape completes or the drawing
        /// is cancelled.
        /// </summary>
        private readonly List<Kartenpunkt> _zeichnungPunkte = [];
        private Kartenwerkzeug _werkzeug = Kartenwerkzeug.Keins;
        /// <summary>
        /// Latest mouse position while a tool holds points; used as the floating last vertex of the
        /// preview shape and the live measurement.
        /// </summary>
        private Kartenpunkt? _messeLive;
        private string? _hervorgehobeneFormId;
        private string _zeichenFarbe = StringTable.hW();
        private string? _zeichenEinsatz;
        /// <summary>
        /// Boundary detection state. Hover positions are debounced by _grenzenTimer and looked up
        /// at _grenzenStufe, with the result in _erkanntesGebiet. While _grenzenAngeheftet is set,
        /// hovering no longer replaces the area.
        /// </summary>
        private DispatcherTimer? _grenzenTimer;
        private Kartenpunkt? _grenzenPunkt;
        private bool _grenzenErkennung;
        private Gebietsgrenzen.Stufe _grenzenStufe = Gebietsgrenzen.Stufe.Gemeinde;
        private bool _grenzenAngeheftet;
        private Gebietsgrenzen.Gebiet? _erkanntesGebiet;
        private MapTileSource _tileSource = MapTileSource.Street;
        private MapMarker? _hoverMarker;
        /// <summary>
        /// The hover tooltip follows the mouse. The pinned tooltip stays open and is positioned
        /// relative to the image at the pinned marker.
        /// </summary>
        private readonly ToolTip _markerInfoToolTip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };
        private readonly ToolTip _pinnedInfoToolTip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative, StaysOpen = true };

        #endregion

        #region Public properties

        public bool RouteLineVisible
        {
            get { return _routeLineVisible; }
            // These display setters redraw on every assignment, even when the value is unchanged.
            set { _routeLineVisible = value; Render(); }
        }

        public bool ShowRouteInfoBox
        {
            get { return _showRouteInfoBox; }
            set { _showRouteInfoBox = value; Render(); }
        }

        public float InfoBoxTopOffset
        {
            get => _infoBoxTopOffset;
            set { _infoBoxTopOffset = value; Render(); }
        }

        /// <summary>
        /// When true, a single left click that misses every marker raises MapClicked with the
        /// coordinate. Shapes are then not hit-tested, and neither LeerflaecheAngeklickt nor
        /// boundary pinning happens.
        /// </summary>
        public bool PickModeEnabled { get; set; }

        public bool Interactive
        {
            get { return _interactive; }
            // Gates only panning and wheel zoom; clicks, hover and the zoom buttons keep working
            // when false. True clears the local cursor, false forces the arrow.
            set
            {
                if (_interactive == value) return;
                _interactive = value;
                if (interactiveBorder is not null)
                {
                    interactiveBorder.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
                Cursor = value ? null : Cursors.Arrow;
            }
        }

        /// <summary>
        /// Wenn true, wird ein zusätzlicher Marker am Wohnort (Settings.RouteHome*) eingeblendet.
        /// </summary>
        public bool ShowHomeMarker
        {
            get => _showHomeMarker;
            set
            {
                if (_showHomeMarker == value) return;
                _showHomeMarker = value;
                Render();
            }
        }
        /// <summary>
        /// Wenn false, werden keine Text-Labels gezeichnet (nur Marker-Punkte).
        /// Nützlich für kleine Karten wo der Text nicht lesbar ist.
        /// </summary>
        public bool ShowLabels
        {
            get => _showLabels;
            set
            {
                if (_showLabels == value) return;
                _showLabels = value;
                Render();
            }
        }

        #endregion

        #region Events

        public event EventHandler<(double Lat, double Lon)>? MapClicked;
        public event EventHandler<(double Lat, double Lon)>? MapDoubleClicked;
        public event EventHandler<(double Lat, double Lon)>? MapRightClicked;
        public event EventHandler<MapMarker>? MarkerClicked;
        public event EventHandler<MapMarker>? MarkerRightClicked;
        public event EventHandler<Kartenform>? FormGezeichnet;
        public event EventHandler<Kartenform>? FormRightClicked;
        public event EventHandler<Kartenform>? FormClicked;
        /// <summary>Linksklick auf eine freie Kartenstelle (kein Marker, keine Form).</summary>
        public event EventHandler? LeerflaecheAngeklickt;
        /// <summary>Ein Zeichen- oder Messwerkzeug wurde beendet.</summary>
        public event EventHandler? WerkzeugBeendet;

        #endregion

        #region Kartenformen

        /// <summary>
        /// Switching tool always discards collected points, including a finished measurement still
        /// on screen, and shows the cross cursor for any tool other than Keins. It raises no
        /// WerkzeugBeendet; that event comes only from finishing or cancelling.
        /// </summary>
        public Kartenwerkzeug Werkzeug
        {
            get => _werkzeug;
            set
            {
                if (_werkzeug == value) return;
                _werkzeug = value;
                _zeichnungPunkte.Clear();
                _messeLive = null;
                Cursor = value == Kartenwerkzeug.Keins ? null : Cursors.Cross;
                Render();
            }
        }

        /// <summary>
        /// Turning detection off stops the debounce timer, drops the detected and pinned area and
        /// redraws. In both directions GrenzeErkannt then fires with the current area, which is
        /// null after switching off.
        /// </summary>
        public bool GrenzenErkennung
        {
            get => _grenzenErkennung;
            set
            {
                if (_grenzenErkennung == value) return;
                _grenzenErkennung = value;
                if (!value)
                {
                    _grenzenTimer?.Stop();
                    ErkanntesGebiet = null;
                    GrenzeAngeheftet = false;
                    Render();
                }
                GrenzeErkannt?.Invoke(this, ErkanntesGebiet);
            }
        }

        public Gebietsgrenzen.Stufe GrenzenStufe
        {
            get => _grenzenStufe;
            set => _grenzenStufe = value;
        }

        public Gebietsgrenzen.Gebiet? ErkanntesGebiet
        {
            get => _erkanntesGebiet;
            private set => _erkanntesGebiet = value;
        }

        public bool GrenzeAngeheftet
        {
            get => _grenzenAngeheftet;
            private set => _grenzenAngeheftet = value;
        }

        public event EventHandler<Gebietsgrenzen.Gebiet?>? GrenzeErkannt;

        /// <summary>
        /// Clears area and pin but leaves detection on, so hovering can detect a new area right
        /// away.
        /// </summary>
        public void GrenzeZuruecksetzen()
        {
            _erkanntesGebiet = null;
            _grenzenAngeheftet = false;
            Render();
            GrenzeErkannt?.Invoke(this, null);
        }

        /// <summary>
        /// Click handler for boundary mode. A click inside the already pinned area unpins it as a
        /// toggle. Otherwise the pending hover lookup is stopped and the area at the click is taken
        /// from the local stock, or fetched when none matches. The check after the await drops the
        /// result if detection was switched off meanwhile.
        /// </summary>
        public async Task GrenzeAnheftenAsync(double lat, double lon)
        {
            if (!_grenzenErkennung) return;
            if (_grenzenAngeheftet && _erkanntesGebiet?.Enthaelt(lat, lon) == true)
            {
                _grenzenAngeheftet = false;
                _erkanntesGebiet = null;
                Render();
                GrenzeErkannt?.Invoke(this, null);
                return;
            }
            _grenzenTimer?.Stop();
            // Erst im vorhandenen Bestand suchen, nur ohne Treffer nachladen
            Gebietsgrenzen.Gebiet? gebiet = Gebietsgrenzen.AusBestand(lat, lon, GrenzenStufe);
            if (gebiet == null)
            {
                gebiet = await Gebietsgrenzen.HoleAsync(lat, lon, GrenzenStufe);
            }
            if (!_grenzenErkennung) return;
            _erkanntesGebiet = gebiet;
            // A failed lookup pins nothing, so hover detection continues on the next mouse move.
            _grenzenAngeheftet = gebiet != null;
            Render();
            GrenzeErkannt?.Invoke(this, gebiet);
        }

        /// <summary>Merkt den Punkt unter der Maus und startet die verzögerte Grenzsuche.</summary>
        private void PruefeGrenzeUnterMaus(double lat, double lon)
        {
            // The point is stored before the containment check, so a timer that is already running
            // uses the newest position. No new lookup starts while the mouse stays inside the
            // current area at the same level.
            if (!_grenzenErkennung || GrenzeAngeheftet) return;
            _grenzenPunkt = new Kartenpunkt(lat, lon);
            if (ErkanntesGebiet != null && ErkanntesGebiet.Enthaelt(lat, lon) && ErkanntesGebiet.Stufe == GrenzenStufe) return;

            if (_grenzenTimer == null)
            {
                // Debounce: every qualifying move restarts the 450 ms timer, so a lookup runs only
                // after the mouse has rested that long.
                _grenzenTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
                _grenzenTimer.Tick += GrenzenTimer_Tick;
            }
            _grenzenTimer.Stop();
            _grenzenTimer.Start();
        }

        private async void GrenzenTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per rest; it restarts only on the next
            // qualifying mouse move.
            _grenzenTimer?.Stop();
            await AktualisiereGrenzeAsync();
        }

        private async Task AktualisiereGrenzeAsync()
        {
            // Works on a snapshot of point and level. After the await, the result is dropped if
            // detection was turned off or the level changed. Reference equality with the current
            // area skips a redundant redraw and event.
            Kartenpunkt? punkt = _grenzenPunkt;
            if (!_grenzenErkennung || punkt == null) return;
            Gebietsgrenzen.Stufe stufe = GrenzenStufe;
            Gebietsgrenzen.Gebiet? gebiet = await Gebietsgrenzen.HoleAsync(punkt.Lat, punkt.Lon, stufe);
            if (!_grenzenErkennung || stufe != GrenzenStufe) return;
            if (ReferenceEquals(gebiet, ErkanntesGebiet)) return;
            ErkanntesGebiet = gebiet;
            Render();
            GrenzeErkannt?.Invoke(this, gebiet);
        }

        public string ZeichenFarbe
        {
            get => _zeichenFarbe;
            set => _zeichenFarbe = value;
        }

        public string? ZeichenEinsatz
        {
            get => _zeichenEinsatz;
            set => _zeichenEinsatz = value;
        }

        public string? HervorgehobeneForm // Id der Kartenform, die hervorgehoben gezeichnet wird
        {
            get => _hervorgehobeneFormId;
            set
            {
                // Only a change redraws; Render compares each shape's Id with this value to choose
                // highlighted drawing.
                if (_hervorgehobeneFormId == value) return;
                _hervorgehobeneFormId = value;
                Render();
            }
        }

        /// <summary>
        /// Copies the items into the control's own list, so later additions or removals in the
        /// caller's collection are not seen. List order is draw order, and FormAnPosition searches
        /// it in reverse.
        /// </summary>
        public void SetFormen(IEnumerable<Kartenform> formen)
        {
            _formen.Clear();
            _formen.AddRange(formen);
            Render();
        }

        public void ClearFormen()
        {
            _formen.Clear();
            Render();
        }

        /// <summary>
        /// Startet das Messwerkzeug mit dem gegebenen Punkt als erstem Messpunkt.
        /// </summary>
        public void MessungStarten(double lat, double lon)
        {
            // The Werkzeug setter clears the points only when the tool actually changes. If Messen
            // was already active it returns early, so the explicit Clear is still needed before
            // adding the start point.
            Werkzeug = Kartenwerkzeug.Messen;
            _zeichnungPunkte.Clear();
            _zeichnungPunkte.Add(new Kartenpunkt(lat, lon));
            Render();
        }

        /// <summary>
        /// Bricht eine laufende Zeichnung oder Messung ab.
        /// </summary>
        public void ZeichnenAbbrechen()
        {
            // With no tool and no kept points there is nothing to cancel, and no WerkzeugBeendet
            // is raised. When only a finished measurement is shown, this removes it and still
            // raises the event.
            if (_zeichnungPunkte.Count == 0 && _werkzeug == Kartenwerkzeug.Keins) return;
            _zeichnungPunkte.Clear();
            _messeLive = null;
            _werkzeug = Kartenwerkzeug.Keins;
            Cursor = null;
            Render();
            WerkzeugBeendet?.Invoke(this, EventArgs.Empty);
        }

        // Ergebnis eines Zeichen-Klicks: false = kein Werkzeug aktiv, true = Klick verarbeitet.
        private bool VerarbeiteZeichenKlick(double lat, double lon, bool double_click)
        {
            // Every click adds a point, including both clicks of a double click. A line or area
            // finished by double click therefore ends with two points at nearly the same position.
            if (_werkzeug == Kartenwerkzeug.Keins) return false;

            _zeichnungPunkte.Add(new Kartenpunkt(lat, lon));

            switch (_werkzeug)
            {
                case Kartenwerkzeug.Kreis:
                case Kartenwerkzeug.Rechteck:
                case Kartenwerkzeug.Ausbreitung:
                    if (_zeichnungPunkte.Count >= 2) SchliesseZeichnungAb();
                    break;
                case Kartenwerkzeug.Linie:
                case Kartenwerkzeug.Flaeche:
                case Kartenwerkzeug.Grenze:
                    if (double_click) SchliesseZeichnungAb();
                    break;
                case Kartenwerkzeug.Messen:
                    // Messen only leaves the tool; the points stay in _zeichnungPunkte.
                    if (double_click) Messung();
                    break;
            }

            Render();
            return true;
        }

        /// <summary>
        /// Ends a measurement without clearing its points or redrawing. Callers redraw afterwards,
        /// and Render then shows the measurement without the live point.
        /// </summary>
        private void Messung()
        {
            _messeLive = null;
            _werkzeug = Kartenwerkzeug.Keins;
            Cursor = null;
            WerkzeugBeendet?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The points are copied before the list is cleared, so the new shape owns its own list.
        /// The switch maps each tool to its kind string. Callers reach this only for the six
        /// drawing tools, never for Messen or Keins.
        /// </summary>
        private void SchliesseZeichnungAb()
        {
            List<Kartenpunkt> ps = [.._zeichnungPunkte];
            string art = _werkzeug switch
            {
                Kartenwerkzeug.Kreis => StringTable.IP(),
                Kartenwerkzeug.Rechteck => StringTable.PG(),
                Kartenwerkzeug.Linie => StringTable.Pg(),
                Kartenwerkzeug.Flaeche => StringTable.PH(),
                Kartenwerkzeug.Ausbreitung => StringTable.Ip(),
                Kartenwerkzeug.Grenze => StringTable.Ph(),
                _ => StringTable.IP()
            };
            Kartenform form = new Kartenform
            {
                 Art = art,
                 Farbe = ZeichenFarbe,
                 Einsatznummer = ZeichenEinsatz
            };

            // Shapes of the Grenze kind get a faint fill of 0.08 and expire at the end of the
            // current day: today plus one day minus one second gives 23:59:59 today.
            if (art == StringTable.Ph())
            {
                form.Deckkraft = 0.08;
                form.GueltigBis = DateTime.Today.AddDays(1).AddSeconds(-1);
            }

            // Circle and spread shapes store only the center point. The radius is the distance
            // from the first to the second click. For the spread kind, the bearing from center to
            // second click is kept as the direction.
            if (art == StringTable.IP() || art == StringTable.Ip())
            {
                form.Punkte = [ps[0]];
                form.RadiusMeter = Kartengeometrie.Entfernung(ps[0], ps[1]);
                if (art == StringTable.Ip())
                {
                    form.RichtungGrad = Kartengeometrie.Peilung(ps[0].Lat, ps[0].Lon, ps[1].Lat, ps[1].Lon);
                }
            }
            else
            {
                form.Punkte = ps;
            }

            // State is reset and redrawn before the events fire, so handlers see the tool as Keins
            // and may start another tool or add the shape via SetFormen.
            _zeichnungPunkte.Clear();
            _messeLive = null;
            _werkzeug = Kartenwerkzeug.Keins;
            Cursor = null;
            Render();
            FormGezeichnet?.Invoke(this, form);
            WerkzeugBeendet?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the translucent preview (opacity 0.15) from the collected points plus the live
        /// mouse point. Returns null without a tool, for Messen (drawn separately), before the
        /// first point, and for two-point tools until a second position is known. Unlike the
        /// finished circle, the preview circle also carries a direction.
        /// </summary>
        private Kartenform? BaueGeisterpunkt()
        {
            if (_werkzeug is Kartenwerkzeug.Keins or Kartenwerkzeug.Messen) return null;
            if (_zeichnungPunkte.Count == 0) return null;

            List<Kartenpunkt> ps = [.._zeichnungPunkte];
            if (_messeLive is not null) ps.Add(_messeLive);

            var form = new Kartenform { Farbe = ZeichenFarbe, Deckkraft = 0.15 };
            switch (_werkzeug)
            {
                case Kartenwerkzeug.Kreis:
                case Kartenwerkzeug.Ausbreitung:
                    if (ps.Count < 2) return null;
                    form.Art = _werkzeug == Kartenwerkzeug.Kreis ? StringTable.IP() : StringTable.Ip();
                    form.Punkte = [ps[0]];
                    form.RadiusMeter = Kartengeometrie.Entfernung(ps[0], ps[1]);
                    form.RichtungGrad = Kartengeometrie.Peilung(ps[0].Lat, ps[0].Lon, ps[1].Lat, ps[1].Lon);
                    break;
                case Kartenwerkzeug.Rechteck:
                    if (ps.Count < 2) return null;
                    form.Art = StringTable.PG();
                    // A rectangle is defined by two opposite corners.
                    form.Punkte = [ps[0], ps[1]];
                    break;
                case Kartenwerkzeug.Linie:
                case Kartenwerkzeug.Flaeche:
                case Kartenwerkzeug.Grenze:
                    form.Art = _werkzeug switch
                    {
                        Kartenwerkzeug.Linie => StringTable.Pg(),
                        Kartenwerkzeug.Grenze => StringTable.Ph(),
                        _ => StringTable.PH()
                    };
                    form.Punkte = ps;
                    break;
            }
            return form;
        }

        /// <summary>
        /// Sucht die oberste Kartenform an der gegebenen Bildschirmposition (Pixel).
        /// </summary>
        private Kartenform? FormAnPosition(float x, float y)
        {
            // Walks the shapes from last to first, so the one drawn on top wins. Each outline is
            // projected with _lastViewport. Area shapes hit inside or within 8 px of their border,
            // other shapes only near an edge. Outlines with fewer than two points are skipped.
            var pt = new SKPoint(x, y);
            for (int i = _formen.Count - 1; i >= 0; i--)
            {
                var ring = Kartengeometrie.Umriss(_formen[i]);
                if (ring.Count < 2) continue;
                SKPoint[] pts = ring.Select(ZuBildschirm).ToArray();
                if (Kartengeometrie.IstFlaeche(_formen[i]) && IstInPolygon(pts, pt)) return _formen[i];
                if (IstNaheKante(pts, pt, Kartengeometrie.IstFlaeche(_formen[i]))) return _formen[i];
            }

            return null;
        }

        /// <summary>Even-odd-Ray-Casting: liegt der Punkt im Polygon?</summary>
        private static bool IstInPolygon(SKPoint[] g, SKPoint h)
        {
            bool inside = false;
            // Casts a horizontal ray to the right of h. Each edge j–k that straddles h.Y and
            // crosses right of h flips the flag, and the straddle test keeps the denominator
            // nonzero. Example: square (0,0),(10,0),(10,10),(0,10) and h=(5,5). Only the vertical
            // edges straddle; the crossing at X=10 lies right of 5 and the one at X=0 does not, so
            // one flip means inside.
            for (int j = 0, k = g.Length - 1; j < g.Length; k = j++)
            {
                if ((g[j].Y > h.Y) != (g[k].Y > h.Y)
                    && h.X < (g[k].X - g[j].X) * (h.Y - g[j].Y) / (g[k].Y - g[j].Y) + g[j].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>Distanz-zum-Segment-Test für Linien und Polygon-Kanten (Toleranz 8 px).</summary>
        private static bool IstNaheKante(SKPoint[] punkte, SKPoint pt, bool geschlossen)
        {
            // Closed outlines also test the wrapping edge from last to first point. t projects pt
            // onto the segment, clamped to 0..1, so the nearest point may be an end point; a
            // zero-length segment uses its start. 64 is 8 px squared. Example: a=(0,0), b=(10,0),
            // pt=(5,6) gives t=0.5, nearest point (5,0), distance² 36 ≤ 64, a hit.
            int kanten = geschlossen ? punkte.Length : punkte.Length - 1;
            for (int i = 0; i < kanten; i++)
            {
                SKPoint a = punkte[i];
                SKPoint b = punkte[(i + 1) % punkte.Length];
                float dx = b.X - a.X;
                float dy = b.Y - a.Y;
                float laenge2 = dx * dx + dy * dy;
                float t = laenge2 <= 0f ? 0f : Math.Clamp(((pt.X - a.X) * dx + (pt.Y - a.Y) * dy) / laenge2, 0f, 1f);
                float ex = a.X + t * dx - pt.X;
                float ey = a.Y + t * dy - pt.Y;
                if (ex * ex + ey * ey <= 64f) return true;
            }
            return false;
        }

        /// <summary>
        /// Projects with the viewport last drawn, so positions match what the user sees and clicks.
        /// </summary>
        private SKPoint ZuBildschirm(Kartenpunkt p) => StaticMapRenderer.ToScreen(p.Lat, p.Lon, _lastViewport);
        #endregion

        #region Base map properties

        /// <summary>Aktive Kachelquelle der Grundkarte</summary>
        public MapTileSource TileSource
        {
            get => _tileSource;
            set
            {
                // Cache keys do not include the source, so a change drops all cached and pending
                // tiles. Downloads still running for the old source are discarded on arrival by
                // LoadTileAsync.
                if (_tileSource == value) return;
                _tileSource = value;
                ClearTileCache();
                Render();
            }
        }

        /// <summary>Aktueller Kartenmittelpunkt (Breitengrad)</summary>
        public double CenterLat => _viewport.CenterLat;
        /// <summary>Aktueller Kartenmittelpunkt (Längengrad)</summary>
        public double CenterLon => _viewport.CenterLon;
        /// <summary>Aktueller Zoomfaktor (1=Welt, 19=max)</summary>
        public int Zoom
        {
            get => _viewport.Zoom;
            set
            {
                // Keeps center and size and changes only the level, so zooming here is around the
                // center, not around the mouse.
                int clamped = Math.Clamp(value, 1, MaxZoom);
                _viewport = StaticMapRenderer.CreateViewport(_viewport.CenterLat, _viewport.CenterLon, clamped, _viewport.Width, _viewport.Height);
                Render();
            }
        }

        #endregion

        #region Constructor

        public StaticMapControl()
        {
            InitializeComponent();

            // Starts at a fixed center and zoom 6 with an assumed 800×600 size. Render replaces
            // width and height with the real pixel size once the surface exists.
            _viewport = StaticMapRenderer.CreateViewport(51.1657, 10.4515, 6, 800, 600);
            _lastViewport = _viewport;
            // Stil der Tooltips aus den Anwendungsressourcen
            _markerInfoToolTip.SetResourceReference(StyleProperty, StringTable.PI());
            _pinnedInfoToolTip.SetResourceReference(StyleProperty, StringTable.PI());
            // On unload the pinned tooltip is closed and the tile bitmaps are disposed; a later
            // Render requests the tiles again.
            Unloaded += (_, _) =>
            {
                _pinnedInfoToolTip.IsOpen = false;
                ClearTileCache();
            };
            // Slider events arriving before this point are ignored by Viewport_Zoom_Aenderung, and
            // AktualisiereZoomRegler only works from here on.
            _initialisiert = true;
            AktualisiereZoomRegler();
        }

        #endregion

        #region Zoom slider

        private bool _initialisiert;    // True erst nach Ende des Konstruktors
        private bool _sliderIntern;     // Verhindert Rückkopplung, wenn der Regler aus dem Code gesetzt wird

        /// <summary>
        /// The slider value is a double; rounding maps 12.6 to 13. Code-driven updates are ignored
        /// through _sliderIntern, and an unchanged level skips the redraw.
        /// </summary>
        private void Viewport_Zoom_Aenderung(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_initialisiert || _sliderIntern) return;
            int g = (int)Math.Round(e.NewValue);
            if (g == _viewport.Zoom) return;
            Zoom = g;
        }

        /// <summary>Setzt den Zoomregler auf den aktuellen Zoom, ohne Rückkopplung.</summary>
        private void AktualisiereZoomRegler()
        {
            // Called from every Render, so zoom changes from the wheel, the buttons or code move
            // the slider. The flag around the assignment stops the resulting ValueChanged from
            // setting Zoom again.
            if (!_initialisiert || zoomSlider is null) return;
            _sliderIntern = true;
            zoomSlider.Value = _viewport.Zoom;
            _sliderIntern = false;
        }

        #endregion

        #region Map data

        /// <summary>Positioniert die Kamera auf die gegebene Position mit gegebenem Zoom.</summary>
        public void SetCenter(double lat, double lon, int zoom)
        {
            _viewport = StaticMapRenderer.CreateViewport(lat, lon, Math.Clamp(zoom, 1, MaxZoom),
                _viewport.Width, _viewport.Height);
            Render();
        }

        /// <summary>Ersetzt alle Marker durch einzelnen Marker an der angegebenen Position.</summary>
        public void SetMarker(double lat, double lon, string? title = null, SKColor? color = default)
        {
            // A null color falls back to red, the same default as MapMarker.Color.
            _marker.Clear();
            _marker.Add(new MapMarker
            {
                Lat = lat,
                Lon = lon,
                Title = title,
                Color = color ?? SKColors.Red,
            });
            Render();
        }

        /// <summary>Ersetzt alle Marker durch eine Liste.</summary>
        public void SetMarkers(IEnumerable<MapMarker> markers)
        {
            _marker.Clear();
            _marker.AddRange(markers);
            Render();
        }

        /// <summary>Entfernt alle Marker.</summary>
        public void ClearMarker()
        {
            _marker.Clear();
            Render();
        }

        /// <summary>Zeichnet eine Route zwischen mehreren Punkten.</summary>
        public void SetRoute(IEnumerable<(double Lat, double Lon)> points)
        {
            // Drops any route info, so neither info box nor alternative line is drawn.
            // RouteLineVisible is left as it was, and the line shows only when that flag is set.
            _route = points.ToList();
            _routeInfo = null;
            Render();
        }

        /// <summary>Zeichnet eine Route samt Infokästchen.</summary>
        internal void SetRoute(StaticMapRenderer.RouteInfo info)
        {
            // This overload also switches the line on; the box still depends on ShowRouteInfoBox.
            _route = info.Points.ToList();
            _routeInfo = info;
            _routeLineVisible = true;
            Render();
        }

        // ── Wege2-Route (the alarm screens TpMonitorControl and TpMonitorControl2) ──

        private Wege2RouteProvider _wege2Provider;
        /// <summary>
        /// Settings from ConfigureWege2Routing are passed to StaticMapRenderer.LoadRoute.
        /// _wege2Start is the departure time given to the info box, and _wege2Clock redraws
        /// periodically so the shown elapsed time advances.
        /// </summary>
        private string _wege2ApiKey = string.Empty;
        private DateTime? _wege2Start;
        private DispatcherTimer? _wege2Clock;

        /// <summary>Wahr, solange eine Route des laufenden Alarms gezeichnet ist.</summary>
        public bool HasWege2Route { get; private set; }

        public void ConfigureWege2Routing(Wege2RouteProvider provider, string apiKey)
        {
            _wege2Provider = provider;
            _wege2ApiKey = apiKey;
        }

        /// <summary>Beginn der Gesamtzeit der Route (Abfahrt), ohne Angabe jetzt.</summary>
        public void ResetWege2TotalTimer(DateTime? start = null) => _wege2Start = start ?? DateTime.Now;

        /// <summary>
        /// Stops the clock and resets the departure time, so the next SetWege2Route picks a new
        /// one. The route itself is cleared through the dispatcher queue, not within this call.
        /// </summary>
        public void ClearWege2Route()
        {
            HasWege2Route = false;
            _wege2Start = null;
            _wege2Clock?.Stop();
            Dispatcher.BeginInvoke(() => ClearRoute());
        }

        /// <summary>
        /// Zeichnet auf dieser Karte die Route über Start, Zwischenhalte und Ziel (je "lat;lon", andere Einträge
        /// werden übersprungen) vom eingestellten Routendienst, oder als gerade Linien, wenn er scheitert. Das
        /// Infokästchen einer Dienst-Route zeigt die Gesamtzeit seit der Abfahrt, alle 30 Sekunden neu gezeichnet.
        /// </summary>
        public async void SetWege2Route(Wege2Request request)
        {
            // Origin, intermediates and destination are parsed in order, and entries that fail to
            // parse drop out through OfType on the nullable tuple. With fewer than two valid
            // points nothing changes.
            var points = new[] { request.Origin }.Concat(request.Intermediates).Append(request.Destination)
                .Select(ParseWege2Point).OfType<(double Lat, double Lon)>().ToList();
            if (points.Count < 2) return;
            HasWege2Route = true;
            // Only the first route of a run sets the start time. Later routes keep it until
            // ResetWege2TotalTimer or ClearWege2Route.
            _wege2Start ??= request.RefrashTime ?? DateTime.Now;
            _showRouteInfoBox = true;
            // One timer is created lazily and reused; each tick only redraws, which refreshes the
            // elapsed time in the box.
            if (_wege2Clock == null)
            {
                _wege2Clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                _wege2Clock.Tick += (_, _) => Render();
            }
            _wege2Clock.Start();
            try
            {
                // A loaded route comes with info, so the info box appears. On any exception the
                // straight point-to-point line is drawn without info and therefore without a box.
                SetRoute(await Class.Maps.StaticMapRenderer.LoadRoute(points, _wege2Provider, _wege2ApiKey));
            }
            catch (Exception ex)
            {
                Log.AddLine("Wege2: " + ex.Message, Log.Mode.most);
                // The points-only overload leaves the line's visibility as it is.
                _routeLineVisible = true;
                SetRoute(points);
            }
            // The camera fits the requested points, not the geometry of the loaded route.
            FitBounds(points);
        }

        private static (double Lat, double Lon)? ParseWege2Point(string? text)
        {
            // Expects exactly one separator and uses a dot as decimal separator whatever the
            // current culture. "51.5;7.25" gives (51.5, 7.25); null text, "51.5" or "a;b" give
            // null.
            string[] p = (text ?? string.Empty).Split(';');
            return p.Length == 2
                && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon)
                ? (lat, lon) : null;
        }

        /// <summary>Entfernt die gesetzte Route + Infokästchen.</summary>
        public void ClearRoute()
        {
            // Unlike SetRoute(points), this also resets the line and box flags. A later
            // points-only route therefore stays hidden until RouteLineVisible is set.
            _route = [];
            _routeInfo = null;
            _routeLineVisible = false;
            _showRouteInfoBox = false;
            Render();
        }

        /// <summary>Passt die Kamera an den Rand einer Liste von Koordinaten (+padding) an den Zoom.</summary>
        public void FitBounds(IEnumerable<(double Lat, double Lon)> points, int padding = 60)
        {
            // With no points the camera stays put, and a single point is centered at the current
            // zoom. Otherwise ZoomForBounds picks the level, and the center is the midpoint of the
            // latitude and longitude ranges. Before the first resize, 800×600 is assumed.
            var list = points.ToList();
            if (list.Count == 0) return;
            if (list.Count == 1)
            {
                SetCenter(list[0].Lat, list[0].Lon, Zoom);
                return;
            }

            int pixelW = _pixelW > 0 ? _pixelW : 800;
            int pixelH = _pixelH > 0 ? _pixelH : 600;
            int zoom = ZoomForBounds(list, pixelW, pixelH, padding);
            double minLat = list.Min(p => p.Lat), maxLat = list.Max(p => p.Lat);
            double minLon = list.Min(p => p.Lon), maxLon = list.Max(p => p.Lon);
            SetCenter((minLat + maxLat) / 2.0, (minLon + maxLon) / 2.0, zoom);
        }

        private static int ZoomForBounds(List<(double Lat, double Lon)> points, int width, int height, int padding)
        {
            // Tries levels from MaxZoom downwards and returns the first at which the points' pixel
            // bounding box fits inside the size minus padding on each side. Example: 800×600 with
            // padding 60 allows a span of at most 680×480 px. If no level fits, for example when
            // the padding exceeds half the size, the result is 1.
            for (int zoom = MaxZoom; zoom >= 1; zoom--)
            {
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                foreach (var p in points)
                {
                    var px = StaticMapRenderer.LatLonToPixel(p.Lat, p.Lon, zoom);
                    minX = Math.Min(minX, px.X);
                    minY = Math.Min(minY, px.Y);
                    maxX = Math.Max(maxX, px.X);
                    maxY = Math.Max(maxY, px.Y);
                }
                if ((maxX - minX) <= width - padding * 2 && (maxY - minY) <= height - padding * 2)
                {
                    return zoom;
                }
            }
            return 1;
        }

        #endregion

        #region Events

        private void control_SizeChanged(object sender, SizeChangedEventArgs e) => ResizeSurface();

        /// <summary>
        /// The buttons ignore Interactive and, through the Zoom setter, zoom around the center.
        /// </summary>
        private void Hinein_Click(object sender, RoutedEventArgs e) => Zoom = Math.Min(MaxZoom, _viewport.Zoom + 1);
        private void Hinaus_Click(object sender, RoutedEventArgs e) => Zoom = Math.Max(1, _viewport.Zoom - 1);

        /// <summary>Bestimmt die DPI-skalierte Bitmap-Größe aus ActualSize.</summary>
        private void ResizeSurface()
        {
            // Bitmap size is layout size times DPI scale, at least 1 px: 400×300 DIP at 150 %
            // gives 600×450. Bitmap DPI is set to match and the Image is sized in DIPs, so one
            // bitmap pixel maps to one device pixel. A zero layout size keeps the old surface, and
            // a new bitmap is made only when the size changes or none exists.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            var dpi = VisualTreeHelper.GetDpi(this);
            double w = ActualWidth, h = ActualHeight;
            int pw = Math.Max(1, (int)Math.Round(w * dpi.DpiScaleX));
            int ph = Math.Max(1, (int)Math.Round(h * dpi.DpiScaleY));
            if (pw == _pixelW && ph == _pixelH && _surface is not null) return;

            _pixelW = pw; _pixelH = ph;
            _surface = new WriteableBitmap(pw, ph, 96.0 * dpi.DpiScaleX, 96.0 * dpi.DpiScaleY, System.Windows.Media.PixelFormats.Bgra32, null);
            mapImage.Source = _surface;
            mapImage.Width = w;
            mapImage.Height = h;

            Render();
        }

        /// <summary>
        /// Positions are converted to device pixels because hit tests and viewports work in bitmap
        /// pixels. Priority: an active tool takes the click; then a marker; then a double click
        /// elsewhere; then, outside pick mode, a shape or empty map (which may also pin a
        /// boundary). In pick mode the coordinate is reported.
        /// </summary>
        private void Map_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(mapImage);
            var dpi = VisualTreeHelper.GetDpi(this);
            float x = (float)(pos.X * dpi.DpiScaleX);
            float y = (float)(pos.Y * dpi.DpiScaleY);

            if (_werkzeug != Kartenwerkzeug.Keins)
            {
                var (lat, lon) = PixelZuGeo(x, y);
                if (VerarbeiteZeichenKlick(lat, lon, e.ClickCount >= 2)) return;
            }

            MapMarker? marker = MarkerAnPosition(x, y);
            if (marker != null)
            {
                MarkerClicked?.Invoke(this, marker);
            }
            else if (e.ClickCount >= 2)
            {
                var (lat, lon) = PixelZuGeo(x, y);
                MapDoubleClicked?.Invoke(this, (lat, lon));
            }
            else if (!PickModeEnabled)
            {
                Kartenform? form = FormAnPosition(x, y);
                if (form != null)
                {
                    FormClicked?.Invoke(this, form);
                }
                else
                {
                    if (_grenzenErkennung)
                    {
                        var (lat, lon) = PixelZuGeo(x, y);
                        // Not awaited; the task updates the area and raises GrenzeErkannt itself.
                        _ = GrenzeAnheftenAsync(lat, lon);
                    }
                    LeerflaecheAngeklickt?.Invoke(this, EventArgs.Empty);
                }
            }
            else
            {
                var (lat, lon) = PixelZuGeo(x, y);
                MapClicked?.Invoke(this, (lat, lon));
            }
        }

        /// <summary>
        /// Adds the top-left world pixel of the viewport last drawn, so the result matches the
        /// screen even while the info-box shift applies.
        /// </summary>
        private (double Lat, double Lon) PixelZuGeo(float x, float y)
        {
            float px = _lastViewport.MinPixelX + x;
            float py = _lastViewport.MinPixelY + y;
            return StaticMapRenderer.PixelToLatLon(px, py, _lastViewport.Zoom);
        }

        /// <summary>
        /// While a tool is active, a right click never reaches markers or shapes. It completes a
        /// multi-point shape or a measurement once two points exist, and otherwise cancels the
        /// tool, dropping a lone collected point.
        /// </summary>
        private void Map_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(mapImage);
            var dpi = VisualTreeHelper.GetDpi(this);
            float x = (float)(pos.X * dpi.DpiScaleX);
            float y = (float)(pos.Y * dpi.DpiScaleY);

            if (_werkzeug != Kartenwerkzeug.Keins)
            {
                bool mehrpunkt = _werkzeug is Kartenwerkzeug.Linie or Kartenwerkzeug.Flaeche or Kartenwerkzeug.Grenze;
                if (mehrpunkt && _zeichnungPunkte.Count >= 2)
                {
                    SchliesseZeichnungAb();
                }
                else if (_werkzeug == Kartenwerkzeug.Messen && _zeichnungPunkte.Count >= 2)
                {
                    Messung();
                    // Messung itself does not redraw; this Render removes the live point from the
                    // shown measurement.
                    Render();
                }
                else
                {
                    ZeichnenAbbrechen();
                }
                return;
            }

            MapMarker? marker = MarkerAnPosition(x, y);
            if (marker != null)
            {
                MarkerRightClicked?.Invoke(this, marker);
                return;
            }

            Kartenform? form = FormAnPosition(x, y);
            if (form != null)
            {
                FormRightClicked?.Invoke(this, form);
                return;
            }

            var (lat, lon) = PixelZuGeo(x, y);
            MapRightClicked?.Invoke(this, (lat, lon));
        }

        /// <summary>
        /// Reacts only when the marker under the mouse changes, so the tooltip is not reopened on
        /// every move. Pinned markers get the hand cursor but no hover tooltip, since their info is
        /// shown persistently.
        /// </summary>
        private void AktualisiereHover(MouseEventArgs e)
        {
            Point pos = e.GetPosition(mapImage);
            var dpi = VisualTreeHelper.GetDpi(this);
            float x = (float)(pos.X * dpi.DpiScaleX);
            float y = (float)(pos.Y * dpi.DpiScaleY);

            MapMarker? marker = MarkerAnPosition(x, y);
            if (ReferenceEquals(marker, _hoverMarker)) return;
            _hoverMarker = marker;

            if (_markerInfoToolTip.IsOpen) _markerInfoToolTip.IsOpen = false;

            if (marker != null && marker.Pinned)
            {
                mapImage.Cursor = Cursors.Hand;
            }
            else if (marker != null && !string.IsNullOrWhiteSpace(marker.Info))
            {
                mapImage.Cursor = Cursors.Hand;
                _markerInfoToolTip.Content = marker.Info;
                _markerInfoToolTip.PlacementTarget = mapImage;
                _markerInfoToolTip.IsOpen = true;
            }
            else
            {
                mapImage.Cursor = Cursors.Arrow;
            }
        }

        private void Map_MouseLeave(object sender, MouseEventArgs e)
        {
            _hoverMarker = null;
            mapImage.Cursor = Cursors.Arrow;
            _markerInfoToolTip.IsOpen = false;
        }

        /// <summary>
        /// One notch changes the level by exactly one, whatever the size of Delta.
        /// </summary>
        private void Map_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_interactive) return;
            int neuerZoom = Math.Clamp(_viewport.Zoom + (e.Delta > 0 ? 1 : -1), 1, MaxZoom);
            if (neuerZoom == _viewport.Zoom) return;

            Point pos = e.GetPosition(mapImage);
            var dpi = VisualTreeHelper.GetDpi(this);
            float x = (float)(pos.X * dpi.DpiScaleX);
            float y = (float)(pos.Y * dpi.DpiScaleY);

            // Punkt unter der Maus bleibt beim Zoomen an derselben Bildschirmstelle
            var (lat, lon) = StaticMapRenderer.PixelToLatLon(_viewport.MinPixelX + x, _viewport.MinPixelY + y, _viewport.Zoom);
            // The geo point under the cursor is projected at the new level, and subtracting the
            // cursor offset gives the new top-left world pixel. The new center lies half the
            // viewport size from there.
            SKPoint neu = StaticMapRenderer.LatLonToPixel(lat, lon, neuerZoom);
            float minX = neu.X - x;
            float minY = neu.Y - y;
            var (centerLat, centerLon) = StaticMapRenderer.PixelToLatLon(minX + _viewport.Width / 2f, minY + _viewport.Height / 2f, neuerZoom);
            _viewport = StaticMapRenderer.CreateViewport(centerLat, centerLon, neuerZoom, _viewport.Width, _viewport.Height);
            Render();
        }

        /// <summary>
        /// Without the left button: if a tool holds points, the mouse becomes the live point;
        /// otherwise boundary detection and marker hover run. Boundary hover therefore pauses while
        /// drawing.
        /// </summary>
        private void Map_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _panning = false;
                if (_werkzeug != Kartenwerkzeug.Keins && _zeichnungPunkte.Count > 0)
                {
                    Point pos = e.GetPosition(mapImage);
                    var dpi = VisualTreeHelper.GetDpi(this);
                    var (lat, lon) = PixelZuGeo((float)(pos.X * dpi.DpiScaleX), (float)(pos.Y * dpi.DpiScaleY));
                    _messeLive = new Kartenpunkt(lat, lon);
                    Render();
                }
                else
                {
                    if (_grenzenErkennung)
                    {
                        Point pos = e.GetPosition(mapImage);
                        var dpi = VisualTreeHelper.GetDpi(this);
                        var (lat, lon) = PixelZuGeo((float)(pos.X * dpi.DpiScaleX), (float)(pos.Y * dpi.DpiScaleY));
                        PruefeGrenzeUnterMaus(lat, lon);
                    }
                    AktualisiereHover(e);
                }
                return;
            }

            if (!_interactive)
            {
                _panning = false;
                return;
            }

            Point aktuell = e.GetPosition(mapImage);
            // The first move with the button down only records the position; movement is applied
            // from the next event on, so the map does not jump when a drag starts.
            if (!_panning)
            {
                _lastMousePos = aktuell;
                _panning = true;
                return;
            }

            var scale = VisualTreeHelper.GetDpi(this);
            // Deltas are scaled to device pixels because the viewport pans in bitmap pixels.
            double dx = (aktuell.X - _lastMousePos.X) * scale.DpiScaleX;
            double dy = (aktuell.Y - _lastMousePos.Y) * scale.DpiScaleY;
            _lastMousePos = aktuell;
            Verschiebe(dx, dy);
            Render();
        }

        /// <summary>
        /// Moves the center opposite to the drag in world pixels: dragging 10 px right lowers the
        /// center's pixel X by 10, so the map follows the cursor. Only the viewport changes; the
        /// caller redraws.
        /// </summary>
        private void Verschiebe(double dx, double dy)
        {
            SKPoint center = StaticMapRenderer.LatLonToPixel(_viewport.CenterLat, _viewport.CenterLon, _viewport.Zoom);
            center.X -= (float)dx;
            center.Y -= (float)dy;
            var (lat, lon) = StaticMapRenderer.PixelToLatLon(center.X, center.Y, _viewport.Zoom);
            _viewport = StaticMapRenderer.CreateViewport(lat, lon, _viewport.Zoom, _viewport.Width, _viewport.Height);
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Returns silently until a surface exists. The viewport is rebuilt with the real pixel
        /// size each time, so setters that change only center or zoom still get the right extent.
        /// </summary>
        private void Render()
        {
            if (_surface is null || _pixelW <= 0 || _pixelH <= 0) return;

            _viewport = StaticMapRenderer.CreateViewport(_viewport.CenterLat, _viewport.CenterLon, _viewport.Zoom, _pixelW, _pixelH);
            AktualisiereZoomRegler();

            StaticMapRenderer.MapViewport vp = _viewport;
            // While the route info box is shown, drawing uses a copy whose left edge lies 220
            // world pixels further right with the same center values, so map content appears 220
            // px to the left. MinTileX is recomputed for that edge, and the copy is kept in
            // _lastViewport for input.
            if (_showRouteInfoBox && _routeInfo != null)
            {
                vp = new StaticMapRenderer.MapViewport
                {
                    Zoom = _viewport.Zoom,
                    Width = _viewport.Width,
                    Height = _viewport.Height,
                    MinPixelX = _viewport.MinPixelX + 220f,
                    MinPixelY = _viewport.MinPixelY,
                    MinTileX = (int)Math.Floor((_viewport.MinPixelX + 220f) / 256f),
                    MinTileY = _viewport.MinTileY,
                    CenterLat = _viewport.CenterLat,
                    CenterLon = _viewport.CenterLon
                };
            }

            // The Skia surface wraps the WriteableBitmap's back buffer with its stride, so drawing
            // writes directly into the bitmap between Lock and Unlock.
            var info = new SKImageInfo(_pixelW, _pixelH, SKColorType.Bgra8888, SKAlphaType.Premul);
            _surface.Lock();
            using (var skSurface = SKSurface.Create(info, _surface.BackBuffer, _surface.BackBufferStride))
            {
                SKCanvas canvas = skSurface.Canvas;
                // Layers go bottom to top: background, tiles, alternative then main route, info
                // box, shapes, detected area, preview, markers with labels, home marker,
                // measurement. Missing tiles leave the dark background visible.
                canvas.Clear(new SKColor(30, 30, 30));
                DrawTiles(canvas, vp);

                if (_routeLineVisible && _route.Count > 0)
                {
                    // The alternative route is drawn first, in orange, so the main route lies over
                    // it.
                    if (_routeInfo?.AlternativePoints != null)
                    {
                        StaticMapRenderer.DrawRoute(canvas, _routeInfo.AlternativePoints, vp, 1f, new SKColor(255, 140, 0), true);
                    }
                    StaticMapRenderer.DrawRoute(canvas, _route, vp, 1f, null, false);
                }

                if (_routeInfo != null && _showRouteInfoBox)
                {
                    // The box is drawn before shapes and markers, so those can cover it.
                    StaticMapRenderer.DrawInfoBox(canvas, _routeInfo, 1f, _infoBoxTopOffset, _wege2Start);
                }

                foreach (Kartenform form in _formen)
                {
                    KartenZeichnung.ZeichneForm(canvas, form, vp, ShowLabels, form.Id == _hervorgehobeneFormId);
                }

                if (_grenzenErkennung && ErkanntesGebiet != null)
                {
                    KartenZeichnung.ZeichneGebiet(canvas, ErkanntesGebiet, vp, ShowLabels);
                }

                Kartenform? geist = BaueGeisterpunkt();
                if (geist != null)
                {
                    KartenZeichnung.ZeichneForm(canvas, geist, vp, true, false);
                }

                // Offsets must exist before the marker loop, and hit tests and the pinned tooltip
                // reuse them until the next render.
                BerechneMarkerVersatz(vp);
                foreach (MapMarker marker in _marker)
                {
                    if (!string.IsNullOrWhiteSpace(marker.Symbol))
                    {
                        KartenZeichnung.ZeichneMarker(canvas, marker.Lat, marker.Lon, vp, marker.Symbol, marker.Color, 1f, MarkerVersatz(marker), marker.Pinned);
                    }
                    else
                    {
                        StaticMapRenderer.DrawMarker(canvas, marker.Lat, marker.Lon, vp, marker.Color, 1f, marker.BorderColor, MarkerVersatz(marker));
                    }

                    if (ShowLabels && !string.IsNullOrWhiteSpace(marker.Title))
                    {
                        StaticMapRenderer.DrawText(canvas, marker.Title, marker.Lat, marker.Lon, vp, marker.BorderColor, 1f, LabelVersatz(marker), _rightAlignedLabels.Contains(marker));
                    }
                }

                // Skipped when both configured coordinates are exactly zero. The home marker is
                // not in _marker, so it has no hit test or tooltip.
                if (_showHomeMarker && (Alarmmonitor.Class.Settings.RouteHomeLat != 0 || Alarmmonitor.Class.Settings.RouteHomeLon != 0))
                {
                    var homeColor = new SKColor(30, 144, 255);
                    StaticMapRenderer.DrawMarker(canvas, Alarmmonitor.Class.Settings.RouteHomeLat, Alarmmonitor.Class.Settings.RouteHomeLon, vp, homeColor, 1f, SKColors.White, default);
                    if (ShowLabels)
                    {
                        StaticMapRenderer.DrawText(canvas, StringTable.hT(), Alarmmonitor.Class.Settings.RouteHomeLat, Alarmmonitor.Class.Settings.RouteHomeLon, vp, homeColor, 1f, default, false);
                    }
                }

                // Messung bleibt nach dem Beenden sichtbar, bis ein neues Werkzeug gewählt wird
                if (_werkzeug == Kartenwerkzeug.Messen || (_werkzeug == Kartenwerkzeug.Keins && _zeichnungPunkte.Count > 0))
                {
                    List<Kartenpunkt> messpunkte = _zeichnungPunkte.ToList();
                    // The live point is added only while Messen is active, so a finished
                    // measurement shows exactly the clicked points.
                    if (_werkzeug == Kartenwerkzeug.Messen && _messeLive != null) messpunkte.Add(_messeLive);
                    KartenZeichnung.ZeichneMessung(canvas, messpunkte, vp);
                }

                canvas.Flush();
            }

            // Stored before Unlock so later clicks and the pinned tooltip use the drawn viewport;
            // the whole bitmap is marked dirty.
            _lastViewport = vp;
            _surface.AddDirtyRect(new Int32Rect(0, 0, _pixelW, _pixelH));
            _surface.Unlock();
            AktualisiereAngeheftetenTooltip();
        }

        /// <summary>Zeigt die Info des ersten angehefteten Markers dauerhaft als Tooltip an.</summary>
        private void AktualisiereAngeheftetenTooltip()
        {
            // Projects the marker including its fan-out shift and converts back to DIPs. The
            // tooltip closes when the marker lies outside the image, and otherwise sits 14 DIP
            // right and 12 DIP above the marker point.
            MapMarker? marker = _marker.FirstOrDefault(m => m.Pinned && !string.IsNullOrWhiteSpace(m.Info));
            if (marker == null || !IsVisible || mapImage.ActualWidth <= 0)
            {
                _pinnedInfoToolTip.IsOpen = false;
                return;
            }

            SKPoint p = StaticMapRenderer.ToScreen(marker.Lat, marker.Lon, _lastViewport) + MarkerVersatz(marker);
            var dpi = VisualTreeHelper.GetDpi(this);
            double x = p.X / dpi.DpiScaleX;
            double y = p.Y / dpi.DpiScaleY;
            if (x < 0 || y < 0 || x > mapImage.ActualWidth || y > mapImage.ActualHeight)
            {
                _pinnedInfoToolTip.IsOpen = false;
                return;
            }

            _pinnedInfoToolTip.Content = marker.Info;
            _pinnedInfoToolTip.PlacementTarget = mapImage;
            _pinnedInfoToolTip.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            _pinnedInfoToolTip.HorizontalOffset = x + 14;
            _pinnedInfoToolTip.VerticalOffset = y - 12;
            if (!_pinnedInfoToolTip.IsOpen) _pinnedInfoToolTip.IsOpen = true;
        }

        /// <summary>
        /// Checks markers in list order and returns the first hit. A hit is within 16 px of the
        /// shifted marker point (256 = 16²), or, with labels shown, inside the label bounds
        /// computed with the same offsets and alignment as drawing.
        /// </summary>
        private MapMarker? MarkerAnPosition(float x, float y)
        {
            foreach (MapMarker marker in _marker)
            {
                SKPoint p = StaticMapRenderer.ToScreen(marker.Lat, marker.Lon, _lastViewport) + MarkerVersatz(marker);
                float dx = p.X - x;
                float dy = p.Y - y;
                if (dx * dx + dy * dy <= 256f)
                {
                    return marker;
                }

                if (ShowLabels && !string.IsNullOrWhiteSpace(marker.Title))
                {
                    SKRect r = StaticMapRenderer.GetLabelBounds(marker.Title, marker.Lat, marker.Lon, _lastViewport, 1f, LabelVersatz(marker), _rightAlignedLabels.Contains(marker));
                    if (x >= r.Left && x <= r.Right && y >= r.Top && y <= r.Bottom)
                    {
                        return marker;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Markers outside any cluster get a zero offset.
        /// </summary>
        private SKPoint MarkerVersatz(MapMarker marker) =>
            _labelOffsets.TryGetValue(marker, out SKPoint versatz) ? versatz : default;

        private SKPoint LabelVersatz(MapMarker marker) =>
            _labelLineIndexOffsets.TryGetValue(marker, out SKPoint versatz) ? versatz : default;

        /// <summary>
        /// Fächert dicht beieinanderliegende Marker leicht auf und verteilt ihre Beschriftungen
        /// zeilenweise, abwechselnd links- und rechtsbündig.
        /// </summary>
        private void BerechneMarkerVersatz(StaticMapRenderer.MapViewport vp)
        {
            // New collections each render, so entries for removed markers vanish. With fewer than
            // two markers nothing is shifted.
            _labelOffsets = new Dictionary<MapMarker, SKPoint>();
            _labelLineIndexOffsets = new Dictionary<MapMarker, SKPoint>();
            _rightAlignedLabels = new HashSet<MapMarker>();
            if (_marker.Count < 2) return;

            float zeilenHoehe = StaticMapRenderer.LabelLineHeight(1f);
            var offen = _marker.Select(m => (Marker: m, Punkt: StaticMapRenderer.ToScreen(m.Lat, m.Lon, vp))).ToList();

            // Greedy clustering: the first remaining marker takes every remaining marker within 14
            // px (196 = 14²) of its own screen point. Distance is measured to that first marker
            // only, not chained. Removal runs backwards so indices stay valid, which puts later
            // list entries earlier in the group.
            while (offen.Count > 0)
            {
                var erster = offen[0];
                offen.RemoveAt(0);
                var gruppe = new List<MapMarker> { erster.Marker };

                for (int t = offen.Count - 1; t >= 0; t--)
                {
                    float dx = offen[t].Punkt.X - erster.Punkt.X;
                    float dy = offen[t].Punkt.Y - erster.Punkt.Y;
                    if (dx * dx + dy * dy <= 196f)
                    {
                        gruppe.Add(offen[t].Marker);
                        offen.RemoveAt(t);
                    }
                }

                if (gruppe.Count < 2) continue;

                // Dots shift diagonally in 6 px steps centered on zero. With three markers: mitte
                // 1 and offsets −6, 0, +6; odd indices are right-aligned, giving one right row and
                // two left rows, with left labels at −0.5 and +0.5 line heights and the right one
                // at 0. Two markers stay left-aligned at ±3 px on rows −0.5 and +0.5.
                float mitte = (gruppe.Count - 1) / 2f;
                bool beideSeiten = gruppe.Count > 2;
                int rechtsIndex = 0;
                int linksIndex = 0;
                int rechtsAnzahl = beideSeiten ? gruppe.Count / 2 : 0;
                int linksAnzahl = gruppe.Count - rechtsAnzahl;

                for (int i = 0; i < gruppe.Count; i++)
                {
                    float versatz = (i - mitte) * 6f;
                    _labelOffsets[gruppe[i]] = new SKPoint(versatz, versatz);

                    bool rechtsbuendig = beideSeiten && i % 2 == 1;
                    int zeile = rechtsbuendig ? rechtsIndex++ : linksIndex++;
                    int anzahl = rechtsbuendig ? rechtsAnzahl : linksAnzahl;
                    if (rechtsbuendig) _rightAlignedLabels.Add(gruppe[i]);
                    // Label X follows the dot shift; Y centers each side's rows around the marker.
                    _labelLineIndexOffsets[gruppe[i]] = new SKPoint(versatz, (zeile - (anzahl - 1) / 2f) * zeilenHoehe);
                }
            }
        }

        #endregion

        #region Tiles

        /// <summary>
        /// Covers the viewport with 256 px tiles from MinTileX and MinTileY up to the rounded-up
        /// right and bottom edge, which can add one column or row past the edge. Each tile is drawn
        /// at its world pixel minus the viewport origin. Missing tiles are requested and appear on
        /// a later Render.
        /// </summary>
        private void DrawTiles(SKCanvas canvas, StaticMapRenderer.MapViewport vp)
        {
            int maxTileX = (int)Math.Ceiling((vp.MinPixelX + vp.Width) / 256f);
            int maxTileY = (int)Math.Ceiling((vp.MinPixelY + vp.Height) / 256f);
            for (int x = vp.MinTileX; x <= maxTileX; x++)
            {
                for (int y = vp.MinTileY; y <= maxTileY; y++)
                {
                    var key = (vp.Zoom, x, y);
                    float px = x * 256 - vp.MinPixelX;
                    float py = y * 256 - vp.MinPixelY;
                    if (_tileCache.TryGetValue(key, out SKBitmap? bitmap))
                    {
                        canvas.DrawBitmap(bitmap, px, py, SKSamplingOptions.Default, null);
                    }
                    else
                    {
                        RequestTile(key);
                    }
                }
            }
        }

        private void RequestTile((int zoom, int x, int y) key)
        {
            // HashSet.Add returns false for a key already loading, so each missing tile starts one
            // download however often Render runs.
            if (!_loadingTiles.Add(key)) return;
            _ = LoadTileAsync(key);
        }

        private async Task LoadTileAsync((int zoom, int x, int y) key)
        {
            try
            {
                // The source is captured before the await. If TileSource changed meanwhile, the
                // bitmap belongs to the old source and is disposed instead of cached;
                // ClearTileCache has then already emptied _loadingTiles.
                MapTileSource quelle = _tileSource;
                SKBitmap bitmap = await StaticMapRenderer.LoadTile(key.zoom, key.x, key.y, quelle);
                // Cache and render state are updated through Dispatcher.Invoke on the control's
                // thread.
                Dispatcher.Invoke(() =>
                {
                    if (quelle != _tileSource)
                    {
                        bitmap?.Dispose();
                        return;
                    }
                    _loadingTiles.Remove(key);
                    AddToCache(key, bitmap);
                    // Tiles for another zoom are cached but do not trigger a redraw.
                    if (key.zoom == _viewport.Zoom)
                    {
                        Render();
                    }
                });
            }
            catch
            {
                // A failed load only releases the key, so the next Render requests the tile again.
                _loadingTiles.Remove(key);
            }
        }

        /// <summary>
        /// Once more than 400 keys are queued, keys are evicted in insertion order and the evicted
        /// bitmap is disposed. Use does not refresh a tile's position, so this is
        /// first-in-first-out, not least-recently-used.
        /// </summary>
        private void AddToCache((int zoom, int x, int y) key, SKBitmap bitmap)
        {
            _tileCache[key] = bitmap;
            _tileCacheOrder.Enqueue(key);
            while (_tileCacheOrder.Count > TileCacheLimit)
            {
                var oldest = _tileCacheOrder.Dequeue();
                if (_tileCache.Remove(oldest, out SKBitmap? old))
                {
                    old.Dispose();
                }
            }
        }

        /// <summary>
        /// Disposes every cached bitmap and forgets pending loads. Downloads still running complete
        /// later and are handled in LoadTileAsync.
        /// </summary>
        private void ClearTileCache()
        {
            foreach (SKBitmap bitmap in _tileCache.Values)
            {
                bitmap.Dispose();
            }
            _tileCache.Clear();
            _tileCacheOrder.Clear();
            _loadingTiles.Clear();
        }

        #endregion
    }
}
