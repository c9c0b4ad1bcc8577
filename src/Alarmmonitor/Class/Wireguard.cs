/*
 * Brings up a WireGuard tunnel as a Windows service before the session client starts, and keeps it
 * up afterwards. Init either restarts the session directly or calls StartTunnelAsync, which checks
 * admin rights, the config file, the WireGuard install and the tunnel name. It then calls
 * RestartWireGuardAsync, which removes any existing tunnel service through sc.exe and reinstalls
 * it with wireguard.exe. Once the tunnel is requested, a DispatcherTimer pings the server every 30
 * seconds and repeats the restart-and-reconnect sequence on failure. The static timer and the
 * _vpnCheckRunning flag are the shared state, and service state is always read from the Windows
 * service list.
 */
using AlarmJobs;
using Alarmmonitor.Form;
using Alarmmonitor.Form.Styles;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace Alarmmonitor.Class
{
    public class Wireguard
    {
        /// <summary>
        /// Installed only checks that this file exists, so a WireGuard install in another folder
        /// counts as not installed.
        /// </summary>
        public const string WireGuardExe = @"C:\Program Files\WireGuard\wireguard.exe";

        /// <summary>
        /// Holds at most one watcher, and StopVpnWatcher clears it. StartVpnWatcher overwrites the
        /// field, so callers stop the old timer first or it keeps ticking with no reference left.
        /// </summary>
        private static DispatcherTimer _vpnWatchTimer;
        /// <summary>
        /// Makes overlapping ticks skip. A reconnect can take far longer than the 30 s interval: a
        /// service restart plus up to 20 pings.
        /// </summary>
        public static bool _vpnCheckRunning = false;
        /// <summary>
        /// Each sc.exe call is waited on for up to 20 seconds before its process tree is killed.
        /// </summary>
        private const int ScExitTimeoutMs = 20000;

        public static bool Managed => Settings.WireguardManaged;

        public static bool Installed =>
            File.Exists(WireGuardExe);

        public static string DefaultConfPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsPatnerKeys.ConfigFileName);

        public static string ConfPath
        {
            get
            {
                // A null, empty or whitespace-only setting falls back to the config beside the
                // executable. For example, "  " trims to "" and DefaultConfPath is used.
                string path = (Settings.WireguardConfig ?? SettingsPatnerKeys.NoValue).Trim();
                return path.Length > 0 ? path : DefaultConfPath;
            }
        }

        /// <summary>
        /// A null argument uses ConfPath. For example, C:\vpn\office.conf gives the tunnel name
        /// "office".
        /// </summary>
        public static string TunnelName(string confPath = null) =>
            Path.GetFileNameWithoutExtension((confPath ?? ConfPath).Trim());

        /// <summary>
        /// Every service lookup, stop and delete in this class goes through this name, so it must
        /// match the service that /installtunnelservice registers for the same config.
        /// </summary>
        public static string ServiceName(string confPath = null) =>
            SettingsPatnerKeys.WgTunnelServicePrefix + TunnelName(confPath);

        public static bool IsValidTunnelName(string confPath = null) =>
            Regex.IsMatch(TunnelName(confPath), SettingsPatnerKeys.TunnelNamePattern);

        public static async Task Init()
        {
            // Init can run again, so the old timer is stopped first to avoid two watchers
            // restarting the tunnel at once.
            StopVpnWatcher();

            if (!Managed)
            {
                // Unmanaged mode never touches the tunnel. It stops the current client, if there
                // is one, before starting a fresh session.
                if (SessionManager.Client != null)
                    await SessionManager.Client.StopAsync();

                SessionManager.Start();
                return;
            }

            bool connected = await StartTunnelAsync();

            // On failure StartTunnelAsync has already logged the error and shown it, and no
            // watcher is started.
            if (!connected)
                return;

            // The watcher starts before the reachability wait, so a server that stays silent here
            // is still retried on later ticks.
            StartVpnWatcher();

            // Waits for up to 20 pings about a second apart before giving up.
            bool reachable = await WaitForConnectionAsync(Settings.ServerIp);
            if (reachable)
                SessionManager.Start();
            else
            {
                // Only logs. The session is not started here and is left to a later successful
                // watcher reconnect.
                string msg = SettingsPatnerKeys.WgNoServerResponse;
                Log.AddLine(
                    FormMonitor.BuildLogLine(
                        msg,
                        FormMonitor.MessageType.System,
                        FormMonitor.MessageDirection.Send,
                        SettingsPatnerKeys.NoValue
                    ),
                    Log.Mode.minimal,
                    SettingsDirs.VpnLogArea,
                    null, null, default, null,
                    SettingsPatnerKeys.WgLogConnection,
                    SettingsPatnerKeys.WgLogComponent
                );
            }
        }

        /// <summary>
        /// The checks run in order, and the first failure logs, shows a modal error box and returns
        /// false. True only means the reinstall process was launched, not that the tunnel is up.
        /// </summary>
        public static async Task<bool> StartTunnelAsync()
        {
            string confPath = ConfPath;

            // Stopping, deleting and installing Windows services need an elevated process.
            if (!IsAdministrator())
            {
                string msg = SettingsPatnerKeys.WgAdminRequired;
                Log.AddLine(
                    FormMonitor.BuildLogLine(msg, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, SettingsPatnerKeys.NoValue),
                    Log.Mode.minimal, SettingsDirs.VpnLogArea, null, null, default, null, SettingsPatnerKeys.WgLogStart, SettingsPatnerKeys.WgLogComponent
                );
                DarkMessageBox.Show(msg, SettingsPatnerKeys.WgMessageTitle, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
                return false;
            }

            if (!File.Exists(confPath))
            {
                string msg = SettingsPatnerKeys.WgConfigNotFound + confPath;
                Log.AddLine(
                    FormMonitor.BuildLogLine(msg, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, SettingsPatnerKeys.NoValue),
                    Log.Mode.minimal, SettingsDirs.VpnLogArea, null, null, default, null, SettingsPatnerKeys.WgLogStart, SettingsPatnerKeys.WgLogComponent
                );
                DarkMessageBox.Show(msg, SettingsPatnerKeys.WgMessageTitle, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
                return false;
            }

            if (!Installed)
            {
                string msg = SettingsPatnerKeys.WgNotInstalled;
                Log.AddLine(
                    FormMonitor.BuildLogLine(msg, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, SettingsPatnerKeys.NoValue),
                    Log.Mode.minimal, SettingsDirs.VpnLogArea, null, null, default, null, SettingsPatnerKeys.WgLogStart, SettingsPatnerKeys.WgLogComponent
                );
                DarkMessageBox.Show(msg, SettingsPatnerKeys.WgMessageTitle, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
                return false;
            }

            // The name is checked after the file, so the message names a config that exists but
            // has an unusable file name.
            if (!IsValidTunnelName(confPath))
            {
                string msg = SettingsPatnerKeys.WgInvalidTunnelNamePrefix + Path.GetFileName(confPath) + SettingsPatnerKeys.WgInvalidTunnelNameSuffix;
                Log.AddLine(
                    FormMonitor.BuildLogLine(msg, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, SettingsPatnerKeys.NoValue),
                    Log.Mode.minimal, SettingsDirs.VpnLogArea, null, null, default, null, SettingsPatnerKeys.WgLogStart, SettingsPatnerKeys.WgLogComponent
                );
                DarkMessageBox.Show(msg, SettingsPatnerKeys.WgMessageTitle, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
                return false;
            }

            await RestartWireGuardAsync(WireGuardExe, confPath);

            return true;
        }

        private static void StartVpnWatcher()
        {
            if (!Managed)
                return;

            // The path is captured once, so later config changes take effect only after Init runs
            // again.
            string confPath = ConfPath;

            _vpnWatchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(30000)
            };

            // The handler runs on the dispatcher thread. Because it is async, a new tick can
            // arrive while an earlier one is still awaiting.
            _vpnWatchTimer.Tick += async (_, _) =>
            {

                if (_vpnCheckRunning)
                    return; // Vorheriger Tick läuft noch

                _vpnCheckRunning = true;

                try
                {
                    // A single failed ping with a 2 s timeout is enough to trigger a full
                    // reconnect.
                    bool connected = await PingAsync(Settings.ServerIp, 2000);

                    if (!connected)
                    {
                        string reconnectMsg = SettingsPatnerKeys.WgReconnecting;
                        Log.AddLine(
                            FormMonitor.BuildLogLine(reconnectMsg, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send,
                            SettingsPatnerKeys.NoValue),
                            Log.Mode.minimal, SettingsDirs.VpnLogArea, null, null, default, null, SettingsPatnerKeys.WgLogReconnect, SettingsPatnerKeys.WgLogComponent
                        );

                        // The tunnel is restarted first, then the old client is stopped, then the
                        // code waits 2 s before polling the server. The session is started only
                        // once the server answers, and otherwise the next tick tries again.
                        await RestartWireGuardAsync(WireGuardExe, confPath);

                        var client = SessionManager.Client;
                        if (client != null)
                        {
                            await client.StopAsync();
                        }

                        await Task.Delay(2000);

                        bool reachable = await WaitForConnectionAsync(Settings.ServerIp);

                        if (reachable)
                            SessionManager.Start();
                    }
                }

                finally
                {
                    // The flag is cleared in finally so that an exception in one tick does not
                    // block every later tick.
                    _vpnCheckRunning = false;
                }
            };

            _vpnWatchTimer.Start();
        }

        private static void StopVpnWatcher()
        {
            _vpnWatchTimer?.Stop();
            _vpnWatchTimer = null;
        }

        public static bool IsAdministrator()
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// This work runs on the thread pool, so the sc.exe waits do not block the UI. An existing
        /// service is stopped and awaited for up to 10 s, then deleted and polled up to 10 × 500 ms
        /// = 5 s until it is gone. After a further 500 ms pause, wireguard.exe installs the tunnel
        /// again. Failures are logged, not thrown.
        /// </summary>
        public static Task RestartWireGuardAsync(string wireGuardExe, string confPath)
        {
            string service = ServiceName(confPath);

            return Task.Run(async () =>
            {
                if (IsTunnelServiceInstalled(service))
                {
                    try
                    {
                        var status = GetTunnelServiceStatus(service);

                        // A null status means the service disappeared between the install check
                        // and this read.
                        if (status != null &&
                            status != ServiceControllerStatus.Stopped)
                        {
                            RunScHidden($"stop \"{service}\"");

                            await WaitForServiceStatusAsync(
                                service,
                                TimeSpan.FromSeconds(10));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.AddLine(
                            $"[WireGuard HIDDEN DELETE ERROR] {ex.Message}",
                            Log.Mode.minimal, SettingsDirs.VpnLogArea, null, null, default, null, SettingsPatnerKeys.WgLogService, SettingsPatnerKeys.WgLogComponent);
                    }

                    // Tunnel temporär löschen, falls innerhalb der App schon gestartet wurde
                    // Service wird komplett entfernt: sc delete
                    RunScHidden($"delete \"{service}\"");

                    // Service ist asynchron löschbar.
                    for (int i = 0; i < 10; i++)
                    {
                        await Task.Delay(500);

                        if (!IsTunnelServiceInstalled(service))
                            break;
                    }
                }

                await Task.Delay(500);

                try
                {
                    // The process is started but not awaited, and its exit code is not read. The
                    // returned task completes as soon as the launch is done.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = wireGuardExe,
                        Arguments = $"/installtunnelservice \"{confPath}\"",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = false
                    });
                }
                catch (Exception ex)
                {
                    Log.AddLine(
                        $"[WireGuard START ERROR] {ex.Message}",
                        Log.Mode.minimal, SettingsDirs.VpnLogArea, null, null, default, null, SettingsPatnerKeys.WgLogService, SettingsPatnerKeys.WgLogComponent);
                }
            });
        }

        public static Task StopWireGuardAsync(string confPath = null)
        {
            // The watcher is stopped first so that a tick cannot reinstall the tunnel while it is
            // being removed.
            StopVpnWatcher();

            string service = ServiceName(confPath);

            return Task.Run(async () =>
            {
                if (IsTunnelServiceInstalled(service))
                {
                    var status = GetTunnelServiceStatus(service);

                    if (status != null &&
                        status != ServiceControllerStatus.Stopped)
                    {
                        // Stop and delete run one after the other. Each call waits only for sc.exe
                        // itself, with no poll for the Stopped state in between.
                        RunScHidden($"stop \"{service}\"");
                    }

                    RunScHidden($"delete \"{service}\"");

                    await Task.Delay(500);
                }
            });
        }

        /// <summary>
        /// A service counts as installed whenever the lookup found it. Because lookup errors return
        /// null, an error also reads as not installed.
        /// </summary>
        private static bool IsTunnelServiceInstalled(string serviceName) =>
            GetTunnelServiceStatus(serviceName).HasValue;

        private static ServiceControllerStatus? GetTunnelServiceStatus(string serviceName)
        {
            try
            {
                // Every service is enumerated and matched by name, ignoring case. All controllers
                // are disposed in the inner finally whether or not a match was found.
                ServiceController[] services = ServiceController.GetServices();

                try
                {
                    return services
                        .FirstOrDefault(service => service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                        ?.Status;
                }
                finally
                {
                    foreach (ServiceController service in services)
                        service.Dispose();
                }
            }
            catch
            {
                // Any failure, including in enumeration, is reported as null.
                return null;
            }
        }

        /// <summary>
        /// Prüft über den echten Windows-Dienstzustand, ob der WireGuard-Tunnel läuft.
        /// Ein vorhandener Prozess reicht dafür nicht aus.
        /// </summary>
        public static bool IsTunnelRunning(string confPath = null)
        {
            // Only the Running state counts. StartPending, Paused and a missing service all give
            // false.
            return GetTunnelServiceStatus(ServiceName(confPath)) == ServiceControllerStatus.Running;
        }

        private static async Task WaitForServiceStatusAsync(string serviceName, TimeSpan timeout)
        {
            // The wait ends at the deadline, or earlier when the service is stopped or gone. The
            // caller cannot tell which one happened.
            DateTime deadline = DateTime.UtcNow + timeout;

            while (DateTime.UtcNow < deadline)
            {
                var status = GetTunnelServiceStatus(serviceName);

                if (!status.HasValue || status.Value == ServiceControllerStatus.Stopped)
                    break;

                // Polls every 250 ms, so a 10 s timeout gives about 40 status reads.
                await Task.Delay(250);
            }
        }

        public static void RunScHidden(string args)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // The sc.exe exit code is never checked, so a rejected stop or delete goes
                // unnoticed here.
                using var process = Process.Start(startInfo);

                if (process is null)
                    return;

                if (!process.WaitForExit(ScExitTimeoutMs))
                {
                    // The kill is best effort. If it fails, the timeout is still logged below.
                    try { process.Kill(entireProcessTree: true); }
                    catch { }

                    Log.AddLine(
                        $"[WireGuard SC] {args} TIMEOUT",
                        Log.Mode.minimal, SettingsDirs.VpnLogArea, null, null, default, null, SettingsPatnerKeys.WgLogScExe, SettingsPatnerKeys.WgLogComponent);
                }
            }
            catch (Exception ex)
            {
                Log.AddLine(
                    $"[WireGuard SC] {args} | ERROR: {ex.Message}",
                    Log.Mode.minimal, SettingsDirs.VpnLogArea, null, null, default, null, SettingsPatnerKeys.WgLogScExe, SettingsPatnerKeys.WgLogComponent);
            }
        }

        /// <summary>
        /// Any exception, such as an unresolvable host, gives false, just like a timeout or a
        /// non-success reply.
        /// </summary>
        public static async Task<bool> PingAsync(string ip, int timeout = 2000)
        {
            try
            {
                using Ping ping = new();

                PingReply reply = await ping.SendPingAsync(ip, timeout);

                return reply.Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        public static async Task<bool> WaitForConnectionAsync(string ip)
        {
            // In the worst case the wait takes about 20 × (2 s ping timeout + 1 s delay), which is
            // roughly 60 seconds.
            const int MaxRetries = 20;
            const int RetryDelayMs = 1000;

            for (int i = 0; i < MaxRetries; i++)
            {
                bool ok = await PingAsync(ip);

                if (ok)
                    return true;

                // The delay runs only after a failed ping, so a reachable server returns on the
                // first success with no extra wait.
                await Task.Delay(RetryDelayMs);
            }

            return false;
        }
    }
}
