using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;

namespace Alarmmonitor.Class.Screens
{
    /// <summary>The water-level tab: the gauges with their latest reading, trend and chart.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ScreensPegel
    {
        private static ScreenPegelControl? _control;

        public static void Init()
        {
            FormMonitor? frm = FormMonitor.GetThis();
            if (frm == null || _control != null) return;
            _control = new ScreenPegelControl();
            frm.TabShell.tpMaps.Content = _control;
            Screens.WpfBars[frm.TabShell.tpMaps] = _control.ProgressIndicator;
            _control.Renew();
        }

        /// <summary>Shows the current readings; may be called from any thread.</summary>
        public static void Renew() => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _control?.Renew());
    }
}
