/*
 * Exports selected settings categories to a file (optionally password-protected), imports selected
 * categories from such a file, or queues an unencrypted package for a listed target device to
 * pull. The constructor creates one checkbox per category from SettingsTemplatePackage.Categories,
 * keyed by category key in _categoryChecks, and fills the target list from SettingsTemplatePush.
 * Switching between the mode radio buttons clears every selection and any remembered import file
 * and password. In import mode, reading a file's manifest enables and checks only the categories
 * the package contains and stores the password that opened it for RunImport. The execute button
 * dispatches to RunImport or RunExport, which report package failures in message boxes.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Alarmmonitor.Class;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.SettingsUI
{
    /// <summary>
    /// Dialog für den Settings-Template-Export (Vorbereitungsdaten → Datei) und Import (Datei → Settings).
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormSettingsImportExport : Window
    {
        /// <summary>
        /// Maps each category key to its checkbox. It is filled once by BuildCategoryList and is
        /// the only place export, send and import read the user's selection from.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _categoryChecks = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Path of the file chosen for import. It is null until a file is picked and is reset to
        /// null on every mode switch; RunImport refuses to run while it is null or whitespace.
        /// </summary>
        private string _importFilePath;
        /// <summary>
        /// Password that last read the manifest successfully, or null for an unencrypted file. It
        /// is assigned only after ReadManifest succeeds, so RunImport always receives the password
        /// that actually unlocked the chosen file.
        /// </summary>
        private string _importEncryptionPassword;
        /// <summary>
        /// Set only at the end of the constructor, so RadioButton_Mode_Checked ignores any Checked
        /// event raised before the category checkboxes and target list exist.
        /// </summary>
        private bool _isReady;

        public FormSettingsImportExport()
        {
            // Must run first: BuildCategoryList looks up the "DarkCheckBox" resource and fills
            // CategoryPanel, and LoadTargets fills TargetComboBox, all of which are created here.
            InitializeComponent();
            BuildCategoryList();
            LoadTargets();
            _isReady = true;
        }

        // ========================================
        // Zielgeräte (PULL zum Zielgerät)
        // ========================================

        /// <summary>
        /// Füllt die Ziel-Combobox mit den verfügbaren PULL-Zielen (MachineId + DisplayName) aus
        /// SettingsTemplatePush und blendet den Zielbereich nur ein, wenn Ziele vorhanden sind.
        /// </summary>
        private void LoadTargets()
        {
            try
            {
                // Targets without a MachineId are dropped because Send addresses the device by
                // that id. A blank display name falls back to the id, e.g. ("PC-7", "") is listed
                // as "PC-7".
                List<TargetItem> targets = SettingsTemplatePush.GetAvailableTargets()
                    .Where(t => !string.IsNullOrWhiteSpace(t.MachineId))
                    .Select(t => new TargetItem
                    {
                        MachineId = t.MachineId,
                        DisplayName = string.IsNullOrWhiteSpace(t.DisplayName) ? t.MachineId : t.DisplayName
                    })
                    .ToList();

                TargetComboBox.ItemsSource = targets;
                // Preselecting the first entry lets sending work without the user touching the
                // combo box.
                if (targets.Count > 0)
                    TargetComboBox.SelectedIndex = 0;

                // The target section is shown only when at least one target exists.
                // RadioButton_Mode_Checked repeats this rule using the combo box item count.
                TargetPanel.Visibility = targets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception err)
            {
                // Any failure while listing targets only hides the section and is logged, so the
                // dialog still opens for file export and import.
                TargetPanel.Visibility = Visibility.Collapsed;
                Log.AddLine("SettingsTemplate Ziel-Liste: " + err.Message);
            }
        }

        /// <summary>
        /// Item type of TargetComboBox. Button_SendToTarget_Click reads SelectedItem back as this
        /// type to get the id and name for Send.
        /// </summary>
        private sealed class TargetItem
        {
            public string MachineId { get; set; } = string.Empty;
            public string DisplayName { get; set; } = string.Empty;
        }

        // ========================================
        // Kategorieliste aufbauen
        // ========================================

        /// <summary>
        /// Baut die gruppierte Liste der Export/Import-Kategorien (jede Gruppe als aufklappbarer
        /// <see cref="Expander"/> mit Checkboxen) auf.
        /// </summary>
        private void BuildCategoryList()
        {
            // Creates one Expander per distinct Group value. GroupBy yields groups in the order
            // their first member appears in Categories.
            foreach (IGrouping<string, SettingsTemplateCategory> group in SettingsTemplatePackage.Categories.GroupBy(c => c.Group))
            {
                Expander expander = new Expander
                {
                    Header = group.Key,
                    Foreground = Brushes.White,
                    IsExpanded = true,
                    Margin = new Thickness(0, 0, 0, 10)
                };

                StackPanel panel = new StackPanel { Margin = new Thickness(20, 5, 0, 5) };

                // Inside a group, checkboxes are ordered by label. The Tag carries the category
                // key.
                foreach (SettingsTemplateCategory cat in group.OrderBy(c => c.Label))
                {
                    CheckBox checkBox = new CheckBox
                    {
                        Content = cat.Label,
                        Style = (Style)FindResource("DarkCheckBox"),
                        Margin = new Thickness(0, 4, 0, 4),
                        Tag = cat.Key
                    };

                    // Assigning through the indexer means a duplicate key would replace the
                    // earlier entry. Both checkboxes would stay visible, but only the last one
                    // would be read by the selection logic.
                    _categoryChecks[cat.Key] = checkBox;
                    panel.Children.Add(checkBox);
                }

                expander.Content = panel;
                CategoryPanel.Children.Add(expander);
            }
        }

        // ========================================
        // Modus-Umschaltung Export / Import
        // ========================================

        /// <summary>
        /// Blendet je nach RadioButton-Auswahl (Export / Import) die passenden Sektionen ein und setzt die Auswahlfelder zurück.
        /// </summary>
        private void RadioButton_Mode_Checked(object sender, RoutedEventArgs e)
        {
            // Skips events raised while the constructor is still running; see _isReady.
            if (!_isReady)
                return;

            bool isImport = ImportRadioButton.IsChecked == true;

            ImportPanelBorder.Visibility = isImport ? Visibility.Visible : Visibility.Collapsed;
            ExportPanelBorder.Visibility = isImport ? Visibility.Collapsed : Visibility.Visible;
            PasswordErrorBorder.Visibility = Visibility.Collapsed;
            // Targets can only be sent in export mode, and only when the combo box has entries.
            TargetPanel.Visibility = isImport || TargetComboBox.Items.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
            ActionButton.Content = isImport ? Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_IMPORT") : Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_EXPORT_FILE");

            // Forgetting the file and password prevents a file chosen before a mode switch from
            // being imported later without its manifest being read again.
            _importFilePath = null;
            _importEncryptionPassword = null;
            FileInfoText.Text = Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NO_FILE_SELECTED");
            ImportPasswordBox.Password = string.Empty;
            EncryptCheckBox.IsChecked = false;
            ExportPasswordBox.Password = string.Empty;

            // Import mode disables every checkbox until a manifest enables the ones in the
            // package. Export mode leaves all of them enabled but unchecked.
            foreach (CheckBox checkBox in _categoryChecks.Values)
            {
                checkBox.IsChecked = false;
                checkBox.IsEnabled = !isImport;
            }
        }

        // ========================================
        // Helfer: Passwortfeld aktivieren
        // ========================================

        // true → Export-Passwortfeld aktivieren

        private void CheckBox_Encrypt_Changed(object sender, RoutedEventArgs e)
        {
            // Keeps the password field editable only while encryption is requested. RunExport
            // reads the password only in that case.
            ExportPasswordBox.IsEnabled = EncryptCheckBox.IsChecked == true;
        }

        // ========================================
        // Import / Export
        // ========================================

        /// <summary>
        /// Wählt die zu importierende Datei aus — das Passwort-Eingabefeld für verschlüsselte Dateien erscheint nur bei Bedarf.
        /// </summary>
        private void Button_SelectFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_FILTER"),
            };

            if (openFileDialog.ShowDialog(this) != true)
                return;

            // A new file invalidates any earlier password. The first manifest read is tried
            // without one; for an encrypted file this shows the password-required hint, and the
            // user then unlocks it through Button_UnlockImport_Click.
            _importFilePath = openFileDialog.FileName;
            _importEncryptionPassword = null;
            ImportPasswordBox.Password = string.Empty;
            PasswordErrorBorder.Visibility = Visibility.Collapsed;

            ShowImportInfo(null);
        }

        
        /// <summary>
        /// Retries the manifest read with the entered password. Success stores it in
        /// _importEncryptionPassword, and a wrong password shows the error hint again.
        /// </summary>
        private void Button_UnlockImport_Click(object sender, RoutedEventArgs e)
        {
            ShowImportInfo(ImportPasswordBox.Password);
        }

        /// <summary>
        /// Liest das Manifest der gewählten Datei und zeigt Absender + Exportzeit in der Infozeile an.
        /// Gibt das Passwort-Eingabefeld frei, wenn die Datei verschlüsselt ist.
        /// </summary>
        /// <param name="encryptionPassword">Optionales Passwort für eine verschlüsselte Datei.</param>
        private void ShowImportInfo(string encryptionPassword)
        {
            // Nothing can be read before a file has been chosen, e.g. when unlock is pressed
            // first.
            if (_importFilePath == null)
                return;

            SettingsTemplatePackage.Manifest manifest;
            try
            {
                manifest = SettingsTemplatePackage.ReadManifest(_importFilePath, encryptionPassword);
            }
            catch (SettingsTemplatePasswordRequiredException)
            {
                // The two password exceptions are caught before the general Exception clause so
                // they produce the inline hint instead of the corrupt-file message box. The
                // checkboxes keep their previous state in these cases.
                PasswordErrorBorder.Visibility = Visibility.Visible;
                PasswordErrorText.Text = Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_PASSWORDREQUIRED");
                return;
            }
            catch (SettingsTemplateWrongPasswordException)
            {
                PasswordErrorBorder.Visibility = Visibility.Visible;
                PasswordErrorText.Text = Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_WRONGPASSWORD");
                return;
            }
            catch (Exception err)
            {
                // Any other read failure is treated as an unreadable file, and the exception
                // message is appended for the user.
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_READCORRUPTED") + Environment.NewLine + err.Message, Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_ERROR"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
                return;
            }

            if (manifest == null)
            {
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOMANIFEST"), Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_ERROR"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
                return;
            }

            // Hides a password hint left over from an earlier failed attempt, now that the
            // manifest has been read.
            PasswordErrorBorder.Visibility = Visibility.Collapsed;
            _importEncryptionPassword = encryptionPassword;
            
            // The second line shows the export time in the short general date/time format ("g")
            // followed by the source machine name.
            FileInfoText.Text = $"{Path.GetFileName(_importFilePath)}\n{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_FROM")} {manifest.ExportedAt.ToString("g")} - {manifest.SourceMachineName}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_DEVICE_NO_KEY")}";

            // Verfügbare Kategorien des Pakets markieren, fehlende sperren.
            foreach (KeyValuePair<string, CheckBox> kvp in _categoryChecks)
            {
                string key = kvp.Key;
                CheckBox checkBox = kvp.Value;

                // Local categories missing from the package become disabled and unchecked. Package
                // keys with no local checkbox are ignored because only local keys are looked up.
                bool inPackage = manifest.Categories.Contains(key);
                checkBox.IsEnabled = inPackage;
                checkBox.IsChecked = inPackage;
            }
        }

        // Markiert alle aktivierten Kategorien.
        private void Button_SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Only enabled boxes are touched, so in import mode categories absent from the package
            // can never be checked.
            foreach (CheckBox checkBox in _categoryChecks.Values.Where(cb => cb.IsEnabled))
                checkBox.IsChecked = true;
        }

        private void Button_SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (CheckBox checkBox in _categoryChecks.Values.Where(cb => cb.IsEnabled))
                checkBox.IsChecked = false;
        }

        private void Button_Execute_Click(object sender, RoutedEventArgs e)
        {
            // The import radio button decides the action; any other state runs an export.
            if (ImportRadioButton.IsChecked == true)
                RunImport();
            else
                RunExport();
        }

       
        private void RunExport()
        {
            // Export takes every checked box. In export mode all boxes are enabled, so IsEnabled
            // does not need to be tested.
            List<string> selected = _categoryChecks.Where(kvp => kvp.Value.IsChecked == true).Select(kvp => kvp.Key).ToList();

            if (selected.Count == 0)
            {
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOCATEGORY"), Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOTHING"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                return;
            }

            // A null password tells Export to write an unencrypted file.
            string password = null;

            if (EncryptCheckBox.IsChecked == true)
            {
                password = ExportPasswordBox.Password;

                // Encryption with an empty password is rejected before the save dialog opens.
                if (string.IsNullOrEmpty(password))
                {
                    DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOPASSWORDENTERED"), Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOTHING"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                    return;
                }
            }

            // Suggests a ".stac" file starting with "SkyLine_". DefaultExt supplies the extension
            // when the user does not type one.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_STAC"),
                DefaultExt = ".stac",
                FileName = "SkyLine_"
            };

            if (saveFileDialog.ShowDialog(this) != true)
                return;

            try
            {
                // Exceptions from writing the file are reported in the message box below instead
                // of propagating to the caller.
                SettingsTemplatePackage.Export(saveFileDialog.FileName, selected, password, Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_EXPORTED"));

                DarkMessageBox.Show($"{selected.Count}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_CATEGORIES_EXPORTED_TO")}{Environment.NewLine}{saveFileDialog.FileName}{Environment.NewLine}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_HINT_MERGE")}", Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_EXPORTED_TITLE"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
            }
            catch (Exception err)
            {
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_EXPORTFAILED") + Environment.NewLine + err.Message, Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_ERROR"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
            }
        }

        private void Button_SendToTarget_Click(object sender, RoutedEventArgs e)
        {
            // Export-Paket (PULL) direkt an ein Zielgerät schicken.
            List<string> selected = _categoryChecks.Where(kvp => kvp.Value.IsChecked == true).Select(kvp => kvp.Key).ToList();

            if (selected.Count == 0)
            {
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOCATEGORY"), Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOTHING"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                return;
            }

            // The type pattern also rejects a null selection, e.g. when the combo box is empty.
            if (TargetComboBox.SelectedItem is not TargetItem target)
            {
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NODEVICE_SELECTED"), Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOTHING"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                return;
            }

            // Resolves the selected keys to their labels, in catalog order, for the confirmation
            // text.
            List<string> localOnly = SettingsTemplatePackage.Categories.Where(c => selected.Contains(c.Key)).Select(c => c.Label).ToList();

            DarkMessageBoxResult confirm = DarkMessageBox.Show($"{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_PULL_INTRO")}{selected.Count}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_CATEGORIES_FOR_PULL")}{target.DisplayName}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_OVERWRITE_ON_DEVICE")}{Environment.NewLine}{string.Join(", ", localOnly)}{Environment.NewLine}{Environment.NewLine}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_PULL_OFFLINE_HINT")}{Environment.NewLine}{Environment.NewLine}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_CONTINUE")}", "SkyLine - PULL", DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Warning, this);

            if (confirm != DarkMessageBoxResult.Yes)
                return;

            try
            {
                // The package is built in memory with a null password, so pushed packages are
                // never encrypted, even if the encryption checkbox is set.
                byte[] package = SettingsTemplatePackage.ExportBytes(selected, null, Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_EXPORTED"));
                bool queued = SettingsTemplatePush.Send(target.MachineId, target.DisplayName, package);

                // A false result from Send is not an exception. It is shown as a warning naming
                // the device, and nothing is reported as queued.
                if (!queued)
                {
                    DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_DEVICE_NO_KEY") + target.DisplayName + Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOT_KNOWN"), Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_PULL"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                    return;
                }

                DarkMessageBox.Show($"{selected.Count}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_CATEGORIES_QUEUED_TO")}{target.DisplayName}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_PULL_AVAILABLE")}{Environment.NewLine}{Environment.NewLine}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_MANUAL_APPLY_ON_DEVICE")}", Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_QUEUED"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
            }
            catch (Exception err)
            {
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_PULL_FAILED") + Environment.NewLine + err.Message, Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_ERROR"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
            }
        }

        private void RunImport()
        {
            // Import needs a file chosen in this mode; the path is cleared on every mode switch.
            if (string.IsNullOrWhiteSpace(_importFilePath))
            {
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NO_FILE_BUTTON"), Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOTHING"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                return;
            }

            // Testing IsEnabled as well ensures that only categories listed in the package's
            // manifest are passed to Import.
            List<string> selected = _categoryChecks.Where(kvp => kvp.Value.IsEnabled && kvp.Value.IsChecked == true).Select(kvp => kvp.Key).ToList();

            if (selected.Count == 0)
            {
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOCATEGORY"), Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_NOTHING"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                return;
            }

            // The user must confirm with Yes before the selected categories are overwritten.
            DarkMessageBoxResult confirm = DarkMessageBox.Show($"{selected.Count}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_CATEGORIES_OVERWRITE")}{Environment.NewLine}{Environment.NewLine}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_IMPORT_BACKUP_HINT")}{Environment.NewLine}{Environment.NewLine}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_CONTINUE")}", Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_CONFIRM_IMPORT"), DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Warning, this);

            if (confirm != DarkMessageBoxResult.Yes)
                return;

            try
            {
                // Uses the password stored when the manifest was read. The returned string is
                // shown as backup information when it is not empty.
                string backup = SettingsTemplatePackage.Import(_importFilePath, selected, _importEncryptionPassword, Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_EXPORTED"));

                // An empty or null result leaves out the backup line entirely.
                string backupInfo = string.IsNullOrEmpty(backup) ? string.Empty : Environment.NewLine + Environment.NewLine + Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_BACKUP") + backup;

                DarkMessageBox.Show($"{selected.Count}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_CATEGORIES_APPLIED")}{backupInfo}{Environment.NewLine}{Environment.NewLine}{Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_OPEN_MODULE")}", Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_IMPORTED"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
            }
            catch (Exception err)
            {
                DarkMessageBox.Show(Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_IMPORTFAILED") + Environment.NewLine + err.Message, Controls.LanguageExtension.Get("FormSettingsImportExport.STRING_ERROR"), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
            }
        }
    }
}
