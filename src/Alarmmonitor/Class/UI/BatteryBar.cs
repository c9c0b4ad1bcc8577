/*
 * Shows one shared battery percentage in every loaded bar. SetLevel stores the value in a static
 * field and raises a static event. Each bar listens only while it is loaded and redraws from the
 * shared value, so a bar loaded later still shows the last reported level.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alarmmonitor.Class.UI
{
    /// <summary>
    /// Battery level of the pager modem in the footer of the monitor view; the modem reports it
    /// (PagerRxProcessor → FormOverviews.SetProgressbars → <see cref="SetLevel"/>).
    /// </summary>
    public class BatteryBar : Grid
    {
        private static int _level = -1;
        private static event Action? LevelChanged;

        private readonly ProgressBar _bar = new() { Width = 120, Height = 14, Minimum = 0, Maximum = 100 };
        private readonly TextBlock _text = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 10, Foreground = Brushes.Black };

        public BatteryBar()
        {
            Children.Add(_bar);
            Children.Add(_text);
            Loaded += (_, _) => { LevelChanged += Update; Update(); };
            Unloaded += (_, _) => LevelChanged -= Update;
        }

        public static void SetLevel(int percent) { _level = percent; LevelChanged?.Invoke(); }

        private void Update()
        {
            // SetLevel may be called off the UI thread, so the redraw is re-queued on the bar's
            // dispatcher. A level of -1 (unknown) shows an empty red bar and "Akku -". A level of
            // 35 shows an orange bar and "Akku 35 %".
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(Update); return; }
            _bar.Value = Math.Max(0, _level);
            _bar.Foreground = _level < 20 ? Brushes.Red : _level < 50 ? Brushes.Orange : Brushes.LimeGreen;
            _text.Text = _level < 0 ? "Akku -" : "Akku " + _level + " %";
        }
    }
}
