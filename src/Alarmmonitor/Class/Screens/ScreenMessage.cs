/*
 * Creates the message screen control on first use, places it in the main form's message tab and
 * registers its progress bar under that tab. Renew then has that control refresh itself.
 */
using System.Windows.Controls;
using Alarmmonitor.Class.CoreServices;
using Alarmmonitor.Class.Persistance;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;
using Localization;

namespace Alarmmonitor.Class.Screens
{
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class ScreenMessage
    {

        /// <summary>
        /// Read once, when the class is first used, so it stays null if no form existed at that
        /// moment.
        /// </summary>
        public static FormMonitor? MainForm = FormMonitor.GetThis();
        private static ScreenMessageControl _Control; // may be null

        public static void Renew()
        {
            EnsureScreenMessageControl();
            _Control.Renew();
        }

        private static void EnsureScreenMessageControl()
        {
            if (_Control != null)
                return;

            if (MainForm == null)
                return;

            _Control = new();

            MainForm.TabShell.MessageTab.Content = _Control;

            Screens.WpfBars[MainForm.TabShell.MessageTab] = _Control.ProgressBar;
        }
    }
}
