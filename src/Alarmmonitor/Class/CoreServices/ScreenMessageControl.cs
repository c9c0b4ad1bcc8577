/*
 * Builds a black panel that lists every AlarmRecord whose time window contains the current moment.
 * Each record becomes a rounded gray card with a large topic above a smaller message, and the
 * progress bar is docked beneath the list. The list does not update by itself: each Renew call
 * clears it and rebuilds it from the records. A record therefore appears or disappears only on the
 * next Renew, and because it changes WPF elements, Renew belongs on the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlarmJobs;
using Alarmmonitor.Form.ScreensUI;

namespace Alarmmonitor.Class.CoreServices
{
    /// <summary>The messages tab: the messages (FormMessage) that are valid now, with topic and text.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class ScreenMessageControl : UserControl
    {
        private readonly StackPanel _messages = new();

        /// <summary>The progress bar of the rotation.</summary>
        public ScreenProgressBar ProgressBar { get; } = new();

        public ScreenMessageControl()
        {
            var panel = new DockPanel { Background = Brushes.Black };
            // The progress bar is added before the scroll viewer because a DockPanel by default
            // stretches its last child over the remaining space.
            DockPanel.SetDock(ProgressBar, Dock.Bottom);
            panel.Children.Add(ProgressBar);
            panel.Children.Add(new ScrollViewer { Content = _messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = panel;
        }

        public void Renew()
        {
            _messages.Children.Clear();
            DateTime now = DateTime.Now;
            // Both bounds are inclusive, so a record that ends exactly now is still shown.
            foreach (AlarmRecord record in AlarmRecord.Records.Where(r => r.StartTime <= now && r.EndTime >= now))
            {
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = record.Topic ?? string.Empty, FontSize = 36, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = record.Message ?? string.Empty, FontSize = 28, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
                _messages.Children.Add(new Border { Child = text, Background = MonitorColors.ModulGrayBrush, CornerRadius = new CornerRadius(8), Padding = new Thickness(16), Margin = new Thickness(8) });
            }
        }
    }
}
