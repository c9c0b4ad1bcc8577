/*
 * A window listing every siren subscriber with the last status text it sent and the time it
 * arrived. Rows live in an observable collection bound to a ListView, seeded from the subscriber
 * list at construction and updated from FormMonitor.OnSirenStatusReceived. Row setters raise
 * PropertyChanged, so updated cells refresh in place without rebuilding the list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;

namespace Alarmmonitor.Class.TMO
{
    /// <summary>
    /// Siren monitoring: every subscriber marked as siren with the last status message it sent
    /// (FormMonitor.OnSirenStatusReceived) and when.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class SirenControl : Window
    {
        /// <summary>
        /// A siren shows "-" as its status until its first message arrives.
        /// </summary>
        public sealed class SirenRow : INotifyPropertyChanged
        {
            private string _status = "-";
            private string _time = "";
            public int Issi { get; init; }
            public string Name { get; init; } = "";
            public string Status { get => _status; set { _status = value; Changed(nameof(Status)); } }
            public string Time { get => _time; set { _time = value; Changed(nameof(Time)); } }
            public event PropertyChangedEventHandler? PropertyChanged;
            private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private readonly ObservableCollection<SirenRow> _rows = new();

        public SirenControl()
        {
            Title = "Sirenenüberwachung";
            Width = 640;
            Height = 420;
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "ISSI", DisplayMemberBinding = new Binding(nameof(SirenRow.Issi)), Width = 90 });
            view.Columns.Add(new GridViewColumn { Header = "Sirene", DisplayMemberBinding = new Binding(nameof(SirenRow.Name)), Width = 180 });
            view.Columns.Add(new GridViewColumn { Header = "Status", DisplayMemberBinding = new Binding(nameof(SirenRow.Status)), Width = 220 });
            view.Columns.Add(new GridViewColumn { Header = "Zeit", DisplayMemberBinding = new Binding(nameof(SirenRow.Time)), Width = 130 });
            Content = new ListView { ItemsSource = _rows, View = view, Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), Foreground = Brushes.White };
            // Only subscribers marked as siren at this moment are listed; others appear when their
            // first status arrives.
            foreach (Subscriber siren in Subscriber.SubscriberList.Where(s => s.IstSirene))
                _rows.Add(new SirenRow { Issi = siren._Issi, Name = siren._Name });
            FormMonitor.OnSirenStatusReceived += OnStatus;
            // The monitor keeps one instance (FormMonitor.SirenControl); closing only hides it.
            Closing += (_, e) => { if (Application.Current?.MainWindow?.IsLoaded == true) { e.Cancel = true; Hide(); } };
        }

        private void OnStatus(Subscriber siren, string text)
        {
            // The event may fire on another thread; the collection bound to the ListView must be
            // changed on the UI thread, so the call is re-queued there.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnStatus(siren, text)); return; }
            // Rows are matched by ISSI; an ISSI without a row gets a new one.
            SirenRow? row = _rows.FirstOrDefault(r => r.Issi == siren._Issi);
            if (row == null) _rows.Add(row = new SirenRow { Issi = siren._Issi, Name = siren._Name });
            row.Status = text;
            // Local time of arrival, day.month.year with 24-hour time.
            row.Time = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
        }
    }
}
