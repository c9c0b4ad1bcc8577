/*
 * Keeps one window per radio device in a static dictionary, and creates, places, shows and stores
 * those windows. Windows are built from FormMonitor.ComToMotorolaList and keyed by device, so
 * repeated initialization reuses existing windows. Autostart is a one-shot request. It fires only
 * once the license feature, the client permission and a non-empty device list all hold, and it is
 * retried whenever permissions change. Remote calls carry a device id string and are routed to the
 * matching device or window. Calls whose id matches no device are dropped.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Tetra;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Alarmmonitor.Form
{
    public static class RadioControlManager
    {
        /// <summary>
        /// Entries are only ever added, so each device keeps its first window for the lifetime of
        /// the process.
        /// </summary>
        private static readonly Dictionary<ComToMotorola, RadioDeviceWindow> deviceWindows
                            = new Dictionary<ComToMotorola, RadioDeviceWindow>();

        /// <summary>
        /// Null until at least one window has been created.
        /// </summary>
        public static Window PrimaryWindow => deviceWindows.Values.FirstOrDefault();

        /// <summary>
        /// Safe to call repeatedly, because CreateDeviceWindow returns the existing window for a
        /// known device; list position i becomes window number i + 1.
        /// </summary>
        public static void EnsureInitialized()
        {
            var list = FormMonitor.ComToMotorolaList;
            for (int i = 0; i < list.Count; i++)
                CreateDeviceWindow(list[i], i);
        }

        private static RadioDeviceWindow CreateDeviceWindow(ComToMotorola dev, int index)
        {
            // Duplicate guard, which makes lazy creation from several entry points idempotent.
            if (deviceWindows.TryGetValue(dev, out var existing)) return existing;

            var dw = new RadioDeviceWindow(dev, index + 1);

            // The count is read before the new window is inserted, so the first window created
            // gets 0 and uses the general radio settings as its fallback.
            ApplyStartupLocation(dw, dev, deviceWindows.Count);
            HookWindowEvents(dw, dev);

            deviceWindows[dev] = dw;
            return dw;
        }

        private static void ApplyStartupLocation(Window dw, ComToMotorola dev, int index)
        {
            var group = RadioGroupStore.GetSection(dev.Id, dev.DisplayName);
            // The stored per-device value wins. Otherwise the first window uses the global radio
            // setting, and later windows use the cached table string.
            var loc = !string.IsNullOrWhiteSpace(group.WindowLocation)
                ? group.WindowLocation
                : index == 0 ? Settings.LocationRadio : StringTable.GetCachedString20();
            var size = !string.IsNullOrWhiteSpace(group.WindowSize)
                ? group.WindowSize
                : index == 0 ? Settings.SizeRadio : StringTable.GetCachedString20();

            // Placement is used only if Apply accepts it; otherwise the window cascades, so for
            // index 2 Left = Top = 80 + 2 * 40 = 160.
            if (WindowPlacement.Apply(dw, loc, size)) return;

            dw.WindowStartupLocation = WindowStartupLocation.Manual;
            dw.Left = 80 + index * 40;
            dw.Top = 80 + index * 40;
        }

        private static void HookWindowEvents(Window dw, ComToMotorola dev)
        {
            // Saves the store as it stands; window bounds are copied into it only by
            // SaveWindowPositions.
            dw.Closing += (_, _) => RadioGroupStore.Save();
        }

        private static string FormatPair(double left, double top)
        {
            return WindowPlacement.FormatPair(left, top);
        }

        public static void SaveWindowPositions()
        {
            foreach (var kv in deviceWindows)
            {
                var dw = kv.Value;
                // Minimized or maximized windows are skipped, so only restored, normal-state
                // bounds are written.
                if (dw.WindowState != WindowState.Normal) continue;

                var group = RadioGroupStore.GetSection(kv.Key.Id, kv.Key.DisplayName);
                group.WindowLocation = FormatPair(dw.Left, dw.Top);
                group.WindowSize = FormatPair(dw.Width, dw.Height);
            }
            RadioGroupStore.Save();
        }

        /// <summary>Zeigt alle Radio-Fenster sofort, ohne auf den COM-Handshake zu warten.</summary>
        public static void Show()
        {
            EnsureInitialized();
            foreach (var dw in deviceWindows.Values) dw.Show();
        }

        /// <summary>
        /// Zeigt alle Radio-Fenster schrittweise, sodass die UI die einzelnen Schritte rendern kann.
        /// Gibt die Kontrolle nach jedem Fenster an den Dispatcher zurück.
        /// </summary>
        public static async Task ShowAsync()
        {
            // Creates windows inside the loop instead of calling EnsureInitialized first, so each
            // window is shown as soon as it exists.
            var list = FormMonitor.ComToMotorolaList;
            for (int i = 0; i < list.Count; i++)
            {
                CreateDeviceWindow(list[i], i).Show();
                // Gibt die Kontrolle für ein Render-Intervall zurück, damit Splash-Schritte gerendert werden.
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Cleared only after a successful autostart check, so a request made before permissions or
        /// devices are ready stays pending.
        /// </summary>
        private static bool autostartRequested;
        /// <summary>
        /// Ensures the Changed handler is attached only once, however often autostart is requested.
        /// </summary>
        private static bool autostartHooked;

        public static Task RequestAutostartAsync()
        {
            autostartRequested = true;
            if (!autostartHooked)
            {
                autostartHooked = true;
                // Marshals the retry onto the UI dispatcher; does nothing if no Application is
                // running.
                ClientPermissions.Changed += () =>
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() => TryAutostartAsync()));
            }
            return TryAutostartAsync();
        }

        public static async Task TryAutostartAsync()
        {
            if (!autostartRequested) return;
            if (!License.HasFeature(License.LicenseFeature.RadioControl)) return;
            if (!ClientPermissions.HasPermission(ClientPermission.RadioControl)) return;
            if (FormMonitor.ComToMotorolaList.Count == 0) return;

            // Cleared before the await, so a second call arriving while windows are still being
            // shown returns at the first check.
            autostartRequested = false;
            Log.AddLine("Radio-Control wird geladen", Log.Mode.most, StringTable.GetCachedString45());
            await ShowAsync();
        }

        public static void DevicesReady()
        {
            EnsureInitialized();
            // Fire-and-forget: a device-ready notification may complete a pending autostart
            // request.
            _ = TryAutostartAsync();
        }

        /// <summary>Zeigt das Fenster fuer ein bestimmtes COM-Geraet (Tray-Doppelklick, Menue).</summary>
        public static void ShowForDevice(ComToMotorola dev)
        {
            if (dev == null) return;
            EnsureInitialized();
            // A device not present in ComToMotorolaList has no window, so nothing is shown.
            if (!deviceWindows.TryGetValue(dev, out var dw)) return;
            if (!dw.IsVisible) dw.Show();
            if (dw.WindowState == WindowState.Minimized) dw.WindowState = WindowState.Normal;
            dw.Activate();
            dw.Focus();
        }

        public static void UpdateDeviceMode(ComToMotorola dev)
        {
            if (deviceWindows.TryGetValue(dev, out var dw)) dw.UpdateDeviceMode();
        }

        public static void UpdateDeviceState(ComToMotorola dev, bool connected)
        {
            if (deviceWindows.TryGetValue(dev, out var dw)) dw.UpdateDeviceState(connected);
        }

        public static void AddLineRemote(string devId, string text, string issi)
        {
            var dev = FindDevice(devId);
            if (dev == null) return;
            if (deviceWindows.TryGetValue(dev, out var dw)) dw.AddLineRemote(text, issi);
        }

        public static void ApplyRemoteConnectionState(string devId, bool connected)
        {
            FindDevice(devId)?.SetRemoteConnected(connected);
        }

        /// <summary>Server spiegelt Anruf/SDS/Mikro auf den Client (damit dort Ton/Buttons passen).</summary>
        public static void ApplyRemoteSwitchState(string devId, string kindText, string target)
        {
            // Network devices are matched by port index first; the fallback also accepts plain
            // device ids.
            var dev = FindRemoteDevice(devId) ?? FindDevice(devId);
            if (dev == null) return;
            // Non-numeric kinds are ignored; the numeric value is cast to RadioSwitchKind without
            // a range check.
            if (!int.TryParse(kindText, out var v)) return;
            var kind = (RadioSwitchKind)v;
            if (kind == RadioSwitchKind.None) RadioSwitchState.End(dev);
            else RadioSwitchState.Begin(dev, kind, target ?? "");
        }

        public static void ApplyRemoteLicenseBlock(string devId, string issi)
        {
            // Only network devices are considered here, unlike the lookups that go through
            // FindDevice.
            var dev = FindRemoteDevice(devId);
            if (dev == null) return;
            FormMonitor.MotorolaHandler.ApplyLicenseBlock(dev, issi);
        }

        /// <summary>Gefilterte Einzelzeile vom Server (Radio-Port).</summary>
        public static void FeedRemoteLine(string devId, string line)
        {
            FindRemoteDevice(devId)?.FeedRemoteLine(line);
        }

        /// <summary>Gefilterter Block vom Server (Radio-Port).</summary>
        public static void FeedRemoteBlock(string devId, string tag, List<string> lines)
        {
            FindRemoteDevice(devId)?.FeedRemoteBlock(tag, lines);
        }

        /// <summary>
        /// Two ids match when ServerRadioNames.IndexFromPort yields the same index for both, and
        /// only devices flagged IsNetworkDevice are considered.
        /// </summary>
        private static ComToMotorola FindRemoteDevice(string devId)
        {
            if (string.IsNullOrWhiteSpace(devId)) return null;
            var idx = ServerRadioNames.IndexFromPort(devId);
            return FormMonitor.ComToMotorolaList.FirstOrDefault(d =>
                d.IsNetworkDevice && ServerRadioNames.IndexFromPort(d.Id) == idx);
        }

        /// <summary>
        /// Same as UpdateDeviceState, but resolves the device from its string id first.
        /// </summary>
        public static void UpdateDeviceStateRemote(string devId, bool connected)
        {
            var dev = FindDevice(devId);
            if (dev == null) return;
            if (deviceWindows.TryGetValue(dev, out var dw)) dw.UpdateDeviceState(connected);
        }

        private static ComToMotorola FindDevice(string devId)
        {
            // Ids starting with the cached prefix are resolved by port index among network
            // devices; all other ids are compared with device Id, ignoring case.
            if (devId.StartsWith(StringTable.GetCachedString355(), StringComparison.OrdinalIgnoreCase))
            {
                var idx = ServerRadioNames.IndexFromPort(devId);
                return FormMonitor.ComToMotorolaList.FirstOrDefault(d =>
                    d.IsNetworkDevice && ServerRadioNames.IndexFromPort(d.Id) == idx);
            }
            return FormMonitor.ComToMotorolaList.FirstOrDefault(d =>
                d.Id.Equals(devId, StringComparison.OrdinalIgnoreCase));
        }

    }
}
