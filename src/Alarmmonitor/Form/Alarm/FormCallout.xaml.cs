/*
 * Shows a window that lists alarms from AlarmRepository, filtered by a time window and by
 * subgroup, and sorted newest first. The list lives in static collections that RenewData clears
 * and refills. The constructor restores the saved window position and size, fills the subgroup
 * combo box, restores the checkbox settings and builds the online group keys before the first
 * RenewData, because the filter reads all of them. Every change to the repository collection
 * queues another full refresh. The buttons act on the selected alarm: they generate reports, send
 * it to Fireboard, open the view, history, map or email dialogs, or delete it, and MarkOpenedIfNew
 * clears its new/update flags first.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Alarm;
using Alarmmonitor.Form.Styles;
using System.Threading.Tasks;
using System.Linq;
using AlarmJobs;
using AlarmNotifications;

namespace Alarmmonitor.Form.Alarm
{
    /// <summary>
    /// Interaktionslogik für FormCallout.xaml
    /// </summary>
    public partial class FormCallout : Window
    {
        // === Globals ===
        public static FormCallout frm = null;
        /// <summary>
        /// Set to the current time each time the window is activated. It is static, so it is kept
        /// across window instances.
        /// </summary>
        public static DateTime LastReadTime = DateTime.MinValue;
        /// <summary>
        /// Bound as ItemsSource of AlarmList. RenewData clears and refills this same instance, so
        /// the binding stays valid. It is static and shared by every FormCallout.
        /// </summary>
        public static ObservableCollection<FullAlarmData> atfsList = new();
        public static ObservableCollection<CallOut> callOutViewList = new();
        /// <summary>
        /// Pairs of GSSI and subgroup with a leading '&amp;' removed, where a null subgroup becomes
        /// "". An alarm is listed only if one of its (Gssi, Sub) pairs is in this set.
        /// </summary>
        private static HashSet<(int Gssi, string SubNorm)> onlineGroupKeys = new();

        public FormCallout()
        {
            InitializeComponent();
            // I platzieren von Fenstern

            WindowPlacement.Apply(this, Settings.LocationAlarmverwaltung);

            // Fenstergröße auf die gespeicherten Werte setzen (wenn vorhanden)
            if (!string.IsNullOrWhiteSpace(Settings.SizeAlarmverwaltung))
            {
                // The size is stored as "width,height", e.g. "800,600" gives 800 x 600. Anything
                // that does not split into exactly two parsable numbers keeps the size from the
                // XAML.
                var parts = Settings.SizeAlarmverwaltung.Split(',');
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], out double width) &&
                    double.TryParse(parts[1], out double height))
                {
                    this.Width = width;
                    this.Height = height;
                }
            }

            //Setze Datacontext
            this.DataContext = this;

            // The static reference points to the most recently constructed window.
            frm = this;

            AlarmList.ItemsSource = atfsList;
            
            // p.On/Off subgroups initialisieren
            InitComboBox();

            //Text Hours
            TimeTextBox.Text = Settings.TimeShowAlarm;
            //Aktiviere Checkbox
            ShowAllAlarmsCheckBox.IsChecked = Settings.ShowAllAlarms;
            // Aktiviere Checkbox p.On/Off
            ShowAllSubsCheckBox.IsChecked = Settings.ShowAllSubs;
            // p.On/Off subgroups list
            onlineGroupKeys = SubGroups.SubGroupsList
                .Select(g => (g._GSSI, (g._SubGroup ?? "").TrimStart('&')))
                .ToHashSet();

            //Lade Daten von der Datenbank zuerst mit ShowAll oder jetzigem Datum
            callOutViewList.Clear();
            // This must run after onlineGroupKeys, the checkboxes and TimeTextBox are set, since
            // the filter reads them.
            RenewData();

            AlarmRepository.Alarms.CollectionChanged += OnAlarmsChanged;
            // Detaching on close stops the static repository from holding on to and refreshing a
            // closed window.
            this.Closed += (_, __) => AlarmRepository.Alarms.CollectionChanged -= OnAlarmsChanged;
        }

        private void OnAlarmsChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // CollectionChanged may be raised off the UI thread. BeginInvoke queues the rebuild on
            // the dispatcher, and each change queues one complete RenewData.
            Dispatcher.BeginInvoke(new Action(RenewData));
        }


        // Fenster fokussieren = gesehen
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            LastReadTime = DateTime.Now;
        }

        // COMBOBOX ==============================================================

        // p.On/Off subgroups List<string> init
        private void InitComboBox()
        {
            // The combo box holds display names only, so GSSI/subgroup pairs that share a name
            // collapse into one entry.
            SubGroupComboBox.ItemsSource = SubGroups.SubGroupsList
                .Select(g => g._NameSubGroup)
                .Distinct()
                .ToList();

            // The stored selection is reused only if that name is still offered. Otherwise the
            // first name is selected.
            if (((System.Windows.Data.CollectionView)SubGroupComboBox.Items).Contains(Settings.ShowAlarmSubAdress)) SubGroupComboBox.SelectedItem = Settings.ShowAlarmSubAdress;
            else SubGroupComboBox.SelectedIndex = 0;
        }

        // === Load & refresh ===
        public void RenewData()
        {
            // 1) remember current selection (by AlarmId)
            var selected = AlarmList.SelectedItem as FullAlarmData;

            // 2) read + filter + sort
            var list = AlarmRepository.Alarms.ToList();

            // The hour window applies only while this checkbox is checked. When it is unchecked,
            // every stored alarm passes this step.
            if (ShowAllAlarmsCheckBox.IsChecked == true)
            {
                // Example: "24" at 12:00 keeps alarms from 12:00 the previous day onward.
                // Unparsable text leaves hours at 0, so only alarms at or after the current moment
                // pass.
                int.TryParse(TimeTextBox.Text, out int hours);
                var since = DateTime.Now.AddHours(-hours);
                list = list.Where(a => a.DateTimeAlarm >= since).ToList();
            }

            // The subscriber filter runs after the time filter, then the list is sorted newest
            // first, matching UpdateSingle's insert at index 0.
            list = list
                .Where(a => IsRelevantForSubscriber(a, SelectedSubadress, ShowAllSubsCheckBox.IsChecked.GetValueOrDefault()))
                .OrderByDescending(a => a.DateTimeAlarm)
                .ToList();

            // 3) rebuild source
            atfsList.Clear();
            foreach (var a in list)
            {
                atfsList.Add(a);
            }

            // 4) restore selection by AlarmId
            if (selected != null)
            {
                // Items may be new object instances after the rebuild, so the selection is matched
                // by AlarmId rather than by reference.
                var again = atfsList.FirstOrDefault(a => a.AlarmId == selected.AlarmId);
                if (again != null)
                {
                    AlarmList.SelectedItem = again;
                }
            }
        }

        /// <summary> Update Einsatzdaten in collection </summary>
        public void UpdateSingle(FullAlarmData newItem)
        {
            // The index is kept with each item so a match can be replaced in place. This
            // replacement and the insert skip the time and subgroup filters.
            var existing = atfsList
                .Select((a, i) => new { a, i })
                .FirstOrDefault(x => x.a.AlarmId == newItem.AlarmId);

            if (existing != null)
                atfsList[existing.i] = newItem;
            else
                atfsList.Insert(0, newItem);
        }

        private void AbortedAlarmsClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked row element carries its alarm as DataContext.
            if (sender is FrameworkElement element &&
                element.DataContext is FullAlarmData alarmData)
            {
                // Doppelte Gssi entfernen
                var uniqueSubAddressList = alarmData.SubAdressList
                .SelectMany(sa => {
                    // Entries without a subgroup are resolved through the subscriber name of the
                    // GSSI. A blank name, or one equal to the bare number, is dropped.
                    if (string.IsNullOrWhiteSpace(sa.Sub))
                    {
                        var unknownName = Subscriber.GetNameFromIssi(sa.Gssi);
                        return string.IsNullOrWhiteSpace(unknownName) || unknownName == sa.Gssi.ToString() ? Array.Empty<string>(): new[] { unknownName };
                    }
                    // Entries with a subgroup match on GSSI and on the subgroup compared
                    // case-insensitively, with the leading '&' of the configured value ignored.
                    return SubGroups.SubGroupsList
                        .Where(g => g._GSSI == sa.Gssi &&
                            string.Equals(sa.Sub, g._SubGroup.TrimStart('&'), StringComparison.OrdinalIgnoreCase))
                        .Select(g => g._NameSubGroup);
                })
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct()
                .ToList();

                // The popup appears only for two or more distinct names, the same case in which
                // GetDisplaySubText returns its collective text.
                if (uniqueSubAddressList.Count > 1)
                {
                    DarkMessageBox.Show(
                    string.Join(Environment.NewLine, uniqueSubAddressList),
                    Localization.txt("FormCallout.AllCalls"),
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Info);
                }
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree. It returns the object itself if it is a
        /// ScrollViewer, or else the first one found among its descendants, or null.
        /// </summary>
        private ScrollViewer GetScrollViewer(DependencyObject depObj)
        {
            if (depObj is ScrollViewer)
                return (ScrollViewer)depObj;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                var scrollViewer = GetScrollViewer(child);
                if (scrollViewer != null)
                    return scrollViewer;
            }
            return null;
        }

        private FullAlarmData SelectedAlarmFromUi()
            => AlarmList.SelectedItem as FullAlarmData;

        // Stunden erhöhen
        private void IncreaseHours_Click(object sender, RoutedEventArgs e)
        {
            // There is no upper bound. Text that is not a number is left unchanged.
            if (int.TryParse(TimeTextBox.Text, out int hours))
                TimeTextBox.Text = (hours + 1).ToString();
        }

        // Stunden verringern
        private void DecreaseHours_Click(object sender, RoutedEventArgs e)
        {
            // The count never goes below 1 through this button.
            if (int.TryParse(TimeTextBox.Text, out int hours) && hours > 1)
                TimeTextBox.Text = (hours - 1).ToString();
        }

        // Bericht im Hintergrund erzeugen
        private void CallOutButton_Click(object sender, RoutedEventArgs e)
        {
            var alarm = SelectedAlarmFromUi();
            if (alarm == null) return;

            // The report is built with the flag true. BackgroundWork gets the running, done and
            // error texts.
            BackgroundWork.Run(
                Localization.txt("FormCallout.CallOutRunning"),
                () => ReportBuilder.GenerateReportAsync(alarm, true),
                null,
                Localization.txt("FormCallout.CallOutDone"),
                Localization.txt("FormCallout.CallOutError"));
        }

        // Alarm an Fireboard übergeben
        private async void CheckAlarmButton_Click(object sender, RoutedEventArgs e)
        {
            var alarm = SelectedAlarmFromUi();
            if (alarm == null) return;

            // No selection check is repeated here; the awaited send runs on the UI context.
            await FireboardClient.SendAlarmAsync(alarm);
        }

        private void MarkOpenedIfNew(FullAlarmData alarm)
        {
            // Alarms already seen are not written back, so this costs nothing on repeated opens.
            if (!alarm.IsNew && !alarm.IsUpdate)
            {
                return;
            }
            alarm.IsNew = false;
            alarm.IsUpdate = false;

            // The flags are stored first, then the row is replaced in place so the list shows the
            // cleared state without a full rebuild.
            AlarmRepository.AddOrUpdate(alarm);
            UpdateSingle(alarm);
        }

        private void FormViewClickHandlerObj(object sender, MouseButtonEventArgs e)
        {
            var alarm = SelectedAlarmFromUi();
            if (alarm == null) return;

            MarkOpenedIfNew(alarm);         // falls was Mutiertes auslöst, danach Save/Update

            var alarmView = new FormAlarmView(alarm);
            alarmView.Owner = this;
            // This is modal, so the owner window is blocked until the view is closed.
            alarmView.ShowDialog();
        }

        private void ShowAlarmButton_Click(object sender, RoutedEventArgs e)
        {
            var alarm = SelectedAlarmFromUi();
            if (alarm == null) return;

            MarkOpenedIfNew(alarm);

            var alarmView = new FormAlarmView(alarm);
            alarmView.Owner = this;
            alarmView.ShowDialog();
        }

        // eForm Open Button
        private async void OpenEFButton_Click(object sender, RoutedEventArgs e)
        {
            var alarm = SelectedAlarmFromUi();
            if (alarm == null) return;

            if (sender is Button senderButton)
            {
                // Tag carries the loading text while the button is disabled against repeated
                // clicks. The finally block restores both even if generation or the start of the
                // file fails.
                senderButton.Tag = Localization.txt("FormCallout.eFormLoading");
                senderButton.IsEnabled = false;

                try
                {
                    // Task.Run unwraps the task returned by GenerateReportAsync, so the await
                    // yields the report path. The flag false is used here as in the email action.
                    var path = await Task.Run(() => ReportBuilder.GenerateReportAsync(alarm, false));

                    // With UseShellExecute the file opens in the application the system associates
                    // with it.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                    FileName = path,
                    UseShellExecute = true
                    });
                }
                finally
                {
                    // Tag wieder zurücksetzen, Button wieder aktivieren
                    senderButton.Tag = null;
                    senderButton.IsEnabled = true;
                }
            }
        }

        // History Öffner
        private void HistoryClick(object sender, RoutedEventArgs _)
        {
            var alarm = SelectedAlarmFromUi();
            if (alarm == null) return;

            MarkOpenedIfNew(alarm);

            var history = new FormAlarmHistory(alarm.AlarmId);
            history.Owner = this;
            // Show is non-modal, so several history windows can be open at once.
            history.Show();
        }

        // Öffne Mapwindow
        private void ShowMapWindow(object sender, RoutedEventArgs _)
        {
            var alarm = SelectedAlarmFromUi();
            // The null-conditional also covers a missing selection. Without both coordinates, the
            // map is opened with all arguments null.
            if (alarm?.Latitude == null || alarm.Longitude == null)
            {
                // If FormMonitor.GetThis returns null, nothing happens.
                FormMonitor.GetThis()?.ShowMapWindow(null, null, null, null);
                return;
            }
            FormMonitor.GetThis()?.ShowMapWindow(
                alarm.Latitude.Value,
                alarm.Longitude.Value,
                alarm.DisplayEinsatznummer,
                alarm.DisplayStichwort
            );
        }

        private async void SendEmailAlert(object sender, RoutedEventArgs _)
        {
            var alarm = SelectedAlarmFromUi();
            if (alarm == null) return;

            if (sender is Button senderButton)
            {
                senderButton.Tag = Localization.txt("FormCallout.eFormLoading");
                senderButton.IsEnabled = false;

                try
                {
                    var path = await Task.Run(() => ReportBuilder.GenerateReportAsync(alarm, false));

                    // The short text is built from localized fragments and alarm fields. The body
                    // comes from AlarmMailer. Both are passed to the dialog with the sender name
                    // and the report path.
                    string content = $"{Localization.txt("Ortsfeuerwehr")} {alarm.Stichwort} {Localization.txt("Im")} {alarm.Ortsteil} {Localization.txt("Auf")} {alarm.Strasse} {Localization.txt("In") + alarm.Hausnummer}. {Localization.txt("AlarmNremAdressen")}. {alarm.Einsatznummer}, {Localization.txt("EmailUrgentInfo")}.";
                    string caption = AlarmMailer.BuildAlarmBody(alarm);

                    var dlg = new Alarmmonitor.Form.Messaging.EmailDialogWindow(content,caption,Settings.EmailDisplayName,path)
                    {
                        Owner = this
                    };
                    dlg.ShowDialog();
                }
                finally
                {
                    // Tag wieder zurücksetzen, Button wieder aktivieren
                    senderButton.Tag = null;
                    senderButton.IsEnabled = true;
                }
            }
        }

        // Löschen des ausgewählten Einsatzes
        private void OnDeleteAlarmButtonClick(object sender, RoutedEventArgs? e)
        {
            var alarm = SelectedAlarmFromUi();
            if (alarm == null) return;

            string message = $"{Localization.txt("FormCallout.DeleteAlarm")}{alarm.Stichwort}{Localization.txt("FormCallout.Separator")}{alarm.Ortsteil}{Localization.txt("Auf")}{alarm.Strasse}{Localization.txt("In")}{alarm.Hausnummer}{Localization.txt("FormCallout.Separator")}{Localization.txt("FormCallout.Einsatznummer")}{alarm.Einsatznummer}{Localization.txt("FormCallout.DeleteAlarmEnd")}";

            var result = DarkMessageBox.Show(
                message + Localization.txt("FormCallout.DeleteQuestion"),
                Localization.txt("FormCallout.Warning"),
                DarkMessageBoxButtons.YesNo,
                DarkMessageBoxIcon.Warning);
            // Only an explicit Yes continues. Closing the box or answering No deletes nothing.
            if (result != DarkMessageBoxResult.Yes) return;

            try
            {
                // A false result means no entry was removed. The warning is shown and the report
                // files are kept.
                if (!AlarmRepository.Delete(alarm.AlarmId))
                {
                    DarkMessageBox.Show(
                        Localization.txt("FormCallout.NoEntriesFound"),
                        Localization.txt("FormCallout.Warning"),
                        DarkMessageBoxButtons.OK,
                        DarkMessageBoxIcon.Warning);
                    return;
                }

                // Report files are removed only after the database delete succeeded, then the list
                // is rebuilt. An exception from either step is shown with its message.
                ReportBuilder.DeleteReportFiles(alarm);
                RenewData();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(Localization.txt("FormCallout.DBSQLError") + ex.Message,
                    Localization.txt("FormCallout.Error"),
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Error);
            }
        }

        // p.On/Off subgroups on/off click
        private void cbSubgroups_Click(object sender, RoutedEventArgs e)
        {
            var isChecked = ShowAllSubsCheckBox.IsChecked.GetValueOrDefault();
            Settings.ShowAllSubs = isChecked;
            // The setting is saved before the refresh, so it survives a restart even if RenewData
            // throws.
            Settings.SaveXML();
            // The combo box is usable only while the subgroup restriction is on, which is the same
            // flag that IsRelevantForSubscriber checks.
            SubGroupComboBox.IsEnabled = isChecked; // nur steuern, wenn die CB interaktiv sein soll
            RenewData();
        }

        private void cbAlarmdata_click(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) state is stored as false.
            Settings.ShowAllAlarms = ShowAllAlarmsCheckBox.IsChecked.GetValueOrDefault(); 
            Settings.SaveXML();
            RenewData();
        }

        // p.On/Off SelectedFSList
        public string SelectedSubadress
        {
            get => Settings.ShowAlarmSubAdress;
            set
            {
                // An unchanged value returns early, avoiding a settings write and a rebuild.
                if (Settings.ShowAlarmSubAdress == value) return;
                Settings.ShowAlarmSubAdress = value;
                Settings.SaveXML();
                RenewData();
            }
        }

        // Helper: filter ----------------------------------------------------------

        /// <summary>
        /// Liefert den Namen der alarmierten Gruppe bzw. des Teilnehmers, bei mehreren einen Sammeltext, sonst leeren String.
        /// </summary>
        public static string GetDisplaySubText(List<SubAddress>? subAdressList)
        {
            // A null list is treated as empty and gives "".
            var addresses = subAdressList ?? new List<SubAddress>();
            if (addresses.Count == 0)
                return string.Empty;

            var names = new List<string>();

            foreach (var sub in addresses)
            {
                if (string.IsNullOrWhiteSpace(sub.Sub))
                {
                    // Unlike AbortedAlarmsClick, a name that equals the bare number is kept here.
                    var unknownName = Subscriber.GetNameFromIssi(sub.Gssi);
                    if (!string.IsNullOrWhiteSpace(unknownName))
                        names.Add(unknownName);
                    continue;
                }

                var group = SubGroups.SubGroupsList
                    .FirstOrDefault(g => g._GSSI == sub.Gssi &&
                                         string.Equals(sub.Sub, g._SubGroup.TrimStart('&'),
                                                       StringComparison.OrdinalIgnoreCase));
                if (group != null && !string.IsNullOrWhiteSpace(group._NameSubGroup))
                    names.Add(group._NameSubGroup);
            }

            var unique = names.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();

            // Example: two entries that resolve to the same name give that name; two different
            // names give the MultiOptions text.
            return unique.Count switch
            {
                0 => string.Empty,
                1 => unique[0],
                _ => Localization.txt("FormCallout.MultiOptions")
            };
        }


        /// <summary>
        /// An alarm passes if at least one of its raw (Gssi, Sub) pairs is an online key. With the
        /// restriction on and a name selected, some configured subgroup with that name must also be
        /// among the alarm's pairs.
        /// </summary>
        private static bool IsRelevantForSubscriber(FullAlarmData alarm, string selection, bool restrictToOnline)
        {
            // Alarms without any sub-address are never listed.
            if (alarm?.SubAdressList == null || alarm.SubAdressList.Count == 0)
                return false;

            // Alarm-Keys (Global / All / je Untergruppe)
            var alarmKeys = alarm.SubAdressList
                .Select(s => (s.Gssi, s.Sub))
                .ToHashSet();

            // Alarm keys use Sub as stored, without trimming or null handling, so a pair with a
            // leading '&' or a null Sub never matches a trimmed online key.
            bool allow = alarmKeys.Any(k => onlineGroupKeys.Contains(k));
            if (!allow)
                return false;

            // "Alle Alarme" ⇒ ab jetzt keine weitere Selektion
            if (!restrictToOnline || string.IsNullOrWhiteSpace(selection))
                return true;

            // Spezifische Gruppe wählen (online)
            return SubGroups.SubGroupsList.Any(g =>
                g._NameSubGroup == selection &&
                alarmKeys.Contains((g._GSSI, g._SubGroup.TrimStart('&')))
            );
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            var alarm = SelectedAlarmFromUi();
            if (alarm == null) return;

            // The selected alarm is handed to the monitor form's alarm start.
            FormMonitor.FormCall.StartAlarmWithAtfs(alarm);
        }
    }
}
