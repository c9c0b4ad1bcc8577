/*
 * Asks a remote endpoint whether a newer version exists than the running assembly's, and can
 * launch a separate updater executable from the assembly's directory and then close the app.
 * CheckUpdateAsync returns a flag and the latest version text. Every failure path returns false
 * with the same cached string. UpdaterAvailable and StartUpdaterAndExit build the same updater
 * path. StartUpdaterAndExit logs and returns false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace Alarmmonitor.Class
{
    public static class UpdateHelper
    {
        private const string VersionUrl = "https://updates.example/getversion.php";

        /// <summary>
        /// Returns true only when the server flags an update and its version compares higher than
        /// the assembly version. Network, timeout, JSON or parse errors are swallowed by the catch
        /// and end at the final false return.
        /// </summary>
        public static async Task<(bool Available, string Latest)> CheckUpdateAsync()
        {
            var current = Assembly.GetExecutingAssembly().GetName().Version;
            if (current == null)
                return (false, Localization.StringTable.GetCachedString20());

            // Skips the HTTP request entirely when connectivity is already known to be absent.
            if (Alarmmonitor.Class.SendDataToWeb.Internet.KnownOffline())
                return (false, Localization.StringTable.GetCachedString20());

            try
            {
                // After 15 seconds the request throws, and the catch below turns that into a false
                // result.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                client.DefaultRequestHeaders.Accept.ParseAdd(Localization.StringTable.UpdateAcceptHeader());

                var json = await client.GetStringAsync(Localization.StringTable.UpdateVersionUrl());
                using var doc = JsonDocument.Parse(json);

                // GetBoolean throws if the property is not a JSON boolean, which also ends in the
                // catch.
                if (!doc.RootElement.TryGetProperty(Localization.StringTable.UpdateAvailableKey(), out var avail)
                    || !avail.GetBoolean())
                    return (false, Localization.StringTable.GetCachedString20());

                if (!doc.RootElement.TryGetProperty(Localization.StringTable.LatestVersionKey(), out var latestEl))
                    return (false, Localization.StringTable.GetCachedString20());

                var latest = latestEl.GetString()?.Trim();
                if (string.IsNullOrWhiteSpace(latest))
                    return (false, Localization.StringTable.GetCachedString20());

                var remote = new Version(latest);
                if (remote > current)
                    return (true, latest);
            }
            catch
            {
                // Endpoint nicht verfuegbar - kein Update-Check
            }

            return (false, Localization.StringTable.GetCachedString20());
        }

        /// <summary>
        /// Prueft ob der externe Updater vorhanden ist.
        /// </summary>
        public static bool UpdaterAvailable()
        {
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // If the directory cannot be determined, the cached string replaces it before the
            // updater name is appended.
            return File.Exists(Path.Combine(exeDir ?? Localization.StringTable.GetCachedString20(), Localization.StringTable.GetCachedString223()));
        }

        /// <summary>
        /// Startet den externen Updater als separaten Prozess und beendet die App.
        /// </summary>
        public static bool StartUpdaterAndExit()
        {
            try
            {
                var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var updater = Path.Combine(exeDir ?? Localization.StringTable.GetCachedString20(), Localization.StringTable.GetCachedString223());

                if (!File.Exists(updater))
                {
                    Log.AddLine(Localization.StringTable.UpdaterMissingMessage() + updater, Log.Mode.minimal,
                        Localization.StringTable.GetCachedString78(), null, null, default, null, Localization.StringTable.UpdateLogSource(), Localization.StringTable.UpdateLogContext());
                    return false;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = updater,
                    Arguments = Localization.StringTable.UpdaterArguments(),
                    UseShellExecute = false,
                    WorkingDirectory = exeDir
                };

                // The updater is started before shutdown so it keeps running after this process
                // ends.
                Process.Start(startInfo);

                var app = Application.Current;
                if (app != null)
                    app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
                else
                    Environment.Exit(0);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, for example from Process.Start, is logged with its message. The
                // app then keeps running.
                Log.AddLine(Localization.StringTable.UpdaterStartFailedMessage() + ex.Message, Log.Mode.minimal,
                    Localization.StringTable.GetCachedString78(), null, null, default, null, Localization.StringTable.UpdateLogSource(), Localization.StringTable.UpdateLogContext());
                return false;
            }
        }
    }
}
