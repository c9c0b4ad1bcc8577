/*
 * Shows one alarm record in a window: the text fields, the resource list, the responses in time
 * order and, when both coordinates exist, a map centred and marked on the operation site. Two
 * buttons share a route from the configured home position to the site. The route is loaded on
 * first use by EnsureRouteLoadedAsync and then kept in _route for later clicks. One button toggles
 * the route line and the other toggles the route info box. The two toggles work independently.
 */
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Maps;
using Alarmmonitor.Form.Styles;
using SkiaSharp;
using System.Runtime.Versioning;
using System.Windows;

namespace Alarmmonitor.Form.Alarm
{
    [SupportedOSPlatform("windows")]
    public partial class FormAlarmView : Window
    {
        private readonly FullAlarmData _data;
        /// <summary>
        /// Null until a load succeeds. Both click handlers reuse it after that, so a second click
        /// does not fetch the route again.
        /// </summary>
        private StaticMapRenderer.RouteInfo _route;
        /// <summary>
        /// Route_Click copies this flag into ShowRouteInfoBox, so turning the route line on keeps
        /// the info box state the user last chose.
        /// </summary>
        private bool _isMapExpanded;
        private bool _isRouteExpanded;
        /// <summary>
        /// The async click handlers can run again while a fetch is awaited, so this flag turns any
        /// overlapping request into a plain false result.
        /// </summary>
        private bool _isLoading;

        public FormAlarmView(FullAlarmData data)
        {
            InitializeComponent();
            _data = data;

            Title = LanguageManager.T("AlarmView.TitlePrefix") + _data.Stichwort
                + LanguageManager.T("AlarmView.TitleInfix") + _data.Einsatznummer;
            PopulateData();
        }

        private void PopulateData()
        {
            MapControl.InfoBoxTopOffset = 75f;

            KeywordBlock.Text = _data.Stichwort;
            MessageBlock.Text = _data.Meldebild;
            RemarksBlock.Text = _data.Bemerkung;
            LocationBlock.Text = _data.Ort;
            DistrictBlock.Text = _data.Ortsteil;
            StreetBlock.Text = _data.Strasse;
            HouseNumberBlock.Text = _data.Hausnummer;
            ObjectBlock.Text = _data.Objekt;
            LocationHintBlock.Text = _data.Ortshinweiss;
            TimeBlock.Text = _data.DateTimeAlarm.ToString(LanguageManager.T("AlarmView.TimeFormat"));
            DateBlock.Text = _data.DateTimeAlarm.ToString(LanguageManager.T("AlarmView.DateFormat"));
            OperationNumberBlock.Text = _data.Einsatznummer;

            foreach (var resource in _data.Resource)
                ResourceList.Items.Add(resource);

            // Responses are listed earliest first. Each entry is built as timestamp, colon text,
            // name, arrow text and status.
            foreach (var resp in _data.Responses.OrderBy(r => r.Timestamp))
                ResponseList.Items.Add($"{resp.Timestamp.ToString(LanguageManager.T("AlarmView.DateTimeFormat"))}{LanguageManager.T("AlarmView.ResponseColon")}{resp.Name}{LanguageManager.T("AlarmView.ResponseArrow")}{resp.Status}");

            // Both values must be non-null to match. Without them the map stays uncentred, and
            // route loading returns false at its coordinate check.
            if (_data.Latitude is double lat && _data.Longitude is double lon)
            {
                MapControl.SetCenter(lat, lon, 16);
                MapControl.SetMarker(lat, lon, LanguageManager.T("AlarmView.PlaceOfOperation"));
            }
        }

        /// <summary>
        /// Fetches the route to the current alarm target if it hasn't been
        /// fetched yet. Returns true only when the map can show a route.
        /// On failure a styled OK-only DarkMessageBox is shown.
        /// </summary>
        private async Task<bool> EnsureRouteLoadedAsync()
        {
            // The cached route is checked first, so later clicks succeed at once without looking
            // at the loading flag.
            if (_route != null) return true;
            if (!(_data.Latitude is double destLat) || !(_data.Longitude is double destLon)) return false;
            if (_isLoading) return false;

            _isLoading = true;
            RouteButton.IsEnabled = false;
            RouteInfoButton.IsEnabled = false;
            try
            {
                _route = await StaticMapRenderer.LoadRoute(
                    Alarmmonitor.Class.Settings.RouteHomeLat,
                    Alarmmonitor.Class.Settings.RouteHomeLon,
                    destLat, destLon);
                return true;
            }
            catch
            {
                // Passing no owner leaves the box without a parent window. The method then returns
                // false, so the caller changes no map state.
                DarkMessageBox.Show(
                    LanguageManager.T("AlarmView.RouteFetchFailed"),
                    LanguageManager.T("AlarmView.RouteError"),
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Error,
                    owner: null);
                return false;
            }
            finally
            {
                // Runs on both success and failure, so the two buttons disabled above are always
                // enabled again.
                _isLoading = false;
                RouteButton.IsEnabled = true;
                RouteInfoButton.IsEnabled = true;
            }
        }

        private async void Route_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the line. The route stays set on the map control, so showing it again
            // needs no new fetch.
            if (_isRouteExpanded)
            {
                MapControl.RouteLineVisible = false;
                _isRouteExpanded = false;
                RouteButton.Content = LanguageManager.T("AlarmView.BtnShowRoute");
                return;
            }

            if (!await EnsureRouteLoadedAsync()) return;

            MapControl.SetRoute(_route);
            MapControl.RouteLineVisible = true;
            MapControl.ShowRouteInfoBox = _isMapExpanded;
            _isRouteExpanded = true;
            RouteButton.Content = LanguageManager.T("AlarmView.BtnCloseRoute");
        }

        private async void Expand_Click(object sender, RoutedEventArgs e)
        {
            if (_isMapExpanded)
            {
                MapControl.ShowRouteInfoBox = false;
                _isMapExpanded = false;
                RouteInfoButton.Content = LanguageManager.T("AlarmView.BtnEnlargeText");
                return;
            }

            if (!await EnsureRouteLoadedAsync()) return;

            // If the route line is already shown, the route was set earlier. Otherwise it is set
            // here so the info box has data, while the line itself stays hidden.
            if (!_isRouteExpanded)
                MapControl.SetRoute(_route);
            MapControl.ShowRouteInfoBox = true;
            _isMapExpanded = true;
            RouteInfoButton.Content = LanguageManager.T("AlarmView.BtnReduceText");
        }
    }
}
