using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Alarmmonitor.Form.ScreensUI
{
    /// <summary>
    /// Message ticker: every logged message line (time, type, receiver, text), newest on top; keeps
    /// the last 500 lines.
    /// </summary>
    public class TickerControl : UserControl
    {
        public sealed record TickerLine(string Time, string Type, string Receiver, string Message);

        private const int MaxLines = 500;
        private readonly ObservableCollection<TickerLine> _lines = new();

        public TickerControl()
        {
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Zeit", DisplayMemberBinding = new Binding(nameof(TickerLine.Time)), Width = 140 });
            view.Columns.Add(new GridViewColumn { Header = "Typ", DisplayMemberBinding = new Binding(nameof(TickerLine.Type)), Width = 90 });
            view.Columns.Add(new GridViewColumn { Header = "Empfänger", DisplayMemberBinding = new Binding(nameof(TickerLine.Receiver)), Width = 140 });
            view.Columns.Add(new GridViewColumn { Header = "Meldung", DisplayMemberBinding = new Binding(nameof(TickerLine.Message)), Width = 600 });
            Content = new ListView { ItemsSource = _lines, View = view, Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), Foreground = Brushes.White };
        }

        public void SetData(string time, string type, string receiver, string message)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => SetData(time, type, receiver, message)); return; }
            _lines.Insert(0, new TickerLine(time, type, receiver, message));
            if (_lines.Count > MaxLines) _lines.RemoveAt(_lines.Count - 1);
        }
    }
}
