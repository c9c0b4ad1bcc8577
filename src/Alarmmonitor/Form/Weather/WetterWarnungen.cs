using Alarmmonitor.Class.Screens;

namespace Alarmmonitor.Form
{
    /// <summary>
    /// The weather warnings (DWD) of the web side for a client domain: the text of the warnings
    /// that the warning screen holds, taken over whenever it changes.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class WetterWarnungen
    {
        private static readonly Dictionary<string, string> _byDomain = new();

        public static void LoadWarnings(string clientDomain)
        {
            string text = ScreenWeatherWarnings.GetSendText();
            lock (_byDomain) _byDomain[clientDomain ?? string.Empty] = text;
        }

        /// <summary>The warnings text last loaded for the domain.</summary>
        public static string Get(string clientDomain)
        {
            lock (_byDomain) return _byDomain.TryGetValue(clientDomain ?? string.Empty, out string? text) ? text : string.Empty;
        }
    }
}
