using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Alarmmonitor.Form.ScreensUI
{
    /// <summary>
    /// Background LED of the monitor header: orange while work waits in the thread pool, green
    /// when all background work is done; the tooltip shows the numbers.
    /// </summary>
    public class BackgroundThreadIndicatorControl : UserControl
    {
        private readonly Ellipse _led = new() { Fill = Brushes.LimeGreen };
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

        public BackgroundThreadIndicatorControl()
        {
            Content = _led;
            _timer.Tick += (_, _) =>
            {
                long pending = ThreadPool.PendingWorkItemCount;
                _led.Fill = pending > 0 ? Brushes.Orange : Brushes.LimeGreen;
                ToolTip = "Hintergrundarbeiten: " + ThreadPool.ThreadCount + " Threads, " + pending + " wartend";
            };
            Loaded += (_, _) => _timer.Start();
            Unloaded += (_, _) => _timer.Stop();
        }
    }
}
