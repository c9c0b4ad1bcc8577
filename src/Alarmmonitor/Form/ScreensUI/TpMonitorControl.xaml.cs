/*
 * WPF control for the alarm monitor screen: a map with an alarm marker and route, a blue-light
 * animation, header and elapsed texts, vehicle tiles, subscriber lists and an alarm banner whose
 * text is shrunk to fit. InitMap seeds the map once, either from the active alarm through
 * SetAlarmMapMarker or from the configured home location. SetAlarmMapMarker resolves coordinates,
 * geocoding and storing them when they are absent, and passes them to SetMonitorMapMarker, which
 * queues the map update on the UI dispatcher. The banner font is recomputed whenever the text or
 * the banner size changes.
 */
using Alarmmonitor.Form.Controls;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alarmmonitor.Form.ScreensUI
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class TpMonitorControl : UserControl
    {
        /// <summary>
        /// Bounds for the font search in FitAlarmText, which steps down by one from the maximum, so
        /// at most 91 sizes are tried (106.67 down to 16.67).
        /// </summary>
        private const double MaxHeaderFontSize = 106.67;
        private const double MinHeaderFontSize = 16.0;

        /// <summary>
        /// Bound to subscribersList in the constructor, so adding or removing names updates the
        /// list without reassigning ItemsSource.
        /// </summary>
        public ObservableCollection<string> AlarmedSubs { get; } = new();

        private AnimatedGifPlayer? _blaulicht;
        /// <summary>
        /// Set on the first InitMap call so later calls do nothing; later alarms reach the map
        /// through SetAlarmMapMarker instead.
        /// </summary>
        private bool _mapInited;

        public TpMonitorControl()
        {
            InitializeComponent();
            subscribersList.ItemsSource = AlarmedSubs;
        }

        // ── Map ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Seed the map with the alarm marker if an alarm is active, otherwise
        /// center at the configured home location.
        /// </summary>
        public void InitMap()
        {
            if (_mapInited) return;
            _mapInited = true;

            // The alarm is only used while FormMonitor reports one active; a null anywhere in the
            // chain falls through to the home center.
            var alarm = FormMonitor.AlarmIsActive ? FormMonitor.GetThis()?._alarmManager?.CurrentAlarm : null;
            // If the alarm has coordinates, SetAlarmMapMarker handles it and InitMap returns, even
            // when that method places no marker, so home centering is then skipped.
            if (alarm?.Latitude is double && alarm.Longitude is double)
            {
                SetAlarmMapMarker(alarm);
                return;
            }

            // A zero or negative configured zoom falls back to 13.
            int zoom = Settings.RouteHomeZoom > 0 ? Settings.RouteHomeZoom : 13;
            mapControl.SetCenter(Settings.RouteHomeLat, Settings.RouteHomeLon, zoom);
        }

        /// <summary>
        /// Move the map to a freshly-arrived alarm and drop a marker at its
        /// coordinates. If the alarm doesn't carry coords, geocode them once
        /// and persist them back onto the alarm + repository so we don't pay
        /// the lookup cost again on the next display.
        /// </summary>
        public void SetAlarmMapMarker(FullAlarmData alarm)
        {
            double lat;
            double lon;

            // Zero in either coordinate counts as missing, so (0, 12.3) goes to geocoding.
            if (alarm.Latitude is { } existingLat && alarm.Longitude is { } existingLon
                && existingLat != 0 && existingLon != 0)
            {
                lat = existingLat;
                lon = existingLon;
            }
            else
            {
                // Ortsteil is preferred over Ort as the place key; without a place or a street no
                // lookup is tried and the map is left unchanged.
                var locKey = !string.IsNullOrWhiteSpace(alarm.Ortsteil) ? alarm.Ortsteil : alarm.Ort;
                if (string.IsNullOrWhiteSpace(locKey) || string.IsNullOrWhiteSpace(alarm.Strasse))
                {
                    return;
                }

                var coords = Form.Call.LocationService.GetCoordinates(locKey, alarm.Strasse, alarm.Hausnummer);
                // A failed lookup also leaves the map unchanged and nothing is persisted.
                if (coords is null) return;

                lat = coords.Value.Item1;
                lon = coords.Value.Item2;
                alarm.Latitude = lat;
                alarm.Longitude = lon;
                AlarmRepository.AddOrUpdate(alarm);
            }

            // Alarm markers use the fixed zoom 17, whereas ResetMonitorMapMarker keeps the current
            // zoom.
            const int alarmZoom = 17;
            string info = alarm.Sender + " - " + alarm.Einsatznummer;
            SetMonitorMapMarker(lat, lon, title: "ALARM", info: info, zoom: alarmZoom);
        }

        /// <summary>
        /// Recenter the map on the given coords and replace the marker.
        /// </summary>
        public void SetMonitorMapMarker(
            double lat,
            double lng,
            string? title = null,
            string? info = null,
            int? zoom = null)
        {
            // BeginInvoke queues the work on the control's UI thread, so callers may be on
            // background threads; it returns before the map changes.
            Dispatcher.BeginInvoke(() =>
            {
                // A null zoom keeps the map's current zoom level.
                mapControl.SetCenter(lat, lng, zoom ?? mapControl.Zoom);
                mapControl.SetMarker(lat, lng, title, SkiaSharp.SKColors.Red);
            });
        }

        /// <summary>Drop the marker and optionally re-center on the home/depot.</summary>
        public void ResetMonitorMapMarker(bool resetCenter = true)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // With resetCenter false the marker disappears but the view stays where it was.
                mapControl.ClearMarker();
                if (resetCenter)
                {
                    mapControl.SetCenter(Settings.RouteHomeLat, Settings.RouteHomeLon, mapControl.Zoom);
                }
            });
        }

        // ── Wege2-Route ───────────────────────────────────────────────────────

        /// <summary>True while a route of the current alarm is drawn.</summary>
        public bool HasWege2Route => mapControl.HasWege2Route;

        /// <summary>
        /// Route state lives in mapControl; these members only forward to it, and HasWege2Route
        /// reads it back.
        /// </summary>
        public void ConfigureWege2Routing(Wege2RouteProvider provider, string apiKey) => mapControl.ConfigureWege2Routing(provider, apiKey);

        public void ResetWege2TotalTimer(DateTime? start = null) => mapControl.ResetWege2TotalTimer(start);

        public void ClearWege2Route() => mapControl.ClearWege2Route();

        public void SetWege2Route(Wege2Request request) => mapControl.SetWege2Route(request);

        // ── Blaulicht ─────────────────────────────────────────────────────────

        public void InitBlaulicht(Uri gifUri)
        {
            // Load can return null; then SetSoSi only toggles the viewbox visibility.
            _blaulicht = AnimatedGifPlayer.Load(gifUri);
            if (_blaulicht is null) return;

            _blaulicht.Attach(blueLightImage);
            // The animation starts grey until SetSoSi(true) colours it.
            _blaulicht.SetGrayscale(true);
        }

        public void SetSoSi(bool? sosi)
        {
            // true gives colour; false and null give grayscale.
            _blaulicht?.SetGrayscale(!(sosi ?? false));

            // The viewbox is visible only for an explicit false; true and null collapse it.
            blueLightViewbox.Visibility = sosi is false
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public void SetHeader(string text) => headerText.Text = text;

        public void SetElapsed(string text)        => elapsedText.Text        = text;

        public void SetTickerData(string time, string type, string receiver, string message)
        {
        }

        public void SetResponseAvailability(string text) => responseAvailabilityText.Text = text;

        public string ResponseCounterText
        {
            get => responseCounter.Text;
            set => responseCounter.Text = value;
        }

        public void SetAlarmActive(bool active)
        {
            // Grey idle / red active.
            alarmBorder.Background      = active ? Brushes.Red : MonitorColors.BackGroundGrayBrush;
            // Active layout pins the text top-left and hides the hint; idle layout centres both
            // and lets the 24-point hint span two grid rows.
            alarmText.HorizontalAlignment = active ? HorizontalAlignment.Left  : HorizontalAlignment.Center;
            alarmText.VerticalAlignment   = active ? VerticalAlignment.Top      : VerticalAlignment.Center;
            alarmText.TextAlignment       = active ? TextAlignment.Left : TextAlignment.Center;
            subscribersList.HorizontalAlignment = active ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            activeHint.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            activeHint.FontSize = active ? 14 : 24;
            activeHint.VerticalAlignment = active ? VerticalAlignment.Top : VerticalAlignment.Center;
            Grid.SetRowSpan(activeHint, active ? 1 : 2);
        }

        public void SetAlarmText(string text)
        {
            alarmText.Text = text;
            // Refit after every text change, because OnAlarmBannerSizeChanged only fires when the
            // banner is resized.
            FitAlarmText();
        }

        public void SetVehicleTiles(IEnumerable<AlarmVehicleTileViewModel> tiles)
        {
            vehicleTiles.ItemsSource = tiles;
        }

        public void SetVehiclePanelVisible(bool visible)
        {
            // Showing the panel gives both columns 418 px; hiding it collapses the vehicle column
            // and widens the main column to 460.
            vehicleColumn.Width = new GridLength(visible ? 418 : 0);
            mainColumn.Width = new GridLength(visible ? 418 : 460);
        }

        public void SetGroups(IEnumerable<MonitorGroup> groups)
        {
            subscriberGrid.SetGroups(groups);
        }

        private void OnAlarmBannerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            FitAlarmText();
        }

        private void OnMapClipBorderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The clip is rebuilt on each resize so its 8 px rounded corners follow the current
            // size.
            mapClipBorder.Clip = new RectangleGeometry(
                new Rect(0, 0, mapClipBorder.ActualWidth, mapClipBorder.ActualHeight),
                8,
                8);
        }

        private void FitAlarmText()
        {
            // Skips fitting while the text is blank or before layout has sized the border; the
            // size-changed handler retries once it has.
            if (string.IsNullOrWhiteSpace(alarmText.Text)) return;
            if (textFitBorder.ActualWidth <= 0 || textFitBorder.ActualHeight <= 0) return;

            var typeface = new Typeface(
                alarmText.FontFamily,
                alarmText.FontStyle,
                alarmText.FontWeight,
                alarmText.FontStretch);
            // Uses the current monitor's DPI so measured heights match what is rendered.
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            // Padding is removed from the available area, clamped at zero.
            double maxWidth = Math.Max(0, textFitBorder.ActualWidth - textFitBorder.Padding.Left - textFitBorder.Padding.Right);
            double maxHeight = Math.Max(0, textFitBorder.ActualHeight - textFitBorder.Padding.Top - textFitBorder.Padding.Bottom);

            // Linear search downward: the first size whose wrapped height fits wins. If 106.67 and
            // 105.67 overflow but 104.67 fits, the font becomes 104.67.
            for (double fontSize = MaxHeaderFontSize; fontSize >= MinHeaderFontSize; fontSize -= 1)
            {
                var formatted = new FormattedText(
                    alarmText.Text,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    Brushes.White,
                    pixelsPerDip)
                {
                    MaxTextWidth = maxWidth
                };

                // MaxTextWidth wraps the text at the available width, so only height needs
                // checking.
                if (formatted.Height <= maxHeight)
                {
                    alarmText.FontSize = fontSize;
                    return;
                }
            }

            // When no size fits, the minimum 16 is used even though the text may overflow.
            alarmText.FontSize = MinHeaderFontSize;
        }
    }
}
