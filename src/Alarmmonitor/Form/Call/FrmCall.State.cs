/*
 * Holds the state of the emergency call window and wires it up. A single CallAlarmData is the open
 * incident, reached under several property names. The form's boxes, lists and job grid are loaded
 * from it with LoadAlarmData and written back with SaveAlarm. The constructor binds the lists,
 * hooks the address and name boxes, subscribes to resource changes and registers the window as the
 * call network's job executor, then ends with Reset. The handlers cover locking, tabs, address
 * suggestions, the incident query, jobs, stored suggestions and start and end times, and most
 * edits end with SaveAlarm.
 */
using AlarmJobs;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Converters;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Alarm;
using Alarmmonitor.Form.Incident;
using App.Common.I18n;
using Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using License = Alarmmonitor.Class.Security.License;
using Operator = Alarmmonitor.Class.Call.Operator;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Zustand des Notruf-Fensters, Aufbau und die Teile, die die übrigen Dateien aufrufen.
    /// </summary>
    public partial class FrmCall : Window
    {
        #region Zustand
        // Der geöffnete Einsatz; CAD, currentAlarm und _call sind derselbe Einsatz.
        private CallAlarmData _aktuellerEinsatz = new();
        private CallAlarmData CAD => _aktuellerEinsatz;
        private CallAlarmData currentAlarm => _aktuellerEinsatz;
        private CallAlarmData _call => _aktuellerEinsatz;
        // Stand des Einsatzes beim letzten Laden oder Speichern, gegen den ein Client seinen Patch bildet.
        private CallAlarmData _baselineMeldungen;
        /// <summary>
        /// Number of the open incident. It stays empty for a new call until the first save, and is
        /// used for resource assignment, the incident query and on closing.
        /// </summary>
        private string currentEmergencyNumber;
        private DateTime alarmTime;
        private string _aktuellerZustand;
        private bool istAbgeschlossen;
        // Das Fenster ist nur lesbar (gesperrt).
        private bool appendSuffixEnabled;
        /// <summary>
        /// Set while UpdateActionButtons restores check boxes. The property handler and
        /// OnClearTimestampClick check it, so changes made by code are not treated as user edits.
        /// </summary>
        private bool isUpdatingUi;
        private bool statusChangeRunning;
        /// <summary>
        /// While true, OnAlarmServiceChanged ignores the service event.
        /// </summary>
        private bool _istSpeichernIntern;
        /// <summary>
        /// The incident query dialog while it is open; a non-null value makes _blockiereMeldungen
        /// true.
        /// </summary>
        private FormQuery activeQueryForm;
        // Solange eine Abfrage offen ist, werden manuelle Meldungen zurückgehalten.
        private bool _blockiereMeldungen => activeQueryForm != null;
        /// <summary>
        /// Messages waiting while a query is open. CloseOpenJsonQueryForm hands them to
        /// FlushPendingMessages.
        /// </summary>
        private readonly List<(DateTime, string, string, string)> _pendingMessages = new();

        // Abfrage-Antworten je Patient (und die Einsatzabfrage unter MainQueryKey).
        private readonly Dictionary<string, Dictionary<string, string>> _patientenAbfragenListen = new();
        private Dictionary<string, Dictionary<string, string>> _patientAnswers => _patientenAbfragenListen;
        private Dictionary<string, Dictionary<string, string>> _patientAttributes => _patientenAbfragenListen;

        private List<CallAlarmData> _allAlarms = new();
        private readonly ObservableCollection<CallAlarmData> _filteredAlarms = new();
        /// <summary>
        /// Bound to IncidentGrid; laufendeCalls reads this same collection.
        /// </summary>
        private readonly ObservableCollection<CallAlarmData> AlarmItems = new();
        private IEnumerable<CallAlarmData> laufendeCalls => AlarmItems;
        private readonly ObservableCollection<ActionItem> ActionItems = new();

        /// <summary>
        /// Bound to the street suggestion popup. ApplySuggestion reads LocSuggestions at the same
        /// index, so the two lists must stay aligned.
        /// </summary>
        private readonly ObservableCollection<string> SuggestionItems = new();
        private List<LocationData> LocSuggestions = new();
        private TextBox _suggestionTarget;
        /// <summary>
        /// Texts for LocationPopup. ApplyLocation expects _locationMatches to hold the matching
        /// place at the same index.
        /// </summary>
        private readonly ObservableCollection<string> _locationSuggestions = new();
        private List<LocationData> _locationMatches = new();

        /// <summary>
        /// Loaded by LoadFormSuggestions and written back by SaveFormSuggestions.
        /// </summary>
        private SuggestionSettings _suggestionSettings = new();
        private readonly ObservableCollection<SuggestionItem> _listSuggestions = new();
        private ObservableCollection<SuggestionItem> _alarmSuggestions => _listSuggestions;

        // Emergency-Eye-Sitzungen und die Einsatznummer, für die sie gestartet wurden.
        private readonly Dictionary<string, string> emergencyEyeSessions = new();
        private Dictionary<string, string> _activeEmergencys => emergencyEyeSessions;

        /// <summary>
        /// Each semaphore starts with one free slot, so it admits one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _tetraSendLock = new(1, 1);
        private readonly SemaphoreSlim calloutLock = new(1, 1);

        // Der Kopf "[Zeit | Bearbeiter] [von: Absender]", den MessagePartConverter.Baue voranstellt.
        private static readonly Regex invalidCharRegex = new(@"^(\[[^\]]*\]\s*)+");

        private static string SuggestionsPath => Path.Combine(Params.data, Settings.DomainSettingsFileName);
        #endregion

        public FrmCall()
        {
            InitializeComponent();

            // The lists are bound before any data is loaded, so later changes to these collections
            // appear directly.
            IncidentGrid.ItemsSource = AlarmItems;
            ActionListBox.ItemsSource = ActionItems;
            SuggestionsListBox.ItemsSource = _listSuggestions;
            SuggestionListBox.ItemsSource = SuggestionItems;
            FilterStatusComboBox.Items.Add(new ComboBoxItem { Content = StringTable.AllStatusesText() });
            foreach (string zustand in new[] { EinsatzZustand.Laufend, EinsatzZustand.Zugeteilt, EinsatzZustand.Alarmiert, EinsatzZustand.Beendet })
                FilterStatusComboBox.Items.Add(new ComboBoxItem { Content = zustand });
            FilterStatusComboBox.SelectedIndex = 0;

            WireEventHandlers();
            WireUpEvents();
            foreach (TextBox box in new[] { LocationTextBox, DistrictBox, StreetBox, ObjectBox, CodeWordBox, ReportPatternBox })
                HookAddressBox(box);
            HookSuggestionBox(LocationSearchBox);
            // Names and the query input get their first letter capitalised when the user leaves
            // the box.
            foreach (TextBox box in new[] { ReporterNameBox, CallerNameTextBox, QueryInputBox, FirstNameBox })
                box.LostFocus += (_, _) => CapitalizeFirstLetter(box);
            // Leaving one of the address boxes queues a refresh.
            foreach (TextBox box in new[] { LocationTextBox, DistrictBox, StreetBox, HouseNumberBox })
                box.LostFocus += (_, _) => QueueRefresh();
            LocationPopup.ItemSelected += ApplyLocation;

            // SaveAlarm runs before Zuteilen so that a new call gets its number first and the
            // assignment is made under that number, not an empty one.
            JobGroupsPanel.AssignRequested += sub => { SaveAlarm(); EinsatzmittelService.Zuteilen(currentEmergencyNumber, sub); };
            // Release and situation reports use the current number without saving first.
            JobGroupsPanel.ReleaseRequested += sub => EinsatzmittelService.Entbinden(currentEmergencyNumber, sub);
            JobGroupsPanel.MeldungRequested += sub => Lagemeldung.OeffneFuerEinsatzUndAbsender(currentEmergencyNumber, sub.DisplayNameOrIssi, this);
            // Removed again in OnWindowClosed, since the service keeps its handlers after this
            // window is gone.
            EinsatzmittelService.Changed += OnAlarmServiceChanged;
            OverviewControl.IncidentRequested += OpenIncident;
            // Aufträge, die das Call-Netzwerk für einen Einsatz ausführen lässt, laufen über dieses Fenster.
            CallNetwork.JobExecutor = ExecuteJobForCallAsync;

            // Reset runs last, after all boxes and lists are wired, and loads an empty incident
            // into the form.
            ApplyLicenseVisibility();
            LoadFormSuggestions();
            LoadActionItems();
            Reset();
        }

        #region Fenster
        private void BtnNeu_Click(object sender, RoutedEventArgs e)
        {
            // Without a chosen operator no new call is started, and the current incident stays in
            // the form.
            if (!en_SetPseudonyms()) return;
            Reset();
            ShowCallTab();
        }

        private void BtnSpeichern_Click(object sender, RoutedEventArgs e)
        {
            // A true result from CheckBusy(true) stops the save. UpdateAnsicht calls
            // CheckBusy(false) only to decide whether the boxes are read-only.
            if (CheckBusy(true)) return;
            SaveAlarm();
        }

        private void BtnSchliessen_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnSperren_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: a locked form is unlocked here directly, otherwise LockEditing
            // locks it.
            if (istAbgeschlossen)
            {
                istAbgeschlossen = false;
                UpdateLockButton();
            }
            else
                LockEditing();
        }

        private void BtnBestaetigen_Click(object sender, RoutedEventArgs e)
        {
            // Clears the busy state, then applies read-only to the form boxes again according to
            // CheckBusy.
            SetBusyState(false);
            UpdateAnsicht();
        }

        private void BtnProtokoll_Click(object sender, RoutedEventArgs e) => OpenTimeline();

        private void BtnAlarmliste_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedIndex = 1;

        private bool ShowCallTab()
        {
            MainTabs.SelectedIndex = 0;
            return CodeWordBox.Focus();
        }

        private void FocusCallTab() => ShowCallTab();

        private void OnMainTabChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from lists and combo boxes inside the tabs, so only
            // changes raised by MainTabs itself count here.
            if (e.OriginalSource != MainTabs) return;
            // Tab 1 reloads the incident list and tab 2 refreshes the overview every time they are
            // selected.
            if (MainTabs.SelectedIndex == 1) LoadIncidents();
            else if (MainTabs.SelectedIndex == 2) OverviewControl.Refresh();
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // These are static events that outlive the window, so the handlers are removed here.
            AlarmService.Changed -= RefreshIncidents;
            AlarmService.Changed -= OnAlarmServiceChanged;
            CallNetwork.ListChanged -= RefreshIncidents;
            EinsatzmittelService.Changed -= OnAlarmServiceChanged;
            // The executor is cleared only if it is still this window's, so an executor set by
            // another window stays in place.
            if (CallNetwork.JobExecutor == ExecuteJobForCallAsync) CallNetwork.JobExecutor = null;
            CallNetwork.NotifyClosed(currentEmergencyNumber);
            OverviewControl.Detach();
        }

        /// <summary>Ohne angemeldeten Operator wird er zuerst gewählt; abbrechen bricht den Notruf ab.</summary>
        private bool en_SetPseudonyms()
        {
            // An operator who is already signed in is kept without asking.
            if (Operator.Angemeldet) return true;
            var dlg = new FormOperator(Operator.Preselection);
            // WPF rejects an owner window that has not been shown yet, so the owner is set only
            // once this window is loaded.
            if (IsLoaded) dlg.Owner = this;
            // Cancelling or choosing a blank name returns false and leaves Operator.Name
            // unchanged.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.GewaehlterName)) return false;
            Operator.Name = dlg.GewaehlterName;
            return true;
        }

        /// <summary>
        /// The feature name is matched against License.LicenseFeature ignoring case. An unknown
        /// name gives false without calling RequireFeature.
        /// </summary>
        private static bool IsFeatureLicensed(string feature)
            => Enum.TryParse(feature, true, out License.LicenseFeature lizenz) && License.RequireFeature(lizenz, feature);

        /// <summary>Sichtbar in der Liste der laufenden Einsätze sind die offenen.</summary>
        private new bool IsVisible(CallAlarmData alarm) => EinsatzZustand.IstOffen(alarm.Zustand);

        private static CallUser GetCurrentUser() => new(Operator.Name);

        /// <summary>Ein angemeldeter Operator sieht alle Einsätze, sonst nur die Einsatzliste.</summary>
        private sealed record CallUser(string Name)
        {
            /// <summary>
            /// An empty name gives false.
            /// </summary>
            public bool CanSeeAllIncidents() => Name.Length > 0;
        }

        private void UpdateAnsicht()
        {
            bool gesperrt = CheckBusy(false);
            foreach (TextBox box in GetFormTextBoxes())
                box.IsReadOnly = gesperrt;
        }

        private void Refresh()
        {
            RefreshLists();
            RefreshJobsView();
        }
        #endregion

        #region Einsatz
        /// <summary>Leeres Formular für einen neuen Notruf; die Nummer entsteht beim ersten Speichern.</summary>
        private void Reset()
        {
            // The new CallAlarmData is loaded unlocked. The message and location search boxes are
            // not part of it, so they are cleared separately.
            LoadAlarmData(new CallAlarmData(), false);
            MessageInputBox.Clear();
            LocationSearchBox.Clear();
        }

        private void CloseCurrentIncident() => Reset();

        private void OpenAlarm(CallAlarmData alarm, bool lockAktiv) => LoadAlarmData(alarm, lockAktiv);

        private void OpenIncident(string einsatznummer)
        {
            // A client looks the incident up in the call network's list by exact ordinal number.
            // Any other station loads it through AlarmService.
            CallAlarmData alarm = CallNetwork.IsClient
                ? CallNetwork.Incidents.FirstOrDefault(k => string.Equals(k.Einsatznummer, einsatznummer, StringComparison.Ordinal))
                : AlarmService.LoadCallAlarmData(einsatznummer);
            // An unknown number leaves the open incident as it is.
            if (alarm == null) return;
            OpenAlarm(alarm, false);
            ShowCallTab();
        }

        private CallAlarmData GetEinsatzDataByNumber(string einsatznummer) => AlarmService.LoadCallAlarmData(einsatznummer);

        /// <summary>
        /// A client takes a reserved number, and any other station reserves one.
        /// </summary>
        private static string NextIncidentNumber()
            => CallNetwork.IsClient ? CallNetwork.TakeReservedNumber() : CallNetwork.ReserveNumber();

        /// <summary>
        /// Copies by a JSON round trip, so the copy shares no objects with the original and keeps
        /// only what the serializer writes.
        /// </summary>
        private static CallAlarmData CloneMeldungen(CallAlarmData alarm) => Json.Read<CallAlarmData>(Json.Write(alarm));

        /// <summary>
        /// A null text counts as not containing; case is ignored under the current culture.
        /// </summary>
        private static bool ContainsIgnoreCase(string text, string teil)
            => text != null && text.Contains(teil, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>Gleicht die Ziele der Aufträge mit den aktuellen Kontakten ab.</summary>
        private void AttachAlarmModel()
        {
            // A missing job list is replaced by an empty one before the targets are resolved.
            _aktuellerEinsatz.AlarmJobs ??= new();
            foreach (AlarmJobData job in _aktuellerEinsatz.AlarmJobs)
                AlarmJobUtilities.ResolveTarget(job);
        }

        /// <summary>Übernimmt, was andere (Einsatzmittel, Auftragsstatus) am gespeicherten Einsatz geändert haben.</summary>
        private void OnAlarmServiceChanged()
        {
            // Checked before queuing, so events raised during this window's own save do not reload
            // it.
            if (_istSpeichernIntern) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A new call has no number until it is saved, so there is nothing to reload yet.
                if (string.IsNullOrWhiteSpace(currentEmergencyNumber)) return;
                CallAlarmData gespeichert = GetEinsatzDataByNumber(currentEmergencyNumber);
                if (gespeichert == null) return;
                // Only jobs, resources and timestamps are taken from the stored incident. All
                // other fields, including unsaved edits in the form, stay as they are.
                _aktuellerEinsatz.AlarmJobs = gespeichert.AlarmJobs;
                _aktuellerEinsatz.Einsatzmittel = gespeichert.Einsatzmittel;
                _aktuellerEinsatz.Zeitstempel = gespeichert.Zeitstempel;
                LoadAlarmJobsView();
                JobGroupsPanel.Show(_aktuellerEinsatz);
                UpdateTimestamps();
            }));
        }

        private void ReloadIncidentList()
        {
            ReloadIncidents();
            if (MainTabs.SelectedIndex == 1) LoadIncidents();
        }

        /// <summary>
        /// Shows one count when nothing is filtered out and both otherwise: 3 of 10 gives "Laufende
        /// Einsätze (3 / 10)", 10 of 10 gives "(10)".
        /// </summary>
        private void UpdateListHeader(int anzahl, int gesamt)
            => IncidentListHeader.Text = "Laufende Einsätze (" + (anzahl == gesamt ? anzahl.ToString() : anzahl + " / " + gesamt) + ")";

        private void OnFilterTextChanged(object sender, TextChangedEventArgs e) => ApplyFilters();

        private void OnFilterStatusChanged(object sender, SelectionChangedEventArgs e) => ApplyFilters();
        #endregion

        #region Adresse
        private void LoadStreetSuggestions(TextBox box)
        {
            // The box that a chosen suggestion goes back to. The popup opens only when there are
            // suggestions.
            _suggestionTarget = box;
            SuggestionPopupHost.PlacementTarget = box;
            SuggestionPopupHost.IsOpen = SuggestionItems.Count > 0;
        }

        private void SuggestionListBox_Apply(object sender, MouseButtonEventArgs e) => ApplySuggestion();

        private void SuggestionListBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) ApplySuggestion();
            else if (e.Key == Key.Escape) SuggestionPopupHost.IsOpen = false;
        }

        /// <summary>Bei Straße und Objekt steht hinter dem Vorschlag ein ganzer Ort, der alle Adressfelder füllt.</summary>
        private void ApplySuggestion()
        {
            if (SuggestionListBox.SelectedItem is not string wert || _suggestionTarget == null) return;
            SuggestionPopupHost.IsOpen = false;
            // The place at the same index as the selected text, or null when there is none at that
            // index.
            LocationData ort = LocSuggestions.ElementAtOrDefault(SuggestionListBox.SelectedIndex);
            // For the street and object boxes, a matched place fills every address field and the
            // coordinates. Other boxes, or a missing place, get only the text.
            if ((_suggestionTarget == StreetBox || _suggestionTarget == ObjectBox) && ort != null)
                ApplyLocationData(ort);
            else
                _suggestionTarget.Text = wert;
            _suggestionTarget.Focus();
            _suggestionTarget.CaretIndex = _suggestionTarget.Text.Length;
        }

        private void ShowLocationSuggestions(TextBox box) => LocationPopup.Show(box, _locationSuggestions);

        private void ApplyLocation(string text)
        {
            // IndexOf finds the first match, so when two places share a display text the first one
            // is used.
            int index = _locationSuggestions.IndexOf(text);
            // An index outside _locationMatches applies nothing and keeps the search text.
            if (index < 0 || index >= _locationMatches.Count) return;
            ApplyLocationData(_locationMatches[index]);
            LocationSearchBox.Clear();
        }

        private void ApplyLocationData(LocationData ort)
        {
            LocationTextBox.Text = ort.Gemeinde ?? "";
            DistrictBox.Text = ort.Ort ?? "";
            StreetBox.Text = ort.Straße ?? "";
            HouseNumberBox.Text = ort.Hausnummer ?? "";
            ObjectBox.Text = ort.Objekt ?? "";
            _aktuellerEinsatz.Adresse ??= new AddressData();
            // A coordinate of exactly 0 is stored as null. For example, Lat 0 with Lng 8.4 keeps
            // only the longitude.
            _aktuellerEinsatz.Adresse.Lat = ort.Lat != 0 ? ort.Lat : null;
            _aktuellerEinsatz.Adresse.Lng = ort.Lng != 0 ? ort.Lng : null;
            OnLocationApplied();
        }

        private void OnLocationApplied() => QueueRefresh();

        /// <summary>Eine Adresse mit Koordinaten, die noch nicht bekannt ist, wird als Ort gemerkt.</summary>
        private void UeberpruefeAdresse()
        {
            AddressData adresse = _aktuellerEinsatz.Adresse;
            // Needs both coordinates and a street; the house number and the other fields may be
            // empty.
            if (adresse?.Lat == null || adresse.Lng == null || string.IsNullOrWhiteSpace(StreetBox.Text)) return;
            // A place already known for these four fields is not added again.
            if (LocationService.Exists(LocationTextBox.Text, DistrictBox.Text, StreetBox.Text, HouseNumberBox.Text)) return;
            LocationService.Append(new LocationData
            {
                Gemeinde = LocationTextBox.Text,
                Ort = DistrictBox.Text,
                Straße = StreetBox.Text,
                Hausnummer = HouseNumberBox.Text,
                Objekt = ObjectBox.Text,
                Lat = adresse.Lat.Value,
                Lng = adresse.Lng.Value
            });
        }

        private void ClearAddress()
        {
            // Also clears the location hint; the new AddressData drops any coordinates.
            foreach (TextBox box in new[] { LocationTextBox, DistrictBox, StreetBox, HouseNumberBox, ObjectBox, LocationHintBox })
                box.Clear();
            _aktuellerEinsatz.Adresse = new AddressData();
        }

        /// <summary>Entfernt die im Dialog angehakten Teile der Adresse.</summary>
        private void TrimAddress_Click(object sender, RoutedEventArgs e)
        {
            if (CheckBusy(true)) return;
            // The dialog gets the current box texts rather than the stored address, with the
            // location hint passed separately.
            var adresse = new AddressData { Gemeinde = LocationTextBox.Text, Ortsteil = DistrictBox.Text, Straße = StreetBox.Text, Hausnummer = HouseNumberBox.Text, Objekt = ObjectBox.Text };
            var dlg = new FormAddressTrim(adresse, LocationHintBox.Text) { Owner = this };
            // Cancelling or ticking nothing changes nothing. Otherwise each ticked part is cleared
            // and the incident is saved.
            if (dlg.ShowDialog() != true || dlg.Ergebnis.Nichts) return;
            if (dlg.Ergebnis.Hausnummer) HouseNumberBox.Clear();
            if (dlg.Ergebnis.Strasse) StreetBox.Clear();
            if (dlg.Ergebnis.Objekt) ObjectBox.Clear();
            if (dlg.Ergebnis.Ortsteil) DistrictBox.Clear();
            if (dlg.Ergebnis.Gemeinde) LocationTextBox.Clear();
            if (dlg.Ergebnis.Ortshinweis) LocationHintBox.Clear();
            SaveAlarm();
        }

        private Task<(double, double)?> ResolveAddressCoordinatesAsync() => ResolveCoordinatesAsync();
        #endregion

        #region Patienten und Abfragen
        private void BtnPatientAddManual_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(QueryInputBox.Text)) return;
            _call.Patienten ??= new();
            _call.Patienten.Add(BuildDisplayText());
            // The source is set again and its view refreshed so the added entry appears.
            PatientListBox.ItemsSource = _call.Patienten;
            ((CollectionView)PatientListBox.Items).Refresh();
            ClearPatientLists();
            SaveAlarm();
        }

        /// <summary>Die Einsatzabfrage (Brand/Hilfeleistung); ihre Zusammenfassung steht vorn im Abfrageergebnis.</summary>
        private void OpenIncidentQuery(object sender, RoutedEventArgs e)
        {
            // A new call is saved first so the query gets an incident number.
            if (string.IsNullOrWhiteSpace(currentEmergencyNumber))
                SaveAlarm();
            // Earlier answers stored under MainQueryKey are passed in; when there are none, null
            // is passed.
            _patientenAbfragenListen.TryGetValue(StringTable.MainQueryKey(), out var bisher);
            var query = new FormQuery("Einsatzabfrage", currentEmergencyNumber, QuestionnaireBuilder.BuildQuestions(), bisher) { Owner = this };
            // While this is set, _blockiereMeldungen holds back manual messages.
            activeQueryForm = query;
            try
            {
                query.ShowDialog();
            }
            finally
            {
                // Runs even if ShowDialog throws, so the dialog reference is cleared and the held
                // messages are flushed.
                CloseOpenJsonQueryForm();
            }
            // The answers replace those stored under MainQueryKey; then the summary is rebuilt and
            // the incident saved.
            _patientenAbfragenListen[StringTable.MainQueryKey()] = query.Outcome.Answers;
            BuildPatientSummary();
            SaveAlarm();
        }

        private void CloseOpenJsonQueryForm()
        {
            activeQueryForm = null;
            FlushPendingMessages();
        }
        #endregion

        #region Meldungen
        /// <summary>Meldungen mit Absender erscheinen in eigener Farbe.</summary>
        private void SetzeDispoFarbeNachMeldungsabsendernAnRohLayout()
        {
            // Queued at Loaded priority so it runs after layout has created the row containers.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (object meldung in MessageListBox.Items)
                {
                    // Items without a generated container, such as rows outside a virtualised
                    // view, are skipped.
                    if (MessageListBox.ItemContainerGenerator.ContainerFromItem(meldung) is not ListBoxItem zeile) continue;
                    // A row counts as having a sender when Zerlege finds a non-empty Absender.
                    // Other rows lose any local colour through ClearValue.
                    if (MessagePartConverter.Zerlege(meldung as string).Absender.Length > 0)
                        zeile.Foreground = Brushes.DarkBlue;
                    else
                        zeile.ClearValue(ForegroundProperty);
                }
            }), DispatcherPriority.Loaded);
        }
        #endregion

        #region Aufträge
        private void LoadAlarmJobsView()
            => JobsDataGrid.ItemsSource = AlarmJobUtilities.FilterEnabledJobs(_aktuellerEinsatz.AlarmJobs);

        private void RefreshJobsView() => JobsDataGrid.Items.Refresh();

        private void ShowCallAppointmentJobState()
        {
            LoadAlarmJobsView();
            // Selects the front of the whole list, where FillSuggestions and ReopenJob insert new
            // jobs.
            JobsDataGrid.SelectedItem = _aktuellerEinsatz.AlarmJobs.FirstOrDefault();
        }

        /// <summary>
        /// Selects the first open job, or clears the selection if there is none.
        /// </summary>
        private void ShowDispatchIfReady()
            => JobsDataGrid.SelectedItem = _aktuellerEinsatz.AlarmJobs.FirstOrDefault(IsOpenJob);

        private void SetJobStatus(AlarmJobData job, string status) => job.Status = status;

        /// <summary>
        /// A job is open when its status equals StringTable.PQ() or StringTable.Pn().
        /// </summary>
        private static bool IsOpenJob(AlarmJobData job)
            => job.Status == StringTable.PQ() || job.Status == StringTable.Pn();

        /// <summary>Aufträge über Funk (SDS, mSDS, Callout) laufen je Sendeweg nacheinander, alle anderen sofort.</summary>
        private static bool IsLocalJob(AlarmJobData job)
            => job.Type != StringTable.GetCachedString73() && job.Type != StringTable.sW() && job.Type != StringTable.pd();

        /// <summary>
        /// Picks the sending path from the device key: empty gives Primary, the pager key gives
        /// Secondary, and any other key gives Tertiary.
        /// </summary>
        private static CallTaskSources SourceOf(AlarmJobData job)
            => string.IsNullOrEmpty(job.DeviceKey) ? CallTaskSources.Primary
             : job.DeviceKey == RadioDeviceResolver.PagerKey ? CallTaskSources.Secondary
             : CallTaskSources.Tertiary;

        private async Task RunJobsOfSourceAsync(List<AlarmJobData> jobs, CallJobContext context, CallTaskSources source)
        {
            // Only non-local jobs of this source run, each awaited before the next. ToList takes
            // the selection first, so changes to jobs during an await do not disturb the loop.
            foreach (AlarmJobData job in jobs.Where(j => !IsLocalJob(j) && SourceOf(j) == source).ToList())
                await ExecuteJobAsync(job, context);
        }

        private Task RunJobAsync(AlarmJobData job) => StartJobAsync(job);

        private Task SendJobAsync(AlarmJobData job) => StartJobAsync(job);

        private Task<bool> SendJobsToServerAsync(CallJobContext context) => ExecuteMonitorAlarmAsync(context);

        /// <summary>Legt zu den offenen Aufträgen die markierten Vorschläge und Aktionen sowie die eingestellten Alarme an.</summary>
        private void FillSuggestions(List<AlarmJobData> jobs)
        {
            // Selected list suggestions and checked actions become new jobs; each action job
            // carries the action's name and id.
            var neu = SuggestionsListBox.SelectedItems.OfType<SuggestionItem>().Select(s => s.ToJob())
                .Concat(ActionItems.Where(a => a.IsChecked).Select(a => AlarmJobUtilities.Create(Loc.Tag(TK.STR_HTP_ALARMIERUNG), StringTable.PQ(), a.Name, actionId: a.Id)))
                .ToList();
            // Each of the two settings flags adds one fixed job.
            if (_suggestionSettings.Fireboard) neu.Add(AlarmJobUtilities.Create(StringTable.Pz(), StringTable.PQ()));
            if (_suggestionSettings.MonitorAlarm) neu.Add(AlarmJobUtilities.Create(StringTable.Go(), StringTable.PQ()));
            foreach (AlarmJobData job in neu)
            {
                // Every new job starts with status StringTable.PQ(), which IsOpenJob counts as
                // open.
                job.Status = StringTable.PQ();
                // Inserting each job at index 0 reverses the order in AlarmJobs: new jobs A then B
                // end up at the front as B, A, while jobs receives them as A, B.
                _aktuellerEinsatz.AlarmJobs.Insert(0, job);
                jobs.Add(job);
            }
            // The selection is cleared so the same suggestions are not added again next time.
            SuggestionsListBox.UnselectAll();
        }

        /// <summary>Vermerkt den Auftrag als alarmiert, beim Ziel-Einsatzmittel ebenso.</summary>
        private void AddAlarmierungen(AlarmJobData job)
        {
            // Status, time and operator go on the job. A job whose target resolves to a subscriber
            // also records the alarm on that resource before the incident is saved.
            SetJobStatus(job, StringTable.GetCachedString1586());
            job.AusgefuehrtAm = DateTime.Now;
            job.AusgefuehrtVon = Operator.ForProtocol();
            if (job.ResolveSubscriber() is Subscriber sub)
                EinsatzmittelService.VermerkeAlarmierungAn(_aktuellerEinsatz, sub, Operator.ForProtocol());
            SaveAlarm();
        }

        /// <summary>Legt einen erledigten Auftrag als offene Kopie vorn neu an.</summary>
        private void ReopenJob(AlarmJobData job)
        {
            // The original job stays in the list unchanged; the open copy goes to the front.
            _aktuellerEinsatz.AlarmJobs.Insert(0, AlarmJobUtilities.CloneAsOpen(job));
            LoadAlarmJobsView();
        }

        private void OnReopenJobClick(object sender, RoutedEventArgs e)
        {
            if (CheckBusy(true) || JobsDataGrid.SelectedItem is not AlarmJobData job) return;
            ReopenJob(job);
            SaveAlarm();
            JobsDataGrid.SelectedItem = _aktuellerEinsatz.AlarmJobs.FirstOrDefault();
        }

        private void OnReassignJobClick(object sender, RoutedEventArgs e)
        {
            if (CheckBusy(true) || JobsDataGrid.SelectedItem is not AlarmJobData job) return;
            var dlg = new FormJob(FormJob.JobDialogMode.Full, false) { Owner = this };
            dlg.Preselect(job, false);
            if (dlg.ShowDialog() != true) return;
            AlarmJobData neu = JobFactory.FromDialog(dlg, Operator.ForProtocol());
            // The index is looked up after the dialog closes. A null result, or a job no longer in
            // the list, leaves everything unchanged.
            int index = _aktuellerEinsatz.AlarmJobs.IndexOf(job);
            if (neu == null || index < 0) return;
            // The new job takes the old one's place, so the order of the list is kept.
            _aktuellerEinsatz.AlarmJobs[index] = neu;
            ShowCallAppointmentJobState();
            SaveAlarm();
        }

        private List<Subscriber> ResolveSubscribers(AlarmJobData job)
            => job.ResolveSubscriber() is Subscriber sub ? new List<Subscriber> { sub } : new List<Subscriber>();

        private List<Subscriber> ResolveSubscribersForJob(AlarmJobData job) => ResolveSubscribers(job);

        private static FullAlarmData BuildFullAlarmData(CallJobContext context) => CallReportBuilder.ToFullAlarmData(context);

        /// <summary>
        /// For example, name "A" with incident 42 and send text "Brand" gives "A, Einsatz 42.
        /// Brand".
        /// </summary>
        private static string BuildAnnouncementText(string name, CallJobContext context)
            => name + ", Einsatz " + context.Einsatznummer + ". " + context.SendText;

        /// <summary>Alarm auf dem eigenen Monitor.</summary>
        private Task<bool> ExecuteLocalAlarmAsync(CallJobContext context)
        {
            FormMonitor monitor = FormMonitor.GetThis();
            monitor?.GenerateMonitorAlarm(BuildFullAlarmData(context));
            // Returns false when no monitor window exists.
            return Task.FromResult(monitor != null);
        }

        /// <summary>Löst die Aktion (Strategie) des Auftrags aus.</summary>
        private async Task<bool> ExecuteActionJobAsync(AlarmJobData job)
        {
            AlarmAction action = AlarmAction.Resolve(job.ActionId, job.SubscriberName);
            // An action that cannot be resolved gives false without evaluating anything.
            if (action == null) return false;
            await AlarmAction.Evaluate("Notruf", false, action._Name, -1, false, string.Empty, false, false);
            return true;
        }
        #endregion

        #region Vorschläge und Aktionen
        private void LoadFormSuggestions()
        {
            try
            {
                // Server suggestions come first when the call network is set to use them and has
                // some. Otherwise the local file is used, and failing that, empty settings.
                _suggestionSettings = (CallNetwork.UseServerSuggestions ? CallNetwork.ServerSuggestions : null)
                    ?? (File.Exists(SuggestionsPath) ? Json.Read<SuggestionSettings>(File.ReadAllText(SuggestionsPath)) : null)
                    ?? new SuggestionSettings();
            }
            catch (Exception ex)
            {
                // After a failure the previous settings stay, and the list below is refilled from
                // them.
                Log.AddLine("Vorschläge konnten nicht geladen werden: " + ex.Message, Log.Mode.minimal, "CALL");
            }
            _listSuggestions.Clear();
            foreach (SuggestionItem item in _suggestionSettings.VorschlagItems)
                _listSuggestions.Add(item);
        }

        private void SaveFormSuggestions()
        {
            _suggestionSettings.VorschlagItems = _listSuggestions.ToList();
            _suggestionSettings.AktionCheckedIds = ActionItems.Where(a => a.IsChecked).Select(a => a.Id).ToList();
            try
            {
                // The data folder is created if needed; a failed write is only logged.
                Directory.CreateDirectory(Params.data);
                File.WriteAllText(SuggestionsPath, Json.WriteIndented(_suggestionSettings));
            }
            catch (Exception ex)
            {
                Log.AddLine("Vorschläge konnten nicht gespeichert werden: " + ex.Message, Log.Mode.minimal, "CALL");
            }
        }

        private void Refresh_Alarmvorchlag()
        {
            SaveFormSuggestions();
            RefreshSuggestionView();
        }

        private void RefreshSuggestionView() => SuggestionsListBox.Items.Refresh();

        /// <summary>Setzt die gemerkten Aktionen wieder.</summary>
        private void UpdateActionButtons()
        {
            // Guards the loop. If a change reached ActionItem_PropertyChanged mid-loop,
            // SaveFormSuggestions would rebuild AktionCheckedIds from half-restored items, and
            // later items would read the shortened list.
            isUpdatingUi = true;
            foreach (ActionItem item in ActionItems)
                item.IsChecked = _suggestionSettings.AktionCheckedIds.Contains(item.Id);
            isUpdatingUi = false;
        }

        private void ActionItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes made while isUpdatingUi is set are not saved.
            if (!isUpdatingUi) SaveFormSuggestions();
        }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e) => ActionItem_PropertyChanged(sender, e);
        #endregion

        #region Zeiten
        private void OnStartDateLostFocus(object sender, RoutedEventArgs e) => OnStartTimeChanged();

        private void OnStartTimeLostFocus(object sender, RoutedEventArgs e) => OnStartTimeChanged();

        private void OnEndDateLostFocus(object sender, RoutedEventArgs e) => OnEndTimeChanged();

        private void OnEndTimeLostFocus(object sender, RoutedEventArgs e) => OnEndTimeChanged();

        private void OnStartTimestampClick(object sender, RoutedEventArgs e)
        {
            SetNow(StartDateTextBox, StartTimeTextBox);
            OnStartTimeChanged();
        }

        private void OnEndTimestampClick(object sender, RoutedEventArgs e)
        {
            SetNow(EndDateTextBox, EndTimeTextBox);
            OnEndTimeChanged();
        }

        private static void SetNow(TextBox datum, TextBox zeit)
        {
            // Date and time go into separate boxes, each in its own format from StringTable.
            datum.Text = DateTime.Now.ToString(StringTable.GetCachedString30());
            zeit.Text = DateTime.Now.ToString(StringTable.GetCachedString320());
        }

        /// <summary>Entfernt das Einsatzende.</summary>
        private void OnClearTimestampClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens during a UI update, for an incident without a number, or when there
            // are no timestamps.
            if (isUpdatingUi || string.IsNullOrWhiteSpace(CAD.Einsatznummer) || CAD.Zeitstempel == null) return;
            // Every timestamp of that kind is removed, ignoring case. When none was removed, the
            // incident is not saved.
            if (CAD.Zeitstempel.RemoveAll(z => string.Equals(z.Art, StringTable.GetCachedString1982(), StringComparison.OrdinalIgnoreCase)) == 0) return;
            SaveAlarm();
            UpdateTimestamps();
        }
        #endregion
    }
}

// FrmCall.cs imports these namespaces; nothing of them is part of this program.
namespace Alarmmonitor.Class.Phone { }
namespace Alarmmonitor.Form.Charts { }
