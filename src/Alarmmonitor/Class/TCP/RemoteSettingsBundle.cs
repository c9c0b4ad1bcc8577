using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// Bündelt die abgleichbaren Datendateien als ZIP und verteilt sie wieder;
    /// dazu Stand-Abbilder, an denen Änderungen erkannt werden.
    /// </summary>
    public static class RemoteSettingsBundle
    {
        /// <summary>Alle abgleichbaren Dateien als ein ZIP-Bündel.</summary>
        public static byte[] Pack(string dataDir)
        {
            return Pack(dataDir, RemoteSettingsDataFiles.RelativePaths);
        }

        /// <summary>Wie Pack(), aber auf die genannten Dateien beschränkt.</summary>
        public static byte[] Pack(string dataDir, IEnumerable<string> names)
        {
            using var ms = new MemoryStream();
            // leaveOpen is true so the MemoryStream is still usable after the archive is disposed
            // and its central directory written.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var name in names)
                {
                    // Only names listed in RemoteSettingsDataFiles are packed, whatever the caller
                    // passes.
                    if (RemoteSettingsDataFiles.Find(name) == null) continue;   // nie unbekannte Namen mitschicken
                    var src = Path.Combine(dataDir, name);
                    if (!File.Exists(src)) continue;
                    if (string.Equals(name, Settings.DbFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Die Datenbank nicht roh mit ihrem Gerätebindungs-Schlüssel senden, sondern
                        // krypto-neutral verpacken: sie soll sich auf dem Zielgerät entschlüsseln
                        // lassen – dieses hält aber einen anderen Schlüssel.
                        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                        using var es = entry.Open();
                        // The database is re-encoded with MakePortable because the receiving
                        // device holds a different key.
                        var d = Alarmmonitor.Class.Security.SecretStore.MakePortable(File.ReadAllBytes(src));
                        es.Write(d, 0, d.Length);
                    }
                    else
                    {
                        zip.CreateEntryFromFile(src, name, CompressionLevel.Optimal);
                    }
                }
            }
            // ToArray is called after the archive block ends, since the ZIP is only complete once
            // the archive is disposed.
            return ms.ToArray();
        }

        /// <summary>Entpackt ein Bündel und gibt die tatsächlich geschriebenen Namen wieder.</summary>
        /// <param name="dataDir">Zielordner (dataDir des jeweiligen Geräts).</param>
        public static List<string> Unpack(byte[] zipBytes, string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            var geschrieben = new List<string>();
            using var ms = new MemoryStream(zipBytes);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            foreach (var e in zip.Entries)
            {
                // Entries whose name is not a known data file are skipped, so entry names with
                // folders or ".." never reach the disk.
                if (RemoteSettingsDataFiles.Find(e.FullName) == null) continue;   // nie Fremdes annehmen
                var dest = Path.Combine(dataDir, e.FullName);
                // Existing files are overwritten; the database is rebound to the local key only
                // after extraction.
                e.ExtractToFile(dest, overwrite: true);
                if (string.Equals(e.FullName, Settings.DbFileName, StringComparison.OrdinalIgnoreCase))
                {
                    // Auf der Platte wieder an den eigenen Schlüssel binden.
                    Alarmmonitor.Class.Security.SecretStore.MakeLocalInPlace(dest);
                }
                geschrieben.Add(e.FullName);
            }
            return geschrieben;
        }

        // ---------------- Bearbeitungs-Abgleich ----------------

        /// <summary>
        /// Abbild des aktuellen Stands: je Datei Größe|Schreibzeit|Inhalts-Hash
        /// (leer, wenn die Datei fehlt).
        /// </summary>
        public static Dictionary<string, string> Snapshot(string dataDir)
        {
            // Case-insensitive keys match how Find compares names.
            var s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in RemoteSettingsDataFiles.RelativePaths)
                s[name] = BaselineStamp(Path.Combine(dataDir, name));
            return s;
        }

        /// <summary>Welche Dateien haben sich gegenüber dem Abbild geändert oder fehlen nun?</summary>
        public static List<string> ChangedSince(string dataDir, IReadOnlyDictionary<string, string> baseline)
        {
            var changed = new List<string>();
            foreach (var name in RemoteSettingsDataFiles.RelativePaths)
            {
                var path = Path.Combine(dataDir, name);
                baseline.TryGetValue(name, out var old);
                // A file missing from the baseline counts like a file that did not exist.
                old ??= string.Empty;

                var now = Encoding(path);
                if (now.Length == 0 && old.Length == 0) continue;        // beide nicht vorhanden
                // Baseline stamps are "size|ticks|hash"; a prefix match of "size|ticks|" means
                // neither changed, so no hash is computed.
                if (now.Length > 0 && old.StartsWith(now + "|", StringComparison.Ordinal))
                    continue;                                            // Größe und Schreibzeit unverändert

                // Stempel anders, Inhalt aber gleich: nicht als Änderung zählen.
                var nowSig = now.Length == 0 ? string.Empty : ContentStamp(path);
                // The hash is the part after the last '|'; for an empty baseline it is empty and
                // cannot match.
                var oldSig = ContentSig(old);
                // An empty current hash (file deleted) never matches, so a removed file counts as
                // changed.
                if (nowSig.Length > 0 && string.Equals(nowSig, oldSig, StringComparison.Ordinal))
                    continue;

                changed.Add(name);
            }
            return changed;
        }

        /// <summary>Stempel samt Inhalts-Hash; leer, wenn die Datei fehlt.</summary>
        private static string BaselineStamp(string path)
        {
            var stamp = Encoding(path);
            return stamp.Length == 0 ? string.Empty : stamp + "|" + ContentStamp(path);
        }

        /// <summary>Stempel aus Größe und Schreibzeit; leer, wenn die Datei fehlt.</summary>
        private static string Encoding(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return string.Empty;
                return $"{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
            }
            catch { return Guid.NewGuid().ToString("N"); }   // unlesbar: jedes Mal anders, gilt damit als geändert
        }

        /// <summary>Der Inhalts-Hash aus einem Abbild-Stempel (Teil nach dem letzten '|').</summary>
        private static string ContentSig(string stamp)
        {
            int z = stamp.LastIndexOf('|');
            // Example: "2048|638000000000000000|AB12" yields "AB12".
            return z < 0 ? string.Empty : stamp.Substring(z + 1);
        }

        /// <summary>SHA-256 des Dateiinhalts als Hex; leer, wenn die Datei fehlt.</summary>
        private static string ContentStamp(string path)
        {
            try
            {
                if (!File.Exists(path)) return string.Empty;
                using var s = File.OpenRead(path);
                return Convert.ToHexString(SHA256.HashData(s));
            }
            catch { return Guid.NewGuid().ToString("N"); }
        }

        // ---------------- Anzeige ----------------

        public static string DescribeSize(int byteCount)
        {
            // Example: 1536 bytes gives "1.5 KB" under an invariant culture; the decimal separator
            // follows the current culture.
            if (byteCount < 1024) return byteCount + " Byte";
            if (byteCount < 1024 * 1024) return (byteCount / 1024.0).ToString("0.0") + " KB";
            return (byteCount / (1024.0 * 1024.0)).ToString("0.0") + " MB";
        }
    }
}
