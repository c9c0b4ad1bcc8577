/*
 * Shows a modal dialog that sends to a list of radio subscribers: by radio alarm under an incident
 * number, by a message sent as Flash-SDS, or both. The constructor turns each subscriber into a
 * display row holding its template count and binds those rows to the list. It then hooks every
 * input change to Aktualisieren, which recomputes which controls are enabled. SendenAsync runs the
 * radio alarms row by row, then sends one message to all rows, reports the outcome and closes. The
 * static Show is the entry point and opens nothing for an empty recipient list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Call;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.Alarm
{
    /// <summary>
    /// Alarmierung der ausgewählten Empfänger per Funk und Versand einer Nachricht als Flash-SDS.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormAlarmSend : Window
    {
        /// <summary>
        /// Built once in the constructor; the same list is the ItemsSource and the recipient set
        /// for both send paths.
        /// </summary>
        private readonly List<EmpfaengerZeile> _zeilen;
        private readonly string _einsatznummer;

        public FormAlarmSend(IReadOnlyList<Subscriber> empfaenger, string einsatznummer)
        {
            InitializeComponent();
            _einsatznummer = einsatznummer;
            // The template count is read once per subscriber here and stored, so later template
            // changes do not affect an open dialog.
            _zeilen = empfaenger.Select(d => new EmpfaengerZeile(d, JobTemplateStore.FuerKontakt(d.EnsureGuid(), true).Count)).ToList();
            recipientList.ItemsSource = _zeilen;

            closeButton.Click += (_, _) => Close();
            sendButton.Click += async (_, _) => await SendenAsync();
            messageTextBox.TextChanged += (_, _) => Aktualisieren();
            alarmCheckBox.Checked += (_, _) => Aktualisieren();
            alarmCheckBox.Unchecked += (_, _) => Aktualisieren();
            smsCheckBox.Checked += (_, _) => Aktualisieren();
            smsCheckBox.Unchecked += (_, _) => Aktualisieren();

            // Runs after the handlers are attached, so the IsChecked assignments inside it also
            // raise the Checked handlers.
            Vorbereiten();
        }

        private void Vorbereiten()
        {
            bool hatEinsatznummer = !string.IsNullOrWhiteSpace(_einsatznummer);
            bool hatBereithalteTexte = _zeilen.Any(z => z.Vorlagen > 0);

            // Funk gibt es nur für Einsätze mit Einsatznummer und Bereithaltetexten
            alarmCheckBox.IsEnabled = hatEinsatznummer && hatBereithalteTexte;
            // The two checkboxes start as complements. Example: with no incident number, radio is
            // disabled and unchecked and the message checkbox is checked.
            alarmCheckBox.IsChecked = alarmCheckBox.IsEnabled;
            smsCheckBox.IsChecked = !alarmCheckBox.IsEnabled;

            // Picks one of three hints: no incident number; incident number with templates; or
            // incident number without templates, which appends an extra suggestion.
            alarmInfoTextBlock.Text = !hatEinsatznummer
                ? Texts.ETW_KeinEinsatzKeineFunkalarmierung
                : hatBereithalteTexte
                    ? Texts.ETW_FunkModusStichwort + _einsatznummer
                    : Texts.ETW_FunkModusStichwort + _einsatznummer + Texts.ETW_BereithalteausTextVorschlag;

            Aktualisieren();
            messageTextBox.Focus();
        }

        private void Aktualisieren()
        {
            bool webNachricht = !string.IsNullOrWhiteSpace(messageTextBox.Text);
            // The flash option only matters while the message path is selected.
            flashSdsCheckBox.IsEnabled = smsCheckBox.IsChecked == true;

            // Senden geht, sobald Funk aktiv ist oder eine nicht leere Nachricht versendet werden soll
            sendButton.IsEnabled = (alarmCheckBox.IsChecked == true && alarmCheckBox.IsEnabled) || (smsCheckBox.IsChecked == true && webNachricht);

            // Warns when the message path is chosen but the text is blank; otherwise it shows the
            // normal hint.
            smsInfoTextBlock.Text = smsCheckBox.IsChecked == true && !webNachricht
                ? Texts.ETW_WebanzeigeLeer
                : Texts.ETW_NurWebanzeige;
        }

        private async System.Threading.Tasks.Task SendenAsync()
        {
            // Disabling first stops a second click from starting another send while the awaits are
            // running.
            sendButton.IsEnabled = false;
            sendButton.Tag = Texts.Com_Senden;

            int alarmiert = 0;
            int alarmierungen = 0;
            bool anzeigenOk = true;

            try
            {
                // Funk: Alarmierung je Empfänger
                if (alarmCheckBox.IsChecked == true && !string.IsNullOrWhiteSpace(_einsatznummer))
                {
                    foreach (EmpfaengerZeile zeile in _zeilen)
                    {
                        // alarmiert counts rows with a positive result, and alarmierungen sums
                        // those results. Example: results 2, 0 and 1 give alarmiert 2 and
                        // alarmierungen 3.
                        int n = EinsatzmittelService.Alarmieren(_einsatznummer, zeile.Subscriber);
                        if (n > 0) { alarmiert++; alarmierungen += n; }
                    }
                }

                // Nachricht: Versand als Flash-SDS an alle Empfänger
                if (smsCheckBox.IsChecked == true && !string.IsNullOrWhiteSpace(messageTextBox.Text))
                    anzeigenOk = await SendMessage.Send(messageTextBox.Text, SendMessage.SendType.FlashSDS, _zeilen.Select(z => z.Subscriber).ToList(),
                        null, flashSdsCheckBox.IsChecked == true, false, 0, RadioDeviceResolver.Resolve(Texts.ETW_NurWebanzeige), false);
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open. Aktualisieren re-enables the send button so
                // the user can retry, and alarms already sent before the exception are not
                // reported.
                Log.AddLine(Texts.ETW_SendPanelFehlerLog + ex.Message, Log.Mode.minimal, Log.Area.Debug);
                DarkMessageBox.Show(Texts.ETW_SendPanelFehlerDialog, Texts.ETW_SendeFunksprueche, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
                sendButton.Tag = null;
                Aktualisieren();
                return;
            }

            sendButton.Tag = null;

            // Ergebnis je Bereich
            StringBuilder sb = new StringBuilder();
            // The second number in the summary is the sum of the per-row results.
            if (alarmiert > 0) sb.AppendLine($"{alarmiert} Empfänger alarmiert ({alarmierungen} Bereiche).");
            if (smsCheckBox.IsChecked == true) sb.AppendLine(anzeigenOk ? Texts.ETW_WebanzeigeGesendet : Texts.ETW_WebanzeigeFehlgeschlagen);
            // No summary box appears when no alarm succeeded and the message path was off. The
            // warning icon appears only when the message send failed.
            if (sb.Length > 0)
                DarkMessageBox.Show(sb.ToString().TrimEnd(), Texts.ETW_SendeFunksprueche,
                    DarkMessageBoxButtons.OK, anzeigenOk ? DarkMessageBoxIcon.Information : DarkMessageBoxIcon.Warning, this);

            // Marks success for the ShowDialog caller in Show.
            DialogResult = true;
            Close();
        }

        /// <summary>Öffnet den Dialog als modales Fenster.</summary>
        public static void Show(Window owner, IReadOnlyList<Subscriber> empfaenger, string einsatznummer)
        {
            // An empty recipient list returns without creating the window.
            if (empfaenger.Count == 0) return;
            FormAlarmSend fenster = new FormAlarmSend(empfaenger, einsatznummer);
            if (owner != null) fenster.Owner = owner;
            fenster.ShowDialog();
        }

        /// <summary>Anzeigezeile im Dialog: Gerät + Bereithaltetext-Hinweis + BrivoZa-App-Marker.</summary>
        public sealed class EmpfaengerZeile
        {
            public EmpfaengerZeile(Subscriber sub, int vorlagen)
            {
                Subscriber = sub;
                Vorlagen = vorlagen;
            }

            public Subscriber Subscriber { get; }
            public int Vorlagen { get; }

            /// <summary>Anzeigename in der Liste: Typ-Symbol plus Name/ISSI.</summary>
            public string Anzeige => (Subscriber.IstFahrzeug ? Texts.ETW_TypSymbolFahrzeug : Texts.ETW_TypSymbolFunkgeraet) + Subscriber.DisplayNameOrIssi;

            /// <summary>
            /// Zero gives the no-template text; otherwise the count comes first, e.g. 2 becomes "2"
            /// followed by the suffix.
            /// </summary>
            public string VorlagenText => Vorlagen != 0 ? Vorlagen + Texts.ETW_BereithalteSuffix : Texts.ETW_KeinBereithalteaustext;

            /// <summary>Sichtbarkeit des Markers für Geräte mit BrivoZa-App.</summary>
            public Visibility AppVisibility => Subscriber.HatBrivoZaApp ? Visibility.Visible : Visibility.Collapsed;

            /// <summary>
            /// Null means no tooltip is shown for subscribers without the app.
            /// </summary>
            public string AppTooltip => Subscriber.HatBrivoZaApp ? Subscriber.BrivoZaGeraete + Texts.ETW_BrivoZaAppTooltip : null;
        }
    }
}
