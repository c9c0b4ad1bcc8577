/*
 * Throttles repetitive log lines. Text matching a chatter pattern is let through at most once per
 * window for each combination of topic, direction, source and text, and ShouldWriteEvery throttles
 * any caller-chosen key the same way. Both entry points end in Throttle, which under a single lock
 * keeps one entry per key with the last written time and a count of suppressed repeats. When a
 * call is let through after suppressions, it returns a suffix carrying that count for the caller
 * to append. Cleanup runs inside the same lock and drops stale entries.
 */
namespace Alarmmonitor.Class
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class LogChatter
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private static System.TimeSpan defaultWindow = System.TimeSpan.FromMinutes(5.0);

        /// <summary>
        /// Serves as the window for patterns whose own window is zero. Setting it to zero or less
        /// switches off throttling in ShouldWrite entirely; ShouldWriteEvery does not read it.
        /// </summary>
        public static System.TimeSpan Window
        {
            get => defaultWindow;
            set => defaultWindow = value;
        }

        private static readonly System.TimeSpan ThirtyMinutes = System.TimeSpan.FromMinutes(30.0),
                OneHour = System.TimeSpan.FromHours(1.0), OneDay = System.TimeSpan.FromHours(24.0);

        /// <summary>
        /// Patterns are tested in order and the first match decides the window, so an earlier,
        /// broader pattern shadows later ones. A zero window means the configurable Window is used
        /// instead.
        /// </summary>
        private static readonly (System.Text.RegularExpressions.Regex Re, System.TimeSpan Window)[] ChatterPatterns =
        {
            (new System.Text.RegularExpressions.Regex(@"M365 Graph connected",
                System.Text.RegularExpressions.RegexOptions.Compiled), ThirtyMinutes),
            (new System.Text.RegularExpressions.Regex(@"Graph API request succeeded",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@"M365 Graph request succeeded",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@"M365 access token acquired",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@"M365 notification preload failed",
                System.Text.RegularExpressions.RegexOptions.Compiled), ThirtyMinutes),
            (new System.Text.RegularExpressions.Regex(@"Periodic Service health report",
                System.Text.RegularExpressions.RegexOptions.Compiled), System.TimeSpan.Zero),
            (new System.Text.RegularExpressions.Regex(@"Monitor API called from",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@": ResourcesData request succeeded",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneDay),
            (new System.Text.RegularExpressions.Regex(@"Monitor resources data returned",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@"Monitor dump request succeeded",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@"Monitor dump returned",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@"StatusCheck request succeeded",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@"Monitor status returned",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@"STATISTIC request succeeded",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneHour),
            (new System.Text.RegularExpressions.Regex(@"STATISTIC data returned",
                System.Text.RegularExpressions.RegexOptions.Compiled), ThirtyMinutes),
            (new System.Text.RegularExpressions.Regex(Localization.StringTable.Wc(),
                System.Text.RegularExpressions.RegexOptions.Compiled), ThirtyMinutes),
            (new System.Text.RegularExpressions.Regex(Localization.StringTable.WD(),
                System.Text.RegularExpressions.RegexOptions.Compiled), ThirtyMinutes),
            (new System.Text.RegularExpressions.Regex(@"Ring rule domino final snapshot sent",
                System.Text.RegularExpressions.RegexOptions.Compiled), OneDay),
        };

        private sealed class ThrottleEntry
        {
            public System.DateTime LastSeen;
            /// <summary>
            /// Calls rejected since the last written one; reset to zero when a write is allowed.
            /// </summary>
            public int SuppressedCount;
            /// <summary>
            /// Stored per entry so Cleanup can judge expiry even when callers pass different
            /// windows for one key.
            /// </summary>
            public System.TimeSpan WindowLength;
        }

        private static readonly System.Collections.Generic.Dictionary<string, ThrottleEntry> Entries =
            new System.Collections.Generic.Dictionary<string, ThrottleEntry>();
        private static readonly object EntriesLock = new object();
        /// <summary>
        /// Starting at MinValue makes the first Throttle call run a cleanup pass.
        /// </summary>
        private static System.DateTime lastCleanup = System.DateTime.MinValue;

        public static bool IsChatter(string text)
        {
            return GetWindow(text).HasValue;
        }

        private static System.TimeSpan? GetWindow(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            foreach (var (regex, window) in ChatterPatterns)
                if (regex.IsMatch(text))
                    return window > System.TimeSpan.Zero ? window : Window;
            return null;
        }

        public static bool ShouldWrite(string topic, string direction, string source, string text, out string suffix)
        {
            suffix = Localization.StringTable.GetCachedString20();
            // Checked before any pattern matching, so a non-positive Window also disables the
            // patterns with fixed windows.
            if (Window <= System.TimeSpan.Zero) return true;
            var window = GetWindow(text);
            if (!window.HasValue) return true;
            // The key joins all four parts, so the same text from another topic, direction or
            // source is throttled separately.
            return Throttle(topic + Localization.StringTable.vc() + direction + Localization.StringTable.vc() + source + Localization.StringTable.vc() + text, window.Value,
                   out suffix);
        }

        public static bool ShouldWriteEvery(string key, System.TimeSpan window, out string suffix)
        {
            suffix = Localization.StringTable.GetCachedString20();
            // A non-positive window lets the call through without creating or touching an entry.
            if (window <= System.TimeSpan.Zero) return true;
            return Throttle(Localization.StringTable.vU() + key, window, out suffix);
        }

        private static bool Throttle(string key, System.TimeSpan window, out string suffix)
        {
            suffix = Localization.StringTable.GetCachedString20();
            var now = System.DateTime.Now;
            lock (EntriesLock)
            {
                Cleanup(now);
                if (Entries.TryGetValue(key, out var entry))
                {
                    // The window counts from the last write, not the last call. With a one-hour
                    // window, calls at 0:00, 0:30 and 0:59 give one write and two suppressions,
                    // and a call at 1:00 is written.
                    if (now - entry.LastSeen < window)
                    {
                        entry.SuppressedCount++;
                        return false;
                    }

                    if (entry.SuppressedCount > 0) {
                        // The reported number includes the current call, so after two suppressions
                        // it carries 3.
                        suffix = Localization.StringTable.ep() + (entry.SuppressedCount + 1) + Localization.StringTable.vu();
                        entry.SuppressedCount = 0;
                    }

                    entry.LastSeen = now;
                    entry.WindowLength = window;
                    return true;
                }

                // The first call for a key is always written and starts its window.
                Entries[key] = new ThrottleEntry { LastSeen = now, WindowLength = window };
                return true;
            }
        }

        private static void Cleanup(System.DateTime now)
        {
            // Runs at most once every ten minutes, however many keys exist.
            if (now - lastCleanup < System.TimeSpan.FromMinutes(10)) return;
            lastCleanup = now;
            var expired = new System.Collections.Generic.List<string>();
            foreach (var (key, entry) in Entries)
            {
                var limit = entry.WindowLength + System.TimeSpan.FromMinutes(10);
                // An entry survives while it still has suppressed calls, so a pending count is
                // never lost. For a one-hour window the limit is 1 h 10 min: an entry last seen 1
                // h 5 min ago stays, and one seen 1 h 11 min ago with no suppressions is removed.
                if (now - entry.LastSeen > limit && entry.SuppressedCount == 0) expired.Add(key);
            }

            // Keys are removed after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (var key in expired) Entries.Remove(key);
        }
    }
}
