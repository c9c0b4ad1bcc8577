/*
 * Handles the call-taking window's actions: patient questionnaires, incident messages, dialing
 * reporters, creating alarm jobs and suggestions, parsing birth dates, searching locations, and
 * the filterable incident list. Several handlers call SaveAlarm first when no incident number is
 * set, so later steps run against a saved incident. Patient answers are kept per patient name in
 * _patientAnswers and stored back after each query. For the incident list, WireEventHandlers binds
 * ResultGrid to _filteredAlarms and hooks service, network and filter-box events. LoadIncidents
 * fills _allAlarms, and ApplyFilters rebuilds _filteredAlarms through MatchesCallFilter, so
 * LoadIncidents must run before filtering shows anything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alarmmonitor.Class;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Phone;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Telephony;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Alarm;
using Alarmmonitor.Form.Charts;
using Alarmmonitor.Form.Incident;
using Alarmmonitor.Form.Styles;
using AlarmJobs;
using Localization;
using License = Alarmmonitor.Class.Security.License;

namespace Alarmmonitor.Form.Call
{
    public partial class FrmCall : Window
    {
        // Öffnet die interaktive Abfrage für den ersten, zweiten oder einen bereits erfassten Patienten.
        private void OpenPatientQuery(object sender, RoutedEventArgs e)
        {
            // With no incident number, SaveAlarm runs first; the query form below gets
            // _call.Einsatznummer as read after that call.
            if (string.IsNullOrWhiteSpace(_call.Einsatznummer))
                SaveAlarm();

            // Eingegebenen Patienten immer vor der Abfrage in die Liste übernehmen.
            if (!string.IsNullOrWhiteSpace(QueryInputBox.Text))
                BtnPatientAddManual_Click(null, null);

            // Keine Patientenliste vorhanden -> immer einen Patienten anlegen.
            if (_call.Patienten.Count == 0)
            {
                // A default patient is added so the selection below always has at least one entry;
                // Items.Refresh makes the list box show it, and the alarm is saved with it.
                _call.Patienten.Add(StringTable.DefaultPatientName());
                PatientListBox.Items.Refresh();
                SaveAlarm();
            }

            // Zielpatient bestimmen.
            string selectedPatient;

            // With exactly one patient no dialog is shown. With two or more, FormPatientSelection
            // decides, and any result other than true ends the method before a query opens.
            if (_call.Patienten.Count == 1)
            {
                selectedPatient = _call.Patienten[0];
            }
            else
            {
                var dlg = new FormPatientSelection(_call.Patienten, StringTable.SelectPatientPrompt());
                bool? dlgResult = dlg.ShowDialog();

                if (dlgResult != true)
                    return;

                selectedPatient = dlg.SelectedPatient;
            }

            // Vorhandene Antworten dieses Patienten laden.
            Dictionary<string, string> existingAnswers = null;

            // Answers are keyed by the exact patient name string, so a name that differs in any
            // character finds no entry and existingAnswers stays null.
            if (_patientAnswers.ContainsKey(selectedPatient))
                existingAnswers = _patientAnswers[selectedPatient];

            // The steps above (default patient, SaveAlarm) have already run when this check
            // returns early.
            if (!IsFeatureLicensed(StringTable.PatientQueryFeature()))
                return;

            // The question set depends on HasValidDate for the chosen patient, and any earlier
            // answers are passed in with the questions.
            var query = new FormQuery(StringTable.PatientLabelPrefix() + selectedPatient, _call.Einsatznummer, CallQuestionBuilder.BuildQuestions(HasValidDate(selectedPatient)), existingAnswers)
            {
                Owner = this
            };
            // activeQueryForm refers to the form while ShowDialog blocks; the finally block calls
            // CloseOpenJsonQueryForm even if ShowDialog throws.
            activeQueryForm = query;
            bool? result;

            try
            {
                result = query.ShowDialog();
            }
            finally
            {
                CloseOpenJsonQueryForm();
            }

            // A null result ends here without storing answers. A false result still stores them
            // and is logged below as not saved.
            if (result == null)
                return;

            // Prüfen, ob sich wirklich etwas geändert hat:
            // Wenn vorher kein Dictionary vorhanden war -> neuer Log-Eintrag.
            // Wenn vorher ein Dictionary vorhanden war und die neuen Antworten abweichen -> neuer Log-Eintrag.
            // Wenn die Antworten identisch bleiben -> kein Log-Eintrag.
            bool dictionaryWasNull = existingAnswers == null;

            // Both dictionaries are sorted by key and compared pair by pair, so entry order does
            // not matter but every key and value must match. Example: {a:1,b:2} equals {b:2,a:1};
            // {a:1} against {a:1,b:2} counts as changed.
            bool answersChanged =
                existingAnswers == null ||
                !existingAnswers.OrderBy(kvp => kvp.Key).SequenceEqual(
                    query.Outcome.Answers.OrderBy(kvp => kvp.Key));

            // Antworten genau unter dem erkannten Patientennamen speichern.
            // Dadurch erscheinen sie beim nächsten Öffnen wieder genau unter diesem Patienten.
            _patientAnswers[selectedPatient] = query.Outcome.Answers;

            // First query for a patient logs "created", a later query with different answers logs
            // "changed", and identical answers log nothing, though they are still stored and
            // saved.
            if (answersChanged)
            {
                if (dictionaryWasNull)
                {
                    AddMessage(
                        StringTable.PatientQueryMessagePrefix() + selectedPatient + StringTable.PatientQueryCreatedSuffix(),
                        null,
                        false);
                }
                else
                {
                    AddMessage(
                        StringTable.PatientQueryMessagePrefix() + selectedPatient + StringTable.PatientQueryChangedSuffix(),
                        null,
                        false);
                }

                // The not-saved note is only added when the answers changed; a false result with
                // unchanged answers adds no message.
                if (result == false)
                {
                    AddMessage(
                        StringTable.PatientQueryNotSavedPrefix() + selectedPatient + StringTable.PatientQueryNotSavedSuffix(),
                        null,
                        false);
                }
            }

            // The summary is rebuilt and the alarm saved on every path that reaches here,
            // including when nothing changed.
            BuildPatientSummary();

            SaveAlarm();
        }

        // Übernimmt eine Nachricht in den aktuellen Einsatz.
        private void OnSendMessageClick(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input is left in the box and nothing is sent.
            if (string.IsNullOrWhiteSpace(MessageInputBox.Text))
                return;

            string text = MessageInputBox.Text;
            MessageInputBox.Clear();

            // When appendSuffixEnabled is set, StringTable.FollowUpMessageSuffix() is appended
            // after the box has already been cleared.
            if (appendSuffixEnabled)
                text += StringTable.FollowUpMessageSuffix();

            AddMessage(text, null, false);
        }

        // Öffnet die zugehörige Lagemeldung.
        private void OpenEmergencyReport(object sender, RoutedEventArgs e)
        {
            // Saves once to get a number; if there is still none afterwards, no report is opened.
            if (string.IsNullOrWhiteSpace(currentEmergencyNumber))
                SaveAlarm();

            if (string.IsNullOrWhiteSpace(currentEmergencyNumber))
                return;

            Lagemeldung.OeffneFuerEinsatz(currentEmergencyNumber, this);
        }

        // Übernimmt einen Vorschlag aus der Nachrichtenliste in das Eingabefeld.
        private void InsertSuggestion(object sender, RoutedEventArgs e)
        {
            // Only string items are taken over; the text passes through CleanMessage and the caret
            // is placed at its end for further typing.
            if (MessageListBox.SelectedItem is not string text)
                return;

            MessageInputBox.Text = CleanMessage(text);
            MessageInputBox.Focus();
            MessageInputBox.CaretIndex = MessageInputBox.Text.Length;
        }

        // Prüft zentral Telefonie-Lizenz, Rufnummer und Fehler beim externen Wahlprogramm.
        private void DialNumber(string number, string target)
        {
            // The telephony license is checked first; without it nothing is saved, dialed or
            // logged.
            if (!License.RequireFeature(License.LicenseFeature.Telephone, StringTable.TextAt1064()))
                return;

            // Saving happens before the number check, so even a call that fails for a missing
            // number leaves the incident saved.
            if (string.IsNullOrWhiteSpace(currentEmergencyNumber))
                SaveAlarm();

            // Wenn die Rufnummer fehlt, wird bewusst KEIN Programm gestartet,
            // sondern nur ein verständlicher Hinweis angezeigt.
            if (string.IsNullOrWhiteSpace(number))
            {
                // A missing number shows an error box and adds a main-list entry, but starts no
                // dialer and adds no message to the incident.
                DarkMessageBox.Show(
                    StringTable.MissingNumberMessage(),
                    StringTable.GetCachedString26(),
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Error,
                    null);

                FormMonitor.AddMainListBoxStatic(
                    StringTable.MissingNumberLogText(),
                    FormMonitor.MessageType.Anruf,
                    FormMonitor.MessageDirection.Send,
                    number,
                    true,
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20());

                return;
            }

            // The number is normalized before both paths, and the normalized form is what appears
            // in the incident messages.
            number = Functions.NormalizePhoneNumber(number);

            // With internal SIP the call goes to PhoneWindowManager and the method returns before
            // the external dialer is tried.
            if (Settings.UseInternalSip)
            {
                // A null incident number is replaced by StringTable.GetCachedString20() for the
                // phone window.
                PhoneWindowManager.Dial(number, target, currentEmergencyNumber ?? StringTable.GetCachedString20());
                string logText = StringTable.InternalCallStartedText();
                Log.AddLine(logText, Log.Mode.minimal, StringTable.GetCachedString65(), StringTable.GetCachedString80(), target, TimeSpan.Zero, null, StringTable.CallLogCategory(), StringTable.CallLogSubcategory());
                AddMessage(logText + StringTable.GetCachedString284() + target + StringTable.CallNumberSeparator() + number + StringTable.CallMessageEnd(), null, false);

                return;
            }

            // Dial reports its outcome and hands back the executable path; the path is only passed
            // to Describe in the failure branch.
            ExternalDialer.Result result = ExternalDialer.Dial(number, out string exePath);

            // Started: log entry with GetCachedString65, main-list entry with the incident number,
            // and an incident message. Any other result: log entry with GetCachedString45, an
            // error box, a failure main-list entry and a failure incident message.
            if (result == ExternalDialer.Result.Started)
            {
                string logText = ExternalDialer.Describe(result, null);

                Log.AddLine(
                    logText,
                    Log.Mode.minimal,
                    StringTable.GetCachedString65(),
                    null,
                    null,
                    TimeSpan.Zero,
                    null,
                    StringTable.CallLogCategory(),
                    StringTable.CallLogSubcategory());

                FormMonitor.AddMainListBoxStatic(
                    logText + StringTable.IncidentNumberLabel() + currentEmergencyNumber + StringTable.GetCachedString126(),
                    FormMonitor.MessageType.Anruf,
                    FormMonitor.MessageDirection.Send,
                    target,
                    true,
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20());

                AddMessage(logText + StringTable.GetCachedString284() + target + StringTable.CallNumberSeparator() + number + StringTable.CallMessageEnd(), null, false);
            }
            else
            {
                string logText = ExternalDialer.Describe(result, exePath);

                Log.AddLine(
                    logText,
                    Log.Mode.minimal,
                    StringTable.GetCachedString45(),
                    null,
                    null,
                    TimeSpan.Zero,
                    null,
                    StringTable.CallLogCategory(),
                    StringTable.CallLogSubcategory());

                DarkMessageBox.Show(
                    logText,
                    StringTable.GetCachedString76(),
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Error,
                    null);

                FormMonitor.AddMainListBoxStatic(
                    StringTable.DialerStartFailedText(),
                    FormMonitor.MessageType.Anruf,
                    FormMonitor.MessageDirection.Send,
                    target,
                    true,
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20());

                AddMessage(StringTable.DialerFailedPrefix() + target + StringTable.CallNumberSeparator() + number + StringTable.CallMessageEnd(), null, false);
            }
        }

        // Legt einen Alarm-Job direkt aus dem Anrufformular an.
        private void AddJob(object sender, RoutedEventArgs e)
        {
            // A cancelled dialog or a null result from JobFactory.FromDialog ends the method
            // without changes.
            var formJob = new FormJob(FormJob.JobDialogMode.Full, false);

            if (formJob.ShowDialog() != true)
                return;

            AlarmJobData job = JobFactory.FromDialog(
                formJob,
                Alarmmonitor.Class.Call.Operator.ForProtocol());

            if (job == null)
                return;

            // New jobs go to index 0, so the list holds the newest job first.
            _call.AlarmJobs.Insert(0, job);

            // The job state display is refreshed before saving so it already shows the inserted
            // job.
            ShowCallAppointmentJobState();
            SaveAlarm();
        }

        // Legt einen neuen Vorschlag aus dem Job-Dialog an.
        private void AddSuggestion(object sender, RoutedEventArgs e)
        {
            var formJob = new FormJob(FormJob.JobDialogMode.Full, false);

            if (formJob.ShowDialog() != true)
                return;

            // The flags are checked in a fixed order and the first true one picks the type; with
            // none set the type is StringTable.GetCachedString20(). A null or whitespace type adds
            // nothing.
            string stichwortType = formJob.IsCalloutSelected
                ? StringTable.CalloutType()
                : formJob.IsBrivoZaSelected
                    ? StringTable.AlarmPointType()
                : formJob.IsSDSSelected
                    ? StringTable.GetCachedString73()
                    : formJob.IsMSDSSelected
                        ? StringTable.MsdsType()
                        : formJob.IsEmailSelected
                            ? StringTable.TextAt1168()
                            : formJob.IsAnnounceCallSelected
                                ? StringTable.AnnounceCallType()
                                : formJob.IsFuenftonSelected
                                    ? StringTable.FuenftonType()
                                : formJob.IsDIVERAAlarmSelected
                                    ? StringTable.GetCachedString330()
                                : formJob.IsDIVERAInfoSelected
                                    ? StringTable.DiveraInfoType()
                                    : StringTable.GetCachedString20();

            if (string.IsNullOrWhiteSpace(stichwortType))
                return;

            // Types starting with TemplatePrefix are stored without a target; all other types need
            // SelectedTarget, and without one nothing is added.
            if (stichwortType.StartsWith(StringTable.TemplatePrefix()))
            {
                _listSuggestions.Insert(0, new SuggestionItem
                {
                    Type = stichwortType
                });
            }
            else
            {
                if (formJob.SelectedTarget == null)
                    return;

                SuggestionItem item;

                // Fuenfton and Subscriber targets are handled by kind; every other kind is stored
                // as a GSSI entry with IsGssi set.
                if (formJob.SelectedTarget.Kind == FormJob.JobTargetKind.Fuenfton)
                {
                    item = new SuggestionItem
                    {
                        Type = stichwortType,
                        FuenftonId = formJob.SelectedTarget.Fuenfton?.Id,
                        SubscriberName = formJob.SelectedTarget.Fuenfton?.Name ?? StringTable.GetCachedString20()
                    };
                }
                else if (formJob.SelectedTarget.Kind == FormJob.JobTargetKind.Subscriber)
                {
                    // A blank subscriber GUID is stored as null rather than as the blank text.
                    Alarmmonitor.Class.Tetra.Subscriber subscriber = formJob.SelectedTarget.Subscriber;
                    item = new SuggestionItem
                    {
                        Type = stichwortType,
                        SubscriberGuid = string.IsNullOrWhiteSpace(subscriber?._Guid) ? null : subscriber._Guid,
                        SubscriberName = subscriber?._Name ?? StringTable.GetCachedString20()
                    };
                }
                else
                {
                    // A missing GSSI object yields Gssi 0 and the Sub value
                    // StringTable.GetCachedString20().
                    item = new SuggestionItem
                    {
                        Type = stichwortType,
                        IsGssi = true,
                        Gssi = formJob.SelectedTarget.Gssi?._GSSI ?? 0,
                        Sub = formJob.SelectedTarget.Gssi?._SubAdresse ?? StringTable.GetCachedString20()
                    };
                }

                // Suggestions are inserted at the front, and both branches end in
                // SaveFormSuggestions, which persists the list.
                _listSuggestions.Insert(0, item);
            }

            SaveFormSuggestions();
        }

        // Wählt die Rufnummer des ersten Meldenden.
        private void DialReporter1(object sender, RoutedEventArgs e)
        {
            // Uses the first reporter's number and name as the call target, so license, saving and
            // error handling all come from DialNumber.
            DialNumber(NumberTextBox.Text, ReporterNameBox.Text);
        }

        // Wählt die Rufnummer des zweiten Meldenden.
        private void DialReporter2(object sender, RoutedEventArgs e)
        {
            // Same as DialReporter1 but with the second reporter's number and name.
            DialNumber(CallerPhoneTextBox.Text, CallerNameTextBox.Text);
        }

        /// <summary>
        /// Hands the first reporter's number and the clicked button (null if the sender is not a
        /// Button) to PlaceCall, bypassing DialNumber's checks.
        /// </summary>
        private void StartReporter1Call(object sender, RoutedEventArgs e)
        {
            PlaceCall(NumberTextBox.Text, sender as Button);
        }

        /// <summary>
        /// Second-reporter variant of StartReporter1Call using CallerPhoneTextBox.
        /// </summary>
        private void StartReporter2Call(object sender, RoutedEventArgs e)
        {
            PlaceCall(CallerPhoneTextBox.Text, sender as Button);
        }

        // Meldet, dass für diese Sitzung bereits ein Eye-Fall aktiv ist.
        private void NotifySessionActive(string text, string sessionId)
        {
            // Nothing is reported when the session is not in _activeEmergencys.
            if (_activeEmergencys.ContainsKey(sessionId))
            {
                AddMessage(StringTable.EmergencyEyeSessionActiveText() + text, null, true);
            }
        }

        // Entfernt die zuletzt bekannte Eye-Sitzung aus den aktiven Fällen.
        private void ClearEmergencyEyeSession()
        {
            // Without a last session or session id nothing changes.
            string sessionId = EmergencyEye.LastSession?.logSessionId;

            if (sessionId == null)
                return;

            // Remove returns true only when the id was present, so the cleared message appears
            // once per session.
            if (_activeEmergencys.Remove(sessionId))
            {
                AddMessage(StringTable.EmergencyEyeSessionClearedText(), null, true);
            }
        }

        /// <summary>
        /// Collects the current form fields into a CallJobContext; a null incident number becomes
        /// StringTable.GetCachedString20(), and only the first reporter is included.
        /// </summary>
        private CallJobContext BuildCallJobContext()
        {
            return new CallJobContext
            {
                Einsatznummer = currentEmergencyNumber ?? StringTable.GetCachedString20(),
                Stichwort = CodeWordBox.Text,
                Meldebild = ReportPatternBox.Text,
                Gemeinde = LocationTextBox.Text,
                Ortsteil = DistrictBox.Text,
                Strasse = StreetBox.Text,
                Hausnummer = HouseNumberBox.Text,
                Objekt = ObjectBox.Text,
                Ortshinweis = LocationHintBox.Text,
                Bemerkung = RemarkBox.Text,
                QueryResult = QueryResultBox.Text,
                Meldender1Name = ReporterNameBox.Text,
                Meldender1Telefon = NumberTextBox.Text
            };
        }

        // Sucht passende Orte zur Eingabe (höchstens 20 Treffer).
        private void SearchLocations(object sender, TextChangedEventArgs e)
        {
            var search = new LocationSearchState();
            // The search is trimmed and lower-cased, then split on spaces into terms that
            // search.Matches tests. Example: "  Haupt 12 " gives the terms "haupt" and "12".
            string text = LocationSearchBox.Text.Trim().ToLower();
            // Suggestions are cleared before the empty check, so emptying the box also empties the
            // list.
            _locationSuggestions.Clear();

            if (string.IsNullOrWhiteSpace(text))
                return;

            search.Terms = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // At most 20 locations are kept; _locationMatches and _locationSuggestions are filled
            // in the same order, so index i of one matches index i of the other.
            _locationMatches = LocationService.Locations.Where(search.Matches).Take(20).ToList();

            foreach (LocationData location in _locationMatches)
                _locationSuggestions.Add(location.ToString());

            ShowLocationSuggestions(LocationSearchBox);
        }

        // Wandelt die Geburtsdatums-Eingabe um und berechnet das Alter.
        private void ParseDateInput(object sender, RoutedEventArgs e)
        {
            string input = DateBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(input))
                return;

            // Every non-digit is dropped, so "12.03.85" becomes "120385" and takes the six-digit
            // branch.
            input = new string(input.Where(char.IsDigit).ToArray());

            string day;
            string month;
            string year;

            // Four digits are day and month in the current year. Eight digits are day, month and
            // full year. Any other length clears both boxes.
            if (input.Length == 4)
            {
                day = input.Substring(0, 2);
                month = input.Substring(2, 2);
                year = DateTime.Now.Year.ToString();
            }
            else if (input.Length == 6)
            {
                day = input.Substring(0, 2);
                month = input.Substring(2, 2);
                // Two-digit years up to the current year's last two digits count as 2000s, higher
                // ones as 1900s. Example: with the current year ending in 24, 10 becomes 2010 and
                // 50 becomes 1950.
                int shortYear = int.Parse(input.Substring(4, 2));
                year = (shortYear <= DateTime.Now.Year % 100 ? 2000 + shortYear : 1900 + shortYear).ToString();
            }
            else if (input.Length == 8)
            {
                day = input.Substring(0, 2);
                month = input.Substring(2, 2);
                year = input.Substring(4, 4);
            }
            else
            {
                DateBox.Clear();
                AgeBox.Clear();
                return;
            }

            // The parts are joined with StringTable.GetCachedString108() between them, and
            // DateTime.TryParse decides validity; an impossible date such as day 31 of month 02
            // clears both boxes.
            string dateText = day + StringTable.GetCachedString108() + month + StringTable.GetCachedString108() + year;

            if (DateTime.TryParse(dateText, out DateTime birthDate))
            {
                DateBox.Text = birthDate.ToString(StringTable.GetCachedString30());
                // Age is the year difference minus one if this year's birthday has not yet come.
                // Example: a difference of 40 before the birthday gives 39.
                int age = DateTime.Now.Year - birthDate.Year;

                if (DateTime.Now < birthDate.AddYears(age))
                    age--;

                AgeBox.Text = age.ToString();
            }
            else
            {
                DateBox.Clear();
                AgeBox.Clear();
            }
        }

        /// <summary>
        /// Marks the event handled, opens the alarm, then queues ShowCallTab at ContextIdle so the
        /// tab switch runs after the pending input and layout work on the dispatcher.
        /// </summary>
        private void SelectIncidentRow(object sender, MouseButtonEventArgs e)
        {
            if (IncidentGrid.SelectedItem is not CallAlarmData alarm)
                return;

            e.Handled = true;
            OpenAlarm(alarm, false);
            base.Dispatcher.BeginInvoke(new Func<bool>(ShowCallTab), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Each call adds another subscription to every event, so it must run only once per window.
        /// RefreshIncidents is attached to both AlarmService.Changed and CallNetwork.ListChanged.
        /// </summary>
        private void WireEventHandlers()
        {
            ResultGrid.ItemsSource = _filteredAlarms;
            ClearFilterButton.Click += ResetFilters;
            AlarmService.Changed += RefreshIncidents;
            AlarmService.Changed += OnAlarmServiceChanged;
            CallNetwork.ListChanged += RefreshIncidents;
            base.Closed += OnWindowClosed;

            // All nine filter boxes share one TextChanged handler.
            foreach (TextBox box in new[] { FilterIncidentBox, FilterLocationBox, FilterDistrictBox, FilterStreetBox, FilterHouseBox, FilterDateFromBox, FilterDateToBox, FilterTimeFromBox, FilterTimeToBox })
            {
                box.TextChanged += OnFilterTextChanged;
            }

            // Only the two date boxes are reformatted, and only when they lose focus.
            FilterDateFromBox.LostFocus += FormatDateField;
            FilterDateToBox.LostFocus += FormatDateField;
            FilterStatusComboBox.SelectionChanged += OnFilterStatusChanged;
            MainTabs.SelectionChanged += OnMainTabChanged;
        }

        /// <summary>
        /// Each Text assignment also raises TextChanged on that box; ApplyFilters then runs once
        /// more after all fields and the status index 0 are reset.
        /// </summary>
        private void ResetFilters(object sender, RoutedEventArgs e)
        {
            FilterIncidentBox.Text = StringTable.GetCachedString20();
            FilterLocationBox.Text = StringTable.GetCachedString20();
            FilterDistrictBox.Text = StringTable.GetCachedString20();
            FilterStreetBox.Text = StringTable.GetCachedString20();
            FilterHouseBox.Text = StringTable.GetCachedString20();
            FilterTimeFromBox.Text = StringTable.GetCachedString20();
            FilterTimeToBox.Text = StringTable.GetCachedString20();
            FilterDateFromBox.Text = StringTable.GetCachedString20();
            FilterDateToBox.Text = StringTable.GetCachedString20();
            FilterStatusComboBox.SelectedIndex = 0;
            ApplyFilters();
        }

        /// <summary>
        /// Queues ReloadIncidentList on the window's dispatcher, so the reload runs on the UI
        /// thread whichever thread raised the event.
        /// </summary>
        private void RefreshIncidents()
        {
            base.Dispatcher.BeginInvoke(new Action(ReloadIncidentList));
        }

        private void LoadIncidents()
        {
            // Client instances take a copy of the network's incident list; others load all alarms
            // from AlarmService.
            _allAlarms = CallNetwork.IsClient
                ? CallNetwork.Incidents.ToList()
                : AlarmService.LoadAllAlarms();

            ApplyFilters();
        }

        private void ApplyFilters()
        {
            string searchText = FilterIncidentBox.Text.Trim();
            string incidentNumber = FilterLocationBox.Text.Trim();
            string location = FilterDistrictBox.Text.Trim();
            string patient = FilterStreetBox.Text.Trim();
            string keyword = FilterHouseBox.Text.Trim();
            // Unparsable date or time text gives null, which turns that bound off instead of
            // excluding every alarm.
            DateTime? dateFrom = ParseDateFilter(FilterDateFromBox.Text);
            DateTime? dateTo = ParseDateFilter(FilterDateToBox.Text);
            TimeSpan? timeFrom = ParseTimeFilter(FilterTimeFromBox.Text);
            TimeSpan? timeTo = ParseTimeFilter(FilterTimeToBox.Text);
            // If the selection is no ComboBoxItem with string content, the status becomes
            // AllStatusesText, which turns the status filter off.
            string status = (FilterStatusComboBox.SelectedItem as ComboBoxItem)?.Content as string ?? StringTable.AllStatusesText();

            // Matches are ordered newest first by Datum.
            List<CallAlarmData> matches = _allAlarms
                .Where(alarm => MatchesCallFilter(alarm, searchText, incidentNumber, location, patient, keyword, dateFrom, dateTo, timeFrom, timeTo, status))
                .OrderByDescending(alarm => alarm.Datum)
                .ToList();

            // The collection is cleared and refilled rather than replaced, because
            // ResultGrid.ItemsSource is bound to this instance.
            _filteredAlarms.Clear();

            foreach (CallAlarmData alarm in matches)
                _filteredAlarms.Add(alarm);

            // Shows the match count with the total when a filter removed alarms, otherwise the
            // count with the total suffix only.
            ResultCountText.Text = _allAlarms.Count != matches.Count
                ? matches.Count + StringTable.GetCachedString406() + _allAlarms.Count + StringTable.FilteredCountSuffix()
                : matches.Count + StringTable.TotalCountSuffix();
        }

        /// <summary>
        /// All criteria must hold; an empty text or a null bound skips that criterion. The keyword
        /// passes if it is found in either Stichwort or Meldebild.
        /// </summary>
        private static bool MatchesCallFilter(CallAlarmData alarm, string searchText, string incidentNumber, string location, string patient, string keyword, DateTime? dateFrom, DateTime? dateTo, TimeSpan? timeFrom, TimeSpan? timeTo, string status)
        {
            if (searchText.Length > 0 && !ContainsIgnoreCase(BuildSearchText(alarm), searchText))
                return false;

            if (incidentNumber.Length > 0 && !ContainsIgnoreCase(alarm.Einsatznummer, incidentNumber))
                return false;

            if (location.Length > 0 && !ContainsIgnoreCase(alarm.Ort, location))
                return false;

            if (patient.Length > 0 && !ContainsIgnoreCase(alarm.PatientenAnzeige, patient))
                return false;

            if (keyword.Length > 0 && !ContainsIgnoreCase(alarm.Stichwort, keyword) && !ContainsIgnoreCase(alarm.Meldebild, keyword))
                return false;

            // Dates are compared on the date part only, and both bounds are inclusive.
            if (dateFrom.HasValue && alarm.Datum.Date < dateFrom.Value)
                return false;

            if (dateTo.HasValue && alarm.Datum.Date > dateTo.Value)
                return false;

            if (timeFrom.HasValue || timeTo.HasValue)
            {
                TimeSpan time = alarm.Datum.TimeOfDay;

                // When from is later than to, the range wraps past midnight: 22:00–06:00 lets
                // 23:30 and 05:00 pass but rejects 12:00. With only one bound the range is open on
                // the other side.
                if (timeFrom.HasValue && timeTo.HasValue)
                {
                    // Ein Zeitraum über Mitternacht (z.B. 22:00 - 06:00) ist erlaubt.
                    bool inRange = timeFrom.Value <= timeTo.Value
                        ? time >= timeFrom.Value && time <= timeTo.Value
                        : time >= timeFrom.Value || time <= timeTo.Value;

                    if (!inRange)
                        return false;
                }
                else
                {
                    if (timeFrom.HasValue && time < timeFrom.Value)
                        return false;

                    if (timeTo.HasValue && time > timeTo.Value)
                        return false;
                }
            }

            // A null Zustand counts as DefaultStatusText, and the status comparison ignores case.
            if (status != StringTable.AllStatusesText() && !string.Equals(alarm.Zustand ?? StringTable.DefaultStatusText(), status, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Joins all non-blank text fields, including every message, with
        /// StringTable.GetCachedString94() so one free-text term can match any of them.
        /// </summary>
        private static string BuildSearchText(CallAlarmData alarm) =>
            string.Join(StringTable.GetCachedString94(), new[]
            {
                alarm.Einsatznummer,
                alarm.Ort,
                alarm.Adresse?.Gemeinde,
                alarm.Adresse?.Objekt,
                alarm.Stichwort,
                alarm.Meldebild,
                alarm.Bemerkung,
                alarm.Ortshinweis,
                alarm.AbfrageErgebniss,
                alarm.PatientenAnzeige,
                alarm.Meldender1?.Name,
                alarm.Meldender1?.Telefon,
                alarm.Meldender2?.Name,
                alarm.Meldender2?.Telefon,
                alarm.Meldungen == null ? StringTable.GetCachedString20() : string.Join(StringTable.GetCachedString94(), alarm.Meldungen)
            }.Where(part => !string.IsNullOrWhiteSpace(part)));

        private void FormatDateField(object sender, RoutedEventArgs e)
        {
            // Empty boxes are left as they are.
            if (sender is not TextBox box || string.IsNullOrWhiteSpace(box.Text))
                return;

            box.Text = Functions.FormatDate(box.Text);
        }

        private static DateTime? ParseDateFilter(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // The time part is dropped so the date bounds compare against alarm.Datum.Date.
            return Functions.TryParseDate(text, out DateTime date) ? date.Date : (DateTime?)null;
        }

        // Akzeptiert "hh:mm", "hh" sowie "hmm"/"hhmm".
        private static TimeSpan? ParseTimeFilter(string text)
        {
            text = (text ?? StringTable.GetCachedString20()).Trim();

            if (text.Length == 0)
                return null;

            // Text with any non-digit is parsed as a TimeSpan with invariant culture, e.g. "7:30"
            // gives 07:30.
            if (!text.All(char.IsDigit) && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan time))
                return time;

            if (int.TryParse(text, out int value))
            {
                // One or two digits are hours 0–23: "7" gives 07:00, while "24" falls through and
                // gives null.
                if (text.Length <= 2 && value >= 0 && value <= 23)
                    return TimeSpan.FromHours(value);

                if (text.Length == 3 || text.Length == 4)
                {
                    // Three or four digits split into hours and minutes: "730" gives 07:30 and
                    // "2359" gives 23:59, while "1260" gives null because 60 minutes is out of
                    // range. Five or more digits also give null.
                    int hours = value / 100;
                    int minutes = value % 100;

                    if (hours >= 0 && hours <= 23 && minutes >= 0 && minutes <= 59)
                        return new TimeSpan(hours, minutes, 0);
                }
            }

            return null;
        }

        /// <summary>
        /// Double-click and activate share OpenSelectedIncident.
        /// </summary>
        private void HandleIncidentDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedIncident();
        }

        private void HandleIncidentActivate(object sender, RoutedEventArgs e)
        {
            OpenSelectedIncident();
        }

        private void OpenSelectedIncident()
        {
            if (ResultGrid.SelectedItem is not CallAlarmData alarm)
                return;

            // Only an alarm whose Zustand equals ActiveCallStatus, ignoring case, is loaded as
            // active; FocusCallTab is then queued at ContextIdle.
            bool isActive = string.Equals(alarm.Zustand, StringTable.ActiveCallStatus(), StringComparison.OrdinalIgnoreCase);
            LoadAlarmData(alarm, isActive);
            base.Dispatcher.BeginInvoke(new Action(FocusCallTab), DispatcherPriority.ContextIdle);
        }
    }
}
