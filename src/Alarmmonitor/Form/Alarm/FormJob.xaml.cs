/*
 * Builds the choice of an alarm job. The checked kind radio button decides which options are
 * enabled (UpdateOptions) and which targets are listed (FillTargets), and the read-only properties
 * expose the choice once the dialog closes with true. Preselect fills the controls from a stored
 * job and then selects its target. In ContactOnly mode the kind panel is hidden and only
 * subscribers are offered.
 */
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Fuenfton;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Call;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alarmmonitor.Form.Alarm
{
    /// <summary>
    /// Auftrag-Dialog: Art, Ziel und Optionen eines Alarm-Jobs; im Modus ContactOnly nur die Wahl eines Kontakts.
    /// </summary>
    public partial class FormJob : Window
    {
        public enum JobDialogMode { Full, ContactOnly }

        public enum JobTargetKind { Selbst, Subscriber, Gssi, Fuenfton }

        /// <summary>Ein wählbares Ziel der Liste.</summary>
        public class JobTarget
        {
            /// <summary>
            /// Only the member that matches Kind is set and the others stay null, so ToString reads
            /// only that one.
            /// </summary>
            public JobTargetKind Kind { get; init; }
            public Subscriber Subscriber { get; init; }
            public Gssi Gssi { get; init; }
            public FuenftonEintrag Fuenfton { get; init; }

            /// <summary>
            /// This text is both what the list displays and what the search box matches against.
            /// </summary>
            public override string ToString() => Kind switch
            {
                JobTargetKind.Selbst => "(Kontakt / Fahrzeug selbst)",
                JobTargetKind.Subscriber => Subscriber.DisplayNameOrIssi,
                JobTargetKind.Gssi => "GSSI " + Gssi._GSSI + " " + Gssi._NameGSSI,
                _ => Fuenfton.NameAnzeige
            };
        }

        private readonly JobDialogMode _mode;

        public bool AllowSelfTarget { get; set; }

        public bool IsCalloutSelected => CalloutRadio.IsChecked == true;
        public bool IsBrivoZaSelected => BrivoZaRadio.IsChecked == true;
        public bool IsSDSSelected => SdsRadio.IsChecked == true;
        public bool IsMSDSSelected => MsdsRadio.IsChecked == true;
        public bool IsEmailSelected => EmailRadio.IsChecked == true;
        public bool IsAnnounceCallSelected => AnnounceCallRadio.IsChecked == true;
        public bool IsFuenftonSelected => FuenftonRadio.IsChecked == true;
        public bool IsDIVERAAlarmSelected => DiveraAlarmRadio.IsChecked == true;
        public bool IsDIVERAInfoSelected => DiveraInfoRadio.IsChecked == true;

        public JobTarget SelectedTarget => TargetList.SelectedItem as JobTarget;
        public Subscriber SelectedSubscriber => SelectedTarget?.Subscriber;
        public bool IsSelfTargetSelected => SelectedTarget?.Kind == JobTargetKind.Selbst;

        public int? SelectedSeverityId => (SeverityCombo.SelectedItem as SeverityInfo)?.ID;
        public string SelectedSeverityName => (SeverityCombo.SelectedItem as SeverityInfo)?.Name;
        public bool? SelectedUserAnswer => UserAnswerCheck.IsChecked;
        public bool SupportsSendDevice => IsCalloutSelected || IsSDSSelected || IsMSDSSelected;
        /// <summary>
        /// Falls back to RadioDeviceResolver.DefaultKey when no device option is selected.
        /// </summary>
        public string SelectedDeviceKey => (DeviceCombo.SelectedItem as RadioDeviceOption)?.Key ?? RadioDeviceResolver.DefaultKey;
        public bool SupportsRepeat => IsAnnounceCallSelected || IsFuenftonSelected;
        /// <summary>
        /// Defaults to two repeats when nothing is selected, the same value the constructor
        /// preselects.
        /// </summary>
        public int SelectedRepeat => RepeatCombo.SelectedItem as int? ?? 2;
        public bool WantsConfirmation => ConfirmationCheck.IsChecked == true;
        public bool WantsBrivoZaToo => IsCalloutSelected && BrivoZaTooCheck.IsChecked == true;

        public FormJob(JobDialogMode mode, bool allowSelfTarget)
        {
            InitializeComponent();
            _mode = mode;
            AllowSelfTarget = allowSelfTarget;

            SeverityCombo.ItemsSource = Severity.All;
            DeviceCombo.ItemsSource = RadioDeviceResolver.GetOptions();
            DeviceCombo.SelectedIndex = 0;
            RepeatCombo.ItemsSource = Enumerable.Range(1, 5).ToList();
            RepeatCombo.SelectedItem = 2;

            if (mode == JobDialogMode.ContactOnly)
            {
                Title = "Kontakt wählen";
                KindPanel.Visibility = Visibility.Collapsed;
            }

            // Kind_Checked ignores changes until the window is loaded, so options and targets are
            // first computed here, after the initial radio state is set.
            Loaded += (_, _) => { UpdateOptions(); FillTargets(); };
        }

        /// <summary>Füllt den Dialog aus einem bestehenden Job (z.B. einer Vorlage).</summary>
        public void Preselect(AlarmJobData job, bool zielIstKontakt)
        {
            // Finds the kind by trial. Each radio button is checked and JobFactory.TypeTextOf is
            // asked for the resulting type text; the loop stops at a match, otherwise the button
            // is unchecked again. An unknown job type therefore leaves no kind checked.
            foreach (RadioButton kind in KindPanel.Children.OfType<RadioButton>())
            {
                kind.IsChecked = true;
                if (JobFactory.TypeTextOf(this) == job.Type)
                    break;
                kind.IsChecked = false;
            }

            SeverityCombo.SelectedItem = Severity.All.FirstOrDefault(s => s.ID == job.SeverityId);
            UserAnswerCheck.IsChecked = job.UserAnswer;
            // A null device key is compared as empty, and if no option matches, the current
            // selection is kept. The cast relies on ItemsSource still being the list set in the
            // constructor.
            DeviceCombo.SelectedItem = ((List<RadioDeviceOption>)DeviceCombo.ItemsSource).FirstOrDefault(o => o.Key == (job.DeviceKey ?? "")) ?? DeviceCombo.SelectedItem;
            // A job without a repeat count keeps the current repeat selection.
            if (job.Repeat.HasValue) RepeatCombo.SelectedItem = job.Repeat.Value;
            ConfirmationCheck.IsChecked = job.Confirmation;
            BrivoZaTooCheck.IsChecked = job.BrivoZaToo;

            // The list is rebuilt first so that it holds the targets of the kind just chosen
            // before one is selected.
            FillTargets();
            // A contact target selects the Selbst entry, and Fünfton entries match by Id. GSSI
            // entries need a GSSI job with the same number and sub-address, with null
            // sub-addresses counted as empty. Subscribers need a non-GSSI job and match by Guid
            // when the job has one, otherwise by name. No match leaves nothing selected.
            TargetList.SelectedItem = TargetList.Items.OfType<JobTarget>().FirstOrDefault(t =>
                zielIstKontakt ? t.Kind == JobTargetKind.Selbst :
                t.Kind == JobTargetKind.Fuenfton ? t.Fuenfton.Id == job.FuenftonId :
                t.Kind == JobTargetKind.Gssi ? job.IsGssi && t.Gssi._GSSI == job.Gssi && (t.Gssi._SubAdresse ?? "") == (job.Sub ?? "") :
                t.Kind == JobTargetKind.Subscriber && !job.IsGssi && (job.SubscriberGuid != null ? t.Subscriber._Guid == job.SubscriberGuid : t.Subscriber._Name == job.SubscriberName));
            TargetList.ScrollIntoView(TargetList.SelectedItem);
        }

        private void Kind_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            UpdateOptions();
            FillTargets();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => FillTargets();

        private void UpdateOptions()
        {
            // Severity and user answer apply to callout and BrivoZa; the device applies to
            // callout, SDS and MSDS; repeats apply to announce call and Fünfton; confirmation
            // applies to SDS and MSDS.
            SeverityCombo.IsEnabled = IsCalloutSelected || IsBrivoZaSelected;
            UserAnswerCheck.IsEnabled = IsCalloutSelected || IsBrivoZaSelected;
            DeviceCombo.IsEnabled = SupportsSendDevice;
            RepeatCombo.IsEnabled = SupportsRepeat;
            ConfirmationCheck.IsEnabled = IsSDSSelected || IsMSDSSelected;
            BrivoZaTooCheck.IsEnabled = IsCalloutSelected;
        }

        /// <summary>Die Zielliste hängt von der gewählten Art ab; DIVERA-Aufträge haben kein Ziel.</summary>
        private void FillTargets()
        {
            string suche = SearchBox.Text.Trim();
            var ziele = new List<JobTarget>();
            // Example: SDS in Full mode with AllowSelfTarget lists the Selbst entry, then all
            // subscribers sorted by display name, then all GSSIs. Fünfton lists Selbst and the
            // Fünfton entries. The DIVERA kinds set none of the flags and give an empty list, and
            // ContactOnly lists subscribers only.
            bool kontakte = _mode == JobDialogMode.ContactOnly || IsCalloutSelected || IsBrivoZaSelected || IsSDSSelected || IsMSDSSelected || IsEmailSelected || IsAnnounceCallSelected;
            bool gssis = _mode == JobDialogMode.Full && (IsCalloutSelected || IsBrivoZaSelected || IsSDSSelected || IsMSDSSelected);

            if (AllowSelfTarget && _mode == JobDialogMode.Full && (kontakte || IsFuenftonSelected))
                ziele.Add(new JobTarget { Kind = JobTargetKind.Selbst });
            if (kontakte)
                ziele.AddRange(Subscriber.SubscriberList.OrderBy(s => s.DisplayNameOrIssi).Select(s => new JobTarget { Kind = JobTargetKind.Subscriber, Subscriber = s }));
            if (gssis)
                ziele.AddRange(Gssi.GssiList.Select(g => new JobTarget { Kind = JobTargetKind.Gssi, Gssi = g }));
            if (_mode == JobDialogMode.Full && IsFuenftonSelected)
                ziele.AddRange(FuenftonStore.Eintraege.Select(f => new JobTarget { Kind = JobTargetKind.Fuenfton, Fuenfton = f }));

            object markiert = TargetList.SelectedItem;
            // The search is a case-insensitive substring match on the display text, so typing 1001
            // keeps an entry shown as "GSSI 1001 …"; an empty search keeps every entry.
            TargetList.ItemsSource = ziele.Where(z => suche.Length == 0 || z.ToString().Contains(suche, StringComparison.CurrentCultureIgnoreCase)).ToList();
            TargetList.SelectedItem = markiert;
        }

        private void TargetList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click acts as OK only when an entry is selected.
            if (SelectedTarget != null) Ok_Click(sender, e);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Ohne Kontakt (ContactOnly) bzw. ohne Art gibt es nichts zu übernehmen.
            if (_mode == JobDialogMode.ContactOnly ? SelectedSubscriber == null : string.IsNullOrWhiteSpace(JobFactory.TypeTextOf(this)))
                return;
            // In Full mode a missing target does not block closing; only the kind is required.
            DialogResult = true;
        }
    }
}
