/*
 * Shows the change history of one alarm, newest entry first, and keeps it current while the window
 * is open. The constructor fills the list, starts a file watcher on the alarm's history file, and
 * then marks the alarm as seen in the repository and in the callout window. Watcher events are
 * throttled to one per 500 ms and schedule a reload on the window's dispatcher after a 100 ms
 * wait. Closing the window stops and disposes the watcher.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Alarmmonitor.Class.Alarm;
using static Alarmmonitor.Class.Settings;
using Alarmmonitor.Form.Styles;
using AlarmNotifications;

namespace Alarmmonitor.Form.Alarm
{
    public partial class FormAlarmHistory : Window
    {
        /// <summary>
        /// Created in StartWatching and released in OnClosed; stays null when the history path
        /// yields no usable directory or file name.
        /// </summary>
        private FileSystemWatcher? m_Watcher;
        /// <summary>
        /// Time of the last watcher event that led to a reload; MinValue lets the first event
        /// through.
        /// </summary>
        private DateTime m_LastNotify;
        private readonly Guid m_AlarmId;

        public FormAlarmHistory(Guid alarmId)
        {
            m_LastNotify = DateTime.MinValue;

            InitializeComponent();
            m_AlarmId = alarmId;
            // The list is filled once before watching starts, so the window shows data without
            // waiting for a file change.
            RefreshData();
            StartWatching();

            // Opening the history counts as seeing the alarm: both flags are cleared and stored,
            // and the callout window redraws it on its own dispatcher, with Invoke blocking until
            // that redraw is done.
            var alarm = AlarmRepository.Alarms.FirstOrDefault(entry => entry.AlarmId == alarmId);
            if (alarm != null)
            {
                alarm.IsNew = false;
                alarm.IsUpdate = false;
                AlarmRepository.AddOrUpdate(alarm);
                FormMonitor.FrmCallout?.Dispatcher.Invoke(() =>
                {
                    FormMonitor.FrmCallout.UpdateSingle(alarm);
                });
            }
        }

        private void RefreshData()
        {
            try
            {

                FullAlarmData? alarm = AlarmRepository.Alarms.FirstOrDefault(entry => entry.AlarmId == m_AlarmId);

                // Falls back to the raw GUID when the alarm is no longer in the repository.
                headerText.Text = alarm == null
                    ? $"Historie: Einsatz {m_AlarmId}"
                    : "Historie: Einsatznummer " + alarm.Einsatznummer;

                List<AlarmHistoryEntry> history = AlarmHistoryStore.LoadHistory(m_AlarmId);
                // An empty history is shown as one placeholder row stamped with the current time,
                // not as an empty list.
                if (history.Count == 0)
                {
                    historyList.ItemsSource = new List<AlarmHistoryEntry>
                    {
                        new()
                        {
                            Timestamp = DateTime.Now,
                            Changes = new List<string> { "Keine Einträge gefunden" }
                        }
                    };
                }
                else
                {
                    historyList.ItemsSource = history
                        .OrderByDescending(entry => entry.Timestamp)
                        .ToList();
                }
            }
            catch (Exception ex) { DarkMessageBox.Show("Fehler im " + ex.Message, global::Localization.StringTable.GetCachedString26(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, null); }
        }

        private void StartWatching()
        {
            string path = AlarmHistoryStore.GetHistoryPath(m_AlarmId);
            string? directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);

            // Without both parts no watcher can be built, so the window just shows the initial
            // load.
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
                return;

            // FileSystemWatcher needs an existing directory; CreateDirectory does nothing if it is
            // already there.
            Directory.CreateDirectory(directory);

            // The filter is the exact file name, so writes to other files in the same directory
            // raise no events.
            m_Watcher = new FileSystemWatcher(directory, fileName)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime
            };

            // Created is handled as well, so a history file that first appears while the window is
            // open gets loaded.
            m_Watcher.Changed += OnRVChanged;
            m_Watcher.Created += OnRVChanged;

            m_Watcher.EnableRaisingEvents = true;
        }

        private void OnRVChanged(object sender, FileSystemEventArgs e)
        {
            // A single write can raise several events, so any event within 500 ms of the last
            // accepted one is dropped; events at 0, 120 and 610 ms reload twice.
            if ((DateTime.Now - m_LastNotify).TotalMilliseconds < 500)
                return;

            m_LastNotify = DateTime.Now;

            // 100 ms auf Dispatcher delay:
            Dispatcher.InvokeAsync(async () =>
            {
                // Watcher events arrive off the UI thread, so the reload runs through the
                // dispatcher, and the short wait gives the writer time to finish before the file
                // is read.
                await Task.Delay(100);
                // aktuellste Version lesen
                RefreshData();
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // Raising is turned off before disposing, and the field is cleared so a second close
            // does nothing.
            if (m_Watcher != null)
            {
                m_Watcher.EnableRaisingEvents = false;
                m_Watcher.Dispose();
                m_Watcher = null;
            }
        }
    }
}
