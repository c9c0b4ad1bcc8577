using System.Threading.Tasks;
using System.Windows;
using Alarmmonitor.Form.Messaging;
using Alarmmonitor.Form.Pegel;
using Alarmmonitor.Form.SettingsUI;
using Alarmmonitor.Form.Weather;

// The autostart steps of FormMonitorLoaded: each opens the window that its Autostart… setting names.
namespace Alarmmonitor.Form.Aktionen.AlarmEingang
{
    internal static class AutostartWindow
    {
        /// <summary>Shows the window (restored and in front).</summary>
        internal static void Open(Window? window)
        {
            if (window == null) return;
            if (!window.IsVisible) window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }
    }

    /// <summary>AutostartHouseControl: the house-control tiles.</summary>
    public static class HouseControlManager
    {
        public static Task RequestAutostartAsync()
        {
            if (FormMonitor.HouseControlWindow == null || !FormMonitor.HouseControlWindow.IsLoaded)
                FormMonitor.HouseControlWindow = new FrmHouseControl();
            AutostartWindow.Open(FormMonitor.HouseControlWindow);
            return Task.CompletedTask;
        }
    }

    /// <summary>AutostartPegel: the water-level window.</summary>
    public static class PegelManager
    {
        public static void RequestAutostart()
        {
            if (FormMonitor.frmpegel == null || !FormMonitor.frmpegel.IsLoaded)
                FormMonitor.frmpegel = new FormPegel();
            AutostartWindow.Open(FormMonitor.frmpegel);
        }
    }

    /// <summary>AutostartSprechwunsch: the talk requests.</summary>
    public static class SprechwunschManager
    {
        public static void RequestAutostart()
        {
            FormMonitor.FrmSpeechRequest = FormSpeechRequest.GetThis();
            AutostartWindow.Open(FormMonitor.FrmSpeechRequest);
        }
    }

    /// <summary>AutostartWeatherData: the weather window.</summary>
    public static class WeatherMangager
    {
        public static void RequestAutostart()
        {
            if (FormMonitor.frmweather == null || !FormMonitor.frmweather.IsLoaded)
                FormMonitor.frmweather = new FormWeather();
            AutostartWindow.Open(FormMonitor.frmweather);
        }
    }

    /// <summary>AutostartSend: the send window (radio messages and log lists).</summary>
    public static class DeviceManager
    {
        public static void RequestAutostart() => AutostartWindow.Open(FormMonitor.FrmSend);
    }

    /// <summary>AutostartCall: the emergency call window.</summary>
    public static class TelefonManager
    {
        public static void RequestAutostart() => AutostartWindow.Open(FormMonitor.FormCall);
    }

    /// <summary>AutostartStatusTableau: the live status tableau (tiles of the status screen).</summary>
    public static class WindowStatusTableau
    {
        private static Window? _window;

        public static void StartTimer()
        {
            if (_window == null || !_window.IsLoaded) _window = new ScreensUI.FormStatusTableau();
            AutostartWindow.Open(_window);
        }
    }

    /// <summary>AutostartMap: the map window.</summary>
    public static class MapManager
    {
        public static void RequestAutostart() => FormMonitor.GetThis()?.ShowMapWindow();
    }

    /// <summary>AutostartCells: the radio cells window.</summary>
    public static class LoadDataManager
    {
        public static void RequestAutostart() => AutostartWindow.Open(FormMonitor.FrmCells);
    }

    /// <summary>AutostartDeviceStatus: the device status window.</summary>
    public static class DeviceStatusManager
    {
        public static void RequestAutostart() => FormDeviceStatus.ShowOrActivate();
    }

    /// <summary>AutostartAlarmverwaltung: the alarm management (received alarms).</summary>
    public static class ReminderManager
    {
        public static void RequestAutostart() => AutostartWindow.Open(FormMonitor.FrmCallout);
    }

    /// <summary>AutostartSiren: the siren monitoring.</summary>
    public static class SirenManager
    {
        public static void RequestAutostart() => AutostartWindow.Open(FormMonitor.SirenControl);
    }
}
