/*
 * Builds PNG map images for alarm notifications by filling a MapRenderRequest, rendering it with
 * StaticMapRenderer into an SKBitmap, encoding that bitmap to PNG bytes and disposing it. The
 * route map carries a start and destination marker with route line and info box, while the marker
 * map carries a single marker. RenderMapPairAsync starts both renders together and returns both
 * results, skipping the route map when no home position is configured. Any exception inside a
 * render method is logged and turns into a null result.
 */
using System;
using System.Threading.Tasks;
using SkiaSharp;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Maps;
using Localization;
using static Alarmmonitor.Class.Maps.StaticMapRenderer;

namespace AlarmNotifications;

/// <summary>
/// Erzeugt Karten-Bilder (PNG) für die Alarmierung.
/// </summary>
internal static class MapImageLoader
{
    /// <summary>Karte mit Routenlinie + Zieltext (Fahrtrichtung).</summary>
    public static async Task<byte[]?> RenderRouteMapAsync(double startLatitude, double startLongitude, double destinationLatitude, double destinationLongitude)
    {
        try
        {
            var request = new MapRenderRequest
            {
                Width = 1600, Height = 1000,
                Start  = new MapPoint(startLatitude, startLongitude, StringTable.hT()),
                Destination = new MapPoint(destinationLatitude, destinationLongitude, StringTable.Us()),
                ShowRoute = true, ShowInfoBox = true, SupersampleFactor = 2
            };
            // Start and Destination are also added to Marker, so both points are drawn as markers
            // next to the route.
            request.Marker.Add(request.Start);
            request.Marker.Add(request.Destination);
            SKBitmap bitmap = await StaticMapRenderer.RenderAsync(request);
            try
            {
                return StaticMapRenderer.ToPngBytes(bitmap);
            }
            finally
            {
                // Disposing in finally releases the bitmap even if PNG encoding throws; the outer
                // catch then logs that exception.
                bitmap?.Dispose();
            }
        }
        catch (Exception exc)
        {
            Log.AddLine(StringTable.BPN() + exc.Message, Log.Mode.minimal, StringTable.Ii(), null, null, default(TimeSpan), null, StringTable.BPn(), StringTable.BPm());
            // Callers get null instead of an exception, so a failed map shows up as a missing
            // image.
            return null;
        }
    }
    /// <summary>Karte nur mit Marker.</summary>
    public static async Task<byte[]?> RenderMarkerMapAsync(double latitude, double longitude)
    {
        try
        {
            var request = new MapRenderRequest
            {
                Width = 1600, Height = 1000, ShowRoute = false, SupersampleFactor = 2
            };
            request.Marker.Add(new MapPoint(latitude, longitude, StringTable.Us()));
            SKBitmap bitmap = await StaticMapRenderer.RenderAsync(request);
            try
            {
                return StaticMapRenderer.ToPngBytes(bitmap);
            }
            finally
            {
                bitmap?.Dispose();
            }
        }
        catch (Exception exc)
        {
            Log.AddLine(StringTable.BPl() + exc.Message, Log.Mode.minimal, StringTable.Ii(), null, null, default(TimeSpan), null, StringTable.BPM(), StringTable.BPm());
            return null;
        }
    }
    /// <summary>
    /// Rendert Marker- und Routenkarte parallel; die Routenkarte nur, wenn
    /// eine Heimatposition gesetzt ist.
    /// </summary>
    public static async Task<(byte[]? Map, byte[]? Position)> RenderMapPairAsync(double latitude, double longitude)
    {
        var markerTask = RenderMarkerMapAsync(latitude, longitude);
        // A home position counts as set when either coordinate is non-zero, so exactly (0, 0)
        // means unset; for example, home (0, 8.5) still gets a route map.
        var routeTask = (Alarmmonitor.Class.Settings.RouteHomeLat != 0 || Alarmmonitor.Class.Settings.RouteHomeLon != 0)
            ? RenderRouteMapAsync(Alarmmonitor.Class.Settings.RouteHomeLat, Alarmmonitor.Class.Settings.RouteHomeLon, latitude, longitude)
            : Task.FromResult<byte[]?>(null);
        await Task.WhenAll(markerTask, routeTask);
        // Both tasks have finished after WhenAll, so Result returns at once without blocking.
        return (markerTask.Result, routeTask.Result);
    }
}
