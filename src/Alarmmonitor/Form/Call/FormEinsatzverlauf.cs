/*
 * Shows the timestamps of one alarm in a grid, sorted by time and narrowed by a free-text search
 * and an optional filter on entry type. Each search or filter change reruns Anwenden, which
 * rebuilds the displayed list from the alarm's full timestamp list, so no filter state builds up
 * between runs. The copy button puts exactly the rows currently shown onto the clipboard.
 */
#nullable disable
namespace Alarmmonitor.Form.Call
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Alarmmonitor.Form.Styles;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormEinsatzverlauf : Window
    {
        /// <summary>
        /// Bound once as the grid's ItemsSource; Anwenden clears and refills this same instance
        /// instead of assigning a new one.
        /// </summary>
        private readonly ObservableCollection<IncidentTimestamp>
            _ansicht = new ObservableCollection<IncidentTimestamp>();

        private readonly CallAlarmData _alarm;

        public FormEinsatzverlauf(CallAlarmData alarm)
        {
            InitializeComponent();
            _alarm = alarm;
            Title = Properties.Resources.EinsatzverlaufTitel + alarm.Einsatznummer;

            // Blank keyword or location parts are left out before joining, so no separator appears
            // next to an empty part.
            HeaderText.Text = string.Join(Properties.Resources.TrennungAnzeige,
                new[] {
                    Properties.Resources.EinsatznummerPrefix + alarm.Einsatznummer,
                    alarm.Stichwort,
                    alarm.Ort
                }.Where(s => !string.IsNullOrWhiteSpace(s)));

            TimelineGrid.ItemsSource = _ansicht;

            SearchBox.TextChanged += (_, _) => Anwenden();
            TypeFilterCheck.Checked += (_, _) => Anwenden();
            TypeFilterCheck.Unchecked += (_, _) => Anwenden();

            // Runs once at construction so the grid is filled before any search input.
            Anwenden();
        }

        private void Anwenden()
        {
            string filter = SearchBox.Text?.Trim() ?? string.Empty;
            bool nurEinsatzmittel = TypeFilterCheck.IsChecked == true;

            // Die Ansicht zeigt durchgängig zeitlich aufsteigend.
            var sortiert = (_alarm.Zeitstempel ?? new System.Collections.Generic.List<IncidentTimestamp>())
                .OrderBy(z => z.Zeit)
                .ToList();

            // With the type filter ticked, only entries whose Art equals the status-change
            // resource, ignoring case, are kept.
            var zeigen = sortiert.Where(z =>
                    !nurEinsatzmittel || string.Equals(z.Art,
                        Properties.Resources.ZeitstempelStatuswechsel, StringComparison.OrdinalIgnoreCase))
                .Where(z => filter.Length == 0 || PasstZumFilter(z, filter))
                .ToList();

            _ansicht.Clear();
            foreach (var z in zeigen)
                _ansicht.Add(z);

            // When filters hide rows the text reads shown count, a resource, then total, e.g. 3 of
            // 10; otherwise it uses the singular resource for exactly one row and the plural form
            // for any other count, including zero.
            StatusText.Text = zeigen.Count != sortiert.Count
                ? zeigen.Count + Properties.Resources.IncidentTimestampVon + sortiert.Count
                  + Properties.Resources.EintragsartSuffix
                : sortiert.Count == 1 ? Properties.Resources.IncidentTimestampEineZeile : sortiert.Count + Properties.Resources.IncidentTimestampZeilen;
        }

        private static bool PasstZumFilter(IncidentTimestamp z, string filter)
        {
            // The search matches an entry if any of these five fields contains the filter,
            // ignoring case under the current culture; blank fields never match.
            string[] felder = { z.Art, z.Von, z.EinsatzmittelName, z.Zusatz, z.Zeitpunkt };
            return felder.Any(f => !string.IsNullOrWhiteSpace(f)
                && f.Contains(filter, StringComparison.CurrentCultureIgnoreCase));
        }

        private void btnKopieren_Click(object sender, RoutedEventArgs e)
        {
            // With nothing shown, nothing is copied and the status text is left unchanged.
            if (_ansicht.Count == 0) return;

            // One line per shown row in display order, with fields joined by the tab separator
            // resource; missing unit name and addition are replaced by the Leer resource.
            string text = string.Join(Environment.NewLine,
                _ansicht.Select(z => string.Join(Properties.Resources.TrennungTabulator,
                    z.Zeitpunkt, z.Art, z.EinsatzmittelName ?? Properties.Resources.Leer, z.Von, z.Zusatz ?? Properties.Resources.Leer)));

            try
            {
                Clipboard.SetText(text);
                StatusText.Text = Properties.Resources.VerlaufKopiert;
            }
            catch (Exception ex)
            {
                // Clipboard errors are shown to the user instead of being thrown, and the status
                // text keeps its previous value.
                DarkMessageBox.Show(Properties.Resources.VerlaufKopierenFehlerPraefix + ex.Message, Properties.Resources.VerlaufKopierenFehlerTitel,
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
            }
        }

        private void btnSchliessen_Click(object sender, RoutedEventArgs e) => Close();
    }
}
