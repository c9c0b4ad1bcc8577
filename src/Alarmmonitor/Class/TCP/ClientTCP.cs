/*
 * Unpacks a base64 settings package received from another machine and re-reads each of its files
 * through a table that maps each transport path to a reload action. ApplyIncomingPackage decodes
 * and unpacks the package, hands the file list to Apply, stamps the result with this machine's
 * customer name and machine id, and writes a log line. Apply removes duplicate names and then runs
 * the reload loop on the WPF UI thread. Each file gets its own try block, so one failing loader
 * does not stop the rest, and the outcome is collected in a RemoteSettingsApplyResult.
 */
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.Trigger;
using AlarmJobs;
using Localization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// Ergebnis eines Einspielvorgangs: welche Dateisätze wurden übernommen,
    /// welche sind fehlgeschlagen und ob ein Neustart empfohlen wird.
    /// </summary>
    public sealed class RemoteSettingsApplyResult
    {
        /// <summary>
        /// Holds the transport-relative paths whose reload finished without an exception.
        /// </summary>
        public List<string> Applied { get; set; } = new List<string>();
        /// <summary>
        /// Holds the paths whose loader threw; a timeout puts every requested path here.
        /// </summary>
        public List<string> Failed { get; set; } = new List<string>();
        public bool RestartRecommended { get; set; }
        public string TargetName { get; set; } = StringTable.GetCachedString20();
        public string TargetMachineId { get; set; } = StringTable.GetCachedString20();
        public string Hinweis { get; set; } = StringTable.GetCachedString20();         // Fehlertext, wenn gar nichts angekommen ist

        public string Describe()
        {
            // Any non-blank Hinweis replaces the whole applied/failed summary, so a result built
            // by Fehlschlag shows only its message.
            if (!string.IsNullOrWhiteSpace(Hinweis))
                return Hinweis;
            string text = StringTable.AppliedLabel() + RemoteSettingsDataFiles.DescribeList(Applied);
            // The failure line is appended only when at least one path failed.
            if (Failed.Count > 0)
                text += Environment.NewLine + StringTable.FailedLabel() + RemoteSettingsDataFiles.DescribeList(Failed);
            return text;
        }
    }

    public static class RemoteSettingsReload
    {
        /// <summary>
        /// Für jede Datei aus dem Sammelpaket die passende erneute Einlese-Stelle;
        /// Einträge ohne Lader werden nur als übernommen gemeldet.
        /// </summary>
        private static readonly Dictionary<string, Action> _loadersByTransportRelativePath = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.SettingsFileKey()] = ReloadSettings,
            [StringTable.SubscriberFileKey()] = Subscriber.ReadJson,
            [StringTable.GssiFileKey()] = Gssi.ReadCsv,
            [StringTable.TelegramFileKey()] = SendMsgToTelegram.ReadCsv,
            [StringTable.BrivoZaFileKey()] = BrivoZaAlarm.ReadCsv,
            [StringTable.DiveraFileKey()] = DIVERAAlarm.ReadCsv,
            [StringTable.ResourceStatusFileKey()] = ResourceStatus.ReadCsv,
            [StringTable.GroupsOnMonitorFileKey()] = GroupsOnMonitor.ReadCsv,
            [StringTable.TextAt1279()] = SubGroups.ReadCsv,
            [StringTable.AlarmActionsFileKey()] = AlarmAction.ReadJson,
            [StringTable.TriggerRulesetFileKey()] = TriggerManager.Load,
            [StringTable.TextAt986()] = Alarmmonitor.Form.SettingsUI.FormQualification.LoadCsv,
            [StringTable.ScreensFileKey()] = ReloadDisplayCsv,
            [StringTable.ExternalDisplayFileKey()] = ExternalDisplayBridge.Reload,
            [StringTable.ThresholdFileKey()] = Threshold.Load,
            [StringTable.TextAt1283()] = Alarmmonitor.Class.Tetra.Status.ReadCsv,
            [StringTable.AlarmRecordsFileKey()] = AlarmRecord.LoadRecords,
            [StringTable.CallOutFileKey()] = CallOut.ReadCsv,
            [StringTable.RadioGroupsFileKey()] = RadioGroupStore.Reload,
            [StringTable.ApiFileKey()] = API.LoadApis,
            [StringTable.JobTemplatesFileKey()] = JobTemplateStore.Reload,
            [StringTable.UntrackedFileKey1()] = null,
            [StringTable.UntrackedFileKey2()] = null,
            [StringTable.TextAt1088()] = null,
            [StringTable.UntrackedFileKey3()] = null,
            [StringTable.UntrackedFileKey4()] = null,
        };

        /// <summary>
        /// Liest alle Transport-Dateien beim Empfangsgerät erneut ein.
        /// </summary>
        public static void ReloadAll()
        {
            // Passes every known transport path, so the loader of every mapped file runs; the
            // returned result is discarded.
            Apply(RemoteSettingsDataFiles.RelativePaths);
        }

        /// <summary>
        /// Fehlermeldung ohne geänderte Zuordnung
        /// </summary>
        public static RemoteSettingsApplyResult Fehlschlag(string hinweis)
            => new RemoteSettingsApplyResult { Hinweis = hinweis };

        /// <summary>Eigene Machine-Id; auf dem Server ein fester Wert.</summary>
        public static string OwnMachineId()
        {
            // A server reports a fixed id instead of its licence machine id.
            return Settings.Server
                ? StringTable.ServerMachineId()
                : NetworkLicenseHelper.GetMachineId();
        }

        /// <summary>
        /// Entpackt ein empfangenes Sammelpaket, spielt die Dateien ein und meldet das Ergebnis.
        /// </summary>
        /// <param name="base64Zip">Base64 des Pakets.</param>
        public static RemoteSettingsApplyResult ApplyIncomingPackage(string base64Zip)
        {
            // Convert.FromBase64String throws a FormatException on malformed input, and nothing
            // here catches it, so the exception goes to the caller.
            List<string> packageFiles = RemoteSettingsBundle.Unpack(
                Convert.FromBase64String(base64Zip), StringTable.GetCachedString232());
            RemoteSettingsApplyResult result = Apply(packageFiles);
            // The result is stamped after Apply so the reply names the receiving machine, even
            // when every file failed.
            result.TargetName = NetworkLicenseHelper.GetCustomerName();
            result.TargetMachineId = OwnMachineId();
            // The failure section is added to the log line only when Failed is non-empty.
            Log.AddLine(StringTable.ReloadLogPrefix() +
                RemoteSettingsDataFiles.DescribeList(result.Applied) +
                (result.Failed.Count > 0 ? StringTable.ReloadLogFailuresLabel() + RemoteSettingsDataFiles.DescribeList(result.Failed) : StringTable.GetCachedString20()),
                Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.RemoteSettingsLogCategory(), StringTable.RemoteSettingsLogSource());
            return result;
        }

        /// <summary>
        /// Übernimmt die genannten Dateien auf dem UI-Thread mit ihren Ladern.
        /// </summary>
        /// <param name="names">Dateinamen-Sätze.</param>
        public static RemoteSettingsApplyResult Apply(IEnumerable<string> names)
        {
            // A null list becomes an empty one, giving an empty result. Duplicates are removed
            // case-insensitively, so "a.csv" and "A.CSV" trigger one reload that is recorded under
            // the first spelling.
            List<string> wanted = names?.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                ?? new List<string>();
            Application app = Application.Current;
            // With no WPF application, or when the caller is already on the UI thread, the loop
            // runs directly instead of through the dispatcher.
            if (app == null || app.Dispatcher.CheckAccess())
                return ApplyOnUiThread(wanted);
            try
            {
                // Blocks the calling thread until the UI thread has run the loop, with a
                // 120-second timeout.
                return app.Dispatcher.Invoke(
                    () => ApplyOnUiThread(wanted), System.Windows.Threading.DispatcherPriority.Normal,
                    System.Threading.CancellationToken.None, TimeSpan.FromSeconds(120));
            }
            catch (TimeoutException)
            {
                Log.AddLine(StringTable.ApplyTimeoutMessage(),
                    Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null,
                    StringTable.ErrorLogCategory(), StringTable.RemoteSettingsLogSource());
                // After a timeout, the result does not show which files did or did not reload, so
                // all requested paths are reported as failed and a restart is recommended.
                return new RemoteSettingsApplyResult { Failed = wanted, RestartRecommended = true };
            }
        }

        private static RemoteSettingsApplyResult ApplyOnUiThread(List<string> wanted)
        {
            RemoteSettingsApplyResult result = new RemoteSettingsApplyResult();
            // Paths are handled in list order, so loaders that depend on each other run in the
            // order the caller supplied.
            foreach (string relativePath in wanted)
            {
                try
                {
                    // A path that is missing from the table, or mapped to null, runs no loader but
                    // is still recorded as applied.
                    if (_loadersByTransportRelativePath.TryGetValue(relativePath, out Action loader))
                        loader?.Invoke();
                    result.Applied.Add(relativePath);
                    // Some files are flagged as needing a restart even after a successful reload.
                    if (RemoteSettingsDataFiles.NeedsRestart(relativePath))
                        result.RestartRecommended = true;
                }
                catch (Exception ex)
                {
                    // A throwing loader marks its file as failed and always recommends a restart;
                    // the loop then goes on with the next path.
                    result.Failed.Add(relativePath);
                    result.RestartRecommended = true;
                    Log.AddLine(
                        StringTable.ReloadErrorPrefix() + RemoteSettingsDataFiles.LabelFor(relativePath) + StringTable.LabelSeparator() + ex.Message,
                        Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.ReloadErrorCategory(), StringTable.RemoteSettingsLogSource());
                }
            }
            return result;
        }

        /// <summary>Lädt die Einstellungen neu, übernimmt die Log-Einstellungen und erneuert die Anzeige.</summary>
        private static void ReloadSettings()
        {
            // The XML must be loaded before the two log fields are copied, otherwise Log would
            // keep the old values.
            Settings.LoadXML();
            Log.UseLog = Settings.UseLog;
            // LogMode is converted to an integer and cast to the Log.Mode enum.
            Log.LogMode = (Log.Mode)Convert.ToInt32(Settings.LogMode);
            // The info screen is renewed only if the monitor form instance exists.
            Alarmmonitor.Form.FormMonitor.GetThis()?.RenewInfoScreen();
        }

        /// <summary>Liest die Bildschirm-Liste neu ein und erneuert die Anzeige.</summary>
        private static void ReloadDisplayCsv()
        {
            // The screen list is read before the refresh so that the monitor draws the new
            // entries.
            Alarmmonitor.Class.Screens.Screens.ReadCsv();
            Alarmmonitor.Form.FormMonitor.GetThis()?.RenewInfoScreen();
        }
    }
}
