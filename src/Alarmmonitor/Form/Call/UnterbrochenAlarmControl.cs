using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alarmmonitor.Form.Call
{
    /// <summary>Overlay of the monitor view (hidden until shown) that marks an interrupted alarm.</summary>
    public class UnterbrochenAlarmControl : UserControl
    {
        public UnterbrochenAlarmControl()
        {
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 160, 20, 20)),
                Child = new TextBlock { Text = "Alarm unterbrochen", FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
        }
    }
}
