/*
 * Installs the Piper bundle in the background when the piper folder beside the program lacks
 * piper.exe. EnsureInBackground checks the folder and starts one fire-and-forget task.
 * DownloadAndInstallAsync streams the archive to a uniquely named temporary file and checks its
 * first bytes. It then extracts the archive to a staging folder, finds the folder holding
 * piper.exe and moves that into place, replacing any existing piper folder. Failures are only
 * logged, and deleting the temporary archive is attempted in every case.
 */
namespace Alarmmonitor.Class
{
    /// <summary>
    /// Piper (neurale Sprache) ist nicht im Setup enthalten: .zip laden, entpacken, Verzeichnis ins AppDir
    /// verschieben, laeuft im Hintergrund
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class PiperSetup
    {
        // URL des Piper-Bundles
        private const string BundleUrl = "https://piper-bundle.example/piperdownload.php";
        /// <summary>
        /// Blocks a second download while one runs; cleared in the task's finally block, so after a
        /// failure the next call can try again.
        /// </summary>
        private static bool isRunning;

        private static string GetPiperDirectory() => System.IO.Path.Combine(System.AppContext.BaseDirectory, "piper");

        private static bool IsInstalled()
        {
            try
            {
                return System.IO.File.Exists(System.IO.Path.Combine(GetPiperDirectory(), "piper.exe")) &&
                       System.IO.Directory.GetFiles(GetPiperDirectory(), "*.exe").Length > 0;
            }
            catch
            {
                // Any error while probing the folder counts as not installed, which leads to a
                // download.
                return false;
            }
        }

        /// <summary>
        /// Prueft, ob Piper vorhanden ist, und laedt es bei Bedarf in einem eigenen, fire-and-forget Task
        /// </summary>
        public static void EnsureInBackground()
        {
            if (isRunning || IsInstalled()) return;
            isRunning = true;
            // The task is discarded, so its exceptions are handled inside it; the catch logs only
            // the message.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await DownloadAndInstallAsync().ConfigureAwait(false);
                }
                catch (System.Exception ex)
                {
                    Log.AddLine("Piper-Download fehlgeschlagen: " + ex.Message, Log.Mode.minimal, "Update", null, null, default,
                                null, "Programm_wird_aktualisiert", "Programm_wird_aktualisiert-Download");
                }
                finally
                {
                    isRunning = false;
                }
            });
        }

        private static async System.Threading.Tasks.Task DownloadAndInstallAsync()
        {
            Log.AddLine("Piper: neurale Sprache - noch nicht vorhanden, lade das gesamte Piper Bundle (inkl. aller neuralen Stimmen, mehrere hundert MB), bitte etwas Geduld ...",
                        Log.Mode.minimal, "Update", null, null, default, null, "Programm_wird_aktualisiert",
                        "Programm_wird_aktualisiert-Download");

            // A new GUID in the name keeps this download from colliding with leftover or parallel
            // files.
            var zipPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "alarmmonitor_piper_update_" + System.Guid.NewGuid().ToString("N") + ".zip");

            try
            {
                using (var client = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromMinutes(30) })
                {
                    // ResponseHeadersRead returns once headers arrive, so the large body is copied
                    // to disk as a stream instead of being buffered in memory.
                    using (var response = await client.GetAsync(BundleUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead)
                               .ConfigureAwait(false))
                    {
                        // A non-success status throws here and goes straight to the finally block.
                        response.EnsureSuccessStatusCode();
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new System.IO.FileStream(zipPath, System.IO.FileMode.Create,
                                   System.IO.FileAccess.Write, System.IO.FileShare.None))
                        {
                            await input.CopyToAsync(output).ConfigureAwait(false);
                        }
                    }
                }

                // Only the first two bytes are compared, so a non-archive response is rejected
                // before extraction.
                if (!IsZipFile(zipPath)) throw new System.IO.InvalidDataException("Die heruntergeladene Datei ist keine gueltige .zip-Datei.");

                // in ein Staging-Verzeichnis entpacken; ein Rest aus einem frueheren Lauf wird vorher geloescht
                var staging = GetPiperDirectory() + "_extracting";
                // ExtractToDirectory without overwrite fails on existing files, so a leftover
                // staging folder must be removed first.
                if (System.IO.Directory.Exists(staging)) System.IO.Directory.Delete(staging, true);
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, staging);

                // flach (piper\piper.exe)?
                var source = staging;

                // (...\piper\piper.exe)
                if (!System.IO.File.Exists(System.IO.Path.Combine(source, "piper.exe")))
                {
                    // Only one level of subfolders is searched, and the first one holding
                    // piper.exe wins.
                    foreach (var inner in System.IO.Directory.GetDirectories(staging))
                    {
                        if (System.IO.File.Exists(System.IO.Path.Combine(inner, "piper.exe")))
                        {
                            source = inner;
                            break;
                        }
                    }
                }

                if (!System.IO.File.Exists(System.IO.Path.Combine(source, "piper.exe")))
                    throw new System.IO.InvalidDataException("Im heruntergeladenen Paket wurde keine piper.exe gefunden.");

                // The old installation is deleted before the move because Directory.Move needs a
                // destination that does not exist yet; between these two steps no piper folder is
                // present.
                if (System.IO.Directory.Exists(GetPiperDirectory()))
                    System.IO.Directory.Delete(GetPiperDirectory(), true);

                System.IO.Directory.Move(source, GetPiperDirectory());
                // When a subfolder was moved, the rest of the staging folder is still on disk and
                // is removed here.
                if (source != staging && System.IO.Directory.Exists(staging))
                    System.IO.Directory.Delete(staging, true);

                Log.AddLine("Piper aktualisiert", Log.Mode.minimal, "Update", null, null, default, null,
                            "Programm_wird_aktualisiert", "Programm_wird_aktualisiert-Download");
            }
            finally
            {
                try
                {
                    // Errors while deleting the archive are swallowed so they cannot replace the
                    // outcome of the install.
                    System.IO.File.Delete(zipPath);
                }
                catch
                {
                }
            }
        }

        // prueft die Magic Number (PK) der heruntergeladenen Datei
        private static bool IsZipFile(string path)
        {
            try
            {
                using (var stream = System.IO.File.OpenRead(path))
                {
                    // Files shorter than four bytes are rejected, although only two bytes are
                    // compared.
                    if (stream.Length < 4) return false;
                    System.Span<byte> readar = stackalloc byte[2];
                    return stream.Read(readar) == 2 &&
                           readar[0] == 80 /* P */ && readar[1] == 75 /* K */;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
