/*
 * Implements the call form's message, patient, job, suggestion and incident-time handling, working
 * on the current alarm record CAD and storing it through SaveAlarm after each change. Two entry
 * points, StartAlarmWithNumber and StartAlarmWithAtfs, clear the form with Reset, fill it, save it
 * and show it. The start and end time fields read from and write to CAD's typed timestamp list
 * (Zeitstempel). UpdateTimestamps sets isUpdatingUi while it fills those fields, so the change
 * handlers ignore the text it writes. Every accepted time edit is logged twice: once as a protocol
 * timestamp and once as a form message.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Call;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Form.Styles;
using Localization;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace Alarmmonitor.Form.Call
{
    public partial class FrmCall : Window
    {
        private static string CleanMessage(string? meldung)
        {
            // Null or empty input gives the StringTable placeholder (cached string 20) rather than
            // null, so callers always get a string.
            if (string.IsNullOrEmpty(meldung)) return StringTable.GetCachedString20();
            // The count argument of 1 means only the first match of invalidCharRegex is replaced;
            // any later matches stay in the text.
            return invalidCharRegex.Replace(meldung, StringTable.GetCachedString20(), 1);
        }

        private void AddCallMessage(string einsatznummer, string meldung)
        {
            // A client does not write the record itself. It sends only the new message as a patch,
            // tagged with its own name, and returns, leaving the save and broadcast to the host.
            if (CallNetwork.IsClient)
            {
                var patch = new CallAlarmPatch { Einsatznummer = einsatznummer, EditorName = CallNetwork.OwnName };
                patch.MeldungenNeu.Add(meldung);
                CallNetwork.SendPatch(patch);
                return;
            }

            // When no record exists for this incident number, the method returns quietly: nothing
            // is saved and nothing is broadcast.
            CallAlarmData? loaded = AlarmService.LoadCallAlarmData(einsatznummer);
            if (loaded == null) return;
            CallAlarmData data = loaded;
            data.Meldungen ??= new List<string>();
            // The message is inserted at index 0, so Meldungen stays ordered newest first.
            data.Meldungen.Insert(0, meldung);
            AlarmService.SaveAlarmData(data);

            // The broadcast runs only after the save, so other stations receive the record as it
            // was stored.
            CallNetwork.BroadcastIncident(data);
        }

        private static void CapitalizeFirstLetter(TextBox txt)
        {
            // Null, empty or whitespace-only text is left as it is, which also keeps Text[0] from
            // failing.
            if (string.IsNullOrWhiteSpace(txt.Text)) return;
            // Only the first character changes; for example "abc" becomes "Abc". When the text
            // starts with a space, ToUpper leaves that space as it is.
            txt.Text = char.ToUpper(txt.Text[0]) + txt.Text.Substring(1);
            // Assigning Text moves the caret, so it is set back to the end to let typing continue.
            txt.CaretIndex = txt.Text.Length;
        }

        public void StartAlarmWithNumber(string number, string name)
        {
            // If en_SetPseudonyms returns false, the form is neither reset nor shown.
            if (!en_SetPseudonyms()) return;

            Reset();

            ReporterNameBox.Text = name;
            NumberTextBox.Text = number;

            // The record is saved before the window is shown, so it exists even if the user closes
            // the form at once.
            SaveAlarm();

            Show();
            Activate();
            Focus();
        }

        public void StartAlarmWithAtfs(FullAlarmData atfs)
        {
            if (atfs == null) return;
            if (!en_SetPseudonyms()) return;

            Reset();

            // A DateTimeAlarm left at default(DateTime) is treated as missing, and the current
            // time is used in its place.
            alarmTime = atfs.DateTimeAlarm != default ? atfs.DateTimeAlarm : DateTime.Now;

            CodeWordBox.Text = atfs.Stichwort;
            ReportPatternBox.Text = atfs.Meldebild;
            // InitialTextBox gets only the first character of the keyword; for example "B2" gives
            // "B". An empty keyword gives the placeholder, which keeps Substring from failing.
            InitialTextBox.Text = string.IsNullOrEmpty(atfs.Stichwort) ? StringTable.GetCachedString20() : atfs.Stichwort.Substring(0, 1);

            LocationTextBox.Text = atfs.Ort;
            DistrictBox.Text = atfs.Ortsteil;
            StreetBox.Text = atfs.Strasse;
            HouseNumberBox.Text = atfs.Hausnummer;
            ObjectBox.Text = atfs.Objekt;
            LocationHintBox.Text = atfs.Ortshinweiss;
            RemarkBox.Text = atfs.Bemerkung;
            QueryResultBox.Text = StringTable.GetCachedString20();

            ReporterNameBox.Text = atfs.Sender;
            NumberTextBox.Text = StringTable.GetCachedString20();
            CallerNameTextBox.Text = StringTable.GetCachedString20();
            CallerPhoneTextBox.Text = StringTable.GetCachedString20();

            // Patients left over from an earlier alarm are cleared, because Reset is not shown to
            // do that.
            CAD.Patienten.Clear();

            // The remark is only a trigger here; the message itself is cached string 2055 followed
            // by the incident number.
            if (!string.IsNullOrWhiteSpace(atfs.Bemerkung))
                AddMessage(StringTable.GetCachedString2055() + atfs.Einsatznummer, null, true);

            SaveAlarm();

            Show();
            Activate();
            MessageListBox.Focus();
        }

        private void OnJobSelectionChanged(object sender, RoutedEventArgs e)
        {
            // This handler does nothing when the grid has no selection or holds another item type.
            if (JobsDataGrid.SelectedItem is not AlarmJobData job) return;

            // The selected job is treated as alerted when its Status equals cached string 1586.
            // Such a job shows "reopen" in place of "complete", and reassigning it is disabled.
            bool alarmiert = job.Status == StringTable.GetCachedString1586();
            CompleteJobMenuItem.Visibility = alarmiert ? Visibility.Collapsed : Visibility.Visible;
            ReopenJobMenuItem.Visibility = alarmiert ? Visibility.Visible : Visibility.Collapsed;
            ReassignJobMenuItem.IsEnabled = !alarmiert;
        }

        private void OnCompleteJobClick(object sender, RoutedEventArgs e)
        {
            // When CheckBusy(true) reports busy, the click does nothing.
            if (CheckBusy(true)) return;
            if (JobsDataGrid.SelectedItem is not AlarmJobData job) return;

            AddAlarmierungen(job);

            // After AddAlarmierungen runs, the selection moves to the first job, or to null when
            // CAD.AlarmJobs is empty.
            JobsDataGrid.SelectedItem = CAD.AlarmJobs.FirstOrDefault();
        }

        private void OnPatientRemoveClick(object sender, RoutedEventArgs e)
        {
            string? item = PatientListBox.SelectedItem as string;
            if (item == null) return;

            CAD.Patienten.Remove(item);
            // Attributes are keyed by the patient string, so they are dropped together with the
            // patient.
            if (_patientAttributes.ContainsKey(item)) _patientAttributes.Remove(item);
            ((System.Windows.Data.CollectionView)PatientListBox.Items).Refresh();

            // The removal is written to the message log and then saved, so the change is kept on
            // record.
            AddMessage(StringTable.GetCachedString2056() + item, null, false);
            SaveAlarm();
        }

        private void OnPatientEditClick(object sender, RoutedEventArgs e)
        {
            string? item = PatientListBox.SelectedItem as string;
            if (item == null) return;

            string p1, p2, p3;
            // The entry is split at commas and parentheses, and empty pieces are dropped. For
            // example "X, Y (42)" gives "X", " Y ", "42", which are then trimmed to three fields.
            // Pieces after the third are ignored.
            string[] splits = item.Split(new[] { ',', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);

            // A field that is missing from the split gets the placeholder, so the dialog always
            // receives three strings.
            p1 = splits.Length > 0 ? splits[0].Trim() : StringTable.GetCachedString20();
            p2 = splits.Length > 1 ? splits[1].Trim() : StringTable.GetCachedString20();
            p3 = splits.Length > 2 ? splits[2].Trim() : StringTable.GetCachedString20();

            FormPatientEdit editPatient = new FormPatientEdit(p1, p2, p3);
            // When the dialog is cancelled or closed, the entry is left unchanged.
            if (editPatient.ShowDialog() != true) return;

            ReplacePatient(item, editPatient.NewPatient);
        }

        private void ReplacePatient(string oldPatient, string newPatient)
        {
            int index = CAD.Patienten.IndexOf(oldPatient);
            // When the old entry is no longer in the list, nothing is replaced, logged or saved.
            if (index < 0) return;

            // The entry is replaced at its old index, so the patient keeps its place in the list.
            CAD.Patienten[index] = newPatient;
            ((System.Windows.Data.CollectionView)PatientListBox.Items).Refresh();

            // Attribut-Dictionary ebenfalls auf den neuen Namen umhaengen.
            if (_patientAttributes.TryGetValue(oldPatient, out var attrs))
            {
                _patientAttributes.Remove(oldPatient);
                // The indexer overwrites any attributes already stored under the new name.
                _patientAttributes[newPatient] = attrs;
            }

            // The log message records both the old and the new entry before the record is saved.
            AddMessage(StringTable.GetCachedString2057() + oldPatient + StringTable.GetCachedString467() + newPatient, null, false);
            SaveAlarm();
        }

        private void OnSuggestionRemoveClick(object sender, RoutedEventArgs e)
        {
            if (SuggestionsListBox.SelectedItem is not SuggestionItem item) return;

            _alarmSuggestions.Remove(item);
            // Refresh_Alarmvorchlag redraws the suggestion list after the removal.
            Refresh_Alarmvorchlag();
        }

        private void QueueRefresh()
        {
            // BeginInvoke queues UeberpruefeAdresse on the UI dispatcher. It runs after the
            // current handler returns, not at once.
            Dispatcher.BeginInvoke(new Action(UeberpruefeAdresse));
        }

        public static void RefreshNameDisplays()
        {
            // When no WPF Application is running, there are no windows to update.
            if (System.Windows.Application.Current == null) return;

            // This method is static, so it updates every open FrmCall window, not a single one.
            foreach (FrmCall form in System.Windows.Application.Current.Windows.OfType<FrmCall>())
            {
                // Alarmierungen
                ((System.Windows.Data.CollectionView)form.SuggestionsListBox.Items).Refresh();
                form.RefreshSuggestionView();

                // Each job's display is refreshed both for the current record and for every record
                // in laufendeCalls.
                foreach (AlarmJobData job in form.CAD.AlarmJobs)
                    job.RefreshDisplay();

                foreach (CallAlarmData archCall in form.laufendeCalls)
                {
                    foreach (AlarmJobData job in archCall.AlarmJobs)
                        job.RefreshDisplay();
                }
            }
        }

        /// <summary>
        /// Each call adds another set of subscriptions, so calling this more than once would make
        /// every handler run several times per event.
        /// </summary>
        private void WireUpEvents()
        {
            StartDateTextBox.LostFocus += OnStartDateLostFocus;
            EndDateTextBox.LostFocus += OnEndDateLostFocus;
            StartTimeTextBox.LostFocus += OnStartTimeLostFocus;
            EndTimeTextBox.LostFocus += OnEndTimeLostFocus;
            StartTimestampButton.Click += OnStartTimestampClick;
            EndTimestampButton.Click += OnEndTimestampClick;
            ClearTimestampButton.Click += OnClearTimestampClick;
        }

        private void UpdateTimestamps()
        {
            // Setting this flag makes OnStartTimeChanged and OnEndTimeChanged ignore the values
            // written below; the finally block clears it even if an exception is thrown.
            isUpdatingUi = true;
            try
            {
                // When there is no record or no incident number, the fields get the placeholder
                // and the time panel is disabled, so there is nothing to edit.
                if (CAD == null || string.IsNullOrWhiteSpace(CAD.Einsatznummer))
                {
                    StartDateTextBox.Text = StringTable.GetCachedString20();
                    StartTimeTextBox.Text = StringTable.GetCachedString20();
                    EndDateTextBox.Text = StringTable.GetCachedString20();
                    EndTimeTextBox.Text = StringTable.GetCachedString20();
                    TimestampSummaryText.Text = StringTable.GetCachedString2058();

                    TimestampBorder.IsEnabled = false;
                    return;
                }

                TimestampBorder.IsEnabled = true;

                // The start shows the earliest timestamp of kind 1581 and falls back to CAD.Datum,
                // the same value OnStartTimeChanged compares against.
                DateTime erstzeit = CAD.ErsterZeitstempel(StringTable.GetCachedString1581()) ?? CAD.Datum;

                StartDateTextBox.Text = erstzeit.ToString(StringTable.GetCachedString30());
                StartTimeTextBox.Text = erstzeit.ToString(StringTable.GetCachedString320());

                // The end comes from the latest timestamp of kind 1982. When there is none, both
                // end fields get the placeholder.
                DateTime? letzteAktion = CAD.LetzterZeitstempel(StringTable.GetCachedString1982());
                EndDateTextBox.Text = letzteAktion?.ToString(StringTable.GetCachedString30()) ?? StringTable.GetCachedString20();
                EndTimeTextBox.Text = letzteAktion?.ToString(StringTable.GetCachedString320()) ?? StringTable.GetCachedString20();

                TimestampSummaryText.Text = BuildTimestampSummary();
            }
            finally
            {
                isUpdatingUi = false;
            }
        }

        private string BuildTimestampSummary()
        {
            if (CAD == null) return StringTable.GetCachedString20();

            List<string> parts = new List<string>();

            // The first entry uses kind 1580, not kind 1581, which the start fields use.
            DateTime? firstStatus = CAD.ErsterZeitstempel(StringTable.GetCachedString1580());
            if (firstStatus.HasValue)
                parts.Add(StringTable.GetCachedString2059() + firstStatus.Value.ToString(StringTable.GetCachedString92()));

            // A null Zeitstempel list is treated as empty. The latest stamp of kind 1982 supplies
            // both who set it (Von) and when.
            IncidentTimestamp? last = (CAD.Zeitstempel ?? new List<IncidentTimestamp>())
                .Where(z => z.Art == StringTable.GetCachedString1982())
                .OrderByDescending(z => z.Zeit)
                .FirstOrDefault();
            if (last != null)
                parts.Add(StringTable.GetCachedString2060() + last.Von + StringTable.GetCachedString284() + last.Zeit.ToString(StringTable.GetCachedString586()) + StringTable.GetCachedString126());

            // When appendSuffixEnabled is set, a fixed text is appended as the last part.
            if (appendSuffixEnabled) parts.Add(StringTable.GetCachedString2061());

            // The parts are joined with cached string 1567 as the separator, so a missing part
            // leaves no empty slot behind.
            return string.Join(StringTable.GetCachedString1567(), parts);
        }

        private bool TryReadDateTimeInputs(TextBox txtDate, TextBox txtTime, out DateTime result)
        {
            result = default;

            // The boxes are first rewritten in their normalized form, so the user sees the text
            // that is then parsed.
            txtDate.Text = Functions.FormatDate(txtDate.Text);
            txtTime.Text = Functions.FormatTime(txtTime.Text, true);

            // When parsing fails, the user is told, the failing box gets focus, and the method
            // returns false with result left at default.
            if (!Functions.TryParseDate(txtDate.Text, out var date))
            {
                DarkMessageBox.Show(StringTable.GetCachedString874(), StringTable.GetCachedString2062(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                txtDate.Focus();
                return false;
            }

            if (!Functions.TryParseTime(txtTime.Text, out var time, true))
            {
                DarkMessageBox.Show(StringTable.GetCachedString875(), StringTable.GetCachedString2062(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                txtTime.Focus();
                return false;
            }

            // The date's midnight value plus the parsed time span gives the full moment; for
            // example a date plus 14:30 gives that date at 14:30.
            result = date.Date + time;
            return true;
        }

        private void OnStartTimeChanged()
        {
            if (isUpdatingUi || CAD == null)
                return;

            if (string.IsNullOrWhiteSpace(CAD.Einsatznummer))
                return;

            if (!TryReadDateTimeInputs(StartDateTextBox, StartTimeTextBox, out var newDateTime))
                return;

            DateTime currentDatum = CAD.ErsterZeitstempel(StringTable.GetCachedString1581()) ?? CAD.Datum;
            // A change of less than one second counts as no change, so leaving the field without
            // editing it neither logs nor saves anything.
            if (Math.Abs((newDateTime - currentDatum).TotalSeconds) < 1)
                return;

            // A start more than five minutes in the future is rejected. For example, at 10:00 an
            // entry of 10:04 is accepted and 10:06 is refused.
            if (newDateTime > DateTime.Now.AddMinutes(5))
            {
                DarkMessageBox.Show(StringTable.GetCachedString2063(), StringTable.GetCachedString2062(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                return;
            }

            CAD.Datum = newDateTime;

            // The earliest stamp of kind 1581 is moved to the new time, which keeps it consistent
            // with what UpdateTimestamps displays. When there is no such stamp, one is added at
            // the new time.
            IncidentTimestamp? klick = (CAD.Zeitstempel ?? new List<IncidentTimestamp>())
                .Where(z => z.Art == StringTable.GetCachedString1581())
                .OrderBy(z => z.Zeit)
                .FirstOrDefault();
            if (klick != null)
                klick.Zeit = newDateTime;
            else
                CAD.AddZeitstempel(StringTable.GetCachedString1581(), Operator.ForProtocol(), null, null, newDateTime);

            LogTimestampChange(StringTable.GetCachedString2064(), currentDatum, newDateTime);

            SaveAlarm();
            // The fields are filled again from the stored data, so they show the saved values in
            // their normalized format.
            UpdateTimestamps();
        }

        private void OnEndTimeChanged()
        {
            if (isUpdatingUi || CAD == null)
                return;

            if (string.IsNullOrWhiteSpace(CAD.Einsatznummer))
                return;

            if (!TryReadDateTimeInputs(EndDateTextBox, EndTimeTextBox, out var newDateTime))
                return;

            // With no end stamp yet, currentDatum stays null; the edit is then always applied, and
            // the log shows cached string 2067 as the old value.
            DateTime? currentDatum = CAD.LetzterZeitstempel(StringTable.GetCachedString1982());
            if (currentDatum != null && Math.Abs((newDateTime - currentDatum.Value).TotalSeconds) < 1)
                return;

            DateTime currentErstDatum = CAD.ErsterZeitstempel(StringTable.GetCachedString1581()) ?? CAD.Datum;
            // The end may not come before the start, which is the earliest stamp of kind 1581 or
            // CAD.Datum. There is no check against future times here.
            if (newDateTime < currentErstDatum)
            {
                DarkMessageBox.Show(StringTable.GetCachedString2065(), StringTable.GetCachedString2062(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                return;
            }

            // Only the latest stamp of kind 1982 is changed; older ones of that kind stay as they
            // are.
            IncidentTimestamp? klick = (CAD.Zeitstempel ?? new List<IncidentTimestamp>())
                .Where(z => z.Art == StringTable.GetCachedString1982())
                .OrderByDescending(z => z.Zeit)
                .FirstOrDefault();
            if (klick != null)
                klick.Zeit = newDateTime;
            else
                CAD.AddZeitstempel(StringTable.GetCachedString1982(), Operator.ForProtocol(), null, null, newDateTime);

            LogTimestampChange(StringTable.GetCachedString2066(), currentDatum, newDateTime);

            SaveAlarm();
            UpdateTimestamps();
        }

        private void LogTimestampChange(string bezeichnung, DateTime? alt, DateTime neu)
        {
            // A missing old value is shown as cached string 2067 rather than as a date.
            string vorher = alt.HasValue ? alt.Value.ToString(StringTable.GetCachedString92()) : StringTable.GetCachedString2067();

            // The change is recorded as a timestamp of kind 2068 and, below, as a form message,
            // both with the old and new values in format 92.
            CAD.AddZeitstempel(StringTable.GetCachedString2068(), Operator.ForProtocol(), null,
                bezeichnung + StringTable.GetCachedString1633() + vorher + StringTable.GetCachedString467() + neu.ToString(StringTable.GetCachedString92()), null);
            AddMessage(bezeichnung + StringTable.GetCachedString2069() + vorher + StringTable.GetCachedString467() + neu.ToString(StringTable.GetCachedString92()), null, false);
        }

        private void OpenTimeline()
        {
            // Without a record and an incident number there is no timeline to show.
            if (CAD == null || string.IsNullOrWhiteSpace(CAD.Einsatznummer))
                return;

            FormEinsatzverlauf logForm = new FormEinsatzverlauf(CAD);
            // Setting the form as owner keeps the modal timeline window tied to it.
            logForm.Owner = this;
            logForm.ShowDialog();
        }
    }
}
