/*
 * Entry point that starts in one of two modes. With --print-params on the command line it loads
 * the configuration and all stores, runs only the settings window and ends the process with an
 * exit code. Otherwise it allows one instance per program folder through a named mutex, raises the
 * thread-pool minimum, logs the version, opens a startup host and builds the WPF application with
 * crash handlers. The monitor window is shown once the weather preload has finished or 20 s have
 * passed, and only then is the host closed. All crash handlers log every exception, while
 * SollMessageBoxZeigen limits how often the same error shows a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows; // User Controls etc.
using Alarmmonitor.Form;
using Alarmmonitor.Form.SettingsUI;
using Alarmmonitor.Form.Styles;
using AlarmJobs;
using System.Runtime.Versioning;
namespace Alarmmonitor.Class;
[SupportedOSPlatform("windows")]
public class Program
{
    // Dauerfehler (z.B. Kaskaden oder Endlosschleifen in Callbacks) würden die MessageBox
    // in schneller Folge aufpoppen lassen. Gleiche Fehlerquelle:
    // pro Fehlertyp+Nachricht höchstens eine MessageBox alle 5 Minuten (Log bleibt genau).
    private static readonly Dictionary<string, DateTime> _letzteCrashmeldungen = new();
    /// <summary>
    /// The lock makes the check and the update of the timestamp one step, so two threads cannot
    /// both decide to show the same error.
    /// </summary>
    private static readonly object _letzteCrashmeldungenLock = new();

    /// <summary>true, wenn diese Fehlersignatur in den letzten 5 min noch keine MessageBox bekam → jetzt MessageBox zeigen.</summary>
    private static bool SollMessageBoxZeigen(Exception ex)
    {
        if (ex == null) return false;
        // The signature ignores the stack trace: two exceptions of the same type with the same
        // message share one entry.
        string signatur = ex.GetType().FullName + "|" + ex.Message;
        lock (_letzteCrashmeldungenLock)
        {
            DateTime jetzt = DateTime.UtcNow;
            // Example: an error shown at 10:00 is suppressed at 10:03 and shown again at 10:06;
            // suppressed calls do not refresh the timestamp.
            if (_letzteCrashmeldungen.TryGetValue(signatur, out DateTime zuletzt)
                && jetzt - zuletzt < TimeSpan.FromMinutes(5))
                return false;
            // Once more than 200 signatures are stored, the whole map is cleared, so throttled
            // errors can show a box again at once.
            if (_letzteCrashmeldungen.Count > 200)
                _letzteCrashmeldungen.Clear();
            _letzteCrashmeldungen[signatur] = jetzt;
            return true;
        }
    }

    private static void KonfigurationsDiagnose()
    {
        try
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
            Log.AddLine($"Programmstart v{v}, Basis: {AppDomain.CurrentDomain.BaseDirectory}",
                    Log.Mode.minimal, StyleConfig.Colors.logOthers, null, null, default, null, "startup", "system");
        }
        catch { }
    }

    private static Mutex? _instanzMutex;
    /// <summary>true = diese Instanz darf starten. false = eine andere läuft bereits
    /// AUS DIESEM ORDNER (gleicher Pfad-Hash → derselbe Mutex); Instanzen aus ANDEREN
    /// Ordnern sind eigene Mutexe und blockieren sich gegenseitig nicht.</summary>
    private static bool EindeutigeInstanzPruefen()
    {
        try
        {
            // Full path, trailing separators removed and lower case, so "C:\App\" and "c:\app"
            // lead to the same mutex.
            string ordner = Path.GetFullPath(AppContext.BaseDirectory)
                              .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                              .ToLowerInvariant();
            // The mutex name uses the first 32 hex characters of the SHA-256 hash of the
            // normalized folder path.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(ordner))).Substring(0, 32);
            // The mutex is created without ownership; ownership comes only from WaitOne and is
            // kept in the static field until the process ends, since nothing here releases it.
            _instanzMutex = new Mutex(false, "tetraAlarmPatch_Instanz_" + hash);
            try {
                // 15 s warten: ein frisch gestarteter Monitor kann so den Abgang der
                // alten Instanz abwarten — eine Kopie startet nach 15 s nicht.
                return _instanzMutex.WaitOne(TimeSpan.FromSeconds(15));
            } catch (AbandonedMutexException) {
                // WaitOne throws this when the previous owner ended without releasing the mutex,
                // and this instance then holds it.
                return true; // Vorgänger hat gecrasht → gilt als freigegeben
            }
        }
        catch { return true; } // im Zweifel starten statt gar nichts zu tun
    }
    [STAThread]
    public static void Main()
    {
        // Assigned only in the monitor branch.
        HostController? host;
        string[] args = System.Environment.GetCommandLineArgs();
        // The option may stand anywhere among the arguments and is matched regardless of case.
        if (args.Any(a => a.Equals("--print-params", StringComparison.OrdinalIgnoreCase)))
        {
            // This branch skips the instance check, so the settings window can open beside a
            // running monitor.
            LoadConfigAndOpenFrmSettings(args);
        }
        else if (!EindeutigeInstanzPruefen())
        {
            // Zweite Kopie aus demselben Ordner: melden und beenden, bestehende läuft weiter.
            try {
                // This instance starts no WPF application; Main returns after the log entry and
                // the message box.
                Log.AddCrashLine("Zweite Monitor-Instanz aus demselben Programmordner erkannt — beendet.",
                    "startup", "system");
            } catch { }
            try {
                MessageBox.Show("Welbeza Alarmmonitor läuft bereits aus diesem Programmordner."
                    + Environment.NewLine + Environment.NewLine + "Bitte erst die laufende Instanz schließen.",
                    "Alarmmonitor", MessageBoxButton.OK, MessageBoxImage.Warning);
            } catch { }
        }
        else
        {
            // Thread-Pool-Untergrenze anheben (nie absenken).
            EnsureMinThreads(64);
            KonfigurationsDiagnose();
            // Kept null until Open succeeds, so the catch block closes the host only when one was
            // opened.
            host = null;
            try
            {
                host = HostFactory.Open();
                var app = new Application();
                Alarmmonitor.Form.Styles.Theme.Apply(app);
                app.DispatcherUnhandledException += (s, e) => {
                    Log.AddCrashLine(Log.DescribeCrash("DispatcherUnhandled", e.Exception), "startup", "system");
                    if (SollMessageBoxZeigen(e.Exception)) {
                        try { Alarmmonitor.Form.Styles.DarkMessageBox.Show(
                                "Unerwarteter Fehler (Programm läuft weiter):" + Environment.NewLine + e.Exception.Message,
                                "Fehler", Alarmmonitor.Form.Styles.DarkMessageBoxButtons.OK,
                                Alarmmonitor.Form.Styles.DarkMessageBoxIcon.Error); } catch { }
                    }
                    // Marking the exception handled keeps the application running after an error
                    // on the UI thread.
                    e.Handled = true;
                };
                // Only logs; this handler cannot stop the process from ending.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.AddCrashLine(Log.DescribeCrash("AppDomainUnhandled", e.ExceptionObject, e.IsTerminating), "startup", "system");
                // SetObserved keeps faulted tasks whose errors were never read from going further
                // than the log.
                TaskScheduler.UnobservedTaskException += (s, e) => { Log.AddCrashLine(Log.DescribeCrash("UnobservedTask", e.Exception), "startup", "system"); e.SetObserved(); };
                // No window closing before the monitor is shown can end the application; the mode
                // changes to OnMainWindowClose once the monitor is the main window.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var monitor = new FrmMonitor();
                // The queued work runs only after app.Run starts the dispatcher; awaiting inside
                // the async lambda does not block the dispatcher.
                app.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // Die Wetter-Vorladung läuft noch: bis zu 20 s auf sie warten,
                    // danach trotzdem starten. Nie ewig blocken.
                    if (!FormMonitor.WeatherInitTask.IsCompleted)
                    {
                        host.SetProgress("Warte auf Wetter-Vorladung …");
                        // Whichever finishes first wins: the preload or a 20 s delay. A preload
                        // that faulted within the limit has its base message logged.
                        var fertig = await Task.WhenAny(FormMonitor.WeatherInitTask, Task.Delay(TimeSpan.FromSeconds(20)));
                        if (fertig != FormMonitor.WeatherInitTask)
                            Log.AddLine("Wetter-Vorladung braucht noch (API-Timeout 15 s) — Monitor startet ohne Verzögerung, das Wetter trägt sich selbst nach.",
                                Log.Mode.minimal, StyleConfig.Colors.logOthers, null, null, default, null, "startup", "system");
                        else if (FormMonitor.WeatherInitTask.IsFaulted)
                            Log.AddLine("Wetter-Vorladung: " + FormMonitor.WeatherInitTask.Exception?.GetBaseException().Message,
                                Log.Mode.minimal, StyleConfig.Colors.logOthers, null, null, default, null, "startup", "system");
                    }
                    // MainWindow is set before the mode switch, so closing the monitor ends the
                    // application; the host closes only once the monitor is visible.
                    app.MainWindow = monitor;
                    app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    monitor.Show();
                    host.Close();
                }));
                app.Run();
            }
            catch (Exception ex)
            {
                // After a startup failure the inner exception is logged when there is one,
                // otherwise the exception itself, and Main returns.
                host?.Close();
                if (ex.InnerException != null)
                    Log.AddLine("Fehler beim Aufstarten des Programmes: " + Environment.NewLine + ex.InnerException.ToString(),
                            Log.Mode.minimal, StyleConfig.Colors.logOthers, null, null, default, null, "startup", "system");
                else
                    Log.AddLine("Fehler beim Aufstarten des Programmes: " + Environment.NewLine + ex.ToString(),
                            Log.Mode.minimal, StyleConfig.Colors.logOthers, null, null, default, null, "startup", "system");
            }
        }
    }
    private static void LoadConfigAndOpenFrmSettings(string[] args)
        // Wert von "--config=..." an die Einstellungen durchreichen, ohne Parameter leer.
        {
            // Example: "--config=abc.xml" yields "abc.xml"; the prefix is matched regardless of
            // case.
            var configArg = args.FirstOrDefault(a => a.StartsWith("--config=", StringComparison.OrdinalIgnoreCase))?.Substring("--config=".Length) ?? "";
            // Process exit code: 11 after a normal close, 10 when TransferOnClose is set once the
            // window has closed, 1 after an exception.
            int endbewegung = 11;
            try
            {
                // The XML settings are loaded before the reload and the stores that follow it, and
                // all loading happens before the settings window is built.
                Settings.LoadXML();

                Alarmmonitor.Class.TCP.RemoteSettingsReload.ReloadAll();
                // ReloadAll finds its loaders by hidden names (empty at run time), so the stores that
                // the settings windows edit are loaded here as the monitor loads them.
                FormMonitor.LoadAllData();
                Trigger.TriggerManager.Load();
                TCP.API.LoadApis();
                var startApp = new Application();
                Alarmmonitor.Form.Styles.Theme.Apply(startApp);
                startApp.DispatcherUnhandledException += (s, e) => {
                    Log.AddCrashLine(Log.DescribeCrash("SettingsUIDispatcherUnhandled", e.Exception), "startup", "system");
                    if (SollMessageBoxZeigen(e.Exception)) {
                        try { Alarmmonitor.Form.Styles.DarkMessageBox.Show(
                                "Unerwarteter Fehler in den Einstellungen:" + Environment.NewLine + e.Exception.Message
                                + Environment.NewLine + Environment.NewLine + "Details siehe Log.txt.",
                                "Einstellungen", Alarmmonitor.Form.Styles.DarkMessageBoxButtons.OK,
                                Alarmmonitor.Form.Styles.DarkMessageBoxIcon.Error); } catch { }
                    }
                    e.Handled = true;
                };
                // Registered here as well, because this branch does not pass the monitor branch's
                // registrations.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.AddCrashLine(Log.DescribeCrash("SettingsUIAppDomainUnhandled", e.ExceptionObject, e.IsTerminating), "startup", "system");
                TaskScheduler.UnobservedTaskException += (s, e) => { Log.AddCrashLine(Log.DescribeCrash("SettingsUIUnobservedTask", e.Exception), "startup", "system"); e.SetObserved(); };
                var frmSettings = new FormSettings(configArg);

                startApp.ShutdownMode = ShutdownMode.OnMainWindowClose;
                // The handler runs before Run returns; with TransferOnClose it restores window
                // positions first and then saves, ignoring save errors.
                frmSettings.Closed += (s, e) => {
                    // Bearbeiten-Übernahme: Fensterpositionen zurückschreiben und sichern.
                    if (Alarmmonitor.Class.TCP.RemoteEditContext.TransferOnClose) {
                        Alarmmonitor.Class.TCP.RemoteEditContext.RestoreWindowPositions();
                        try { Settings.SaveXML(); } catch { }
                    }
                };
                // Blocks until the settings window, passed in as the main window, is closed.
                startApp.Run(frmSettings);
                if (Alarmmonitor.Class.TCP.RemoteEditContext.TransferOnClose)
                    endbewegung = 10;
            }
            catch (Exception ex)
            {
                Log.AddLine("Fehler:" + Environment.NewLine + ex.ToString(), Log.Mode.minimal, StyleConfig.Colors.logOthers, null, null, default, null, "startup", "system");
                endbewegung = 1;
            }
            // Ends the process right away with the chosen code instead of returning from Main.
            Environment.Exit(endbewegung);
        }
        /// <summary>
        /// Raises the minimums and never lowers them: 8 and 8 become 64 and 64, while a worker
        /// minimum of 100 stays 100; the caller ignores the returned result.
        /// </summary>
        private static bool EnsureMinThreads(int minThreads)
        {
            ThreadPool.GetMinThreads(out int worker, out int io);
            return ThreadPool.SetMinThreads(Math.Max(worker, minThreads), Math.Max(io, minThreads));
        }
    }
