/*
 * Drives a monitor screen that combines an alarm text area, a static map with marker and route, a
 * blue-light animation, and three tile lists for vehicles, resources and groups. Callers push
 * state in through the public setters; several, such as SetVehicleStatusList, SetResource and
 * SetGroups, materialize and sort their input so the size-changed handlers can later recount it
 * and recompute tile heights. The map is centered once by InitMap, and marker changes are queued
 * through the dispatcher. A 30 ms timer scrolls the list area down slowly, pauses, jumps back to
 * the top and pauses again.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Form.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Alarmmonitor.Form.ScreensUI
{
    [SupportedOSPlatform("windows")]
    /// <summary>
    /// Touren-Monitor. Stellt Fahrzeugstatus-Kacheln und Gruppen-Eintraege dar,
    /// die via <see cref="SetVehicleStatusList"/> bzw. <see cref="SetResource"/> gesetzt werden.
    /// </summary>
    public partial class TpMonitorControl2 : UserControl
    {
        /// <summary>
        /// Both colors are parsed from resource strings once, when the type is initialized, and
        /// serve as the two ends of the AAO blink animation.
        /// </summary>
        private static readonly Color FlashEnd = (Color)ColorConverter.ConvertFromString(AlbeLor_Alarmmonitor.Resources.Hex_278D30);
        private static readonly Color FlashStart = (Color)ColorConverter.ConvertFromString(AlbeLor_Alarmmonitor.Resources.Hex_4569AB);

        public TpMonitorControl2()
        {
            InitializeComponent();
            // Any change to AlarmedSubs rebuilds the merged list, so callers only edit the
            // collection and never refresh by hand.
            AlarmedSubs.CollectionChanged += (_, _) => RefreshDisplayedList();
            SizeChanged += (_, _) => RepositionMap();
            Loaded += (_, _) => RepositionMap();
            StartAutoScroll();
        }

        /// <summary>
        /// Holds the non-blank names from the last SetResource call; RefreshDisplayedList merges it
        /// with AlarmedSubs.
        /// </summary>
        private List<string> _resourceSubs = [];

        public ObservableCollection<string> AlarmedSubs { get; } = [];

        private DispatcherTimer _autoScrollTimer;
        private bool _scrollingDown = true;
        /// <summary>
        /// Counts remaining ticks of a pause; while above zero each tick only decrements it.
        /// </summary>
        private int _endHoldCountdown = 0;
        private void StartAutoScroll()
        {
            _autoScrollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(30)
            };
            _autoScrollTimer.Tick += OnAutoScrollTick;
            _autoScrollTimer.Start();
        }

        private void OnAutoScrollTick(object? sender, EventArgs e)
        {
            // At 0.6 units per 30 ms tick the view moves about 20 units per second, so 400 units
            // of overflow take roughly 20 seconds before the pause.
            double maxScroll = scrollViewer.ScrollableHeight;

            // Content that fits needs no scrolling, so the offset and state are reset and the
            // cycle starts fresh once content grows.
            if (maxScroll <= 0)
            {
                if (scrollViewer.VerticalOffset != 0) scrollViewer.ScrollToVerticalOffset(0);
                _scrollingDown = true;
                _endHoldCountdown = 0;
                return;
            }

            if (_endHoldCountdown > 0)
            {
                _endHoldCountdown--;
                return;
            }

            if (_scrollingDown)
            {
                double next = scrollViewer.VerticalOffset + 0.6;

                if (next >= maxScroll)
                {
                    scrollViewer.ScrollToVerticalOffset(maxScroll);
                    _scrollingDown = false;
                    _endHoldCountdown = 100; // 30ms × 100 ≈ 3s Pause am unteren Ende
                }
                else
                {
                    scrollViewer.ScrollToVerticalOffset(next);
                }
            }
            else
            {
                // The return to the top is a jump, not a scroll, followed by the same 100-tick
                // pause before scrolling down again.
                scrollViewer.ScrollToVerticalOffset(0);
                _scrollingDown = true;
                _endHoldCountdown = 100;
            }
        }

        private const double MaxMarkerTextFontSize = 106.67;
        private const double MinMarkerTextFontSize = 16;

        private AnimatedGifPlayer? _animatedGifPlayer;

        /// <summary>
        /// Makes InitMap run once; later alarms must move the map through SetAlarmMapMarker or
        /// ResetMonitorMapMarker.
        /// </summary>
        private bool _mapInitialized;

        public void InitMap()
        {
            if (_mapInitialized)
            {
                return;
            }
            _mapInitialized = true;

            // Only non-null coordinates are checked here; SetAlarmMapMarker also treats zero as
            // missing and may fall back to an address lookup, and if that finds nothing the map
            // keeps its current center.
            if (FormMonitor.AlarmIsActive
                && FormMonitor.GetThis()?._alarmManager?.CurrentAlarm is { } alarm
                && alarm.Latitude is { } _
                && alarm.Longitude is { } _)
            {
                SetAlarmMapMarker(alarm);
                RepositionMap();
            }
            else
            {
                // Kein Alarm: Karte auf die Hausposition zentrieren
                int zoom = Alarmmonitor.Class.Settings.RouteHomeZoom > 0 ? Alarmmonitor.Class.Settings.RouteHomeZoom : 13;
                staticMap.SetCenter(Alarmmonitor.Class.Settings.RouteHomeLat, Alarmmonitor.Class.Settings.RouteHomeLon, zoom);
                RepositionMap();
            }
        }

        /// <summary>
        /// Setzt den Kartenmarker an die Alarmposition und passt Zoom/Position an.
        /// Nutzt vorhandene Alarm-Felder; bei fehlenden Koordinaten Fallback auf Adressen-Lookup.
        /// </summary>
        /// <param name="alarm">Live-Alarmdaten; wird nicht verändert.</param>
        public void SetAlarmMapMarker(Alarmmonitor.Class.Alarm.FullAlarmData alarm)
        {
            // Both values must be present and non-zero; a zero latitude or longitude counts as no
            // coordinates.
            bool hasCoords = alarm.Latitude is { } lat && lat != 0 && alarm.Longitude is { } lon && lon != 0;
            double markerLat = alarm.Latitude ?? 0;
            double markerLng = alarm.Longitude ?? 0;

            if (!hasCoords)
            {
                // Fallback: Koordinaten per Adresse nachschlagen
                string ort = !string.IsNullOrWhiteSpace(alarm.Ortsteil) ? alarm.Ortsteil! : alarm.Ort!;
                if (string.IsNullOrWhiteSpace(ort) || string.IsNullOrWhiteSpace(alarm.Strasse)) return;
                var coords = Alarmmonitor.Form.Call.LocationService.GetCoordinates(ort, alarm.Strasse, alarm.Hausnummer);
                if (coords == null) return;
                (markerLat, markerLng) = coords.Value;
            }

            // The zoom of 17 replaces whatever zoom the map had.
            SetMonitorMapMarker(markerLat, markerLng, AlbeLor_Alarmmonitor.Resources.Text_058, alarm.Sender + AlbeLor_Alarmmonitor.Resources.Text_059 + alarm.Einsatznummer, zoom: 17);
        }

        public void SetMonitorMapMarker(double lat, double lng, string? title = null, string? info = null, int? zoom = null)
        {
            // Queued on the dispatcher so callers need not be on the UI thread; a null zoom keeps
            // the map's current zoom.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                staticMap.SetCenter(lat, lng, zoom ?? staticMap.Zoom);
                staticMap.SetMarker(lat, lng, title, SkiaSharp.SKColors.Red);
            }));
        }

        /// <summary>
        /// Entfernt den Kartenmarker und setzt optional die Mapmitte auf die Leitstellen/Hausposition zurück.
        /// </summary>
        /// <param name="resetCenter">True = Mapmitte auf RouteHomeLat/RouteHomeLon zurücksetzen (verhindert stale Marker-Mittelpunkt).</param>
        public void ResetMonitorMapMarker(bool resetCenter = true)
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                staticMap.ClearMarker();
                // Recentering keeps the current zoom, unlike InitMap, which applies RouteHomeZoom.
                if (resetCenter) staticMap.SetCenter(Alarmmonitor.Class.Settings.RouteHomeLat, Alarmmonitor.Class.Settings.RouteHomeLon, staticMap.Zoom);
            }));
        }

        /// <summary>
        /// Setzt die Kartenhöhe auf den verfügbaren Platz zwischen der Oberkante der Karte
        /// und der Unterkante des Kartenrasters.
        /// </summary>
        public void RepositionMap()
        {
            if (!IsLoaded) return;

            double? mapTop = GetCurrentYTop(staticMap);
            if (mapTop == null) return;

            double? gridBottom = GetCurrentYAbsolute(mapGrid);
            if (gridBottom == null) return;

            // Both positions are relative to this control; for a map top at 200 and a grid bottom
            // at 700 the map gets height 500, while 50 or less leaves the height unchanged.
            double h = gridBottom.Value - mapTop.Value;
            if (h > 50) staticMap.Height = h;
        }

        // ── Wege2-Route ───────────────────────────────────────────────────────

        /// <summary>True while a route of the current alarm is drawn.</summary>
        public bool HasWege2Route => staticMap.HasWege2Route;

        public void ConfigureWege2Routing(Wege2RouteProvider provider, string apiKey) => staticMap.ConfigureWege2Routing(provider, apiKey);

        public void ResetWege2TotalTimer(DateTime? start = null) => staticMap.ResetWege2TotalTimer(start);

        public void ClearWege2Route() => staticMap.ClearWege2Route();

        public void SetWege2Route(Wege2Request request) => staticMap.SetWege2Route(request);

        /// <summary>
        /// SET user control
        /// </summary>
        public void InitBlaulicht(Uri gifUri)
        {
            _animatedGifPlayer = AnimatedGifPlayer.Load(gifUri);
            // When loading fails, no player exists and SetSoSi then only changes the viewbox
            // visibility.
            if (_animatedGifPlayer == null) return;

            _animatedGifPlayer.Attach(blaulichtImage);
            _animatedGifPlayer.SetGrayscale(true);
        }


        /// <summary>
        /// SET user control
        /// </summary>
        public void SetSoSi(bool? sosi)
        {
            // Null counts as false: true shows the animation in color with the viewbox collapsed,
            // false shows it in grayscale and visible, and null gives grayscale and collapsed.
            _animatedGifPlayer?.SetGrayscale(!(sosi ?? false));
            blaulichtViewbox.Visibility = sosi == false ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// SET user control
        /// </summary>
        public void SetHeader(string text) => headerText.Text = text;
        /// <summary>
        /// SET user control
        /// </summary>
        public void SetElapsed(string text) => elapsedText.Text = text;
        /// <summary>
        /// SET user control
        /// </summary>
        public void SetResponseAvailability(string text) => responseAvailabilityText.Text = text;
        public string ResponseCounterText
        {
            get => responseCounterTextBlock.Text;
            set => responseCounterTextBlock.Text = value;
        }
        /// <summary>
        /// Setzt Farb- und Layout-Zustand des Alarm-Bereichs.
        /// active=true  → Rot, Text links/oben ausgerichtet (Einsatz läuft).
        /// active=false → Standard-Grau, Text zentriert (Monitor im Standby).
        /// </summary>
        public void SetAlarmActive(bool active)
        {
            alarmBorder.Background = active
                ? System.Windows.Media.Brushes.Red
                : MonitorColors.BackGroundGrayBrush;

            alarmText.HorizontalAlignment = active ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Center;
            alarmText.VerticalAlignment = active ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Center;
            alarmText.TextAlignment = active ? System.Windows.TextAlignment.Left : System.Windows.TextAlignment.Center;
        }
        /// <summary>
        /// SET user control
        /// </summary>
        public void SetAlarmText(string text)
        {
            alarmText.Text = text;
            // The font size is refit to each new text, because it depends on the text length.
            AdjustAlarmTextFontSize();
        }
        public void SetVehicleStatusList(IEnumerable<AlarmVehicleTileViewModel> tiles)
        {
            // ToList gives a List that implements ICollection, which
            // OnVehicleTilesContainerSizeChanged needs to read the count later; a lazy sequence
            // there would count as zero.
            var sorted = tiles.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            vehicleItems.ItemsSource = sorted;
            AdjustTilesHeight(vehicleItems, vehicleBorder, sorted.Count);
        }
        public void SetResource(IEnumerable<string> resource)
        {
            _resourceSubs = resource.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            RefreshDisplayedList();
        }
        public void SetActiveAao(string aaoName)
        {
            if (string.IsNullOrWhiteSpace(aaoName))
            {
                aaoText.Text = AlbeLor_Alarmmonitor.Resources.Text_060;
                // The running animation must be removed first, since an animated value overrides
                // the local Color set on the next line.
                alarmBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
                alarmBrush.Color = FlashStart;
                return;
            }

            aaoText.Text = AlbeLor_Alarmmonitor.Resources.Text_061 + aaoName;

            // Each half-cycle takes 600 ms and AutoReverse runs it back, so one full blink lasts
            // 1.2 s; a new BeginAnimation replaces any blink already running.
            ColorAnimation blinkAnimation = new()
            {
                From = FlashStart,
                To = FlashEnd,
                Duration = TimeSpan.FromMilliseconds(600),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            alarmBrush.BeginAnimation(SolidColorBrush.ColorProperty, blinkAnimation);
        }

        private void RefreshDisplayedList()
        {
            // Duplicates are kept and the sort is stable: resources ["b","A"] with alarmed ["a"]
            // give ["A","a","b"], since "A" and "a" compare equal and "A" came first.
            var combined = _resourceSubs.Concat(AlarmedSubs).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
            aaoItems.ItemsSource = combined;
            AdjustTilesHeight(aaoItems, aaoBorder, combined.Count);
        }

        /// <summary>
        /// The computed height goes into the list's Tag, not a layout property; 130 is used when
        /// the list is empty or the border has no height yet.
        /// </summary>
        private static void AdjustTilesHeight(ItemsControl list, Border border, int count)
        {
            if (count <= 0)
            {
                list.Tag = 130.0;
                return;
            }

            double available = border.ActualHeight - border.Padding.Top - border.Padding.Bottom;
            if (available <= 0)
            {
                list.Tag = 130.0;
                return;
            }

            // Each tile gets an equal share minus 6: for 480 available units and 4 items that is
            // 114; for 20 items it is 18, which is clamped up to 40.
            double desired = available / count - 6;
            double clamped = Math.Max(40, Math.Min(130, desired));
            list.Tag = clamped;
        }

        private void OnVehicleTilesContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Recounts the current source on each resize, so heights follow both item changes and
            // container size.
            AdjustTilesHeight(vehicleItems, vehicleBorder, (vehicleItems.ItemsSource as ICollection<AlarmVehicleTileViewModel>)?.Count ?? 0);
        }

        private void OnResourceTilesContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustTilesHeight(aaoItems, aaoBorder, (aaoItems.ItemsSource as ICollection<string>)?.Count ?? 0);
        }

        private void OnGrpMonitorSizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustTilesHeight(groupItems, groupBorder, (groupItems.ItemsSource as ICollection<MonitorGroup>)?.Count ?? 0);
        }

        /// <summary>
        /// SET user control
        /// </summary>
        public void SetVehiclePanelVisible(bool visible)
        {
        }

        public void SetGroups(IEnumerable<MonitorGroup> groups)
        {
            List<MonitorGroup> sorted = [.. groups.OrderBy(g => g._Name, StringComparer.OrdinalIgnoreCase)];
            groupItems.ItemsSource = sorted;
            AdjustTilesHeight(groupItems, groupBorder, sorted.Count);
        }

        private void OnAlarmPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The clip geometry has a fixed size, so it is rebuilt on every resize to keep the
            // rounded corners matching the border.
            mapBorder.Clip = new RectangleGeometry(
                new Rect(0, 0, mapBorder.ActualWidth, mapBorder.ActualHeight),
                8, 8);
        }

        /// <summary>
        /// Liefert die Y-Position der Unterkante des Elements relativ zum Root-Visual.
        /// Gibt null zurück wenn das Element noch nicht im Layout ist.
        /// </summary>
        private double? GetCurrentYAbsolute(FrameworkElement element)
        {
            double? top = GetCurrentYTop(element);
            return top == null ? null : top.Value + element.ActualHeight;
        }
        private double? GetCurrentYTop(FrameworkElement element)
        {
            // A zero width marks an element not yet laid out; TransformToAncestor throws
            // InvalidOperationException when the element is not a descendant of this control,
            // which also yields null.
            if (!IsLoaded || element.ActualWidth <= 0) return null;
            try
            {
                var origin = element.TransformToAncestor(this).Transform(new Point(0, 0));
                return origin.Y;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private void OnAlarmBorderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustAlarmTextFontSize();
        }

        private void AdjustAlarmTextFontSize()
        {
            // Without text or a measured border the current font size stays as it is.
            if (string.IsNullOrWhiteSpace(alarmText.Text)) return;
            if (messageBorder.ActualWidth <= 0 || messageBorder.ActualHeight <= 0) return;

            var typeface = new Typeface(
                alarmText.FontFamily,
                alarmText.FontStyle,
                alarmText.FontWeight,
                alarmText.FontStretch);

            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            double availableWidth = Math.Max(0, messageBorder.ActualWidth - messageBorder.Padding.Left - messageBorder.Padding.Right);
            double availableHeight = Math.Max(0, messageBorder.ActualHeight - messageBorder.Padding.Top - messageBorder.Padding.Bottom);

            // Sizes are tried from largest to smallest, and the first whose wrapped height fits
            // wins: 106.67, 105.67 and so on down to 16.67, after which 15.67 ends the loop.
            for (double size = MaxMarkerTextFontSize; size >= MinMarkerTextFontSize; size--)
            {
                var ft = new FormattedText(
                    alarmText.Text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    size,
                    Brushes.White,
                    dpi)
                { MaxTextWidth = availableWidth };

                if (ft.Height <= availableHeight)
                {
                    alarmText.FontSize = size;
                    return;
                }
            }

            // Reached only when even 16.67 is too tall; 16 is set without measuring, so the text
            // may still overflow.
            alarmText.FontSize = MinMarkerTextFontSize;
        }
    }
}
