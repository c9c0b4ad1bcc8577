/*
 * Records a situation report for an alarm, with sender, date and time, and hands it to the call
 * form. The constructor fills the alarm list from the saved alarms, newest first, and the sender
 * list from the subscriber names; either load may fail, which is logged, and the dialog still
 * opens. A preset alarm number is kept selectable even when it is absent from the saved list.
 * Pressing Enter checks in order: selected alarm, report text, date, then time. It stops with a
 * hint at the first failure, and only a fully valid report is passed on and closes the dialog with
 * Eingetragen set.
 */
#nullable disable
namespace Alarmmonitor.Form.Call
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Alarmmonitor.Class;
    using Alarmmonitor.Class.Tetra;
    using Alarmmonitor.Form.Styles;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormLagemeldung : Window
    {
        /// <summary>
        /// Becomes true only after a report was passed on successfully; stays false on cancel.
        /// </summary>
        public bool Eingetragen { get; private set; }

        public FormLagemeldung(string einsatznummer = null, string absender = null,
            bool einsatzFest = false)
        {
            InitializeComponent();

            BefuelleEinsaetze(einsatznummer);
            BefuelleAbsender(absender);

            // Ein Einsatz, der ohnehin vom Mitschreiben kommt, darf hier nicht umgehängt werden.
            AlarmCombo.IsEnabled = !einsatzFest;

            // Date and time start at the moment the dialog opens, and are reformatted whenever the
            // user leaves either field.
            DateBox.Text = DateTime.Now.ToString(Properties.Resources.FormatDatum);
            TimeBox.Text = DateTime.Now.ToString(Properties.Resources.FormatZeit);
            DateBox.LostFocus += (_, _) => DateBox.Text = Functions.FormatDate(DateBox.Text);
            TimeBox.LostFocus += (_, _) => TimeBox.Text = Functions.FormatTime(TimeBox.Text, true);

            // Checked after filling, so a preset alarm number alone already counts as an entry.
            HintText.Text = AlarmCombo.Items.Count == 0
                ? Properties.Resources.LagemeldungHinweisLeer
                : Properties.Resources.LagemeldungHinweisNormal;

            // Focus is set once the window has loaded, so the cursor starts in the report text.
            Loaded += (_, _) =>
            {
                ReportTextBox.Focus();
            };
        }

        private void BefuelleEinsaetze(string bevorzugt)
        {
            var einsaetze = new List<ReportEntry>();
            try
            {
                // The label joins number, keyword and location with the separator resource;
                // trailing spaces and '·' characters are then trimmed from its end.
                einsaetze.AddRange(AlarmService.LoadAlarmList()
                    .OrderByDescending(a => a.Datum)
                    .Select(a => new ReportEntry(a.Einsatznummer,
                        (a.Einsatznummer + Properties.Resources.Trennung + a.Stichwort + Properties.Resources.Trennung + a.Ort)
                            .TrimEnd(' ', '·'))));
            }
            catch (Exception ex)
            {
                // A load failure is only logged; the list keeps whatever was added and the dialog
                // continues.
                Alarmmonitor.Class.Log.AddLine(Properties.Resources.LagemeldungEinsaetzeFehler + ex.Message, Alarmmonitor.Class.Log.Mode.most,
                    Properties.Resources.LogProgrammart, null, null,
                    TimeSpan.Zero, null, Properties.Resources.LagemeldungLogEinsaetze, Properties.Resources.LagemeldungLogKlasse);
            }

            // A preset number missing from the list is added at the top with the
            // from-transcription label; the match compares the text exactly, including case.
            if (!string.IsNullOrWhiteSpace(bevorzugt) && einsaetze.All(e => e.GetKey() != bevorzugt))
                einsaetze.Insert(0, new ReportEntry(bevorzugt, bevorzugt + Properties.Resources.VonMitschreiben));

            AlarmCombo.ItemsSource = einsaetze;
            // The path comes from resources and must name a public property of ReportEntry;
            // Beschriftung is the only one.
            AlarmCombo.DisplayMemberPath = Properties.Resources.Beschriftung;
            // Selects the preset alarm, otherwise the newest one, otherwise nothing when the list
            // is empty.
            AlarmCombo.SelectedItem = einsaetze.FirstOrDefault(e => e.GetKey() == bevorzugt) ?? einsaetze.FirstOrDefault();
        }

        private void BefuelleAbsender(string vorbelegung)
        {
            var absender = new List<string>();
            try
            {
                // Subscriber names are deduplicated and sorted ignoring case under the current
                // culture; blank names are dropped.
                absender.AddRange(EinsatzmittelService.SelectSubscribers(true)
                    .Select(m => m.DisplayNameOrIssi)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase));
            }
            catch (Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine(Properties.Resources.LagemeldungAbsenderFehler + ex.Message, Alarmmonitor.Class.Log.Mode.most,
                    Properties.Resources.LogProgrammart, null, null,
                    TimeSpan.Zero, null, Properties.Resources.LagemeldungLogAbsender, Properties.Resources.LagemeldungLogKlasse);
            }

            SenderCombo.ItemsSource = absender;
            // The preset is applied as text rather than as a selection; a null preset becomes the
            // Leer resource.
            SenderCombo.Text = vorbelegung ?? Properties.Resources.Leer;
        }

        /// <summary>
        /// Pairs the alarm number used as key with the label shown in the combo box.
        /// </summary>
        private sealed class ReportEntry
        {
            private readonly string _nummer;
            private readonly string _beschriftung;

            public ReportEntry(string nummer, string beschriftung)
            {
                _nummer = nummer;
                _beschriftung = beschriftung;
            }

            public string GetKey() => _nummer;
            public string GetDisplay() => _beschriftung;
            public string Beschriftung => _beschriftung;
        }

        private void btnEintragen_Click(object sender, RoutedEventArgs e)
        {
            // The first check runs only when no entry is selected, which happens only when the
            // list is empty.
            if (AlarmCombo.SelectedItem is not ReportEntry einsatz)
            {
                DarkMessageBox.Show(Properties.Resources.LagemeldungErrKeinEinsatz, Properties.Resources.DialogHinweis,
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                return;
            }

            string meldung = (ReportTextBox.Text ?? Properties.Resources.Leer).Trim();
            if (meldung.Length == 0)
            {
                DarkMessageBox.Show(Properties.Resources.MitschreibenErrTextfelder, Properties.Resources.DialogHinweis,
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                ReportTextBox.Focus();
                return;
            }

            // Applies the same normalising as leaving the fields, in case Enter is pressed while
            // one of them still has focus.
            DateBox.Text = Functions.FormatDate(DateBox.Text);
            TimeBox.Text = Functions.FormatTime(TimeBox.Text, true);

            if (!Functions.TryParseDate(DateBox.Text, out DateTime datum))
            {
                DarkMessageBox.Show(Properties.Resources.MitschreibenErrFalschesDatum, Properties.Resources.DialogHinweis,
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                DateBox.Focus();
                return;
            }

            if (!Functions.TryParseTime(TimeBox.Text, out TimeSpan zeit, true))
            {
                DarkMessageBox.Show(Properties.Resources.MitschreibenErrFalscheZeit, Properties.Resources.DialogHinweis,
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                TimeBox.Focus();
                return;
            }

            // Adds the parsed time to the date's midnight, so 14:30 on a given day gives that day
            // at 14:30.
            DateTime zeitpunkt = datum.Date + zeit;
            // An empty sender is allowed and is passed on as an empty string.
            string absender = (SenderCombo.Text ?? Properties.Resources.Leer).Trim();

            // The report is filed under the selected entry's alarm number, not under its label.
            FormMonitor.FormCall.AddMessage(meldung, zeitpunkt, einsatz.GetKey(), absender);

            Eingetragen = true;
            DialogResult = true;
            Close();
        }

        private void btnAbbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a modal dialog with false; Eingetragen stays false.
            DialogResult = false;
            Close();
        }
    }
}
