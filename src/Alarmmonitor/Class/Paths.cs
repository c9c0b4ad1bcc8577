namespace Alarmmonitor.Class
{
    /// <summary>
    /// Loesung aller portablen Dateipfade.
    /// Relative Werte werden relativ zum Installationsverzeichnis (AppContext.BaseDirectory)
    /// interpretiert. Absolute Pfade (auch UNC) bleiben unveraendert.
    /// </summary>
    public static class Paths
    {
        public static string BaseDirectory => System.AppContext.BaseDirectory;

        public static string Resolve(string stored)
        {
            // Null gives "". A whitespace-only value is returned untrimmed.
            if (string.IsNullOrWhiteSpace(stored)) return stored ?? "";
            var p = stored.Trim();
            if (System.IO.Path.IsPathRooted(p)) return p;
            try
            {
                // GetFullPath resolves "..", so "..\x" can end up outside the base directory.
                return System.IO.Path.GetFullPath(System.IO.Path.Combine(BaseDirectory, p));
            }
            catch
            {
                // Invalid path characters make GetFullPath throw. The trimmed value is then
                // returned unresolved.
                return p;
            }
        }

        /// <summary>
        /// Kehrt Resolve um: liegt der absolute Pfad innerhalb des Installationsverzeichnisses,
        /// kommt ein relativer Pfad ohne fuehrendes Trennzeichen heraus. Pfade ausserhalb des
        /// Installationsverzeichnisses bleiben unangetastet.
        /// </summary>
        public static string ToStored(string absolute)
        {
            if (string.IsNullOrWhiteSpace(absolute)) return absolute ?? "";
            var p = absolute.Trim();
            if (!System.IO.Path.IsPathRooted(p)) return p;
            try
            {
                var full = System.IO.Path.GetFullPath(p);
                var baseDir = System.IO.Path.GetFullPath(BaseDirectory);
                // The trailing separator stops "C:\App2\x" from matching the base "C:\App".
                if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar)) baseDir += System.IO.Path.DirectorySeparatorChar;
                // Case-insensitive, matching Windows path comparison.
                if (!full.StartsWith(baseDir, System.StringComparison.OrdinalIgnoreCase)) return p;
                var rel = full.Substring(baseDir.Length);
                // The base directory itself is returned unchanged instead of as "".
                return rel.Length == 0 ? p : rel;
            }
            catch
            {
                return p;
            }
        }
    }
}
