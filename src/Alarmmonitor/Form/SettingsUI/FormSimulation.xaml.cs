/*
 * Drives a test alarm: a window edits simulation settings, and a static starter raises a fake
 * alarm on the monitor, after which a timer feeds random unit responses. LoadSettings fills the
 * controls from Settings, and SaveSettings writes them back and persists the XML. CreateSimAlarm
 * reads only the saved Settings, so the test button saves first. State shared between
 * CreateSimAlarm and the timer lives in static fields: the pending unit list, a response counter
 * and the alarm ID. The timer it starts belongs to the window instance held by
 * FormMonitor.FrmSimulation.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form;
using Alarmmonitor.Form.Alarm;
using Alarmmonitor.Form.Styles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static Localization.StringTable;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormSimulation : Window
    {
        /// <summary>
        /// ISSIs of units that have not yet answered the current test alarm; CreateSimAlarm refills
        /// it and each timer response removes one entry.
        /// </summary>
        private static List<int> ActiveUnits = new List<int>();
        private static int AlarmResponses = 0;
        public static bool UseActionForTestAlarm = false;
        public static bool UseHouseAlarm = false;
        public static string SeverityLevelTestAlarm = null;
        public static string TestALARMText = null;
        public static bool TestALARM = false;
        public static int ID = 0;
        /// <summary>
        /// Captured once when the type is first used, whereas CreateSimAlarm calls
        /// FormMonitor.GetThis() again on every run.
        /// </summary>
        public static FormMonitor Monitor = FormMonitor.GetThis();
        private DispatcherTimer _timer;
        private readonly Random _random = new();

        public FormSimulation()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closing += OnClosing;

            _timer = new DispatcherTimer();
            // One simulated response per tick, so 120 responses take about 192 seconds.
            _timer.Interval = TimeSpan.FromMilliseconds(1600);
            _timer.Tick += Timer_Tick;
        }

        private void OnLoaded(object d, RoutedEventArgs e) => LoadSettings();

        private void LoadSettings()
        {
            // Severities
            SeverityComboBox.Items.Clear();
            foreach (var s in Alarmmonitor.Class.Alarm.Severity.All)
                SeverityComboBox.Items.Add($"{s.ID}{GetCachedString268()}{s.Name}");

            // Gruppen
            GroupListBox.Items.Clear();
            // Group names are stored as one '#'-separated string; empty entries are dropped, and
            // the hash set makes each list item's check lookup a direct match.
            var checkedGroups = (Settings.SimulationAlarmedUnits ?? GetCachedString20()).Split('#', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            foreach (var sg in SubGroups.SubGroupsList)
                GroupListBox.Items.Add(new SimulationGroupItem { Name = sg._NameSubGroup, IsChecked = checkedGroups.Contains(sg._NameSubGroup) });

            // Checkboxen
            UseActionCheckBox.IsChecked = Settings.SimulationUseStatus;
            UseHouseAlarmCheckBox.IsChecked = Settings.SimulationUseHousealarm;
            SimulateResponseCheckBox.IsChecked = Settings.SimulateResponse;

            // Text + Severity
            AlarmTextBox.Text = string.Join(Environment.NewLine, (Settings.SimulationLastAlarmText ?? GetCachedString20()).Split(TextAt1139()));
            // A stored value below zero, such as -1 for no selection, is clamped to the first
            // severity.
            SeverityComboBox.SelectedIndex = Math.Max(0, Settings.SimulationLastSeverity);

            UpdateSummary();
            UpdatePreplanningButton();
        }

        // ── Speichern ──────────────────────────────────────────

        private void SaveSettings()
        {
            Settings.SimulationUseStatus = UseActionCheckBox.IsChecked ?? false;
            Settings.SimulationUseHousealarm = UseHouseAlarmCheckBox.IsChecked ?? false;
            Settings.SimulateResponse = SimulateResponseCheckBox.IsChecked ?? false;
            // A null text is saved as GetCachedString20() rather than null.
            Settings.SimulationLastAlarmText = (AlarmTextBox.Text ?? GetCachedString20()).Replace(Environment.NewLine, TextAt1139());
            Settings.SimulationLastSeverity = Math.Max(0, SeverityComboBox.SelectedIndex);

            // Each checked group name is appended followed by the FF() separator, in list order.
            var checkedGroups = GetCachedString20();
            foreach (SimulationGroupItem item in GroupListBox.Items)
                if (item.IsChecked) checkedGroups += item.Name + FF();
            Settings.SimulationAlarmedUnits = checkedGroups;

            Settings.SaveXML();
        }

        private void SaveButton_Click(object d, RoutedEventArgs e) => SaveSettings();

        private async void TestAlarmButton_Click(object d, RoutedEventArgs e)
        {
            // CreateSimAlarm and the remote packet both read Settings, so the current UI values
            // must be saved before either runs.
            SaveSettings();
            if (RemoteEditContext.IsActive)
            {
                string str = RemoteCommandRunner.PackeSimulation(
                    Settings.SimulationLastAlarmText, Settings.SimulationLastSeverity,
                    Settings.SimulationUseStatus, Settings.SimulationUseHousealarm,
                    Settings.SimulationAlarmedUnits);
                // When a remote edit is active, the alarm is raised on the target instead of
                // locally, and its reply is shown to the user.
                string response = await RemoteEditContext.ExecuteAtTarget(BDF() + str);
                DarkMessageBox.Show(response, aiE(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, null);
            }
            else
                FormSimulation.CreateSimAlarm();
        }

        // ── Simulation starten ─────────────────────────────────

        public static void CreateSimAlarm()
        {
            FormMonitor? instance = FormMonitor.GetThis();
            // Clearing the units and resetting the counter before the new alarm stops responses
            // from a previous run from counting toward this one.
            ActiveUnits.Clear();
            instance?.ResetAlert(TextAt1140());
            AlarmResponses = 0;
            TestALARM = true;
            UseActionForTestAlarm = Settings.SimulationUseStatus;
            UseHouseAlarm = Settings.SimulationUseHousealarm;

            string text = string.Join(Environment.NewLine, (Settings.SimulationLastAlarmText ?? GetCachedString20()).Split(TextAt1139()));
            string severity = Settings.SimulationLastSeverity.ToString();

            var rnd = new Random();
            // The random ID becomes the incident number and is later passed with every simulated
            // response so they match this alarm.
            ID = rnd.Next(0, 255);
            // The position is uniform within a fixed box; for example, NextDouble() = 0.5 gives
            // latitude 50.65.
            double lat = 50.45 + rnd.NextDouble() * (50.85 - 50.45);
            double lon = 8.15 + rnd.NextDouble() * (8.70 - 8.15);

            var fullAlarmData = new Alarmmonitor.Class.Alarm.FullAlarmData
            {
                Einsatznummer = ID.ToString(),
                Sender = TextAt1141(),
                Stichwort = text,
                DateTimeAlarm = DateTime.Now,
                Severity = Alarmmonitor.Class.Alarm.Severity.GetSeverity(severity),
                SoSi = Alarmmonitor.Class.Alarm.Severity.GetSeverity(severity).Sosi,
                Latitude = lat,
                Longitude = lon
            };
            instance?.GenerateMonitorAlarm(fullAlarmData);

            // Only subscribers shown on the monitor can produce simulated responses.
            foreach (var sub in Subscriber.SubscriberList)
                if (sub._ShowOnMonitor) ActiveUnits.Add(sub._Issi);

            string[] checkedGroups = (Settings.SimulationAlarmedUnits ?? GetCachedString20()).Split('#', StringSplitOptions.RemoveEmptyEntries);
            instance?.SyncAlarmedSubs(checkedGroups);
            // Marks matching groups as alarmed; groups not in the list are left as they are.
            foreach (string groupName in checkedGroups)
                foreach (var sg in SubGroups.SubGroupsList)
                    if (sg._NameSubGroup == groupName) sg._IsAlarmed = true;

            // Starts the timer on the UI thread, since DispatcherTimer is bound to its dispatcher
            // and CreateSimAlarm may be called from elsewhere.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (FormMonitor.FrmSimulation._timer != null)
                    FormMonitor.FrmSimulation._timer.Start();
            });
        }

        // ── Simulations-Antworten ──────────────────────────────

        private void Timer_Tick(object sender, EventArgs d)
        {
            // Responses are produced only while an alarm is active, it is a test alarm, and
            // response simulation is enabled; otherwise the tick counts nothing.
            if (FormMonitor.AlarmIsActive && TestALARM && Settings.SimulateResponse)
            {
                AlarmResponses++;
                if (ActiveUnits.Count > 0)
                {
                    // Each response picks a random pending unit; removing it afterwards means each
                    // unit answers at most once per alarm.
                    int index = _random.Next(ActiveUnits.Count);
                    // The upper bound is exclusive, so the code is one of 7999, 8000 or 8001.
                    string str1 = _random.Next(7999, 8002).ToString();
                    int num = ActiveUnits[index];
                    bool flag = false;
                    if (Settings.UseDeAlarm)
                        flag = _random.Next(0, 2) == 1;
                    Monitor?.ChangeResponse(num, str1, ID.ToString(), flag, null, GetCachedString20());
                    ActiveUnits.RemoveAt(index);
                }
            }
            // The timer stops only once 120 counted ticks have passed, even after all units have
            // answered.
            if (AlarmResponses >= 120)
                _timer.Stop();
        }

        private void AlarmTextBox_TextChanged(object d, TextChangedEventArgs e)
        {
            // An empty or whitespace-only text disables the test button.
            TestAlarmButton.IsEnabled = !string.IsNullOrWhiteSpace(AlarmTextBox.Text);
            TestALARMText = AlarmTextBox.Text;
        }

        private void SeverityComboBox_SelectionChanged(object d, SelectionChangedEventArgs e)
        {
            SeverityLevelTestAlarm = Convert.ToString(SeverityComboBox.SelectedIndex);
        }

        private void UseActionCheckBox_Changed(object d, RoutedEventArgs e) => UseActionForTestAlarm = UseActionCheckBox.IsChecked ?? false;
        private void UseHouseAlarmCheckBox_Changed(object d, RoutedEventArgs e) => UseHouseAlarm = UseHouseAlarmCheckBox.IsChecked ?? false;
        private void GroupCheckBox_Changed(object d, RoutedEventArgs e) => UpdateSummary();

        private void UpdateSummary()
        {
            int count = 0;
            foreach (SimulationGroupItem item in GroupListBox.Items)
                if (item.IsChecked) count++;
            // For example, 2 of 5 groups checked shows 2 between TextAt1142() and
            // GetCachedString160(), followed by 5.
            SummaryTextBlock.Text = $"{TextAt1142()}{count}{GetCachedString160()}{GroupListBox.Items.Count}{GetCachedString126()}";
        }

        private void PreplanningButton_Click(object d, RoutedEventArgs e)
        {
            var pp = new Alarmmonitor.Form.Alarm.FormPreplanning(true) { Owner = this };
            // The preplanning date is stored and saved only when the dialog returns true; the
            // button label is refreshed either way.
            if (pp.ShowDialog() == true)
            {
                Settings.SimulationVorplanungDatum = pp.Preplanning;
                Settings.SaveXML();
            }
            UpdatePreplanningButton();
        }

        private void UpdatePreplanningButton()
        {
            // DateTime.MinValue marks no preplanning date, in which case the label shows
            // TextAt1144() instead of a date.
            if (Settings.SimulationVorplanungDatum != DateTime.MinValue)
                PreplanningButton.Content = $"{TextAt1143()}{Settings.SimulationVorplanungDatum?.ToString(fH())}";
            else
                PreplanningButton.Content = TextAt1144();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs d)
        {
            SaveSettings();
            // Cancelling the close and hiding instead keeps the instance alive, so
            // FormMonitor.FrmSimulation and its timer remain usable.
            d.Cancel = true;
            Hide();
        }
    }

    /// <summary>
    /// Binding item for the group list, holding a subgroup name and whether it is selected for the
    /// test alarm.
    /// </summary>
    public class SimulationGroupItem
    {
        public string Name { get; set; } = null;
        public bool IsChecked { get; set; }
    }
}
