using System;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace AlarmJobs
{
    /// <summary>
    /// Fire-and-forget GET to a URL, run as background work; a non-success
    /// status code counts as a failure.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class HttpHealthCheck
    {
        /// <summary>
        /// One shared client for all checks avoids opening new sockets on every call.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static void StartHealthCheck(string url)
        {
            Alarmmonitor.Class.BackgroundWork.Run(Localization.StringTable.aNN() + url + Localization.StringTable.GetCachedString126(), async () =>
            {
                var response = await Http.GetAsync(url).ConfigureAwait(false);

                // A non-success status throws inside the background work, which is how a failure
                // is reported.
                response.EnsureSuccessStatusCode();
            },
                    Localization.StringTable.GetCachedString45(),
                    Localization.StringTable.aFu(),
                    Localization.StringTable.aNn());
        }
    }
}
