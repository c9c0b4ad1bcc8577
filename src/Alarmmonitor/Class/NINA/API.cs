/*
 * Fetches the current warnings for a region. It builds a key from the region code, downloads that
 * key's dashboard list, then requests each listed warning by id and deserializes it. One static
 * HttpClient is shared by all calls. Any failure ends the fetch silently and returns the warnings
 * gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Alarmmonitor.Class.NINA
{
    public class API
    {
        private const string api1 = "https://warnung.bund.de/api31";
        private const string dashboard = "/dashboard/";
        private const string warnings = "/warnings/";
        /// <summary>
        /// Created on the first call with a 20-second timeout, then reused by later calls.
        /// </summary>
        private static HttpClient httpClient;

        public static async Task<List<Warnings>> GetWarningsAsync(string cityCommunity)
        {
            var warningsAll = new List<Warnings>();
            if (string.IsNullOrEmpty(cityCommunity) || cityCommunity.Length < 6) return warningsAll;
            // Takes the characters at indexes 1 through 5, so "123456" gives "23456", then appends
            // the text from BoO().
            string nina = cityCommunity[1..6] + Localization.StringTable.BoO();
            if (httpClient == null) httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            try
            {
                string url1 = api1 + dashboard + nina + ".json";
                string Messages = await httpClient.GetStringAsync(url1);
                // GetStringAsync throws on an error status, so this only catches this text when it
                // comes with a success status.
                if (Messages.Equals("404 page not found")) return warningsAll;
                var warningsAllList = JsonSerializer.Deserialize<List<Dashboard>>(Messages)!;
                if (warningsAllList == null) return warningsAll;
                foreach (Dashboard? message in warningsAllList)
                {
                    if (message == null) continue;
                    string url2 = api1 + warnings + message.id + ".json";
                    using var response = await httpClient.GetAsync(url2);
                    // A missing warning is skipped. Any other error status throws here, and the
                    // catch ends the loop.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound) continue;
                    response.EnsureSuccessStatusCode();
                    string content = await response.Content.ReadAsStringAsync();
                    if (content.Equals("404 page not found")) continue;
                    Warnings? warning = JsonSerializer.Deserialize<Warnings>(content);
                    if (warning != null)
                        warningsAll.Add(warning);
                }
            }
            catch
            {
                // Ignore Error
            }
            return warningsAll;
        }
    }
}
