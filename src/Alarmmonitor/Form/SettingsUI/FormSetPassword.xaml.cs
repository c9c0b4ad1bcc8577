/*
 * Collects a new password in a dialog and, on success, either returns a local hash through
 * PasswordHash or changes the password remotely through BrivoZaPassword. The constructor chooses
 * the mode once, from BrivoZaPassword.CanUsePortal and from whether an existing hash was given,
 * and shows the current-password field and portal notice to match. Save_Click validates the input,
 * then hands off to SavePortalAsync in portal mode or checks and hashes locally otherwise. The
 * caller reads DialogResult and PasswordHash after the dialog closes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Styles;
using Localization;

namespace Alarmmonitor.Form.SettingsUI
{
    public partial class FormSetPassword : Window
    {
        private readonly string? _existingHash;
        private readonly Subscriber? _subscriber;
        /// <summary>
        /// Fixed at construction, so the dialog never switches between portal and local mode while
        /// open.
        /// </summary>
        private readonly bool _portalCapable;

        public string? PasswordHash { get; private set; }

        public FormSetPassword(string? existingHash = null, Subscriber? subscriber = null)
        {
            InitializeComponent();
            _existingHash = existingHash;
            _subscriber   = subscriber;
            _portalCapable = BrivoZaPassword.CanUsePortal(subscriber);

            // The current-password field appears in portal mode even without a local hash, because
            // the portal change needs the old password.
            bool hasCurrentField = _portalCapable || !string.IsNullOrWhiteSpace(existingHash);

            if (hasCurrentField)
            {
                ExistingPasswordLabel.Visibility = Visibility.Visible;
                ExistingPasswordBox.Visibility = Visibility.Visible;
                Title = StringTable.TextAt1022();
            }

            if (_portalCapable)
            {
                PortalNoticePanel.Visibility  = Visibility.Visible;
                OpenPortalButton.Visibility     = Visibility.Visible;
                PortalNoticeText.Text     = StringTable.TextAt1023();
            }

            // Focus is set on Loaded because the Visibility changes above are final only by then.
            Loaded += (_, _) =>
            {
                if (ExistingPasswordBox.Visibility == Visibility.Visible) ExistingPasswordBox.Focus();
                else NewPasswordBox.Focus();
            };
        }

        // Opent de portaalpagina in de browser na bevestiging
        private void BtnGotoPortal_Click(object sender, RoutedEventArgs e)
        {
            var result = DarkMessageBox.Show(
                StringTable.TextAt1024() + Environment.NewLine + Environment.NewLine + StringTable.TextAt1025(),
                StringTable.TextAt1026(),
                DarkMessageBoxButtons.YesNo,
                DarkMessageBoxIcon.Question);

            // Any answer other than Yes, including closing the message box, leaves the dialog
            // without opening anything.
            if (result != DarkMessageBoxResult.Yes) return;

            try
            {
                // UseShellExecute lets the shell open the TextAt1027 target with its associated
                // program rather than starting it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName        = StringTable.TextAt1027(),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The failure message repeats the same TextAt1027 target after the exception text.
                DarkMessageBox.Show($"{StringTable.TextAt1028()}{ex.Message}{Environment.NewLine}{StringTable.TextAt1027()}",
                                    StringTable.GetCachedString26(),
                                    DarkMessageBoxButtons.OK,
                                    DarkMessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Checks run in order: a blank new password, then a mismatch, then the mode-specific
        /// steps. The comparison is ordinal, so "Abc" and "abc" count as a mismatch.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var newPw     = NewPasswordBox.Password;
            var confirmPw = ConfirmPasswordBox.Password;

            if (string.IsNullOrWhiteSpace(newPw))
            {
                ShowWarning(StringTable.EmptyPasswordText());
                return;
            }
            if (newPw != confirmPw)
            {
                ShowWarning(StringTable.PasswordMismatchText());
                return;
            }

            // Portal mode skips the local hash check and PasswordHash stays null, so callers
            // should not expect a hash after a portal change.
            if (_portalCapable)
            {
                await SavePortalAsync(newPw);
                return;
            }

            // Lokale modus: controleer huidig wachtwoord
            if (!string.IsNullOrWhiteSpace(_existingHash))
            {
                var currentPw = ExistingPasswordBox.Password;
                // A blank current password is rejected before VerifyPassword is called.
                if (string.IsNullOrWhiteSpace(currentPw) || !Subscriber.VerifyPassword(currentPw, _existingHash))
                {
                    ShowError(StringTable.WrongPasswordText());
                    return;
                }
            }

            // Only the local path stores a hash, and it does so only after every check has passed.
            PasswordHash = Subscriber.HashPassword(newPw);
            DialogResult  = true;
            Close();
        }

        private async Task SavePortalAsync(string newPw)
        {
            // A null subscriber returns silently, and the dialog stays open.
            if (_subscriber == null) return;

            // The six-character minimum applies only here. For example, "abc12" (length 5) gets a
            // warning in portal mode but is accepted locally.
            if (newPw.Length < 6)
            {
                ShowWarning(StringTable.PasswordTooShortText());
                return;
            }

            // Disabling Save during the await prevents a second concurrent ChangeAsync from
            // repeated clicks.
            SaveButton.IsEnabled = false;
            SaveButton.Content   = StringTable.SavingText();

            try
            {
                var result = await BrivoZaPassword.ChangeAsync(_subscriber, ExistingPasswordBox.Password, newPw);

                switch (result)
                {
                    case BrivoZaPassword.Result.Ok:
                        DialogResult = true;
                        Close();
                        break;

                    case BrivoZaPassword.Result.Wrong:
                        ShowError(StringTable.WrongPasswordText());
                        break;

                    case BrivoZaPassword.Result.Locked:
                        ShowError(StringTable.AccountLockedText());
                        break;

                    case BrivoZaPassword.Result.NoPassword:
                        ShowError($"{StringTable.NoPortalPasswordText()}{Environment.NewLine}{StringTable.NoPortalPasswordHintText()}");
                        break;

                    // Any result not matched above falls through to the generic portal error.
                    default:
                        ShowError($"{StringTable.PortalErrorText()}{Environment.NewLine}{StringTable.PortalErrorHintText()}");
                        break;
                }
            }
            finally
            {
                // The finally block restores the button even after a failed call or after Close on
                // success.
                SaveButton.IsEnabled = true;
                SaveButton.Content   = StringTable.GetCachedString239();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false also closes a modal dialog, so the Close call matters
            // only when the window was shown modelessly.
            DialogResult = false;
            Close();
        }

        private static void ShowWarning(string message) =>
            DarkMessageBox.Show(message, StringTable.GetCachedString28(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning);

        private static void ShowError(string message) =>
            DarkMessageBox.Show(message, StringTable.GetCachedString26(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
    }
}
