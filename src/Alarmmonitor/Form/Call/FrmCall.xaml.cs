/*
 * Part of the incident window: the operator picks an incident from the result grid, removes it or
 * shows it on a map, and edits its address, reporter, patient and message data with suggestion
 * lists drawn from location and keyword data. Loading an incident fills the form and keeps a
 * baseline copy of its messages. Saving either writes to local storage and broadcasts the incident
 * (server), or sends a patch against that baseline (client). The fields currentEmergencyNumber,
 * _aktuellerEinsatz, _baselineMeldungen, appendSuffixEnabled and istAbgeschlossen carry this state
 * between handlers. Appending a message to an incident without a number first saves it to obtain
 * one.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Converters;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Form.Styles;
using AlarmJobs;
using AlarmNotifications;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Interaktionslogik für FrmCall.xaml
    /// </summary>
    public partial class FrmCall : Window
    {
        #region Button 
        /// <summary>
        /// Removes the selected incident from the local database after a yes/no confirmation, then
        /// updates the network and the local grids.
        /// </summary>
        private void OnCallClick(object sender, RoutedEventArgs e)
        {
            var alarm = ResultGrid.SelectedItem as CallAlarmData;
            if (alarm == null) return;

            // The client check runs before the confirmation, so a client only ever sees the
            // blocked-action notice and no removal prompt.
            if (Alarmmonitor.Class.CallNet.CallNetwork.IsClient)
            {
                Alarmmonitor.Form.Styles.DarkMessageBox.Show(StringTable.ClientActionBlockedText() + Environment.NewLine + Environment.NewLine + StringTable.ClientActionBlockedHint(), StringTable.ConfirmRemoveTitle(), Alarmmonitor.Form.Styles.DarkMessageBoxButtons.OK, Alarmmonitor.Form.Styles.DarkMessageBoxIcon.Info, this);
                return;
            }

            var answer = Alarmmonitor.Form.Styles.DarkMessageBox.Show(
                StringTable.IncidentPrefix() + alarm.Einsatznummer + StringTable.RemoveConfirmSuffix() +
                Environment.NewLine + Environment.NewLine +
                alarm.Stichwort + Environment.NewLine + alarm.Ort + Environment.NewLine +
                StringTable.CreatedLabel() + alarm.Datum.ToString(StringTable.DateTimeFormat()) + Environment.NewLine + Environment.NewLine + StringTable.ContinueQuestion(),
                StringTable.ConfirmRemoveTitle(),
                Alarmmonitor.Form.Styles.DarkMessageBoxButtons.YesNo,
                Alarmmonitor.Form.Styles.DarkMessageBoxIcon.Warning,
                owner: this
            );

            // Any result other than Yes aborts without touching the database.
            if (answer != Alarmmonitor.Form.Styles.DarkMessageBoxResult.Yes)
                return;

            bool success;
            // An exception is logged and shown as an error. A false return from RemoveEntry ends
            // silently with nothing logged and no refresh.
            try
            {
                success = LocalDatabase.RemoveEntry(alarm.Einsatznummer);
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.IncidentPrefix() + alarm.Einsatznummer + StringTable.RemoveFailedLogText() + ex.Message, Log.Mode.minimal, StringTable.GetCachedString82());
                Alarmmonitor.Form.Styles.DarkMessageBox.Show(
                    StringTable.RemoveFailedText(),
                    StringTable.ConfirmRemoveTitle(),
                    Alarmmonitor.Form.Styles.DarkMessageBoxButtons.OK,
                    Alarmmonitor.Form.Styles.DarkMessageBoxIcon.Error,
                    owner: this
                );
                return;
            }

            if (!success)
                return;

            Log.AddLine(StringTable.IncidentPrefix() + alarm.Einsatznummer + StringTable.RemovedByLogText() + Alarmmonitor.Class.Call.Operator.ForProtocol() + StringTable.GetCachedString108(), Log.Mode.minimal, StringTable.GetCachedString82());

            // If the removed incident is the one open in the editor, it is closed so the form does
            // not keep editing a deleted record. The comparison is ordinal, so the numbers must
            // match exactly.
            if (string.Equals(currentEmergencyNumber, alarm.Einsatznummer, StringComparison.Ordinal))
                CloseCurrentIncident();

            // The list is broadcast first so network clients drop the entry; the local grids are
            // then refreshed and reloaded.
            Alarmmonitor.Class.CallNet.CallNetwork.BroadcastList();
            RefreshIncidents();
            ReloadIncidents();
        }

        /// <summary>
        /// Opens the map window for the selected incident, using the stored coordinates or
        /// geocoding the address when they are missing.
        /// </summary>
        private void OnMapClick(object sender, RoutedEventArgs e)
        {
            var alarm = ResultGrid.SelectedItem as CallAlarmData;
            if (alarm == null)
                return;

            double? lat = alarm.Adresse?.Lat;
            double? lng = alarm.Adresse?.Lng;
            // Both values must be present. A stored latitude without a longitude still triggers
            // geocoding, and the geocoded pair then replaces both. Only district, street and house
            // number are passed; the municipality is not.
            if (!lat.HasValue || !lng.HasValue)
            {
                var geocoded = LocationService.GetCoordinates(
                    alarm.Adresse?.Ortsteil ?? StringTable.GetCachedString20(), alarm.Adresse?.Straße ?? StringTable.GetCachedString20(),
                    alarm.Adresse?.Hausnummer ?? StringTable.GetCachedString20());
                // A null geocoding result leaves both values null, which the next check turns into
                // an info message.
                lat = geocoded?.Item1;
                lng = geocoded?.Item2;
            }

            if (!lat.HasValue || !lng.HasValue)
            {
                Alarmmonitor.Form.Styles.DarkMessageBox.Show(
                    StringTable.NoCoordinatesText() + alarm.Einsatznummer + StringTable.NoCoordinatesSuffix(),
                    StringTable.InfoTitle(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info);
                return;
            }

            // The label joins keyword and report pattern, then trims spaces and hyphens from both
            // ends of the joined text.
            string label = (alarm.Stichwort + StringTable.GetCachedString211() + alarm.Meldebild).Trim(' ', '-');
            double result1 = lat.Value;
            double result2 = lng.Value;
            // If GetThis returns null, no map is shown and no message is given.
            FormMonitor.GetThis()?.ShowMapWindow(result1, result2, label,
                StringTable.IncidentPrefix() + alarm.Einsatznummer + StringTable.GetCachedString95() + alarm.Ort);
        }

        private void NoOpHandler()
        {
        }

        private void NoOpHandlerAlt()
        {
        }
        #endregion
        #region ActionListe

        /// <summary>
        /// Rebuilds ActionItems from one of two sources. A client using server suggestions gets the
        /// server's actions, wired to item_PropertyChanged. Otherwise it gets the local action
        /// list, wired to ActionItem_PropertyChanged.
        /// </summary>
        private void LoadActionItems()
        {
            // Clearing first keeps repeated calls from adding the same actions twice.
            ActionItems.Clear();
            // Als Client kommen die Vorschlaege vom Server.
            if (Alarmmonitor.Class.CallNet.CallNetwork.UseServerSuggestions && Alarmmonitor.Class.CallNet.CallNetwork.ServerActions.Count > 0)
            {
                // An empty server list falls through to the local actions, even in
                // server-suggestion mode.
                foreach (var a in Alarmmonitor.Class.CallNet.CallNetwork.ServerActions)
                {
                    var item = new ActionItem { Name = a.Name, Id = a.Id };
                    item.PropertyChanged += item_PropertyChanged;
                    ActionItems.Add(item);
                }
            }
            else
            {
                foreach (var action in Alarmmonitor.Class.AlarmActions.AlarmAction.ActionList)
                {
                    // Local actions that need a TETRA status are left out of the list.
                    if (!Alarmmonitor.Class.AlarmActions.AlarmAction.RequiereTetraStatus(action.Name))
                    {
                        var item = new ActionItem { Name = action.Name, Id = action.Id };
                        item.PropertyChanged += ActionItem_PropertyChanged;
                        ActionItems.Add(item);
                    }
                }
            }
        }

        #endregion
        #region Alarmliste

        /// <summary>
        /// Refills AlarmItems and the header count. A client takes the network incidents, already
        /// filtered by IsVisible. A server loads all alarms or only the alarm list, depending on
        /// the user's right to see every incident.
        /// </summary>
        private void ReloadIncidents()
        {
            AlarmItems.Clear();
            bool alleAnzeigen = GetCurrentUser().CanSeeAllIncidents();
            List<CallAlarmData> daten = Alarmmonitor.Class.CallNet.CallNetwork.IsClient
                ? Alarmmonitor.Class.CallNet.CallNetwork.Incidents.Where(IsVisible).ToList()
                : alleAnzeigen ? AlarmService.LoadAllAlarms() : AlarmService.LoadAlarmList();

            // Counting happens before the visibility check. On a server with 10 loaded incidents
            // and 7 visible, the header gets 7 and 10. On a client both numbers match because of
            // the pre-filter.
            int gesamtAnzahl = 0;
            foreach (var a in daten)
            {
                gesamtAnzahl++;
                if (!IsVisible(a)) continue;
                // OpenBy is written onto the incident object itself. It lists the joined names of
                // the users who currently have it open on the network.
                if (Alarmmonitor.Class.CallNet.CallNetwork.Enabled)
                    a.OpenBy = string.Join(StringTable.GetCachedString59(),
                        Alarmmonitor.Class.CallNet.CallNetwork.WhoHasOpen(a.Einsatznummer));
                AlarmItems.Add(a);
            }

            UpdateListHeader(AlarmItems.Count, gesamtAnzahl);
        }
        #endregion
        #region ApiAlarm

        /// <summary>
        /// EmergencyEye buttons need both the license feature and a non-blank API token and user.
        /// The telephone buttons need only their license feature.
        /// </summary>
        private void ApplyLicenseVisibility()
        {
            bool eeReady = !string.IsNullOrWhiteSpace(Settings.EmergencyEyeApiToken)
                        && !string.IsNullOrWhiteSpace(Settings.EmergencyEyeApiUser);

            LicenseVisibility.Apply(btnApiAlarm,   License.LicenseFeature.EmergencyEye, eeReady);
            LicenseVisibility.Apply(btnApiDetail,  License.LicenseFeature.EmergencyEye, eeReady);
            LicenseVisibility.Apply(btnTelefonat,    License.LicenseFeature.Telephone);
            LicenseVisibility.Apply(btnAnruf,          License.LicenseFeature.Telephone);
        }

        #endregion
        #region Felder
        /// <summary>
        /// Connects a text box to SearchLocations; HookAddressBox connects it to
        /// OnAddressTextChanged instead.
        /// </summary>
        private void HookSuggestionBox(TextBox tb)
        => tb.TextChanged += SearchLocations;
        private void HookAddressBox(TextBox tb)
            => tb.TextChanged += OnAddressTextChanged;
        /// <summary>
        /// Fills the suggestion list for whichever address or keyword box changed. The filters
        /// cascade: municipality, then district within that municipality, then street within that
        /// district, then object within that district and street. Each box gets at most 30 sorted
        /// entries.
        /// </summary>
        private void OnAddressTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb)
                return;

            // Only typing reacts. Text set from code while the box has no keyboard focus, such as
            // FillAddressFields during loading, shows no suggestions.
            if (!tb.IsKeyboardFocusWithin)
                return;

            var input = tb.Text.Trim();
            // Both lists are cleared on every change. LocSuggestions is refilled only for the
            // street and object boxes, so it stays empty for the others.
            SuggestionItems.Clear();
            LocSuggestions.Clear();

            if (tb == LocationTextBox)
            {
                // This is a case-insensitive substring match on distinct municipality names. The
                // input "berg" matches every municipality containing "berg" anywhere.
                FillSuggestions(LocationService.Locations.Select(x => x.Gemeinde).Distinct()
                    .Where(o => o.Contains(input, StringComparison.CurrentCultureIgnoreCase))
                    .OrderBy(o => o)
                    .Take(30));

                LoadStreetSuggestions(tb);
            }
            else if (tb == DistrictBox)
            {
                var gemeinde = LocationTextBox.Text.Trim();

                // Only entries whose municipality equals the location box text (ignoring case) are
                // searched. With an empty location box, only entries with an empty municipality
                // match.
                FillSuggestions(LocationService.Locations
                    .Where(o => o.Gemeinde?.Equals(gemeinde, StringComparison.CurrentCultureIgnoreCase) == true)
                    .Select(o => o.Ortsteil)
                    .Distinct()
                    .Where(o => o?.Contains(input, StringComparison.CurrentCultureIgnoreCase) ?? false)
                    .OrderBy(o => o)
                    .Take(30));
                LoadStreetSuggestions(tb);
            }
            else if (tb == StreetBox)
            {
                var ortsteil = DistrictBox.Text.Trim();

                // Street matches are kept as whole location entries in LocSuggestions, and only
                // their street names are shown. Unlike the district list, duplicates are not
                // removed.
                LocSuggestions = LocationService.Locations
                    .Where(o =>
                        o.Ortsteil?.Equals(ortsteil, StringComparison.CurrentCultureIgnoreCase) == true &&
                        (o.Straße?.Contains(input, StringComparison.CurrentCultureIgnoreCase) ?? false))
                    .OrderBy(o => o.Straße)
                    .Take(30)
                    .ToList();

                FillSuggestions(LocSuggestions.Select(o => o.Straße));
                LoadStreetSuggestions(tb);
            }
            else if (tb == ObjectBox)
            {
                var ortsteil = DistrictBox.Text.Trim();
                var strasse = StreetBox.Text.Trim();

                // District and street are compared ordinally ignoring case, while the object text
                // uses a current-culture substring match.
                LocSuggestions = LocationService.Locations
                    .Where(o =>
                        o.Ortsteil?.Equals(ortsteil, StringComparison.OrdinalIgnoreCase) == true &&
                        o.Straße?.Equals(strasse, StringComparison.OrdinalIgnoreCase) == true &&
                        (o.Objekt?.Contains(input, StringComparison.CurrentCultureIgnoreCase) ?? false))
                    .OrderBy(o => o.Objekt)
                    .Take(30)
                    .ToList();

                FillSuggestions(LocSuggestions.Select(o => o.Objekt));
                LoadStreetSuggestions(tb);
            }
            else if (tb == CodeWordBox)
            {
                // The keyword box offers distinct keyword texts that contain the input.
                FillSuggestions(KeywordService.Stichwoerter.Select(x => x.Text).Distinct()
                    .Where(x => x.Contains(input, StringComparison.CurrentCultureIgnoreCase))
                    .OrderBy(x => x)
                    .Take(30));

                LoadStreetSuggestions(tb);
            }
            else if (tb == ReportPatternBox)
            {
                // Report patterns are matched and sorted by the keyword text, but the list shows
                // each entry's Auswahl value. Limiting to 30 happens before the projection.
                FillSuggestions(KeywordService.Stichwoerter
                    .Where(x => x.Text.Contains(input, StringComparison.CurrentCultureIgnoreCase))
                    .OrderBy(x => x.Text)
                    .Take(30)
                    .Select(x => x.Auswahl));

                LoadStreetSuggestions(tb);
            }
        }
        /// <summary>
        /// Appends to SuggestionItems without clearing; callers clear it first.
        /// </summary>
        private void FillSuggestions(IEnumerable<string> values)
        {
            foreach (var value in values)
                SuggestionItems.Add(value);
        }
        #endregion
        #region Helper 
        /// <summary>
        /// Returns true when the busy/read-only flag is set, by default after showing the read-only
        /// hint. Returns false otherwise, and callers can continue.
        /// </summary>
        private bool CheckBusy(bool showMessage = true)
        {
            if (!appendSuffixEnabled)
                return false;

            if (showMessage)
            {
                Alarmmonitor.Form.Styles.DarkMessageBox.Show(
                    StringTable.ReadOnlyHintText(),
                    StringTable.ReadOnlyHintTitle(),
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Info,
                    owner: this
                );
            }

            return true;
        }
        /// <summary>
        /// Sets the busy flag, shows or hides the lock panel, and enables the editing buttons only
        /// when unlocked. Confirm, forward, close, situation view, alarm list and protocol stay
        /// enabled in both states.
        /// </summary>
        private void SetBusyState(bool lockState, string text = null)
        {
            appendSuffixEnabled = lockState;
            lock_Panel.Visibility = lockState ? Visibility.Visible : Visibility.Collapsed;
            if (lockState)
            {
                // The hint text is set only when locking. A null text uses the default locked
                // text, and unlocking just collapses the panel.
                lblLockHinweis.Text = text ?? StringTable.LockedDefaultText();
            }

            btnNeu.IsEnabled = !lockState;
            btnOperation.IsEnabled = !lockState;
            btnWeitereWerte.IsEnabled = !lockState;
            btnBestaetigen.IsEnabled = true;
            btnWeiterleiten.IsEnabled = true;
            btnSchliessen.IsEnabled = true;
            btnLoeschen.IsEnabled = !lockState;
            btnSperren.IsEnabled = !lockState;
            btnLagerKarte.IsEnabled = !lockState;
            btnSpeichern.IsEnabled = !lockState;
            btnTetraStatus.IsEnabled = !lockState;
            btnLageAnsicht.IsEnabled = true;
            btnAlarmliste.IsEnabled = true;
            btnProtokoll.IsEnabled = true;
        }
        /// <summary>
        /// Loads an incident in the unlocked state.
        /// </summary>
        private void LoadAlarm(CallAlarmData alarm)
            => LoadAlarmData(alarm, false);

        /// <summary>
        /// Switches the form to another incident. A null incident returns before any state changes,
        /// and the order of the steps below matters.
        /// </summary>
        private void LoadAlarmData(CallAlarmData alarm, bool lockAktiv)
        {
            if (alarm == null) return;

            SetBusyState(lockAktiv);

            // Closing must be reported while currentEmergencyNumber still holds the previous
            // incident, before it is overwritten further down.
            if (!string.Equals(alarm.Einsatznummer, currentEmergencyNumber, StringComparison.Ordinal))
                Alarmmonitor.Class.CallNet.CallNetwork.NotifyClosed(currentEmergencyNumber);

            // Job IDs are normalized before the baseline copy, so the baseline matches the
            // normalized incident.
            Alarmmonitor.Class.CallNet.CallNetwork.NormalizeJobIds(alarm);
            // The baseline is what a client's SaveAlarm compares against to build its patch of
            // message changes.
            _baselineMeldungen = CloneMeldungen(alarm);
            _aktuellerEinsatz = alarm;

            AttachAlarmModel();

            // Datenkontexte rebinden
            PatientListBox.ItemsSource = _aktuellerEinsatz.Patienten;
            MessageListBox.ItemsSource = _aktuellerEinsatz.Meldungen;
            // The patient queries are copied entry by entry into the form's own dictionary.
            // CopyFieldsToAlarm later hands that dictionary back to the incident.
            _patientenAbfragenListen.Clear();

            if (alarm.PatientenAbfragen != null)
            {
                foreach (var key in alarm.PatientenAbfragen)
                    _patientenAbfragenListen[key.Key] = key.Value;
            }

            FillAddressFields();
            FillReporterFields();
            ClearPatientLists();
            ((CollectionView)PatientListBox.Items).Refresh();
            RefreshLists();

            // The current number changes only after the network was told about the old one and the
            // fields were filled.
            currentEmergencyNumber = alarm.Einsatznummer;
            this.Title = StringTable.WindowTitlePrefix() + currentEmergencyNumber;
            alarmTime = alarm.Datum;
            _aktuellerZustand = alarm.Zustand;
            txtEinsatzNumber.Text = StringTable.IncidentNumberPrefix() + alarm.Einsatznummer;

            LoadAlarmJobsView();
            // Loading always clears the finished flag, so a newly opened incident starts editable.
            istAbgeschlossen = false;
            UpdateLockButton();

            // Opening is reported only after currentEmergencyNumber holds the new incident.
            Alarmmonitor.Class.CallNet.CallNetwork.NotifyOpen(currentEmergencyNumber);
            ShowDispatchIfReady();
            UpdateActionButtons();
            UpdateAnsicht();

            JobGroupsPanel.Show(_aktuellerEinsatz);
            UpdateTimestamps();
            // The final refresh is queued at ApplicationIdle, so it runs after pending layout and
            // rendering work.
            Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Walks up from the element and returns true once JobGroupsPanel is reached. Visual and
        /// Visual3D nodes use the visual parent, and other elements such as text content use the
        /// logical parent.
        /// </summary>
        private bool IsWithinPanel(object element)
        {
            DependencyObject current = element as DependencyObject;
            while (current != null)
            {
                if (ReferenceEquals(current, JobGroupsPanel))
                    return true;

                if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    current = VisualTreeHelper.GetParent(current);
                else
                    current = LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Matches only the eight listed controls themselves, by reference; a child element inside
        /// one of them returns false.
        /// </summary>
        private bool IsEditableControl(object source)
        {
            return ReferenceEquals(source, MainTabs)
                || ReferenceEquals(source, ResultGrid)
                || ReferenceEquals(source, SuggestionListBox)
                || ReferenceEquals(source, ActionListBox)
                || ReferenceEquals(source, PatientListBox)
                || ReferenceEquals(source, MessageListBox)
                || ReferenceEquals(source, JobsDataGrid)
                || ReferenceEquals(source, IncidentGrid);
        }

        /// <summary>
        /// Marks the incident as finished and updates the lock button. A second call does nothing.
        /// </summary>
        private void LockEditing()
        {
            if (istAbgeschlossen)
                return;

            istAbgeschlossen = true;
            UpdateLockButton();
        }

        /// <summary>
        /// A finished incident gets an orange button. ClearValue restores the style's background
        /// instead of setting a fixed brush.
        /// </summary>
        private void UpdateLockButton()
        {
            btnSperren.Content = istAbgeschlossen ? StringTable.UnlockButtonText() : StringTable.GetCachedString239();
            if (istAbgeschlossen)
                btnSperren.Background = new SolidColorBrush(Color.FromRgb(200, 120, 0));
            else
                btnSperren.ClearValue(Control.BackgroundProperty);
        }

        /// <summary>
        /// Builds the query summary: the main query comes first (if present and non-empty, with
        /// trailing semicolons and spaces trimmed). The other non-empty queries follow in
        /// dictionary order.
        /// </summary>
        private void BuildPatientSummary()
        {
            var teile = new List<string>();

            if (_patientenAbfragenListen.TryGetValue(StringTable.MainQueryKey(), out var hauptAbfrage) && hauptAbfrage.Count > 0)
            {
                string zusammenfassung = QuestionnaireBuilder.BuildSummary(hauptAbfrage);
                if (!string.IsNullOrWhiteSpace(zusammenfassung))
                    teile.Add(zusammenfassung.TrimEnd(';', ' '));
            }

            foreach (var abfrage in _patientenAbfragenListen)
            {
                // The main query is skipped here because it was already added first.
                if (abfrage.Key == StringTable.MainQueryKey())
                    continue;
                if (abfrage.Value.Count == 0)
                    continue;

                teile.Add(CallQuestionBuilder.BuildInstructions(abfrage.Key, abfrage.Value));
            }

            QueryResultBox.Text = string.Join(StringTable.GetCachedString64(), teile);
        }

        private void FillAddressFields()
        {
            // Every null property falls back to the same StringTable default string, so no box is
            // left holding the previous incident's text.
            LocationTextBox.Text = _aktuellerEinsatz.Adresse?.Gemeinde ?? StringTable.GetCachedString20();
            DistrictBox.Text = _aktuellerEinsatz.Adresse?.Ortsteil ?? StringTable.GetCachedString20();
            StreetBox.Text = _aktuellerEinsatz.Adresse?.Straße ?? StringTable.GetCachedString20();
            HouseNumberBox.Text = _aktuellerEinsatz.Adresse?.Hausnummer ?? StringTable.GetCachedString20();
            ObjectBox.Text = _aktuellerEinsatz.Adresse?.Objekt ?? StringTable.GetCachedString20();
            LocationHintBox.Text = _aktuellerEinsatz.Ortshinweis ?? StringTable.GetCachedString20();

            InitialTextBox.Text = _aktuellerEinsatz.Art ?? StringTable.GetCachedString20();
            ReportPatternBox.Text = _aktuellerEinsatz.Meldebild ?? StringTable.GetCachedString20();
            CodeWordBox.Text = _aktuellerEinsatz.Stichwort ?? StringTable.GetCachedString20();
            RemarkBox.Text = _aktuellerEinsatz.Bemerkung ?? StringTable.GetCachedString20();
            QueryResultBox.Text = _aktuellerEinsatz.AbfrageErgebniss ?? StringTable.GetCachedString20();

            // A blank incident number shows the no-number text instead of the prefix.
            txtEinsatzNumber.Text = string.IsNullOrWhiteSpace(_aktuellerEinsatz.Einsatznummer) ? StringTable.NoIncidentNumberText() : StringTable.IncidentNumberPrefix() + _aktuellerEinsatz.Einsatznummer;
        }

        private void FillReporterFields()
        {
            ReporterNameBox.Text = _aktuellerEinsatz.Meldender1?.Name ?? StringTable.GetCachedString20();
            NumberTextBox.Text = _aktuellerEinsatz.Meldender1?.Telefon ?? StringTable.GetCachedString20();
            CallerNameTextBox.Text = _aktuellerEinsatz.Meldender2?.Name ?? StringTable.GetCachedString20();
            CallerPhoneTextBox.Text = _aktuellerEinsatz.Meldender2?.Telefon ?? StringTable.GetCachedString20();
        }

        private void RefreshLists()
        {
            ((CollectionView)PatientListBox.Items).Refresh();
            ((CollectionView)MessageListBox.Items).Refresh();
            SetzeDispoFarbeNachMeldungsabsendernAnRohLayout();
        }

        /// <summary>
        /// Clears only the patient input boxes; the patient list itself is untouched.
        /// </summary>
        private void ClearPatientLists()
        {
            QueryInputBox.Clear();
            FirstNameBox.Clear();
            DateBox.Clear();
            AgeBox.Clear();
        }

        /// <summary>
        /// A match of the full date pattern is accepted without a range check. Otherwise the first
        /// match of the shorter pattern must parse to a date after the year 1900 and no later than
        /// today, so a date in 1900 or tomorrow is rejected.
        /// </summary>
        private static bool HasValidDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            if (Regex.Match(text, StringTable.FullDatePattern()).Success)
                return true;

            var match = Regex.Match(text, StringTable.DatePattern());
            if (!match.Success)
                return false;

            return Functions.TryParseDate(match.Value, out DateTime datum) && datum.Year > 1900 && datum <= DateTime.Today;
        }
        #endregion
        #region Dispo
        /// <summary>
        /// Puts together the patient display line from the query input, first name, date and
        /// optional age. With an empty age box only the date text is used in that part.
        /// </summary>
        private string BuildDisplayText()
        {
            string saz = DateBox.Text;
            if (!string.IsNullOrWhiteSpace(AgeBox.Text))
                saz += StringTable.AgePrefix() + AgeBox.Text + StringTable.AgeSuffix();

            return string.Concat(
                QueryInputBox.Text, StringTable.GetCachedString59(), FirstNameBox.Text,
                StringTable.GetCachedString284(), saz, StringTable.GetCachedString126());
        }

        /// <summary>
        /// Writes every form field back into the current incident. It creates the address and both
        /// reporter objects when they are null, so no field is lost.
        /// </summary>
        private void CopyFieldsToAlarm()
        {
            _aktuellerEinsatz.Datum = alarmTime;
            _aktuellerEinsatz.Zustand = _aktuellerZustand;

            _aktuellerEinsatz.Adresse ??= new AddressData();
            _aktuellerEinsatz.Adresse.Gemeinde = LocationTextBox.Text;
            _aktuellerEinsatz.Adresse.Ortsteil = DistrictBox.Text;
            _aktuellerEinsatz.Adresse.Straße = StreetBox.Text;
            _aktuellerEinsatz.Adresse.Hausnummer = HouseNumberBox.Text;
            _aktuellerEinsatz.Adresse.Objekt = ObjectBox.Text;

            _aktuellerEinsatz.Art = InitialTextBox.Text;
            _aktuellerEinsatz.Meldebild = ReportPatternBox.Text;
            _aktuellerEinsatz.Stichwort = CodeWordBox.Text;
            _aktuellerEinsatz.Bemerkung = RemarkBox.Text;
            _aktuellerEinsatz.Ortshinweis = LocationHintBox.Text;
            _aktuellerEinsatz.AbfrageErgebniss = QueryResultBox.Text;

            _aktuellerEinsatz.Meldender1 ??= new ReporterData();
            _aktuellerEinsatz.Meldender1.Name = ReporterNameBox.Text;
            _aktuellerEinsatz.Meldender1.Telefon = NumberTextBox.Text;

            _aktuellerEinsatz.Meldender2 ??= new ReporterData();
            _aktuellerEinsatz.Meldender2.Name = CallerNameTextBox.Text;
            _aktuellerEinsatz.Meldender2.Telefon = CallerPhoneTextBox.Text;

            // The incident gets the form's dictionary instance, not a copy, so later query edits
            // in the form also appear in the incident.
            _aktuellerEinsatz.PatientenAbfragen = _patientenAbfragenListen;
        }

        /// <summary>
        /// Saves the current incident. One with a blank number first gets a new one; a null number
        /// aborts the save completely.
        /// </summary>
        private void SaveAlarm()
        {
            if (string.IsNullOrWhiteSpace(currentEmergencyNumber))
            {
                var neueNummer = NextIncidentNumber();
                if (neueNummer == null) return;

                _aktuellerEinsatz.Einsatznummer = neueNummer;
                _aktuellerEinsatz.Adresse ??= new AddressData();
                // Missing collections are created so the rebinding below and later message inserts
                // have a list to work on.
                _aktuellerEinsatz.Patienten ??= [];
                _aktuellerEinsatz.Meldungen ??= [];
                _aktuellerEinsatz.AlarmJobs ??= [];
                _aktuellerEinsatz.PatientenAbfragen ??= [];

                AttachAlarmModel();
                PatientListBox.ItemsSource = _aktuellerEinsatz.Patienten;
                MessageListBox.ItemsSource = _aktuellerEinsatz.Meldungen;

                currentEmergencyNumber = _aktuellerEinsatz.Einsatznummer;
                if (alarmTime == default) alarmTime = DateTime.Now;
                // A newly numbered incident always starts in the default state.
                _aktuellerZustand = StringTable.DefaultStateText();

                // The creation timestamp is added only once, using alarmTime.
                if (!_aktuellerEinsatz.ErsterZeitstempel(StringTable.CreatedTimestampKey()).HasValue)
                    _aktuellerEinsatz.AddZeitstempel(StringTable.CreatedTimestampKey(), Alarmmonitor.Class.Call.Operator.ForProtocol(), null, null, alarmTime);
            }

            CopyFieldsToAlarm();

            // This second check covers existing incidents whose time is still the default value.
            if (alarmTime == default) alarmTime = DateTime.Now;

            _aktuellerEinsatz.Datum = alarmTime;
            _aktuellerEinsatz.Zustand = _aktuellerZustand;

            Alarmmonitor.Class.CallNet.CallNetwork.NormalizeJobIds(_aktuellerEinsatz);

            // A client without edit rights stops here, after a new incident may already have
            // received its number and had the fields copied in. An offline client only gets a
            // warning and still sends the patch.
            if (Alarmmonitor.Class.CallNet.CallNetwork.IsClient)
            {
                if (!Alarmmonitor.Class.CallNet.CallNetwork.CanEdit)
                {
                    Alarmmonitor.Form.Styles.DarkMessageBox.Show(StringTable.EditPermissionRequiredText(), StringTable.NoticeTitle(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                    return;
                }

                if (!Alarmmonitor.Class.CallNet.CallNetwork.Online)
                {
                    Alarmmonitor.Form.Styles.DarkMessageBox.Show(StringTable.OfflineText() + Environment.NewLine + StringTable.OfflineHint(), StringTable.NoticeTitle(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                }

                // The patch describes the changes since the baseline. Refreshing the baseline
                // afterwards means the next patch carries only later changes.
                var patch = CallAlarmPatch.Create(_baselineMeldungen, _aktuellerEinsatz, Alarmmonitor.Class.CallNet.CallNetwork.OwnName);
                Alarmmonitor.Class.CallNet.CallNetwork.SendPatch(patch);
                _baselineMeldungen = CloneMeldungen(_aktuellerEinsatz);
            }
            else
            {
                // The flag is set only during the save call and is reset even if the save throws.
                // An exception skips the baseline refresh and the broadcast.
                _istSpeichernIntern = true;
                try
                {
                    AlarmService.SaveAlarmData(_aktuellerEinsatz);
                }
                finally
                {
                    _istSpeichernIntern = false;
                }
                _baselineMeldungen = CloneMeldungen(_aktuellerEinsatz);
                Alarmmonitor.Class.CallNet.CallNetwork.BroadcastIncident(_aktuellerEinsatz);
            }

            currentEmergencyNumber = _aktuellerEinsatz.Einsatznummer;
            this.Title = StringTable.WindowTitlePrefix() + currentEmergencyNumber;
            txtEinsatzNumber.Text = StringTable.IncidentNumberPrefix() + currentEmergencyNumber;
            // A save always clears the finished flag and refreshes the list, job view, job groups
            // and timestamps.
            istAbgeschlossen = false;
            UpdateLockButton();

            ReloadIncidents();
            LoadAlarmJobsView();
            JobGroupsPanel.Show(_aktuellerEinsatz);
            UpdateTimestamps();
        }
        #endregion

        #region Meldungen
        /// <summary>
        /// Replays queued operator messages. The queue is copied and cleared first, because
        /// AppendMessage puts messages back into _pendingMessages while blocking is still on, and
        /// changing the list being looped over would throw.
        /// </summary>
        private void FlushPendingMessages()
        {
            if (_pendingMessages.Count == 0) return;

            var pending = _pendingMessages.ToList();
            _pendingMessages.Clear();

            foreach (var item in pending)
                AppendMessage(item.Item2, item.Item1, item.Item3, false, item.Item4);
        }
        /// <summary>
        /// Uses the current time and can mark the message as automatic.
        /// </summary>
        public void AddMessage(string message, string incidentNumber = null, bool automatisch = false)
        => AppendMessage(message, DateTime.Now, incidentNumber, automatisch);

        /// <summary>
        /// Keeps the given time and sender. These messages are never automatic, so they can be
        /// queued while messages are blocked.
        /// </summary>
        public void AddMessage(string message, DateTime zeitpunkt, string incidentNumber, string absender = null)
        => AppendMessage(message, zeitpunkt, incidentNumber, false, absender);

        private void AppendMessage(string message, DateTime zeitpunkt, string incidentNumber, bool automatisch, string absender = null)
        {
            // Only operator messages are held back while blocked; automatic ones are always added
            // at once.
            if (!automatisch && _blockiereMeldungen)
            {
                _pendingMessages.Add((zeitpunkt, message, incidentNumber, absender));
                return;
            }

            string sender = automatisch ? StringTable.AutomaticSender() : Alarmmonitor.Class.Call.Operator.ForProtocol();
            message = CleanMessage(message);

            string formatted = MessagePartConverter.Baue(zeitpunkt, sender, absender, message);
            // A message counts as belonging elsewhere only when it names a non-blank number that
            // differs from the open incident. It then goes to AddCallMessage and is not saved
            // here.
            bool gesendet = !string.IsNullOrWhiteSpace(incidentNumber)
                && !string.Equals(incidentNumber, currentEmergencyNumber, StringComparison.Ordinal);

            if (gesendet)
            {
                AddCallMessage(incidentNumber, formatted);
                return;
            }

            // With no open number, the incident is saved first to get one. If it still has no
            // number, for example because no number was issued, the message is dropped.
            if (string.IsNullOrWhiteSpace(currentEmergencyNumber))
            {
                SaveAlarm();
                if (string.IsNullOrWhiteSpace(currentEmergencyNumber))
                    return;
            }

            _aktuellerEinsatz.Meldungen ??= [];

            // An identical formatted entry is not inserted again, and new entries go to the top of
            // the list.
            if (!_aktuellerEinsatz.Meldungen.Contains(formatted))
                _aktuellerEinsatz.Meldungen.Insert(0, formatted);

            ((CollectionView)MessageListBox.Items).Refresh();
            // Each added message causes a full save, and on a client a patch.
            SaveAlarm();
        }

        #endregion
    }
}
