using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Alarmmonitor.Class;

namespace Alarmmonitor.Form.ScreensUI
{
    /// <summary>The info tab: two texts and a picture (FormScreens sets them).</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class TpInfosControl : UserControl
    {
        private readonly TextBlock _text1 = new() { FontSize = 48, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        private readonly TextBlock _text2 = new() { FontSize = 32, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        private readonly TextBlock _time = new() { FontSize = 40, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        private readonly Image _image = new() { Stretch = Stretch.Uniform, Margin = new Thickness(16) };

        /// <summary>The progress bar of the rotation.</summary>
        public ScreenProgressBar TimerBarOuterBorder { get; } = new();

        public TpInfosControl()
        {
            var panel = new DockPanel { Background = MonitorColors.BackGroundGrayBrush };
            DockPanel.SetDock(_time, Dock.Top);
            DockPanel.SetDock(_text1, Dock.Top);
            DockPanel.SetDock(TimerBarOuterBorder, Dock.Bottom);
            DockPanel.SetDock(_text2, Dock.Bottom);
            panel.Children.Add(_time);
            panel.Children.Add(_text1);
            panel.Children.Add(TimerBarOuterBorder);
            panel.Children.Add(_text2);
            panel.Children.Add(_image);
            Content = panel;
        }

        public void SetTexts(string text1, string text2)
        {
            _text1.Text = text1;
            _text2.Text = text2;
        }

        public void SetTime(string time) => _time.Text = time;

        public void SetImage(string path)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(Path.GetFullPath(path));
                bitmap.EndInit();
                _image.Source = bitmap;
            }
            catch (Exception ex)
            {
                Log.AddLine("TpInfosControl: " + ex.Message, Log.Mode.most);
            }
        }
    }
}
