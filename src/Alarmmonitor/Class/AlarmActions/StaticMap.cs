using System;
using System.IO;
using System.Threading.Tasks;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Maps;
using SkiaSharp;

namespace Alarmmonitor.Class.AlarmActions
{
    /// <summary>Kartenbild eines Alarms als PNG-Datei (für Telegram).</summary>
    public static class StaticMap
    {
        /// <summary>
        /// Rendert die Einsatzstelle (mit showRoute auch die Route vom Standort) in width x height bei
        /// zoom und legt das Bild im Temp-Ordner ab. Liefert den Pfad, oder "" ohne Koordinaten, bei einem
        /// Fehler oder wenn timeoutMs (-1 = unbegrenzt) verstrichen ist.
        /// </summary>
        public static async Task<string?> CreateMapLeaflet(FullAlarmData alarm, int width, int height, int zoom, int timeoutMs, bool showRoute)
        {
            if (alarm.Latitude is not double lat || alarm.Longitude is not double lon || (lat == 0 && lon == 0)) return "";
            try
            {
                var request = new MapRenderRequest { Width = width, Height = height, SupersampleFactor = 2 };
                request.Marker.Add(new MapPoint(lat, lon, alarm.DisplayStichwort));
                if (showRoute && (Settings.RouteHomeLat != 0 || Settings.RouteHomeLon != 0))
                {
                    request.Start = new MapPoint(Settings.RouteHomeLat, Settings.RouteHomeLon, "");
                    request.Destination = request.Marker[0];
                    request.ShowRoute = true;
                }
                Task<SKBitmap> render = StaticMapRenderer.RenderAsync(request, showRoute ? null : zoom);
                if (await Task.WhenAny(render, Task.Delay(timeoutMs)) != render)
                {
                    Log.AddLine("Kartenbild: Zeitüberschreitung", Log.Mode.most);
                    return "";
                }
                using SKBitmap bild = await render;
                string pfad = Path.Combine(Path.GetTempPath(), "Alarmkarte_" + Guid.NewGuid().ToString("N") + ".png");
                await File.WriteAllBytesAsync(pfad, StaticMapRenderer.ToPngBytes(bild));
                return pfad;
            }
            catch (Exception ex)
            {
                Log.AddLine("Kartenbild: " + ex.Message, Log.Mode.most);
                return "";
            }
        }
    }
}
