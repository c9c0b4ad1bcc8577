/*
 * Restarts the program by starting a new process of the same executable, then ending this one.
 */
using System.Diagnostics;
using System.Windows;

namespace Alarmmonitor.Class
{
    /// <summary>Starts the program anew and ends the running instance.</summary>
    public static class AppRestart
    {
        public static void Restart(string reason)
        {
            Log.AddLine(reason, Log.Mode.minimal);
            string? exe = Environment.ProcessPath;
            // Without a known executable path nothing starts, and the running instance stays up.
            if (string.IsNullOrWhiteSpace(exe)) return;
            Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
            Application app = Application.Current;
            // Shutdown is queued on the dispatcher to run on the UI thread; without a WPF
            // application the process exits at once.
            if (app != null) app.Dispatcher.BeginInvoke(() => app.Shutdown());
            else Environment.Exit(0);
        }
    }
}
