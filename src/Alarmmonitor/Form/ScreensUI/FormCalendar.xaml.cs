using System.Collections.ObjectModel;
using System.Windows;
using Alarmmonitor.Class.Screens;

namespace Alarmmonitor.Form
{
    /// <summary>
    /// The calendar entries of the calendar screen: add, change and delete entries (an alarm
    /// tag in the description fires its alarm action at the entry's time). Saving writes the
    /// calendar file and reloads the screen and its triggers.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormCalendar : Window
    {
        private readonly ObservableCollection<ScreenCalendar> _events = new();

        public FormCalendar()
        {
            InitializeComponent();
            EventsGrid.ItemsSource = _events;
            IsVisibleChanged += (_, _) => { if (IsVisible) Load(); };
            Closing += (_, e) => { e.Cancel = true; Hide(); };
            NewButton.Click += (_, _) => _events.Add(new ScreenCalendar { DateEvent = DateTime.Today });
            DeleteButton.Click += (_, _) => { if (EventsGrid.SelectedItem is ScreenCalendar ev) _events.Remove(ev); };
            SaveButton.Click += (_, _) => Save();
        }

        private void Load()
        {
            _events.Clear();
            foreach (ScreenCalendar ev in ScreenCalendar.exercise_List.OrderBy(e => e.DateEvent)) _events.Add(ev);
        }

        private void Save()
        {
            EventsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            ScreenCalendar.exercise_List = _events.ToList();
            ScreenCalendar.WriteCsv();
            Load();
        }
    }
}
