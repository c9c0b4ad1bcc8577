/*
 * Window that passes ticker text to its Ticker control.
 */
using Alarmmonitor.Form.ScreensUI;
using System.Runtime.Versioning;
using System.Windows;

namespace Alarmmonitor.Form
{
    [SupportedOSPlatform("windows")]
    public partial class TickerWindow : Window
    {
        public TickerWindow()
        {
            InitializeComponent();
            // Closing only hides the window, so the same instance can be shown again.
            Closing += (s, e) => { e.Cancel = true; Hide(); };
        }
        public void SetData(string time, string type, string receiver, string message)
            => Ticker.SetData(time, type, receiver, message);
    }
}
