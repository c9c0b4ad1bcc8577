using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alarmmonitor.Form.Styles
{
    /// <summary>
    /// Attached busy flag of a button (set by ButtonBusy): while busy the button shows the wait
    /// cursor and its content is dimmed.
    /// </summary>
    public static class ButtonSpinner
    {
        public static readonly DependencyProperty BusyProperty = DependencyProperty.RegisterAttached(
            "Busy", typeof(bool), typeof(ButtonSpinner), new PropertyMetadata(false, OnBusyChanged));

        public static bool GetBusy(Button button) => (bool)button.GetValue(BusyProperty);

        public static void SetBusy(Button button, bool busy) => button.SetValue(BusyProperty, busy);

        private static void OnBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Button button) return;
            bool busy = (bool)e.NewValue;
            button.Cursor = busy ? Cursors.Wait : null;
            button.ForceCursor = busy;
            button.Opacity = busy ? 0.6 : 1.0;
        }
    }
}
