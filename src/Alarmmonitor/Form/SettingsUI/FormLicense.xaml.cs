/*
 * A window that shows the stored license key, this machine's hardware ID and the details of the
 * current license: mode, ISSI list, customer, binding, expiry, remaining time and client limit.
 * The constructor fills the key box from Settings.License. It then either shows the remote target
 * read-only or computes the local hardware ID and runs a check. UpdateStatus copies the typed key
 * into Settings.License before License.Check, without saving; only the save button persists it
 * through SaveXML.
 */
using System.Windows;
using System.Windows.Controls;

using Alarmmonitor.Class;
using Alarmmonitor.Class.Security;

using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormLicense : Window
    {
        public FormLicense()
        {
            InitializeComponent();

            LicenseTextBox.Text = Settings.License;

            // In remote edit mode the local license cannot be refreshed or copied.
            if (Class.TCP.RemoteEditContext.IsActive)
            {
                // Remote mode labels the title and status with the target and disables the
                // hardware ID, refresh and copy controls. UpdateDisplay then renders the current
                // License state without calling License.Check.
                Title = "HWKEY (" + Class.TCP.RemoteEditContext.TargetLabel + ")";
                HardwareIdTextBox.Text = "Fetching from remote machine...";
                HardwareIdTextBox.IsEnabled = false;
                RefreshButton.IsEnabled = false;
                RefreshButton.ToolTip = "Fetched from remote machine";
                CopyButton.IsEnabled = false;
                StatusText.Text = "Status (" + Class.TCP.RemoteEditContext.TargetLabel + "):";

                UpdateDisplay();
            }
            else
            {
                HardwareIdTextBox.Text = License.GetHardwareId();
                UpdateStatus();
            }
        }

        private void Btn_activate_Click(object sender, RoutedEventArgs e)
        {
            UpdateStatus();
        }

        private void Btn_save_Click(object sender, RoutedEventArgs e)
        {
            Settings.License = LicenseTextBox.Text;
            Settings.SaveXML();

            DarkMessageBox.Show("License information has been updated.", "License", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info);
        }

        /// <summary>
        /// All three mode buttons are dimmed first, then the one matching the mode is raised to
        /// full opacity; a value outside the three cases leaves all of them dimmed.
        /// </summary>
        private void ShowMode(LicenseMode mode)
        {
            CoreModeButton.Opacity = 0.4;
            PrimeModeButton.Opacity = 0.4;
            ApexModeButton.Opacity = 0.4;

            switch (mode)
            {
                case LicenseMode.Core:
                    CoreModeButton.Opacity = 1;
                    break;

                case LicenseMode.Prime:
                    PrimeModeButton.Opacity = 1;
                    break;

                case LicenseMode.Apex:
                    ApexModeButton.Opacity = 1;
                    break;
            }
        }

        private void Btn_copy_hwid_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard.SetText throws when another process holds the clipboard, so the copy is
            // tried up to five times with a 50 ms pause after each failure. That blocks the UI
            // thread for at most 250 ms before the error box.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Clipboard.SetText(HardwareIdTextBox.Text);
                    return;
                }
                catch
                {
                    Thread.Sleep(50);
                    continue;
                }
            }

            DarkMessageBox.Show("The hardware ID could not be copied to the clipboard.", "Error", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
        }

        private void Btn_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void UpdateDisplay()
        {
            // With no payload, Core is highlighted, the ISSI list stays empty and the text fields
            // fall back to "-".
            ShowMode(License.Payload?.Mode ?? LicenseMode.Core);

            IssisList.Items.Clear();
            if (License.Payload != null)
            {
                // ISSIs are listed in ascending order and marked when found in SeenIssis; for
                // example, Issis {200, 100} with SeenIssis {100} gives "[*] 100" then "[ ] 200".
                foreach (var issi in License.Payload.Issis.OrderBy(x => x))
                {
                    var marker = License.SeenIssis.Contains(issi) ? "[*]" : "[ ]";
                    IssisList.Items.Add(marker + " " + issi);
                }
            }

            CustomerText.Text = License.Payload?.Customer ?? "-";
            ModeText.Text =
                License.Payload?.Mode switch
                {
                    LicenseMode.Core  => "Core",
                    LicenseMode.Prime => "Core + Prime",
                    LicenseMode.Apex  => "Core + Prime + Apex",
                    _                 => "-"
                };
            BindingText.Text =
                License.Payload?.Binding switch
                {
                    LicenseBinding.Hardware => "Hardware-Bound",
                    LicenseBinding.Issi     => "Software-Bound",
                    _                       => "-"
                };
            ExpiryText.Text = License.IsUnlimited() ? "Unlimited" : License.GetExpiryDate()?.ToString("dd-MM-yyyy") ?? "-";
            // Remaining time shows "Unlimited" when null, and negative days are clamped, so a span
            // of -3 days reads "0 Days".
            RemainingTimeText.Text = License.GetRemainingTime() is { } remaining ? $"{Math.Max(0, remaining.Days)} Days" : "Unlimited";
            ClientsText.Text = License.MaxClients is { } maxClients ? $"{maxClients} Simultaneous Web Clients" : "Unlimited";
        }

        private void UpdateStatus()
        {
            Settings.License = LicenseTextBox.Text;

            var info = License.Check();
            // Only LICENSED and EXPIRED get their own text; every other LicenseInfo value reads as
            // not licensed.
            StatusText.Text = info switch
            {
                LicenseInfo.LICENSED   => "Software is licensed.",
                LicenseInfo.EXPIRED    => "Your license key has expired.",
                _                      => "Computer is not licensed."
            };

            UpdateDisplay();
        }
    }
}
