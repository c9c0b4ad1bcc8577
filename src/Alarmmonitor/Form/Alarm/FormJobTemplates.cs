/*
 * A modal WPF window for managing job templates kept per contact or vehicle. The left list shows
 * subscribers, filtered by search text and two checkboxes, and each row carries its template
 * count. Selecting a row loads that contact's templates into the grid. Edit, delete, move, a grid
 * cell edit and closing the window each write the grid's whole list back through
 * JobTemplateStore.ReplaceForKontakt for the selected contact, so the grid order is the stored
 * order. New templates come from the FormJob dialog and are added with JobTemplateStore.Add, for
 * the current contact or for every marked one.
 */
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Call;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Call;
using Alarmmonitor.Form.Styles;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Alarmmonitor.Form.Alarm
{
    /// <summary>Pro Kontakt/Fahrzeug hinterlegte Job-Vorlagen verwalten.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormJobTemplates : Window
    {
        /// <summary>
        /// Rows bound to ContactsListBox; _LadeKontakte refills this same instance, so the binding
        /// never needs resetting.
        /// </summary>
        private readonly ObservableCollection<KontaktZeile> _kontakte = new();
        /// <summary>
        /// Templates of the selected contact in display order; _SpeichereKontakt stores exactly
        /// this list, including its order.
        /// </summary>
        private readonly ObservableCollection<JobTemplate> _vorlagen = new();

        public FormJobTemplates()
        {
            InitializeComponent();
            ContactsListBox.ItemsSource = _kontakte;
            JobsGrid.ItemsSource = _vorlagen;
            // A selection change clears and reloads the grid without saving, so every edit path
            // has to store its changes at once.
            ContactsListBox.SelectionChanged += (_, _) => _LadeJobs();
            SearchTextBox.TextChanged += (_, _) => _LadeKontakte();
            VehiclesOnlyCheckBox.Checked += (_, _) => _LadeKontakte();
            VehiclesOnlyCheckBox.Unchecked += (_, _) => _LadeKontakte();
            JobsOnlyCheckBox.Checked += (_, _) => _LadeKontakte();
            JobsOnlyCheckBox.Unchecked += (_, _) => _LadeKontakte();
            AddForContactButton.Click += (_, _) => _NeueVorlageFuerKontakt();
            AddForSelectionButton.Click += (_, _) => _NeueVorlageFuerAuswahl();
            EditJobButton.Click += (_, _) => _VorlageBearbeiten();
            DeleteJobButton.Click += (_, _) => _EntferneMarkierte();
            MoveUpButton.Click += (_, _) => _VerschiebeMarkierte(-1);
            MoveDownButton.Click += (_, _) => _VerschiebeMarkierte(1);
            CloseButton.Click += (_, _) => Close();
            AddJobMenuItem.Click += (_, _) => _NeueVorlageFuerKontakt();
            EditJobMenuItem.Click += (_, _) => _VorlageBearbeiten();
            DeleteJobMenuItem.Click += (_, _) => _EntferneMarkierte();
            MoveUpMenuItem.Click += (_, _) => _VerschiebeMarkierte(-1);
            MoveDownMenuItem.Click += (_, _) => _VerschiebeMarkierte(1);
            JobsGrid.MouseDoubleClick += (_, _) => _VorlageBearbeiten();
            JobsGrid.CellEditEnding += (_, e) =>
            {
                // CellEditEnding fires before the cell value is committed, so the contact and a
                // snapshot of the template objects are taken now and the save is deferred through
                // the Dispatcher until the commit has reached those same objects.
                var kontakt = _KontaktAusgewaehlt();
                var liste = _vorlagen.ToList();
                // An edit ended by a reload of the list no longer belongs to the shown contact.
                if (e.Row.Item is not JobTemplate bearbeitet || !liste.Contains(bearbeitet)) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (kontakt != null)
                        JobTemplateStore.ReplaceForKontakt(kontakt.Guid, liste);
                }));
            };
            // Closing stores the list of the contact selected at that moment.
            Closed += (_, _) => _SpeichereKontakt();
            _LadeKontakte();
        }

        /// <summary>Öffnet die Vorlagenverwaltung modal.</summary>
        public static void Show(Window? owner)
        {
            var fenster = new FormJobTemplates();
            if (owner != null && owner != fenster)
                fenster.Owner = owner;
            // ShowDialog blocks until the window closes, and the Closed handler has saved by then.
            fenster.ShowDialog();
        }

        // ---------- Links: Kontakte/Fahrzeuge ----------

        private void _LadeKontakte()
        {
            // Clearing _kontakte drops the selection, so the Guid is remembered to restore it
            // afterwards.
            var vorher = _KontaktAusgewaehlt()?.Guid;
            var suche = (SearchTextBox.Text ?? "").Trim();

            // The vehicles filter applies only when its box is checked. Search matches the display
            // name case-insensitively or the ISSI digits as a substring, e.g. "12" matches ISSI
            // 4512. The jobs-only filter runs after the counts are known, and EnsureGuid is called
            // for every listed subscriber.
            var liste = Subscriber.SubscriberList
                .Where(s => VehiclesOnlyCheckBox.IsChecked != true || s.IstFahrzeug)
                .Where(s => suche.Length == 0 || (s.DisplayNameOrIssi ?? "").IndexOf(suche, StringComparison.CurrentCultureIgnoreCase) >= 0
                            || s._Issi.ToString().Contains(suche, StringComparison.Ordinal))
                .OrderBy(s => s.DisplayNameOrIssi, StringComparer.CurrentCultureIgnoreCase)
                .Select(s => new KontaktZeile(s, JobTemplateStore.FuerKontakt(s.EnsureGuid(), false).Count))
                .Where(z => JobsOnlyCheckBox.IsChecked != true || z.Anzahl > 0)
                .ToList();

            _kontakte.Clear();
            foreach (var zeile in liste)
                _kontakte.Add(zeile);

            // The selection is restored by case-insensitive Guid comparison. If that contact is
            // filtered out, the first row is selected; an empty list leaves no selection.
            if (vorher != null)
                ContactsListBox.SelectedItem = _kontakte.FirstOrDefault(z => string.Equals(z.Guid, vorher, StringComparison.OrdinalIgnoreCase));
            if (ContactsListBox.SelectedItem == null && _kontakte.Count > 0)
                ContactsListBox.SelectedIndex = 0;

            // This call is explicit so the grid also updates when the selection does not change,
            // e.g. when the list stays empty.
            _LadeJobs();
            // Compares the number of visible rows with JobTemplateStore.Alle.Count.
            SummaryTextBlock.Text = _kontakte.Count + " von " + JobTemplateStore.Alle.Count + " Kontakten mit mind. einer Vorlage";
        }

        private KontaktZeile? _KontaktAusgewaehlt() => ContactsListBox.SelectedItem as KontaktZeile;

        private void _LadeJobs()
        {
            var kontakt = _KontaktAusgewaehlt();
            // Clearing does not save, which relies on changes having been stored when they were
            // made.
            _vorlagen.Clear();
            if (kontakt == null)
            {
                StatusTextBlock.Text = "Vorlagen (links einen Kontakt oder ein Fahrzeug wählen)";
                _SetzeBedienbarkeit(false);
            }
            else
            {
                foreach (var vorlage in JobTemplateStore.FuerKontakt(kontakt.Guid, false))
                    _vorlagen.Add(vorlage);
                StatusTextBlock.Text = "Vorlagen für " + kontakt.Subscriber.DisplayNameOrIssi + " (nur für diesen Kontakt / dieses Fahrzeug)";
                _SetzeBedienbarkeit(true);
            }
        }

        /// <summary>
        /// Only the toolbar buttons are toggled. The context menu items call the same actions,
        /// which return early when no contact or template is selected.
        /// </summary>
        private void _SetzeBedienbarkeit(bool aktiv)
        {
            AddForContactButton.IsEnabled = aktiv;
            AddForSelectionButton.IsEnabled = aktiv;
            EditJobButton.IsEnabled = aktiv;
            DeleteJobButton.IsEnabled = aktiv;
            MoveUpButton.IsEnabled = aktiv;
            MoveDownButton.IsEnabled = aktiv;
        }

        // ---------- Aktionen ----------

        private void _NeueVorlageFuerKontakt() => _NeueVorlage(_KontakteAusgewaehlt(true));

        /// <summary>
        /// Uses every contact marked in the multi-selection list rather than just the current one.
        /// </summary>
        private void _NeueVorlageFuerAuswahl() => _NeueVorlage(_KontakteAusgewaehlt(false));

        /// <summary>Legt über den Job-Dialog eine neue Vorlage an und hinterlegt sie bei jedem der übergebenen Kontakte.</summary>
        private void _NeueVorlage(List<KontaktZeile> kontakte)
        {
            if (kontakte.Count == 0)
                return;

            // AllowSelfTarget lets the dialog offer the contact or vehicle itself as the job
            // target.
            var fenster = new FormJob(FormJob.JobDialogMode.Full, false)
            {
                Owner = this,
                AllowSelfTarget = true,
                Title = kontakte.Count == 1
                    ? "Vorlage für " + kontakte[0].Subscriber.DisplayNameOrIssi
                    : "Vorlage für " + kontakte.Count + " ausgewählte Kontakte"
            };

            if (fenster.ShowDialog() != true)
                return;

            // If JobFactory returns null, nothing is stored.
            var job = JobFactory.FromDialog(fenster, Operator.ForProtocol());
            if (job == null)
                return;

            var zielIstKontakt = fenster.IsSelfTargetSelected;
            // Each contact gets its own template built from the same job. For example, three
            // marked contacts yield three templates, each with its own Guid and name and the same
            // self-target flag.
            foreach (var kontakt in kontakte)
            {
                var vorlage = JobTemplate.FromJob(job, kontakt.Guid, kontakt.Subscriber.DisplayNameOrIssi);
                vorlage.ZielIstKontakt = zielIstKontakt;
                JobTemplateStore.Add(vorlage);
            }
            // The contacts are reloaded so the count badges reflect the additions.
            _LadeKontakte();
            _LadeJobs();
            if (kontakte.Count > 1)
                DarkMessageBox.Show("Vorlage wurde für " + kontakte.Count + " Kontakte angelegt."
                                    + (zielIstKontakt ? System.Environment.NewLine + System.Environment.NewLine + "Ziel ist jeweils der Kontakt bzw. das Fahrzeug selbst." : ""),
                    "Bearbeiten", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
        }

        /// <summary>Bearbeitet die markierte Vorlage des ausgewählten Kontakts; Id und Aktiv-Zustand bleiben erhalten.</summary>
        private void _VorlageBearbeiten()
        {
            var kontakt = _KontaktAusgewaehlt();
            if (kontakt == null || JobsGrid.SelectedItem is not JobTemplate vorlage)
                return;

            var fenster = new FormJob(FormJob.JobDialogMode.Full, false)
            {
                Owner = this,
                AllowSelfTarget = true,
                Title = "Vorlage für " + kontakt.Subscriber.DisplayNameOrIssi
            };
            // The dialog starts from the stored template and its self-target flag.
            fenster.Preselect(vorlage.ToJob("", null), vorlage.ZielIstKontakt);

            if (fenster.ShowDialog() != true)
                return;

            var job = JobFactory.FromDialog(fenster, Operator.ForProtocol());
            if (job == null)
                return;

            var neueVorlage = JobTemplate.FromJob(job, kontakt.Guid, kontakt.Subscriber.DisplayNameOrIssi);
            // The template is rebuilt from the dialog, so Id and Aktiv are copied over to keep its
            // identity and active state.
            neueVorlage.Id = vorlage.Id;
            neueVorlage.Aktiv = vorlage.Aktiv;
            neueVorlage.ZielIstKontakt = fenster.IsSelfTargetSelected;
            var position = _vorlagen.IndexOf(vorlage);
            // Replacing at the same index keeps the template's position in the stored order.
            _vorlagen[position] = neueVorlage;
            _SpeichereKontakt();
            JobsGrid.SelectedItem = neueVorlage;
        }

        /// <summary>Nur der aktuelle Kontakt oder alle in der Liste markierten Kontakte.</summary>
        private List<KontaktZeile> _KontakteAusgewaehlt(bool nurAktuellerKontakt = false)
        {
            var markiert = ContactsListBox.SelectedItems.OfType<KontaktZeile>().ToList();
            // With true, this returns just the current SelectedItem, or an empty list when nothing
            // is selected. With false, it returns all marked rows.
            return nurAktuellerKontakt ? (_KontaktAusgewaehlt() is { } aktuell ? new List<KontaktZeile> { aktuell } : []) : markiert;
        }

        private void _EntferneMarkierte()
        {
            var vorlage = JobsGrid.SelectedItems.OfType<JobTemplate>().ToList();
            if (vorlage.Count == 0)
                return;

            // A single template is named in the prompt. For several, at most five names are
            // listed, e.g. seven selected shows five lines followed by "…".
            var frage = vorlage.Count == 1
                ? "Soll die Vorlage entfernt werden?" + System.Environment.NewLine + System.Environment.NewLine + vorlage[0].Anzeige
                : vorlage.Count + " Vorlagen entfernen?" + System.Environment.NewLine
                                                          + System.Environment.NewLine + string.Join(System.Environment.NewLine, vorlage.Take(5).Select(t => "- " + t.Anzeige)) + (vorlage.Count > 5 ? System.Environment.NewLine + "…" : "");
            if (DarkMessageBox.Show(frage, "Bearbeiten", DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Question, this) != DarkMessageBoxResult.Yes)
                return;

            foreach (var selection in vorlage)
                _vorlagen.Remove(selection);
            // Saving before the reload lets _LadeKontakte read the reduced count from the store.
            _SpeichereKontakt();
            _LadeKontakte();
        }

        /// <summary>
        /// r is -1 or +1. Only the single SelectedItem moves, even when several rows are marked.
        /// </summary>
        private void _VerschiebeMarkierte(int r)
        {
            if (JobsGrid.SelectedItem is not JobTemplate selection)
                return;
            var altePosition = _vorlagen.IndexOf(selection);
            var neuePosition = altePosition + r;
            // Moves past either end are ignored, e.g. index 0 with r = -1 gives -1 and returns.
            if (altePosition < 0 || neuePosition < 0 || neuePosition >= _vorlagen.Count)
                return;

            _vorlagen.Move(altePosition, neuePosition);
            // Keeps the selection on the moved template so repeated clicks keep moving it.
            JobsGrid.SelectedItem = selection;
            _SpeichereKontakt();
        }

        private void _SpeichereKontakt()
        {
            var kontakt = _KontaktAusgewaehlt();
            if (kontakt == null)
                return;
            // Replaces the selected contact's whole stored list with the grid contents; with no
            // selection nothing is written.
            JobTemplateStore.ReplaceForKontakt(kontakt.Guid, _vorlagen.ToList());
        }

        /// <summary>
        /// List row for one subscriber. Anzahl is captured when the row is built, so it changes
        /// only when _LadeKontakte rebuilds the rows. Guid calls EnsureGuid on every access.
        /// AnzahlText switches between singular and plural, and AppTooltip is null when the
        /// subscriber has no app.
        /// </summary>
        public sealed class KontaktZeile
        {
            public KontaktZeile(Subscriber sub, int anzahl)
            {
                Subscriber = sub;
                Anzahl = anzahl;
            }
            public Subscriber Subscriber
            { get; }
            public int Anzahl
            { get; }
            public string Guid => Subscriber.EnsureGuid();
            public string Anzeige => (Subscriber.IstFahrzeug ? "🚗 " : "👤 ") + Subscriber.DisplayNameOrIssi;
            public string AnzahlText => Anzahl == 1 ? "1 Vorlage" : Anzahl + " Vorlagen";
            public Visibility BadgeVisibility => Anzahl > 0 ? Visibility.Visible : Visibility.Collapsed;
            public Visibility AppVisibility => Subscriber.HatBrivoZaApp ? Visibility.Visible : Visibility.Collapsed;
            public string? AppTooltip => !Subscriber.HatBrivoZaApp
                ? null
                : Subscriber.BrivoZaGeraete == 1
                    ? "Kontakt mit BrivoZa-App (manueller PDF-Download aktiv)"
                    : Subscriber.BrivoZaGeraete + " Geräte mit BrivoZa-App";
        }
    }
}
