/*
 * Builds an agent string from the executing assembly's version once and adds it to HttpClient
 * defaults, swallowing failures so callers get a string or their client back.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Versioning;
using Localization;

namespace AlarmJobs
{
    [SupportedOSPlatform("windows")]
    internal static class UserAgentProvider
    {
        private static readonly string CachedUserAgent = BuildUserAgent();

        public static string UserAgent => CachedUserAgent;

        private static string BuildUserAgent()
        {
            try
            {
                Version? version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                {
                    string separator = StringTable.GetCachedString108();
                    // Version 2.5.17 yields anM(), 2, separator, 5, separator, 17; Revision is
                    // dropped.
                    return $"{StringTable.anM()}{version.Major}{separator}{version.Minor}{separator}{version.Build}";
                }
            }
            catch { }
            // Reached when Version is null or anything above throws.
            return StringTable.anm();
        }

        public static HttpClient AddUserAgent(HttpClient client)
        {
            try
            {
                // Skips clients already holding the header named by anN(), avoiding duplicates.
                if (!client.DefaultRequestHeaders.Contains(StringTable.anN()))
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            }
            catch { }
            return client;
        }

        public static bool IsUsableUserAgent(string? token) =>
            !string.IsNullOrWhiteSpace(token) && token != StringTable.GetCachedString14();
    }
}
