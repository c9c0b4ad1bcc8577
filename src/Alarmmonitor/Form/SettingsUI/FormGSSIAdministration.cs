/*
 * Lets the user edit the receiver list stored in eval/GSSI.csv, a semicolon-separated file with a
 * header line and the columns GSSI, name and a combined sub field. Read loads the file into the
 * Rows collection, which the XAML binds to through DataContext, and Save writes Rows back. Its
 * third column is split on load into a three-character SubAdresse and the rest as LabelText, and
 * the two are joined again on save. Adding and removing rows only changes memory.
 * BtnSaveClose_Click writes the file, calls Gssi.ReadCsv, reloads the rows and restores the
 * selection by GSSI.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.SettingsUI
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormGSSIAdministration : Window
    {
        /// <summary>
        /// Always the same collection instance, emptied and refilled by Read, so bindings to Rows
        /// stay attached across reloads.
        /// </summary>
        public ObservableCollection<EvalRow> Rows => _rows;
        private readonly ObservableCollection<EvalRow> _rows = new ObservableCollection<EvalRow>();

        /// <summary>
        /// Relative path, resolved against the process working directory; File.WriteAllText does
        /// not create the eval folder if it is missing.
        /// </summary>
        static string GssiFile = Path.Combine("eval", "GSSI.csv");

        public FormGSSIAdministration()
        {
            InitializeComponent();
            DataContext = this;

            // Fills the combo box with "07 01" through "07 64"; the "00" format pads single
            // digits.
            for (int i = 1; i <= 64; i++)
                gssiComboBox.Items.Add("07 " + i.ToString("00"));

            Read();

            if (Rows.Count > 0)
            {
                gssiList.SelectedIndex = 0;
            }
        }

        private void Read()
        {
            Rows.Clear();

            // First run: a header-only file is created so the read below has something to open.
            if (!File.Exists(GssiFile))
            {
                File.WriteAllText(GssiFile, "GSSI;Namn;Sub" + Environment.NewLine);
            }

            // Skip(1) drops the first line whatever it contains, so the header must stay on the
            // first line.
            var lines = File.ReadAllLines(GssiFile).Skip(1);

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var parts = line.Split(';');
                // Lines with fewer than three fields are skipped silently; fields after the third
                // are ignored.
                if (parts.Length < 3)
                    continue;

                string subCombined = parts[2];
                string subAdresse = "";
                string labelText = "";

                // Example: "070Larm" gives SubAdresse "070" and LabelText "Larm"; "070" alone
                // gives an empty LabelText; a value shorter than three characters such as "07"
                // leaves both empty and is written back as "".
                if (subCombined.Length >= 3)
                {
                    subAdresse = subCombined.Substring(0, 3);
                    if (subCombined.Length > 3)
                        labelText = subCombined.Substring(3);
                }

                Rows.Add(new EvalRow
                {
                    Gssi = parts[0],
                    Name = parts[1],
                    SubAdresse = subAdresse,
                    LabelText = labelText
                });
            }
        }

        private void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("GSSI;Namn;Sub");

            foreach (var row in Rows)
            {
                // Concatenating nulls yields "", so a new row with no GSSI or label still writes a
                // well-formed line.
                var combinedSub = row.SubAdresse + row.LabelText;
                sb.AppendLine($"{row.Gssi};{row.Name};{combinedSub}");
            }

            const int maxAttempts = 5;

            // Up to five attempts 50 ms apart. FileMode.Create truncates the file, FileShare.Read
            // lets other readers open it during the write, and returning inside the using blocks
            // disposes the writer, which flushes the text before leaving.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    using (var fs = new FileStream(
                        GssiFile,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.Read))
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        sw.Write(sb.ToString());
                        return;
                    }
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }

            // Reached only after all five attempts threw IOException; any other exception type
            // escapes on the first attempt.
            throw new IOException("Kunde inte skriva göra GSSI.csv,fila kan vara låst from annan process.");
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // A new row has no GSSI and a default sub prefix of "070", and it stays in memory
            // until the next save.
            var row = new EvalRow
            {
                Name = "Ny mottagare",
                SubAdresse = "070"
            };
            Rows.Add(row);
            gssiList.SelectedItem = row;
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (!(gssiList.SelectedItem is EvalRow row))
                return;

            var r1 = DarkMessageBox.Show("Vill du verkligen radera den valda mottagaren?",
                "Radera", DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Question);

            if (r1 != DarkMessageBoxResult.Yes) return;

            // Only the in-memory row is removed; the file changes on the next save.
            Rows.Remove(row);
        }

        private void BtnSaveClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selected GSSI is captured after Save but before Read, because Read clears
                // Rows and with it the selection. Gssi.ReadCsv is called after Save so it reads
                // the new file.
                string gssiFilter = null;
                Save();
                Gssi.ReadCsv();
                gssiFilter = (gssiList.SelectedItem as EvalRow)?.Gssi;
                Read();

                if (!string.IsNullOrWhiteSpace(gssiFilter))
                {
                    // The first row with a matching GSSI wins if GSSIs repeat; no match gives
                    // null, and the fallback below applies.
                    gssiList.SelectedItem = System.Linq.Enumerable.FirstOrDefault(Rows, b => b.Gssi == gssiFilter);
                }

                if (gssiList.SelectedItem == null && Rows.Count > 0)
                {
                    gssiList.SelectedIndex = 0;
                }

                // Confirms the save by turning the button green for 800 ms and then setting a
                // fixed blue. The timer stops itself after its first tick. The window stays open.
                locateButton.Background = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71));
                var highlightTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
                highlightTimer.Tick += (b, e) =>
                {
                    locateButton.Background = new SolidColorBrush(Color.FromRgb(0x00, 0x30, 0xA0));
                    highlightTimer.Stop();
                };
                highlightTimer.Start();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show("Fel vid sparande: " + ex.Message, "Error", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
                Class.Log.AddLine(FormMonitor.BuildLogLine(ex.ToString(), FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send));
            }
        }

        /// <summary>
        /// Row model for the bound list. Each setter raises PropertyChanged, with the name supplied
        /// by CallerMemberName, even when the value is unchanged. ToString falls back to a fixed
        /// text when Name is blank.
        /// </summary>
        public sealed class EvalRow : INotifyPropertyChanged
        {
            string _gssi = null;
            public string Gssi { get => _gssi; set { _gssi = value; OnPropertyChanged(); } }

            string _name = null;
            public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

            string _subAdresse = null;
            public string SubAdresse { get => _subAdresse; set { _subAdresse = value; OnPropertyChanged(); } }

            string _labelText = null;
            public string LabelText { get => _labelText; set { _labelText = value; OnPropertyChanged(); } }

            public override string ToString()
            {
                return string.IsNullOrWhiteSpace(Name) ? "GSSI med okänt namn" : Name;
            }

            public event PropertyChangedEventHandler PropertyChanged;
            void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
