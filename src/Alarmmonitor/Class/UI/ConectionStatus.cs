using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Alarmmonitor.Class.UI
{
    /// <summary>
    /// Lamps for the pager modem and the server connection in the footer of the monitor view. The
    /// overview window (FormOverviews) reports the states through <see cref="SetPager"/> and <see cref="SetServer"/>.
    /// </summary>
    public class ConectionStatus : StackPanel
    {
        private static bool? _pager, _server;
        private static event Action? StateChanged;

        private readonly Ellipse _pagerLamp = Lamp();
        private readonly Ellipse _serverLamp = Lamp();

        public ConectionStatus()
        {
            Orientation = Orientation.Horizontal;
            VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Documents.TextElement.SetForeground(this, Brushes.LightGray);
            Children.Add(new TextBlock { Text = "Pager", VerticalAlignment = VerticalAlignment.Center });
            Children.Add(_pagerLamp);
            Children.Add(new TextBlock { Text = "Server", VerticalAlignment = VerticalAlignment.Center });
            Children.Add(_serverLamp);
            Loaded += (_, _) => { StateChanged += Update; Update(); };
            Unloaded += (_, _) => StateChanged -= Update;
        }

        public static void SetPager(bool open) { _pager = open; StateChanged?.Invoke(); }

        public static void SetServer(bool connected) { _server = connected; StateChanged?.Invoke(); }

        private void Update()
        {
            _pagerLamp.Fill = Fill(_pager);
            _serverLamp.Fill = Fill(_server);
        }

        // Grey while unknown, green when connected, red when not.
        private static Brush Fill(bool? state) => state == null ? Brushes.Gray : state.Value ? Brushes.LimeGreen : Brushes.Red;

        private static Ellipse Lamp() => new Ellipse { Width = 11, Height = 11, Margin = new Thickness(5, 0, 12, 0), Fill = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
    }
}
