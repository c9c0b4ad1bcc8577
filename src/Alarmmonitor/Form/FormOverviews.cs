/*
 * Builds a fixed two-column grid of labelled indicators in the constructor, and after that changes
 * only their fill, text or value. Each public setter routes its UI change through OnUi. The
 * connection setters and SetProgressbars also hand the raw value to ConectionStatus or BatteryBar
 * on the calling thread, before the UI update. InitAfterStart works on the instance held in
 * FormMonitor.FrmOverview and does nothing while that is null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.UI;

namespace Alarmmonitor.Form
{
    /// <summary>
    /// Small overview window shown beside the monitor (HandleShown): server and pager connection,
    /// connected clients, alarms and battery of the pager modem, planned sends, and whether all
    /// subscribers may send status (statusIndicator). The setters may be called from any thread.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class FormOverviews : Window
    {
        /// <summary>
        /// Public so that code outside the window can colour it; InitAfterStart sets it green or
        /// red from Settings.AllAllowedToSendStatus. Every lamp starts gray until a state is first
        /// set.
        /// </summary>
        public readonly Ellipse statusIndicator = Lamp();
        private readonly Ellipse _serverLamp = Lamp();
        private readonly Ellipse _pagerLamp = Lamp();
        private readonly TextBlock _clients = new() { Text = "0" };
        private readonly TextBlock _preplan = new() { Text = "0" };
        /// <summary>
        /// Both bars run from 0 to 100, and WPF coerces a larger value to the maximum, so 130
        /// alarms show as a full bar.
        /// </summary>
        private readonly ProgressBar _alarms = new() { Height = 12, Maximum = 100 };
        private readonly ProgressBar _battery = new() { Height = 12, Maximum = 100 };

        public FormOverviews()
        {
            Title = "Übersicht";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(40, 40, 40));
            Foreground = Brushes.White;
            var grid = new Grid { Margin = new Thickness(10), MinWidth = 220 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Rows appear top to bottom in the order of these calls, because AddRow always takes
            // the next free row index.
            AddRow(grid, "Server", _serverLamp);
            AddRow(grid, "Pager", _pagerLamp);
            AddRow(grid, "Clients", _clients);
            AddRow(grid, "Alarme", _alarms);
            AddRow(grid, "Akku", _battery);
            AddRow(grid, "Geplante Sendungen", _preplan);
            AddRow(grid, "Status für alle", statusIndicator);
            Content = grid;
        }

        /// <summary>Puts the saved states on the overview once the monitor has started.</summary>
        public static void InitAfterStart()
        {
            FormOverviews? overview = FormMonitor.FrmOverview;
            if (overview == null) return;
            overview.OnUi(() => overview.statusIndicator.Fill = Settings.AllAllowedToSendStatus ? Brushes.LimeGreen : Brushes.Red);
            overview.UpdatePreplanBadge();
        }

        public void SetPagerConnectionState(bool isOpen)
        {
            ConectionStatus.SetPager(isOpen);
            OnUi(() => _pagerLamp.Fill = isOpen ? Brushes.LimeGreen : Brushes.Red);
        }

        public void SetServerConnectionState(bool connected)
        {
            ConectionStatus.SetServer(connected);
            OnUi(() => _serverLamp.Fill = connected ? Brushes.LimeGreen : Brushes.Red);
        }

        public void SetCountClients(int count) => OnUi(() => _clients.Text = count.ToString());

        /// <summary>Alarm count and battery level of the pager modem; -1 leaves a value as it is.</summary>
        public void SetProgressbars(int alarmCount, int batteryLevel)
        {
            // Any negative argument skips that value: SetProgressbars(7, -1) sets the alarm bar to
            // 7 and leaves both the battery bar and BatteryBar untouched.
            if (batteryLevel >= 0) BatteryBar.SetLevel(batteryLevel);
            OnUi(() =>
            {
                if (alarmCount >= 0) _alarms.Value = alarmCount;
                if (batteryLevel >= 0) _battery.Value = batteryLevel;
            });
        }

        /// <summary>Number of planned sends that are still waiting.</summary>
        public void UpdatePreplanBadge() => OnUi(() => _preplan.Text = PreplannedSend.All.Count.ToString());

        private void OnUi(Action action)
        {
            // On the UI thread the change runs at once. From any other thread BeginInvoke queues
            // it and returns immediately, so the caller does not wait for the control to change.
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.BeginInvoke(action);
        }

        private static void AddRow(Grid grid, string label, FrameworkElement value)
        {
            // The row count before adding is the zero-based index of the new row, so the third
            // call gets row 2.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock { Text = label, Margin = new Thickness(0, 3, 12, 3) };
            Grid.SetRow(text, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            value.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(text);
            grid.Children.Add(value);
        }

        private static Ellipse Lamp() => new() { Width = 12, Height = 12, Fill = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Left };
    }
}
