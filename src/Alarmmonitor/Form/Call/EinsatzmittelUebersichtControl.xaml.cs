/*
 * Shows open incidents and resources side by side in a WPF control and keeps both lists in step
 * with the services behind them. Refresh runs on a two-second timer, on change events from
 * Subscriber, AlarmService, EinsatzmittelService and CallNetwork (queued onto the dispatcher), and
 * after every user action. Each list is rebuilt only when a signature string built from its source
 * data changes; otherwise the existing rows are updated in place. Filtering and sorting run on the
 * default collection views over the two backing collections. Context menus, double-clicks and
 * dragging resource Guids onto an incident row all end in EinsatzmittelService calls followed by
 * Refresh, while opening an incident is handed out through IncidentRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Alarm;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Zentraler Überblick über das Verhältnis Einsatzmittel ↔ Einsatz der gerade angezeigten Zentrale.
    ///
    /// Einsätze und Einsatzmittel haben eigene Ansichten und werden über die Einsatznummer miteinander verknüpft.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class EinsatzmittelUebersichtControl : UserControl
    {
        /// <summary>
        /// Guards the one-time wiring in Uebersicht_Loaded. WPF raises Loaded again whenever the
        /// control re-enters the visual tree, and without this flag every handler below would be
        /// subscribed a second time.
        /// </summary>
        private bool _einmalGeladen;
        private const string _splitterCategory = "Alarmmonitor.Einsatzmittel";

        /// <summary>
        /// The grid and the list bind to these two instances for the control's whole lifetime, and
        /// the filter and sort views are built over them. A rebuild must therefore clear and refill
        /// them, not replace them.
        /// </summary>
        private readonly ObservableCollection<EinsatzmittelViewModel> _alleEinsatzmittel = new();
        private readonly ObservableCollection<EinsatzZeileViewModel> _alleEinsaetze = new();
        /// <summary>
        /// Null until the first Loaded, which is why ApplySorting, ApplyEinsatzSorting and
        /// ApplyFilters test for null before using the views.
        /// </summary>
        private ICollectionView _einsatzmittelView;
        private ICollectionView _einsatzView;
        /// <summary>
        /// Drag state. Mouse-down records the start point and arms the candidate flag. The move
        /// handler starts a drag only after the pointer has travelled past the system thresholds,
        /// and it clears the flag once the drag starts or the button is no longer held.
        /// </summary>
        private Point _dragStart;
        private bool _dragCandidate;
        /// <summary>
        /// Polls in addition to the change events. It is started on Loaded and stopped on Unloaded
        /// and Detach. A DispatcherTimer ticks on the dispatcher, so OnTimer can touch controls
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _autoRefresh = new() { Interval = TimeSpan.FromSeconds(2) };

        /// <summary>Fordert das Öffnen des Einsatzes mit der übergebenen Einsatznummer an.</summary>
        public event Action<string> IncidentRequested;

        /// <summary>
        /// The last signatures that were built. A fresh signature is compared with these to skip
        /// rebuilding a list whose source has not changed.
        /// </summary>
        private string _letzteEinsatzmittelSignatur = string.Empty;
        private string _letzteEinsatzSignatur = string.Empty;

        public EinsatzmittelUebersichtControl()
        {
            // Only the lifecycle events are hooked here. All other wiring waits for the first
            // Loaded.
            InitializeComponent();
            Loaded += Uebersicht_Loaded;
            Unloaded += Uebersicht_Unloaded;
        }

        private void Uebersicht_Loaded(object sender, RoutedEventArgs e)
        {
            // On second and later loads, the handlers and views from the first load still exist,
            // so only polling is resumed and the data is brought up to date.
            if (_einmalGeladen)
            {
                _autoRefresh.Start();
                Refresh();
                return;
            }

            _einmalGeladen = true;
            // The combo items and their SelectedIndex values are set before the SelectionChanged
            // handlers are attached below, so filling them does not trigger filtering or sorting
            // while the views are still null.
            InitXMLNames();
            LadeSplitterbreiten();
            // The filter goes on the default view while ItemsSource is the raw collection. An
            // ItemsControl displays the default view of its source, so the filter and sort
            // descriptions set on it apply to the grid.
            _einsatzmittelView = CollectionViewSource.GetDefaultView(_alleEinsatzmittel);
            _einsatzmittelView.Filter = KannAnzeigen;
            subscriberGrid.ItemsSource = _alleEinsatzmittel;
            _einsatzView = CollectionViewSource.GetDefaultView(_alleEinsaetze);
            _einsatzView.Filter = EinsatzpasstFilter;
            einsatzList.ItemsSource = _alleEinsaetze;

            subscriberSearchBox.TextChanged += Filter_Changed;
            einsatzSearchBox.TextChanged += Filter_Changed;
            statusFilterCombo.SelectionChanged += Filter_Changed;
            assignFilterCombo.SelectionChanged += Filter_Changed;
            subscriberSortCombo.SelectionChanged += SortEinsatzmittel_Changed;
            showAllCheckBox.Checked += Ansicht_Changed;
            showAllCheckBox.Unchecked += Ansicht_Changed;
            einsatzStateCombo.SelectionChanged += Filter_Changed;
            einsatzSortCombo.SelectionChanged += SortEinsatz_Changed;
            refreshButton.Click += EinsatzmittelAktualisieren_Click;
            subscriberGrid.PreviewMouseLeftButtonDown += Einsatzmittel_MouseDown;
            subscriberGrid.PreviewMouseMove += Einsatzmittel_MouseMove;
            subscriberGrid.MouseDoubleClick += Einsatzmittel_DoubleClick;
            subscriberGrid.PreviewMouseRightButtonDown += Einsatzmittel_RightClick;
            einsatzList.PreviewMouseRightButtonDown += Einsatz_RightClick;
            einsatzList.DragOver += Einsatz_DragOver;
            einsatzList.Drop += Einsatz_Drop;
            einsatzList.MouseDoubleClick += Einsatz_DoubleClick;
            einsatzList.SelectionChanged += Einsatz_SelectionChanged;

            einsatzSubmenu.SubmenuOpened += KontextEinsatzmittelEinsatz_Opened;
            statusSubmenu.SubmenuOpened += KontextEinsatzmittelStatus_Opened;
            alarmMenuItem.Click += KontextEinsatz_Click;
            sendAlarmMenuItem.Click += Alarmieren_Click;
            assignAlarmMenuItem.Click += AlarmiertMarkieren_Click;
            releaseSelectedMenuItem.Click += Loesen_Click;
            jobTemplatesMenuItem.Click += AlarmManuell_Click;
            jobTemplatesButton.Click += AlarmManuell_Click;
            mapMenuItem.Click += KontextStandort_Click;
            lagemeldungSubmenuItem.Click += KontextLage_Click;
            incidentMenuItem.Click += KontextAlarm_Click;
            releaseMenuItem.Click += KontextAnweisung_Click;
            lagemeldungMenuItem.Click += Anbinden_Click;

            // All four change events route to Dispatcher_Changed, which queues Refresh on the UI
            // dispatcher instead of running it inside the raising call.
            Subscriber.ListChanged += Dispatcher_Changed;
            AlarmService.Changed += Dispatcher_Changed;
            EinsatzmittelService.Changed += Dispatcher_Changed;
            CallNetwork.ListChanged += Dispatcher_Changed;
            _autoRefresh.Tick += OnTimer;
            _autoRefresh.Start();
            // Sort descriptions are set before the first fill so the initial rows already appear
            // in the chosen order.
            ApplySorting();
            ApplyEinsatzSorting();
            Refresh();
        }

        /// <summary>
        /// Only polling stops here. The service event subscriptions stay in place until Detach is
        /// called.
        /// </summary>
        private void Uebersicht_Unloaded(object sender, RoutedEventArgs e) => _autoRefresh.Stop();

        /// <summary>Trennt die Übersicht sauber vom gerade angezeigten Zentralen-Kontext.</summary>
        public void Detach()
        {
            // Stops the timer and removes Dispatcher_Changed from the four change events
            // subscribed on the first load, so those events no longer queue refreshes for this
            // control.
            _autoRefresh.Stop();
            Subscriber.ListChanged -= Dispatcher_Changed;
            AlarmService.Changed -= Dispatcher_Changed;
            EinsatzmittelService.Changed -= Dispatcher_Changed;
            CallNetwork.ListChanged -= Dispatcher_Changed;
        }

        /// <summary>
        /// BeginInvoke queues the refresh asynchronously. A burst of events queues several
        /// refreshes, which stay cheap because unchanged signatures skip the rebuilds.
        /// </summary>
        private void Dispatcher_Changed() => Dispatcher.BeginInvoke(new Action(Refresh));

        private void OnTimer(object sender, EventArgs e) => Refresh();

        /// <summary>
        /// Speichert die <b>GridSplitter</b>-Aufteilung nach dem Ziehen.
        /// </summary>
        private void Splitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Only the star values are stored, joined as "left,right" in the invariant culture.
            // For example, widths of 2* and 1* become "2,1", and LadeSplitterbreiten restores them
            // as Star units.
            Settings.EinsatzmittelColumnSplit = FormatGridWidths(
                leftColumn.Width,
                rightColumn.Width);
            Settings.EinsatzmittelRowSplit = FormatGridWidths(
                topRow.Height,
                bottomRow.Height);
            // The layout is persisted immediately after every drag.
            Settings.SaveXML();
        }

        /// <summary>
        /// Formatiert Star-Breiten als kulturunabhängige, komma-getrennte Liste.
        /// </summary>
        private static string FormatGridWidths(GridLength left, GridLength right) =>
            string.Join(
                ",",
                new[] {
                    left, right
                }.Select(width => width.Value.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// Liest komma-getrennte Faktor-Werte, prüft Anzahl und wirft nicht lesbare/nicht positive Werte weg.
        /// </summary>
        private static double[] ParseSplitters(
            string values,
            int expectedCount)
        {
            // A null setting yields null parts and returns null. So does a count mismatch, such as
            // "1,2,3" when two values are expected. In both cases callers keep the XAML-defined
            // sizes.
            var parts = values?.Split(',');
            if (parts == null || parts.Length != expectedCount)
                return null;

            var parsed = new double[expectedCount];
            for (var i = 0; i < expectedCount; i++)
            {
                // This parses with the same invariant culture FormatGridWidths writes with, so
                // "1.5,0.5" reads back as [1.5, 0.5]. A value like "abc,1" fails on the first
                // part.
                if (!double.TryParse(
                        parts[i],
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out parsed[i])
                    // Null und negative Werte verwerfen — dann bleibt der Designer-Standard.
                    || parsed[i] <= 0)
                {
                    return null;
                }
            }

            // All or nothing: the caller receives either every value valid or null.
            return parsed;
        }

        private void LadeSplitterbreiten()
        {
            // Columns and rows are applied independently, so an unreadable row setting does not
            // discard a valid column setting.
            var columns = ParseSplitters(
                Settings.EinsatzmittelColumnSplit,
                expectedCount: 2);
            if (columns != null)
            {
                leftColumn.Width = new GridLength(columns[0], GridUnitType.Star);
                rightColumn.Width = new GridLength(columns[1], GridUnitType.Star);
            }

            var rows = ParseSplitters(
                Settings.EinsatzmittelRowSplit,
                expectedCount: 2);
            if (rows != null)
            {
                topRow.Height = new GridLength(rows[0], GridUnitType.Star);
                bottomRow.Height = new GridLength(rows[1], GridUnitType.Star);
            }
        }

        private void InitXMLNames()
        {
            // The item positions matter, because ApplySorting, ApplyEinsatzSorting, KannAnzeigen
            // and EinsatzpasstFilter switch on SelectedIndex, not on the item text. Any change to
            // the order here must be matched in those methods.
            subscriberSortCombo.Items.Add(LanguageSettings.Allgemein_geordnetNachName);
            subscriberSortCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_geordnetNachEinsatznummer);
            subscriberSortCombo.Items.Add(LanguageSettings.Allgemein_geordnetNachDatum);
            subscriberSortCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_geordnetNachAlarmierung);
            subscriberSortCombo.SelectedIndex = 0;

            // Index 0 shows all resources. Indexes 1, 2 and 3 are interpreted in KannAnzeigen as
            // assigned, unassigned and alarmed.
            assignFilterCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_alle);
            assignFilterCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_zugeteilt);
            assignFilterCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_unzugeteilt);
            assignFilterCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_alarmiert);
            assignFilterCombo.SelectedIndex = 0;

            // Index 0 disables the state filter. For any other index, EinsatzpasstFilter compares
            // the selected item's text with the row's Zustand.
            einsatzStateCombo.Items.Add(LanguageSettings.Funknetz_eigenesFunknetz);
            einsatzStateCombo.Items.Add(LanguageSettings.Funknetz_alleFunknetze);
            einsatzStateCombo.Items.Add(LanguageSettings.AMC_MC1);
            einsatzStateCombo.Items.Add(LanguageSettings.AMC_MC2);
            einsatzStateCombo.SelectedIndex = 0;

            // In ApplyEinsatzSorting, index 0 sorts by Einsatznummer descending, 1 by
            // Einsatznummer ascending, 2 by Stichwort and 3 by Ort.
            einsatzSortCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_geordnetNachEinsatznummer);
            einsatzSortCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_geordnetNachAlarmierung);
            einsatzSortCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_geordnetNachStichwort);
            einsatzSortCombo.Items.Add(LanguageSettings.Allgemein_geordnetNachOrt);
            einsatzSortCombo.SelectedIndex = 0;

            // The combo starts with only the "all" entry at index 0. FillStatusFilter appends the
            // statuses actually in use after it on every Refresh.
            statusFilterCombo.Items.Add(LanguageSettings.EinsatzmittelPhrase_alleStati);
            statusFilterCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Two overloads exist because TextChanged and SelectionChanged use different delegate
        /// types. Both just re-run the filters.
        /// </summary>
        private void Filter_Changed(object sender, TextChangedEventArgs e) => ApplyFilters();

        private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilters();

        private void SortEinsatzmittel_Changed(object sender, SelectionChangedEventArgs e) => ApplySorting();

        /// <summary>
        /// The checkbox changes which resources are loaded, not just which are shown, so it needs a
        /// full Refresh rather than ApplyFilters.
        /// </summary>
        private void Ansicht_Changed(object sender, RoutedEventArgs e) => Refresh();

        private void SortEinsatz_Changed(object sender, SelectionChangedEventArgs e) => ApplyEinsatzSorting();

        private void EinsatzmittelAktualisieren_Click(object sender, RoutedEventArgs e) => Refresh();

        /// <summary>
        /// Both submenus are built when they open, so they reflect the current incidents, statuses
        /// and selection.
        /// </summary>
        private void KontextEinsatzmittelEinsatz_Opened(object sender, RoutedEventArgs e) => FillContextMenu();

        private void KontextEinsatzmittelStatus_Opened(object sender, RoutedEventArgs e) => FillContextMenuStatus();

        private void Alarmieren_Click(object sender, RoutedEventArgs e) => Alarmieren();

        private void FillStatusFilter()
        {
            // Der Statusfilter bietet die Status an, die die geladenen Einsatzmittel tatsächlich haben.
            var stati = _alleEinsatzmittel
                .Select(m => m.StatusText)
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(text => text, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Index 0 is the fixed "all" entry. Skipping it leaves only the dynamic status entries
            // for comparison.
            var vorhandenInModel = statusFilterCombo.Items
                .Cast<object>()
                .Skip(1)
                .Select(item => item?.ToString() ?? string.Empty)
                .ToList();

            // Rebuilding the items would reset the selection and raise SelectionChanged, which
            // re-runs ApplyFilters. An unchanged list therefore leaves the combo untouched on
            // every timer tick.
            if (vorhandenInModel.SequenceEqual(stati, StringComparer.Ordinal))
                return;

            // Bisherige Auswahl wiederherstellen, sonst auf den ersten Eintrag „Alle“ zurückfallen.
            var alterFilter = statusFilterCombo.SelectedIndex > 0 ? statusFilterCombo.SelectedItem?.ToString() : null;
            while (statusFilterCombo.Items.Count > 1) statusFilterCombo.Items.RemoveAt(1);
            // The loop above removes entries at index 1 until only "all" remains, then the current
            // statuses are appended.
            foreach (var status in stati) statusFilterCombo.Items.Add(status);
            // Suppose status "X" was selected. If a loaded resource still has "X", it is
            // reselected. Otherwise the selection falls back to "all" and the status filter is
            // effectively off.
            statusFilterCombo.SelectedItem = alterFilter != null && stati.Contains(alterFilter, StringComparer.Ordinal)
                ? alterFilter
                : statusFilterCombo.Items[0];
        }

        private bool KannAnzeigen(object item)
        {
            // This is the filter predicate of the resource view. A row must pass the search, the
            // status filter and the assignment filter.
            if (item is not EinsatzmittelViewModel m)
                return false;

            // The search text is trimmed, so whitespace-only input means no search. A row passes
            // if any of the four texts contains the term; for example, "12" matches an ISSI text
            // "1234" even when the name does not.
            var suche = (subscriberSearchBox.Text ?? string.Empty).Trim();
            if (suche.Length > 0
                && !Passt(m.Name, suche)
                && !Passt(m.IssiText, suche)
                && !Passt(m.StatusText, suche)
                && !Passt(m.EinsatzText, suche))
            {
                return false;
            }

            // The status must equal the selected text, ignoring case. This is the same StatusText
            // that FillStatusFilter offered.
            if (statusFilterCombo.SelectedIndex > 0
                && !string.Equals(m.StatusText, statusFilterCombo.SelectedItem?.ToString(), StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            // The indexes follow the order set in InitXMLNames. Index 0, or -1 when nothing is
            // selected, shows every row.
            return assignFilterCombo.SelectedIndex switch
            {
                1 => m.IstZugeteilt,
                2 => !m.IstZugeteilt,
                3 => m.IstAlarmiert,
                _ => true
            };
        }

        private bool EinsatzpasstFilter(object item)
        {
            // This is the filter predicate of the incident view. The trimmed search term must
            // occur in the number, keyword or location, and then the state filter applies.
            if (item is not EinsatzZeileViewModel zeile)
                return false;

            var suche = (einsatzSearchBox.Text ?? string.Empty).Trim();
            if (suche.Length > 0
                && !Passt(zeile.Einsatznummer, suche)
                && !Passt(zeile.Stichwort, suche)
                && !Passt(zeile.Ort, suche))
            {
                return false;
            }

            // SelectedIndex 0 or -1 shows every row. Otherwise Zustand must equal the selected
            // item's text, ignoring case.
            return einsatzStateCombo.SelectedIndex <= 0
                   || string.Equals(zeile.Zustand, einsatzStateCombo.SelectedItem?.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or empty values never match. A row without a location can therefore still match
        /// through another field, but never through the location.
        /// </summary>
        private static bool Passt(string wert, string filter) =>
            !string.IsNullOrEmpty(wert) && wert.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;

        private void ApplyFilters()
        {
            // Refreshing the views re-evaluates both predicates. The count comes last because it
            // reads the filtered view.
            _einsatzmittelView?.Refresh();
            _einsatzView?.Refresh();
            AktualisiereAnzahl();
        }

        private void ApplySorting()
        {
            // Descriptions are cleared and rebuilt from the selected index. In cases 1 and 2, Name
            // is a second key, so rows with equal incident numbers or change times appear
            // alphabetically. nameof ties each key to an existing property name.
            if (_einsatzmittelView == null) return;
            _einsatzmittelView.SortDescriptions.Clear();
            switch (subscriberSortCombo.SelectedIndex)
            {
                case 1:
                    _einsatzmittelView.SortDescriptions.Add(new SortDescription(nameof(EinsatzmittelViewModel.EinsatzNummer), ListSortDirection.Ascending));
                    _einsatzmittelView.SortDescriptions.Add(new SortDescription(nameof(EinsatzmittelViewModel.Name), ListSortDirection.Ascending));
                    break;
                case 2:
                    _einsatzmittelView.SortDescriptions.Add(new SortDescription(nameof(EinsatzmittelViewModel.AenderungUnix), ListSortDirection.Descending));
                    _einsatzmittelView.SortDescriptions.Add(new SortDescription(nameof(EinsatzmittelViewModel.Name), ListSortDirection.Ascending));
                    break;
                case 3:
                    _einsatzmittelView.SortDescriptions.Add(new SortDescription(nameof(EinsatzmittelViewModel.AlarmierungUnix), ListSortDirection.Descending));
                    break;
                default:
                    _einsatzmittelView.SortDescriptions.Add(new SortDescription(nameof(EinsatzmittelViewModel.Name), ListSortDirection.Ascending));
                    break;
            }
        }

        private void ApplyEinsatzSorting()
        {
            // Case 1 and the default both sort by Einsatznummer, ascending and descending
            // respectively. Index 0 and no selection fall to the default.
            if (_einsatzView == null) return;
            _einsatzView.SortDescriptions.Clear();
            switch (einsatzSortCombo.SelectedIndex)
            {
                case 1:
                    _einsatzView.SortDescriptions.Add(new SortDescription(nameof(EinsatzZeileViewModel.Einsatznummer), ListSortDirection.Ascending));
                    break;
                case 2:
                    _einsatzView.SortDescriptions.Add(new SortDescription(nameof(EinsatzZeileViewModel.Stichwort), ListSortDirection.Ascending));
                    break;
                case 3:
                    _einsatzView.SortDescriptions.Add(new SortDescription(nameof(EinsatzZeileViewModel.Ort), ListSortDirection.Ascending));
                    break;
                default:
                    _einsatzView.SortDescriptions.Add(new SortDescription(nameof(EinsatzZeileViewModel.Einsatznummer), ListSortDirection.Descending));
                    break;
            }
        }

        /// <summary>
        /// Holt den aktuellen Überblick.
        /// </summary>
        public void Refresh()
        {
            // The order matters. Incidents go first, so the selection is restored. Resources are
            // then updated against the same snapshot from OffeneEinsaetze, so both panes agree.
            // Statuses are collected after resources update, filters re-run on the new data, and
            // details follow the restored selection.
            try
            {
                var einsaetze = EinsatzmittelService.OffeneEinsaetze();
                AktualisiereEinsaetze(einsaetze);
                AktualisiereEinsatzmittel(einsaetze);
                FillStatusFilter();
                ApplyFilters();
                AktualisiereDetails();
            }
            catch (Exception exception)
            {
                // Any failure is only logged, because Refresh runs from timer ticks and dispatcher
                // callbacks. The next refresh tries again.
                Log.AddLine(
                    LanguageSettings.EinsatzmittelPhrase_uebersichtAktualisieren + exception.Message,
                    Log.Mode.most,
                    Localization.StringTable.GetCachedString45());
            }
        }

        private void AktualisiereEinsatzmittel(List<CallAlarmData> offeneEinsaetze)
        {
            // The checkbox state chooses which subscribers SelectSubscribers returns, and it also
            // prefixes the signature, so toggling it changes the signature. The rest of the
            // signature is the ordered Guid list. For example, going from A,B to A,B,C rebuilds
            // the view models, while an unchanged list keeps the existing rows and the grid
            // selection.
            var mitEinsatz = showAllCheckBox.IsChecked == true;
            var subscribers = EinsatzmittelService.SelectSubscribers(mitEinsatz);
            var signatur = (mitEinsatz ? "TEA|" : "ALL|") + string.Join(Spaces.Comma, subscribers.Select(s => s.EnsureGuid()));
            if (signatur != _letzteEinsatzmittelSignatur)
            {
                _letzteEinsatzmittelSignatur = signatur;
                // Clearing drops the grid's selection, which is why this happens only when the
                // signature changed.
                _alleEinsatzmittel.Clear();
                foreach (var subscriber in subscribers)
                    _alleEinsatzmittel.Add(new EinsatzmittelViewModel(subscriber));
            }

            // Bestehende Zeilen werden in jedem Fall mit den offenen Einsätzen aktualisiert.
            foreach (var zeile in _alleEinsatzmittel)
                zeile.Refresh(offeneEinsaetze);
        }

        private void AktualisiereEinsaetze(List<CallAlarmData> offeneEinsaetze)
        {
            // Die Einsatzliste wird nur neu aufgebaut, wenn sich ihre Signatur geändert hat.
            var signatur = string.Join(Spaces.Comma, offeneEinsaetze.Select(e =>
                e.Einsatznummer + "|" + e.Zustand + "|" + e.Stichwort + "|" + e.Ort + "|" +
                e.EinsatzmittelAnzeige + "|" + (e.Zeitstempel?.Count ?? 0)));
            if (signatur == _letzteEinsatzSignatur) return;

            _letzteEinsatzSignatur = signatur;
            // The selected number is read before Clear, because clearing the collection also
            // clears the list's SelectedItem.
            var ausgewaehlteEinsatznummer = AktuelleEinsatzzeile()?.Einsatznummer;
            _alleEinsaetze.Clear();
            foreach (var einsatz in offeneEinsaetze)
                _alleEinsaetze.Add(new EinsatzZeileViewModel(einsatz));

            // Nach dem Neuaufbau nicht die Zeilennummer, sondern den inhaltlichen Schlüssel wiederherstellen.
            if (ausgewaehlteEinsatznummer != null)
            {
                // For example, if incident "A-17" was in row 3 and a new incident pushes it to row
                // 1, it is reselected by number. If it is no longer open, FirstOrDefault yields
                // null and the selection stays empty.
                einsatzList.SelectedItem = _alleEinsaetze.FirstOrDefault(z => string.Equals(
                    z.Einsatznummer,
                    ausgewaehlteEinsatznummer,
                    StringComparison.Ordinal));
            }
        }

        private void AktualisiereDetails()
        {
            // Shows the selected incident's timestamps in ascending time order. With no selection
            // or no timestamps, ItemsSource becomes null and the list empties. This runs from
            // Refresh and from the list's SelectionChanged.
            var einsatz = AktuelleEinsatzzeile()?.Einsatz;
            timestampList.ItemsSource = einsatz?.Zeitstempel?.OrderBy(zeit => zeit.Zeit)
                                     .ToList();
        }

        private void AktualisiereAnzahl()
        {
            // The visible count enumerates the filtered view, while the total and the assigned
            // count use the unfiltered collection. For example, 5 visible out of 20 with 8
            // assigned reads "5 / 20 … — 8 …".
            var sichtbar = _einsatzmittelView?.Cast<object>().Count() ?? 0;
            var mitEinsatz = _alleEinsatzmittel.Count(m => m.IstZugeteilt);
            countTextBlock.Text = $"{sichtbar} / {_alleEinsatzmittel.Count} {LanguageSettings.Allgemein_EinsatzmittelPhrase} — {mitEinsatz} {LanguageSettings.EinsatzmittelPhrase_sindZugeteilt}";
        }

        /// <summary>
        /// Returns a copy of the grid's multi-selection, or an empty list when nothing is selected.
        /// Callers check for the empty case.
        /// </summary>
        private List<EinsatzmittelViewModel> AktuelleEinsatzmittel() =>
            subscriberGrid.SelectedItems.OfType<EinsatzmittelViewModel>().ToList();

        /// <summary>
        /// Null when no incident is selected.
        /// </summary>
        private EinsatzZeileViewModel AktuelleEinsatzzeile() => einsatzList.SelectedItem as EinsatzZeileViewModel;

        private void FillContextMenu()
        {
            einsatzSubmenu.Items.Clear();
            // Lists every open incident, including those hidden by the incident filter. A disabled
            // placeholder appears when there are none.
            var eintraege = _alleEinsaetze.ToList();
            if (eintraege.Count == 0)
            {
                einsatzSubmenu.Items.Add(new MenuItem
                {
                    Header = LanguageSettings.EinsatzmittelPhrase_keineEinsaetzeVorhanden, IsEnabled = false
                });
                return;
            }

            foreach (var einsatz in eintraege)
            {
                var nummer = einsatz.Einsatznummer;
                var item = new MenuItem { Header = einsatz.Kopfzeile };
                // The number is captured per entry. The click binds whatever resources are
                // selected at click time to that incident.
                item.Click += (_, _) => Anbinden(nummer);
                einsatzSubmenu.Items.Add(item);
            }
        }

        private void FillContextMenuStatus()
        {
            statusSubmenu.Items.Clear();
            // Offers only statuses marked _Show that have a non-blank code, ordered by their
            // decimal value. The header prefers _statusName and falls back to the code.
            var stati = Status.StatusList
                .Where(s => s._Show && !string.IsNullOrWhiteSpace(s._status))
                .OrderBy(s => s._statusDecimal)
                .ToList();

            if (stati.Count == 0)
            {
                statusSubmenu.Items.Add(new MenuItem
                {
                    Header = LanguageSettings.EinsatzmittelPhrase_keineStatiVorhanden, IsEnabled = false
                });
                return;
            }

            foreach (var status in stati)
            {
                var aktuellerStatus = status;
                var item = new MenuItem { Header = aktuellerStatus._statusName ?? aktuellerStatus._status ?? string.Empty };
                item.Click += (_, _) =>
                {
                    // Applies the chosen status to each selected resource, passing both the
                    // converted value from ValueFromCode and the raw code. The user list is
                    // written once after the loop, and then the view refreshes.
                    foreach (var m in AktuelleEinsatzmittel())
                    {
                        StatusChangeProcessor.Apply(
                            m.Subscriber,
                            StatusChangeProcessor.ValueFromCode(aktuellerStatus._status),
                            true,
                            string.Empty,
                            true,
                            aktuellerStatus._status);
                    }

                    Subscriber.WriteUser();
                    Refresh();
                };
                statusSubmenu.Items.Add(item);
            }
        }

        private void Anbinden(string einsatznummer)
        {
            // Returns quietly on a blank number or an empty selection.
            if (string.IsNullOrWhiteSpace(einsatznummer)) return;
            var alle = AktuelleEinsatzmittel();
            if (alle.Count == 0) return;

            // Counts only the resources for which Zuteilen returns true, but the log lists every
            // selected name. For example, with three selected and two accepted, the log reports 2
            // and names all three.
            var anbindbar = alle.Count(m => EinsatzmittelService.Zuteilen(einsatznummer, m.Subscriber));
            Log.AddLine(
                $"{LanguageSettings.Allgemein_Einsatznummer} {einsatznummer}: {anbindbar} {LanguageSettings.EinsatzmittelPhrase_wurdenAngebunden}" +
                $"{Localization.StringTable.GetCachedString317()}{string.Join(Localization.StringTable.GetCachedString59(), alle.Select(m => m.Name))}{LanguageSettings.EinsatzmittelPhrase_namenslisteEnde}",
                Log.Mode.most,
                LanguageSettings.Allgemein_Einsatzmittel);
            Refresh();
        }

        /// <summary>
        /// Bindet die ausgewählten Einsatzmittel an den in der Einsatzliste ausgewählten Einsatz.
        /// </summary>
        private void AnAusgewaehltenEinsatzAnbinden()
        {
            // Without a selected incident, the user gets a message box owned by the containing
            // window, and nothing is bound.
            var einsatz = AktuelleEinsatzzeile();
            if (einsatz == null)
            {
                DarkMessageBox.Show(
                    LanguageSettings.EinsatzmittelPhrase_keinEinsatzAusgewaehlt + Environment.NewLine + Environment.NewLine +
                    LanguageSettings.EinsatzmittelPhrase_bitteEinsatzInListeAuswaehlen,
                    LanguageSettings.EinsatzmittelPhrase_keinEinsatz,
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Info,
                    Window.GetWindow(this));
                return;
            }

            Anbinden(einsatz.Einsatznummer);
        }

        /// <summary>
        /// Öffnet die Alarmierung für alle ausgewählten Einsatzmittel.
        /// </summary>
        private void Alarmieren()
        {
            // Nothing happens without a selection.
            var ausgewaehlt = AktuelleEinsatzmittel();
            if (ausgewaehlt.Count == 0) return;

            // The incident number is taken from the first selected resource that has one. For
            // example, if X has no incident and Y has "B-2", "B-2" is passed. If none has one,
            // null is passed.
            var einsatznummer = ausgewaehlt.Select(m => m.EinsatzNummer).FirstOrDefault(nummer => !string.IsNullOrWhiteSpace(nummer));
            FormAlarmSend.Show(Window.GetWindow(this), ausgewaehlt.Select(m => m.Subscriber).ToList(), einsatznummer);
            Refresh();
        }

        /// <summary>
        /// Öffnet die Job-Vorlagen.
        /// </summary>
        private void AlarmierungManuell()
        {
            // Needs no selection. The view refreshes once the call returns.
            FormJobTemplates.Show(Window.GetWindow(this));
            Refresh();
        }

        /// <summary>
        /// Markiert die ausgewählten, einem Einsatz zugeteilten Einsatzmittel als alarmiert.
        /// </summary>
        private void AlsAlarmiertMarkieren()
        {
            // Resources without an incident number are skipped without notice. A single Refresh
            // follows the loop.
            foreach (var m in AktuelleEinsatzmittel())
            {
                var nummer = m.EinsatzNummer;
                if (!string.IsNullOrWhiteSpace(nummer))
                    EinsatzmittelService.Alarmiert(nummer, m.Subscriber);
            }

            Refresh();
        }

        /// <summary>
        /// Löst die ausgewählten Einsatzmittel von ihrem Einsatz.
        /// </summary>
        private void Abbinden()
        {
            // Each resource is released from its own current incident. Resources without one are
            // skipped.
            foreach (var m in AktuelleEinsatzmittel())
            {
                if (!string.IsNullOrWhiteSpace(m.EinsatzNummer))
                    EinsatzmittelService.Entbinden(m.EinsatzNummer, m.Subscriber);
            }

            Refresh();
        }

        /// <summary>
        /// Öffnet die Lagemeldung für das erste ausgewählte Einsatzmittel.
        /// </summary>
        private void LagemeldungOeffnen()
        {
            // Only the first selected resource is used; any further selection is ignored.
            var einsatzmittel = AktuelleEinsatzmittel().FirstOrDefault();
            if (einsatzmittel == null) return;
            Lagemeldung.OeffneFuer(einsatzmittel.Subscriber, Window.GetWindow(this));
        }

        private void KontextEinsatz_Click(object sender, RoutedEventArgs e) => AnAusgewaehltenEinsatzAnbinden();

        private void AlarmiertMarkieren_Click(object sender, RoutedEventArgs e) => AlsAlarmiertMarkieren();

        private void Loesen_Click(object sender, RoutedEventArgs e) => Abbinden();

        private void AlarmManuell_Click(object sender, RoutedEventArgs e) => AlarmierungManuell();

        private void KontextStandort_Click(object sender, RoutedEventArgs e) => Standort();

        private void KontextLage_Click(object sender, RoutedEventArgs e) => LagemeldungOeffnen();

        private void KontextAlarm_Click(object sender, RoutedEventArgs e) => EinsatzmittelEinsatzOeffnen();

        private void KontextAnweisung_Click(object sender, RoutedEventArgs e) => EinsatzOeffnen();

        /// <summary>
        /// Binds to the selected incident without a message box. A null number ends quietly in
        /// Anbinden's guard, unlike KontextEinsatz_Click, which shows a message.
        /// </summary>
        private void Anbinden_Click(object sender, RoutedEventArgs e) => Anbinden(AktuelleEinsatzzeile()?.Einsatznummer);

        /// <summary>
        /// Zeigt die Position des ersten ausgewählten Einsatzmittels mit Position in der Monitor-Karte.
        /// </summary>
        private void Standort()
        {
            // Takes the first selected resource that has a position, not simply the first selected
            // one. If none has a position, a message is shown instead.
            var subscriber = AktuelleEinsatzmittel().FirstOrDefault(m => m.HatPosition);
            if (subscriber == null)
            {
                DarkMessageBox.Show(
                    LanguageSettings.EinsatzmittelPhrase_keineKlappeMitPosition,
                    LanguageSettings.EinsatzmittelPhrase_keineStandortposition,
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Info,
                    Window.GetWindow(this));
                return;
            }

            var aktuelleSubscriber = subscriber.Subscriber;
            // The title is the position time in the sortable format, or "unknown" when there is
            // none, with the "old" phrase appended when PositionFrisch is false.
            var positionsAlter = aktuelleSubscriber._LastPositionTimestamp?.ToString(LanguageSettings.Allgemein_SortableTimestamp) ??
                                 LanguageSettings.Allgemein_unbekannt;
            var anzeigeTitel = subscriber.PositionFrisch
                ? positionsAlter
                : positionsAlter + " " + LanguageSettings.EinsatzmittelPhrase_alt;

            // Uses the shared map window from FormMonitor, showing and activating it before
            // focusing on the coordinates.
            var dialog = FormMonitor.MapWindow;
            dialog.Show();
            dialog.Activate();
            dialog.FocusOn(
                aktuelleSubscriber._LastLat,
                aktuelleSubscriber._LastLng,
                subscriber.Name,
                anzeigeTitel,
                16);
        }

        private void EinsatzmittelEinsatzOeffnen()
        {
            // Uses the incident of the first selected resource, while EinsatzOeffnen uses the
            // incident list's selection. Both raise IncidentRequested only for a non-blank number,
            // and nothing happens if no handler is attached.
            var einsatznummer = AktuelleEinsatzmittel().FirstOrDefault()?.EinsatzNummer;
            if (!string.IsNullOrWhiteSpace(einsatznummer))
                IncidentRequested?.Invoke(einsatznummer);
        }

        private void EinsatzOeffnen()
        {
            var einsatznummer = AktuelleEinsatzzeile()?.Einsatznummer;
            if (!string.IsNullOrWhiteSpace(einsatznummer))
                IncidentRequested?.Invoke(einsatznummer);
        }

        private void Einsatzmittel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // This is the preview event, so it runs before the grid handles the click. Both
            // handlers measure positions against the same reference, so the difference in the move
            // handler is a consistent distance.
            _dragStart = e.GetPosition(null);
            _dragCandidate = true;
        }

        private void Einsatzmittel_MouseMove(object sender, MouseEventArgs e)
        {
            // A missing candidate or a released button cancels the drag attempt.
            if (!_dragCandidate || e.LeftButton != MouseButtonState.Pressed) { _dragCandidate = false; return; }
            var bewegung = e.GetPosition(null) - _dragStart;
            // While the movement stays under both the horizontal and vertical system thresholds,
            // it is still treated as a click.
            if (Math.Abs(bewegung.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(bewegung.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var ausgewaehlt = AktuelleEinsatzmittel();
            if (ausgewaehlt.Count == 0) { _dragCandidate = false; return; }

            // The flag is cleared before DoDragDrop, which blocks until the drag ends.
            _dragCandidate = false;
            // Carries the selected resources' Guids as a string array under a custom format.
            // Einsatz_Drop reads them back, and only the Link effect is offered.
            var passingData = new DataObject("Alarmmonitor.Einsatzmittel", ausgewaehlt.Select(m => m.Guid).ToArray());
            DragDrop.DoDragDrop(subscriberGrid, passingData, DragDropEffects.Link);
        }

        private void Einsatz_DragOver(object sender, DragEventArgs e)
        {
            // Link is allowed only when the data carries that format and the pointer is over an
            // incident row. Blank areas of the list get None. Setting Handled keeps this choice
            // from being overridden.
            e.Effects = e.Data.GetDataPresent("Alarmmonitor.Einsatzmittel") && EinsatzzeileAnDropAnlass(e) != null
                ? DragDropEffects.Link
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void Einsatz_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("Alarmmonitor.Einsatzmittel")) return;
            var ziel = EinsatzzeileAnDropAnlass(e);
            if (ziel == null) return;
            // Both the format and the payload type are checked. An empty array ends the drop.
            if (e.Data.GetData("Alarmmonitor.Einsatzmittel") is not string[] guids || guids.Length == 0) return;

            var angebunden = 0;
            foreach (var guid in guids)
            {
                // Guids are resolved at drop time. Unknown ones and failed assignments are
                // skipped, and a log line is written only if at least one resource was bound.
                var subscriber = Subscriber.ByGuid(guid);
                if (subscriber != null && EinsatzmittelService.Zuteilen(ziel.Einsatznummer, subscriber))
                    angebunden++;
            }
            if (angebunden > 0)
                Log.AddLine(
                    $"{LanguageSettings.Allgemein_Einsatznummer} {ziel.Einsatznummer}: {angebunden} {LanguageSettings.EinsatzmittelPhrase_wurdenAngebunden}",
                    Log.Mode.most,
                    LanguageSettings.Allgemein_Einsatzmittel);
            e.Handled = true;
            Refresh();
        }

        private EinsatzZeileViewModel EinsatzzeileAnDropAnlass(DragEventArgs e)
        {
            // Hit-tests at the pointer in list coordinates, walks up to the enclosing ListBoxItem
            // and returns its row view model. It returns null over blank space or over a container
            // whose DataContext is not an incident row.
            var punkt = e.GetPosition(einsatzList);
            return (einsatzList.InputHitTest(punkt) as DependencyObject)
                is { } anlass
                && AnlassVisuell<ListBoxItem>(anlass) is { DataContext: EinsatzZeileViewModel zeile }
                    ? zeile
                    : null;
        }

        private static T AnlassVisuell<T>(DependencyObject anlass) where T : DependencyObject
        {
            // Walks upward and returns the first element of type T, which may be the start element
            // itself, or null. VisualTreeHelper.GetParent throws for elements that are not Visual
            // or Visual3D, such as text content elements, so those step through the logical tree
            // instead.
            for (; anlass != null; anlass = anlass is Visual or Visual3D
                     ? VisualTreeHelper.GetParent(anlass)
                     : LogicalTreeHelper.GetParent(anlass))
            {
                if (anlass is T erfuellt)
                    return erfuellt;
            }

            return null;
        }

        private void Einsatzmittel_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Mehrfachauswahl nur dann zurücksetzen, wenn der Rechtsklick außerhalb einer bestehenden Auswahl stattfindet.
            if (AnlassVisuell<DataGridRow>(e.OriginalSource as DependencyObject) is not { } zeile || zeile.IsSelected)
                return;
            subscriberGrid.SelectedItems.Clear();
            zeile.IsSelected = true;
        }

        private void Einsatz_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Auswahl auf den rechtsgeklickten Listeneintrag setzen, damit Einsatzdetails und Menü zusammenpassen.
            if (AnlassVisuell<ListBoxItem>(e.OriginalSource as DependencyObject) is { } item)
                item.IsSelected = true;
        }

        private void Einsatzmittel_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only double-clicks on a row count, so headers and scroll bars are ignored. The
            // selected resources are then bound to the selected incident.
            if (AnlassVisuell<DataGridRow>(e.OriginalSource as DependencyObject) is null) return;
            AnAusgewaehltenEinsatzAnbinden();
        }

        /// <summary>
        /// There is no row check here: a double-click anywhere in the list opens the currently
        /// selected incident, if there is one.
        /// </summary>
        private void Einsatz_DoubleClick(object sender, MouseButtonEventArgs e) => EinsatzOeffnen();

        /// <summary>
        /// Keeps the timestamp list in step with the incident selection.
        /// </summary>
        private void Einsatz_SelectionChanged(object sender, SelectionChangedEventArgs e) => AktualisiereDetails();
    }
}
