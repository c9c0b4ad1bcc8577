/*
 * Turns an address query into latitude and longitude, and a coordinate into place, district,
 * street and house number, using the Nominatim search and reverse endpoints. Both methods share
 * one HttpClient. Any failure is logged and, like an empty result, returns null.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AlarmJobs;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Adresse zu Koordinaten und zurück über den OpenStreetMap-Geocoder (Nominatim).
    /// Fehler oder kein Treffer ergeben null.
    /// </summary>
    public static class GeoCoder
    {
        public record ReverseAddress(string Ort, string Ortsteil, string Straße, string Hausnummer);

        /// <summary>
        /// One client for all requests. The relative request paths below resolve against this base
        /// address, and a request that takes longer than 15 seconds fails.
        /// </summary>
        private static readonly HttpClient http = UserAgentProvider.AddUserAgent(new HttpClient
        {
            BaseAddress = new Uri("https://nominatim.openstreetmap.org/"),
            Timeout = TimeSpan.FromSeconds(15)
        });

        public static async Task<(double, double)?> GetCoordinatesAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return null;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(await http.GetStringAsync("search?format=json&limit=1&q=" + Uri.EscapeDataString(query)));
                if (doc.RootElement.GetArrayLength() == 0) return null;
                JsonElement treffer = doc.RootElement[0];
                // The service sends the coordinates as strings, so they are parsed with invariant
                // culture.
                return (double.Parse(treffer.GetProperty("lat").GetString(), CultureInfo.InvariantCulture),
                        double.Parse(treffer.GetProperty("lon").GetString(), CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and malformed JSON all end up here.
                Log.AddLine("Geocoder: " + query + " - " + ex.Message, Log.Mode.minimal, "CALL");
                return null;
            }
        }

        public static async Task<ReverseAddress?> GetAddressAsync(double lat, double lng)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(await http.GetStringAsync(string.Format(CultureInfo.InvariantCulture,
                    "reverse?format=json&addressdetails=1&lat={0}&lon={1}", lat, lng)));
                if (!doc.RootElement.TryGetProperty("address", out JsonElement a)) return null;
                // Tries the keys in order and returns the first one present, or "" if none is
                // present.
                string Teil(params string[] namen)
                {
                    foreach (string n in namen)
                        if (a.TryGetProperty(n, out JsonElement v)) return v.GetString() ?? "";
                    return "";
                }
                // "village" is a candidate for both place and district. For a village with no city
                // or town, both fields get the village name.
                return new ReverseAddress(Teil("city", "town", "village", "municipality"), Teil("suburb", "village", "hamlet", "city_district"),
                    Teil("road", "pedestrian", "footway"), Teil("house_number"));
            }
            catch (Exception ex)
            {
                Log.AddLine("Geocoder: " + lat + ", " + lng + " - " + ex.Message, Log.Mode.minimal, "CALL");
                return null;
            }
        }
    }
}
