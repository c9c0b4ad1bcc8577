/*
 * Lists bundled third-party components and shows the license text for the selected one.
 * InitManifest fills the dictionary and the list together through Add and selects the first entry,
 * so a text is shown as soon as the selection change fires. Closing is cancelled and the window
 * only hidden, so the same instance can be shown again.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormLicenses : Window
    {
        // Maps display name -> (attribution text, file name).
        private readonly Dictionary<string, (string Attribution, string FileName)> manifest = [];

        public FormLicenses()
        {
            InitializeComponent();
            InitManifest();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private void InitManifest()
        {
            Add("FontAwesome6.Svg", "MIT License.", "FontAwesome6.Svg.txt");
            Add("SIPSorcery", "BSD 3-Clause License.", "SIPSorcery.txt");
            Add("MicroLibrary.MicroTimer", "MIT License.", "MicroLibrary.MicroTimer.txt");
            Add("NAudio", "MIT License.", "NAudio.txt");
            Add("System.IO.Ports", "Microsoft.", "System.IO.Ports.txt");
            Add("System.Management", "Microsoft.", "System.Management.txt");
            Add("QuestPDF", "QuestPDF Pty Ltd.", "QuestPDF.txt");
            if (LicenseList.Items.Count > 0) LicenseList.SelectedIndex = 0;
        }

        /// <summary>
        /// A repeated name overwrites its dictionary entry but still adds a second list item.
        /// </summary>
        private void Add(string name, string author, string fileName)
        {
            manifest[name] = (author, fileName);
            LicenseList.Items.Add(name);
        }

        private void LicenseEntry_Change(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection or a name missing from the manifest leaves the previous title
            // and text on screen.
            if (LicenseList.SelectedItem == null) return;

            var name = LicenseList.SelectedItem.ToString() ?? "";
            if (!manifest.TryGetValue(name, out var entry)) return;

            TitleText.Text = name;
            DescriptionText.Text = entry.Attribution;

            // The text is read as UTF-8 from an application resource under /Licenses/; when no
            // stream is returned, the file name is shown instead.
            var uri = new Uri("/Licenses/" + entry.FileName, UriKind.Relative);
            var resource = Application.GetResourceStream(uri);
            if (resource != null)
            {
                using var reader = new StreamReader(resource.Stream, Encoding.UTF8);
                ContentTextBox.Text = reader.ReadToEnd();
            }
            else
            {
                ContentTextBox.Text = "License text not found: " + entry.FileName;
            }
        }
    }
}
