/*
 * Runs the dialog that maintains the shared AlarmRecord.Records list. The name combo box is filled
 * in that list's order, so its selected index is used as the record index throughout. Selecting an
 * entry loads its text and validity into the fields. New and Edit unlock the fields, and Save
 * either adds a record or changes the shown one in place, then calls SaveRecords and
 * ScreenMessage.Renew. Messages aimed at online units go through BrivoZaMessageSync first. Closing
 * only hides the window, and the list is reloaded each time it becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using AlarmJobs;
using Alarmmonitor.Class;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form.Styles;
using Alarmmonitor.Translations;

namespace Alarmmonitor.Form.Messaging
{
    /// <summary>
    /// Dialog for creating, editing and deleting alarm messages, including optional <c>start</c> / <c>end</c> validity
    /// and optional online target units.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class FormMessage
    {
        // The texts; the name would otherwise mean the window's inherited Language property.
        private new class Language : Alarmmonitor.Language { }

        /// <summary>
        /// Record currently shown, set when a combo entry is loaded; saving an edit writes into
        /// this object directly, so the change lands in AlarmRecord.Records without a lookup.
        /// </summary>
        private AlarmRecord? entry;
        /// <summary>
        /// Decides in BtnSave_Click whether a new record is appended (true) or entry is updated
        /// (false); only BtnNewMessage_Click sets it to true.
        /// </summary>
        private bool _isNew = false;
        /// <summary>
        /// One choosable recipient: UnitId 0 stands for the local organization, any other id for an
        /// online unit.
        /// </summary>
        public sealed class TargetRow
        {
            public int UnitId { get; init; }
            public string Name { get; init; } = Language.Leer;
            /// <summary>
            /// Selected is the only property settable after creation; GetSelectedTargets and
            /// ValidateRecipients read it at save time.
            /// </summary>
            public bool Selected { get; set; }

            /// <summary>
            /// Returning Name means any display that falls back to ToString shows the unit name.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// Created once and reused; SetTargets clears and refills this same instance.
        /// </summary>
        private readonly List<TargetRow> _targets = new();

        /// <summary>
        /// Instantiates and initializes the form and all necessary UI and event handlers through the component's designated
        /// initialization method.
        /// </summary>
        public FormMessage()
        {
            _isNew = false;
            _targets = new List<TargetRow>();
            // InitializeComponent creates the named controls, so it must run before the handlers
            // below are attached to them.
            InitializeComponent();
            Loaded += Form_Loaded;
            IsVisibleChanged += FormEmergencyCallCenter_IsVisibleChanged;
            Closing += Form_Closing;
            NameComboBox.SelectionChanged += CboMMC_SelectionChanged;
            DeleteButton.Click += BtnDeleteMessage_Click;
            EditButton.Click += BtnEditMessage_Click;
            NewButton.Click += BtnNewMessage_Click;
            SaveButton.Click += BtnSave_Click;
            CancelButton.Click += BtnCancelMessage_Click;
            // Each LostFocus handler normalizes what was typed, so Save later parses tidied text.
            StartDateBox.LostFocus += StartDate_LostFocus;
            StartTimeBox.LostFocus += StartTime_LostFocus;
            EndDateBox.LostFocus += EndDate_LostFocus;
            EndTimeBox.LostFocus += EndTime_LostFocus;
        }

        /// <summary>
        /// Cancelling the close and hiding keeps this instance alive for reuse; it reappears
        /// through IsVisibleChanged, which reloads the list.
        /// </summary>
        private void Form_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// Text that is blank or has no digit becomes Language.Leer; anything else is rewritten by
        /// Functions.FormatDate. Shared with the instance handler of the same name.
        /// </summary>
        private static void StartDate_LostFocus(TextBox txt)
        {
            if (string.IsNullOrWhiteSpace(txt.Text) || !txt.Text.Any(char.IsDigit)) txt.Text = Language.Leer;
            else txt.Text = Alarmmonitor.Class.Functions.FormatDate(txt.Text);
        }
        private static void StartTime_LostFocus(TextBox txt)
        {
            if (string.IsNullOrWhiteSpace(txt.Text) || !txt.Text.Any(char.IsDigit)) txt.Text = Language.Leer;
            else txt.Text = Alarmmonitor.Class.Functions.FormatTime(txt.Text, false);
        }
        /// <summary>
        /// Parses with Language.DateFormat in Language.Culture; text that does not match exactly
        /// gives null, the same as an empty box, so an unparsable date counts as no date.
        /// </summary>
        private static DateTime? TryGetDate(TextBox txt)
        {
            if (string.IsNullOrWhiteSpace(txt.Text)) return null;
            return DateTime.TryParseExact(txt.Text, Language.DateFormat, System.Globalization.CultureInfo.GetCultureInfo(Language.Culture), System.Globalization.DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        }
        /// <summary>
        /// Same pattern as TryGetDate, using Language.TimeHMMSS; a failed parse also yields null.
        /// </summary>
        private static TimeSpan? TryGetTime(TextBox txt)
        {
            if (string.IsNullOrWhiteSpace(txt.Text)) return null;
            return TimeSpan.TryParseExact(txt.Text, Language.TimeHMMSS, System.Globalization.CultureInfo.GetCultureInfo(Language.Culture), out var t) ? t : (TimeSpan?)null;
        }
        /// <summary>
        /// Both boxes empty gives DateTime.MinValue, which IsOpenStart reads as no lower limit. A
        /// date alone gives that day at midnight; a time alone gives today at that time, e.g. only
        /// 08:30 means today 08:30.
        /// </summary>
        private static DateTime CombineStart(TextBox txtDate, TextBox txtTime)
        {
            DateTime? d = TryGetDate(txtDate);
            TimeSpan? t = TryGetTime(txtTime);
            if (d == null && t == null) return DateTime.MinValue;   // unbegrenzt
            return d != null ? d.Value.Add(t ?? TimeSpan.Zero) : DateTime.Today.Add(t!.Value);
        }

        /// <summary>
        /// Empty end date and time - the message is unbegrenzt (no upper limit)
        /// no date, only a time - today at that time
        /// </summary>
        private static DateTime CombineEnd(TextBox txtDate, TextBox txtTime)
        {
            // Empty -> unbegrenzt (no upper limit)
            DateTime? d = TryGetDate(txtDate);
            // Unlike the start, a missing date with a time means today at that time, and nothing
            // at all means DateTime.MaxValue.
            TimeSpan? t = TryGetTime(txtTime);
            // A date without a time ends at 23:59:59 of that day; SetEndDate turns exactly that
            // time of day back into an empty time box.
            if (d == null) return t != null ? DateTime.Today.Add(t.Value) : DateTime.MaxValue;
            // no Uhrzeit entered -> gilt bis Ende des Tages
            return t != null ? d.Value.Add(t.Value) : d.Value.Date.AddDays(1).AddSeconds(-1);
        }

        /// <summary>
        /// Rebuilds the combo from AlarmRecord.Records and selects newIndex, or the last record
        /// when newIndex is negative. With setNext the form returns to view mode; with refresh the
        /// selected record is loaded here as well.
        /// </summary>
        private void SetMessage(bool setNext = true, int newIndex = -1, bool refresh = false)
        {
            // Clearing drops the selection to -1, which the guard in CboMMC_SelectionChanged
            // skips.
            NameComboBox.Items.Clear();
            foreach (var item in AlarmRecord.Records)
            {
                NameComboBox.Items.Add(item.Topic);
            }
            if (NameComboBox.Items.Count > 0)
            {
                // Setting SelectedIndex raises SelectionChanged, which loads that record's fields;
                // with an empty list nothing is selected.
                NameComboBox.SelectedIndex = (newIndex >= 0) ? newIndex : NameComboBox.Items.Count - 1;
            }
            if (setNext)
            {
                MessageTextBox.IsEnabled = false;
                SetDateTimeEnabled(false);
                SaveButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                DeleteButton.IsEnabled = true;
                NewButton.IsEnabled = true;
                EditButton.IsEnabled = true;
                _isNew = false;
            }
            if (refresh)
            {
                if (NameComboBox.SelectedIndex >= 0)
                {
                    var item = AlarmRecord.Records[NameComboBox.SelectedIndex];
                    // Records store line breaks as Language.Delimiter; they are turned back into
                    // Environment.NewLine for the text box.
                    MessageTextBox.Text = item.Message.Replace(Language.Delimiter, System.Environment.NewLine);
                    SetStartDate(item.StartTime);
                    SetEndDate(item.EndTime);
                    entry = item;
                }
            }
        }

        /// <summary>
        /// Enables or disables the start/end date and time fields together
        /// </summary>
        private void SetDateTimeEnabled(bool enabled)
        {
            StartDateBox.IsEnabled = enabled;
            StartTimeBox.IsEnabled = enabled;
            EndDateBox.IsEnabled = enabled;
            EndTimeBox.IsEnabled = enabled;
            // The target list is locked and unlocked together with the date and time fields.
            TargetList.IsEnabled = enabled;
        }

        /// <summary>
        /// Year 1 or earlier is treated as an open start; DateTime.MinValue falls in this range.
        /// </summary>
        public static bool IsOpenStart(DateTime value) => value.Year <= 1;

        /// <summary>
        /// Any value in year 9999 counts as an open end, which covers DateTime.MaxValue.
        /// </summary>
        public static bool IsOpenEnd(DateTime value) => value.Year >= 9999;

        private void SetStartDate(DateTime value)
        {
            if (IsOpenStart(value))
            {
                StartDateBox.Text = Language.Leer;          // unbegrenzt
                StartTimeBox.Text = Language.Leer;
            }
            else
            {
                StartDateBox.Text = value.ToString(Language.DateFormat);
                // Midnight maps to an empty time box, matching CombineStart, which reads an empty
                // time as midnight.
                StartTimeBox.Text = value.TimeOfDay == TimeSpan.Zero
                    ? Language.Leer                          // Uhrzeit offen
                    : value.ToString(Language.TimeHMM);
            }
        }

        private void SetEndDate(DateTime value)
        {
            if (IsOpenEnd(value))
            {
                EndDateBox.Text = Language.Leer;            // unbegrenzt
                EndTimeBox.Text = Language.Leer;
            }
            else
            {
                EndDateBox.Text = value.ToString(Language.DateFormat);
                // 23:59:59 is what CombineEnd stores for a date without a time, so it shows as an
                // empty time box again.
                bool openTime = value.TimeOfDay == new TimeSpan(23, 59, 59);
                EndTimeBox.Text = openTime ? Language.Leer : value.ToString(Language.TimeHMM);
            }
        }

        private void CboMMC_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing or refilling the combo raises this event with no selection.
            if (NameComboBox.SelectedIndex < 0) return;   // combobox getting (re)filled
            _isNew = false;
            int idx = 0;
            // Walks the records in step with the combo index to find the selected one; the order
            // match lets the index stand for the record.
            foreach (var item in AlarmRecord.Records)
            {
                if (idx == NameComboBox.SelectedIndex)
                {
                    MessageTextBox.Text = item.Message.Replace(Language.Delimiter, Environment.NewLine);
                    SetStartDate(item.StartTime);
                    SetEndDate(item.EndTime);
                    entry = item;
                    break;
                }
                idx++;
            }
            // Any selection change returns to view mode, dropping an unsaved edit from the screen.
            SetDateTimeEnabled(false);
            MessageTextBox.IsEnabled = false;
            SaveButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            DeleteButton.IsEnabled = true;
            NewButton.IsEnabled = true;
            EditButton.IsEnabled = true;
        }

        private void BtnDeleteMessage_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (NameComboBox.SelectedItem == null) return;
            // The combo items are filled in the same order as AlarmRecord.Records, so the selected
            // index identifies the record to remove.
            int selIdx = NameComboBox.SelectedIndex;
            // The bounds check keeps an index from outside the list from being used to remove a
            // record.
            var entryToRemove = selIdx >= 0 && selIdx < AlarmRecord.Records.Count ? AlarmRecord.Records[selIdx] : null;
            if (entryToRemove != null)
            {
                AlarmRecord.Records.Remove(entryToRemove);
            }
            // The list is saved and the screen renewed even if nothing was removed; SetMessage
            // then selects the last remaining record.
            AlarmRecord.SaveRecords();
            SetMessage(true, -1, false);
            Alarmmonitor.Class.Screens.ScreenMessage.Renew();
        }

        private void BtnEditMessage_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unlocks the fields but leaves _isNew false, so Save updates the loaded entry.
            SetDateTimeEnabled(true);
            MessageTextBox.IsEnabled = true;
            SaveButton.IsEnabled = true;
            DeleteButton.IsEnabled = false;
            NewButton.IsEnabled = false;
            EditButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
        }

        private void BtnNewMessage_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _isNew = true;
            // Clears the name field so a new topic can be typed; focus goes there at the end.
            NameComboBox.Text = Language.Leer;
            // Resets recipients to the local organization only, so a new message is stored locally
            // unless that choice is changed.
            SetTargets();
            SetStartDate(DateTime.MinValue); // unbegrenzt / immediately
            SetEndDate(DateTime.MaxValue);   // unbegrenzt
            MessageTextBox.Text = Language.Leer;
            SetDateTimeEnabled(true);
            MessageTextBox.IsEnabled = true;
            SaveButton.IsEnabled = true;
            DeleteButton.IsEnabled = false;
            NewButton.IsEnabled = false;
            EditButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
            NameComboBox.Focus();
        }

        /// <summary>
        /// Puts the local organization first with UnitId 0 and selected, then adds each online unit
        /// when the sync is configured; units flagged as organisation get the gateway label instead
        /// of their name.
        /// </summary>
        private void SetTargets()
        {
            _targets.Clear();
            _targets.Add(new TargetRow { UnitId = 0, Name = Language.LocalOrganization, Selected = true });
            if (BrivoZaMessageSync.Configured)
            {
                foreach (var u in BrivoZaMessageSync.Units)
                    _targets.Add(new TargetRow { UnitId = u.Id, Name = u.IsOrganisation ? Language.AlarmPointsGateway : u.Name });
            }
            // Clearing ItemsSource first forces the list to re-read the same list instance, whose
            // contents have changed.
            TargetList.ItemsSource = null;
            TargetList.ItemsSource = _targets;
            // The panel is shown only when at least one online unit was added beside the local
            // row.
            TargetPanel.Visibility = _targets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        private List<int> GetSelectedTargets()
        {
            // Only online unit ids are returned; the local row with id 0 is left out.
            return _targets
                .Where(t => t.Selected && t.UnitId > 0)
                .Select(t => t.UnitId)
                .ToList();
        }

        /// <summary>
        /// True when the message should be stored locally: no panel, the local row chosen, or no
        /// online unit chosen. Example: local unchecked and one unit chosen gives false, so the
        /// message is only sent online.
        /// </summary>
        private bool ValidateRecipients()
        {
            if (TargetPanel.Visibility != Visibility.Visible) return true; // no uplink configured
            if (_targets.Any(t => t.Selected && t.UnitId == 0)) return true;     // local organization
            return GetSelectedTargets().Count == 0;
        }

        /// <summary>
        /// Order: check inputs, build the time range, send to online units, then store locally only
        /// if ValidateRecipients allows it.
        /// </summary>
        private async void BtnSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameComboBox.Text) || string.IsNullOrWhiteSpace(MessageTextBox.Text))
            {
                DarkMessageBox.Show(Language.MsgFormMessageBeideFelderNichtLeer, Language.Warning, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                return;
            }
            DateTime start = CombineStart(StartDateBox, StartTimeBox);
            DateTime end = CombineEnd(EndDateBox, EndTimeBox);
            // An end before the start cancels the save without a message.
            if (end < start) return;
            var targetUnitIds = GetSelectedTargets();
            if (targetUnitIds.Count > 0)
            {
                // The online send uses the raw text with Environment.NewLine, not the delimiter
                // form stored locally; a failure shows BrivoZaMessageSync.LastError, and success
                // refreshes the synced data.
                bool ok = await BrivoZaMessageSync.CreateAsync(NameComboBox.Text, MessageTextBox.Text, targetUnitIds, start, end);
                if (!ok)
                    DarkMessageBox.Show(Language.MsgFormMessageSendenFehlgeschlagen + BrivoZaMessageSync.LastError,
                        Language.Hint, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                else
                    await BrivoZaMessageSync.RefreshAsync();
            }
            if (!ValidateRecipients())
            {
                // Sent only to online units: no local record is made, and the form goes back to
                // view mode.
                SetMessage(true, -1, false);
                Alarmmonitor.Class.Screens.ScreenMessage.Renew();
                return;
            }
            else
            {
                if (_isNew)
                {
                    var newEntry = new AlarmRecord
                    {
                        Topic = NameComboBox.Text,
                        Message = MessageTextBox.Text.Replace(Environment.NewLine, Language.Delimiter),
                        StartTime = start,
                        EndTime = end
                    };
                    AlarmRecord.Records.Add(newEntry);
                    AlarmRecord.SaveRecords();
                    // The new record is last in the list, so that index selects it after the
                    // reload.
                    SetMessage(true, AlarmRecord.Records.Count - 1, false);
                    Alarmmonitor.Class.Screens.ScreenMessage.Renew();
                }
                else
                {
                    if (entry != null)
                    {
                        entry.Topic = NameComboBox.Text;
                        entry.Message = MessageTextBox.Text.Replace(Environment.NewLine, Language.Delimiter);
                        entry.StartTime = start;
                        entry.EndTime = end;
                        AlarmRecord.SaveRecords();
                        // The index is looked up again after saving so the reloaded combo keeps
                        // this record selected.
                        int index = AlarmRecord.Records.IndexOf(entry);
                        SetMessage(true, index, false);
                        Alarmmonitor.Class.Screens.ScreenMessage.Renew();
                    }
                }
            }
            // Disables Save even on the path where nothing was stored because entry was null.
            SaveButton.IsEnabled = false;
        }

        private void BtnCancelMessage_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetMessage(true, -1, false);
        }

        /// <summary>
        /// Loads the record list first, then builds the recipient list.
        /// </summary>
        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            SetMessage(true, -1, false);
            SetTargets();
        }

        private void FormEmergencyCallCenter_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs each time the hidden window is shown again, so changes made elsewhere are
            // picked up.
            if (IsVisible) SetMessage(true, -1, false);
        }

        /// <summary>
        /// Routed handlers forward to the static overloads with their own box.
        /// </summary>
        private void StartDate_LostFocus(object sender, RoutedEventArgs e) => StartDate_LostFocus(StartDateBox);
        private void StartTime_LostFocus(object sender, RoutedEventArgs e) => StartTime_LostFocus(StartTimeBox);

        /// <summary>
        /// Same normalization as the start handlers, applied inline to the end date box.
        /// </summary>
        private void EndDate_LostFocus(object sender, RoutedEventArgs e)
        {
            var txt = EndDateBox;
            if (string.IsNullOrWhiteSpace(txt.Text) || !txt.Text.Any(char.IsDigit)) txt.Text = Language.Leer;
            else txt.Text = Alarmmonitor.Class.Functions.FormatDate(txt.Text);
        }

        /// <summary>
        /// Same normalization applied to the end time box through Functions.FormatTime.
        /// </summary>
        private void EndTime_LostFocus(object sender, RoutedEventArgs e)
        {
            var txt = EndTimeBox;
            if (string.IsNullOrWhiteSpace(txt.Text) || !txt.Text.Any(char.IsDigit)) txt.Text = Language.Leer;
            else txt.Text = Alarmmonitor.Class.Functions.FormatTime(txt.Text, false);
        }

        /// <summary>
        /// Matches a record whose Topic equals the text of the selected combo item.
        /// </summary>
        private bool Finden(AlarmRecord obj) => obj.Topic == NameComboBox.SelectedItem.ToString();
    }
}
