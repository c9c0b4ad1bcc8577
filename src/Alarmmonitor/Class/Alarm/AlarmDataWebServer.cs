using System.Windows;
using Alarmmonitor.Form;

namespace Alarmmonitor.Class.Alarm
{
    /// <summary>
    /// Alarm data import (UseWebServerAlarmData): every alarm file (web alarm JSON, read by
    /// CallOut.ReadAlarmFromJson) that a web server, the server station (SessionManager) or the
    /// pager debug window puts into WebServerAlarmDataPath is shown as an alarm of source Web.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class AlarmDataWebServer
    {
        private static FileSystemWatcher? _watcher;

        public static void Start()
        {
            string directory = Settings.WebServerAlarmDataPath;
            if (string.IsNullOrWhiteSpace(directory)) return;
            Directory.CreateDirectory(directory);
            _watcher?.Dispose();
            _watcher = new FileSystemWatcher(directory) { EnableRaisingEvents = true };
            _watcher.Created += (_, e) => _ = ImportAsync(e.FullPath);
        }

        private static async Task ImportAsync(string path)
        {
            try
            {
                // The writer may still hold the file right after it appears.
                await Task.Delay(500);
                FullAlarmData alarm = CallOut.ReadAlarmFromJson(await File.ReadAllTextAsync(path));
                Application.Current?.Dispatcher.BeginInvoke(() => FormMonitor.GetThis()?.GenerateMonitorAlarm(alarm));
            }
            catch (Exception ex)
            {
                Log.AddLine("Alarmdaten " + Path.GetFileName(path) + ": " + ex.Message, Log.Mode.minimal);
            }
        }
    }
}
