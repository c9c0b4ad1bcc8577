/*
 * Shows Pegel records from AlarmJobs.PegelRecord in a window that is hidden instead of closed, so
 * one instance lives on and the static reference lets other code refresh it through LoadGroupBox.
 * The bound collection is cleared and refilled on load and on each LoadGroupBox call. Both buttons
 * hand a target path to AlarmJobs.Sample.LoadLabelAsync: export uses a path from a save dialog,
 * e-mail uses a timestamped temp path and passes the returned path to a modal e-mail dialog.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;

namespace Alarmmonitor.Form.Pegel
{
    [SupportedOSPlatform("windows")]
    public partial class FormPegel : Window
    {
        /// <summary>
        /// Set by each constructor call; it stays null until a window exists, and LoadGroupBox does
        /// nothing in that case.
        /// </summary>
        private static FormPegel? _this;
        private readonly System.Collections.ObjectModel.ObservableCollection<PegelViewModel> _pegelItems = [];

        public FormPegel()
        {
            InitializeComponent();
            _this = this;
            pegelItems.ItemsSource = _pegelItems;

            Loaded += OnLoaded;
            Closing += OnClosing;
            exportButton.Click += btnSave_Click;
            emailButton.Click += BtnEmail_Click;

            Class.WindowPlacement.Apply(this, Class.Settings.LocationPegel, Class.Settings.SizePegel);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BuildPegelViewModels();
        }

        public static void LoadGroupBox()
        {


            // Queued on the window's dispatcher at Background priority, so a caller on any thread
            // can request a rebuild and it runs after pending higher-priority UI work.
            _this?.Dispatcher.BeginInvoke(() => _this?.BuildPegelViewModels(), System.Windows.Threading.DispatcherPriority.Background);

        }

        private void BuildPegelViewModels()
        {
            _pegelItems.Clear();

            // Records with a blank name or no history samples are skipped, so the list can end up
            // empty.
            foreach (AlarmJobs.PegelRecord record in AlarmJobs.PegelRecord.Get())
            {
                if (string.IsNullOrWhiteSpace(record.Name))
                {
                    continue;
                }

                if (record.History.Samples.Count == 0)
                {
                    continue;
                }

                _pegelItems.Add(PegelViewModel.Create(record));
            }
        }

        private async void BtnEmail_Click(object sender, RoutedEventArgs e)
        {
            // The name is stamped to the second, so two clicks within one second build the same
            // path.
            string tempPath = Path.Combine(global::Localization.StringTable.GetCachedString180(), $"{DateTime.Now:yyyyMMdd_HHmmss}_Löschzüge.pdf");
            string pdfPath = await AlarmJobs.Sample.LoadLabelAsync(tempPath);
            // Ersteller bestimmen (aus der Signaturdatei, sonst Standardtext)
            string creator = File.Exists(Alarmmonitor.Class.Settings.SignaturePath)
                ? await File.ReadAllTextAsync(Alarmmonitor.Class.Settings.SignaturePath)
                : AlbeLor_Alarmmonitor.Resources.Text_056;

            Alarmmonitor.Form.Messaging.EmailDialogWindow dialog = new(global::Localization.StringTable.GetCachedString180(), creator, Alarmmonitor.Class.Settings.EmailDisplayName, pdfPath)
            {
                Owner = this
            };

            // E-Mail-Dialog blockierend anzeigen
            dialog.ShowDialog();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog sfdSave = new()
            {
                Filter = AlbeLor_Alarmmonitor.Resources.Text_057,
                FileName = global::Localization.StringTable.GetCachedString180(),
            };

            if (sfdSave.ShowDialog() == true)
            {
                // The task is discarded, so the handler returns at once and nothing here waits for
                // or observes its result.
                _ = AlarmJobs.Sample.LoadLabelAsync(sfdSave.FileName);
            }
        }

        /// <summary>
        /// Das Fenster wird beim Schließen nicht geschlossen, sondern nur ausgeblendet.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Cancelling keeps this instance, and with it _this, alive; Hide lets the same window
            // be shown again later.
            e.Cancel = true;
            Hide();
        }
    }
}
