/*
 * Lets the user turn automatic update search on or off and start an update by hand in two ways. A
 * plain click awaits an update check, asks for confirmation when a package is found, and then
 * hands over to the updater. Pressing and holding the button starts a one-second DispatcherTimer
 * countdown that skips the check and asks to start the updater directly. Moving the pointer off
 * the button cancels the countdown. When the countdown finishes, _runUpdate is set so that the
 * Click raised on release is swallowed instead of starting a second, check-based update.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.SettingsUI;

/// <summary>
/// Settings window for automatic updates.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class FormUpdateSettings
{
    // Refresh spin-up: rotating indicator while the update check runs.

    private readonly DoubleAnimation _spinUp = new()
    {
        From = 0,
        To = 360,
        Duration = TimeSpan.FromSeconds(1),
        RepeatBehavior = RepeatBehavior.Forever,
    };

    private const string InitUpdateSearchLabel = "Jetzt auf Updates prüfen";
    private const int InitUpdateSeconds = 3;
    private DispatcherTimer? _initUpdateTimer;
    private int _initUpdateCountdown;
    private bool _runUpdate;

    private void SetUpdatingSpinUp()
    {
        // Disabling the button also stops MouseDown from arming a hold countdown while a check is
        // running.
        CheckButton.IsEnabled = false;
        StatusText.Text = "Starte Update …";
        SpinnerPath.Visibility = Visibility.Visible;
        SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, _spinUp);
    }

    private void SetUpdateIdleSpinUp()
    {
        CheckButton.IsEnabled = true;
        StatusText.Text = InitUpdateSearchLabel;
        // Passing null removes the running animation, so the angle falls back to its base value
        // before the spinner is hidden.
        SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        SpinnerPath.Visibility = Visibility.Collapsed;
    }

    public FormUpdateSettings()
    {
        InitializeComponent();
        InitSettings();
    }

    private void InitSettings()
    {
        AutoUpdateCheckBox.IsChecked = Class.Settings.SearchUpdate;
    }

    private void SaveSettings()
    {
        // An indeterminate (null) checkbox state is saved as false, and the settings are written
        // to XML at once, with no separate save step.
        Class.Settings.SearchUpdate = AutoUpdateCheckBox.IsChecked ?? false;
        Class.Settings.SaveXML();
    }

    private void CheckBoxUpdateCheckChanged(object sender, RoutedEventArgs e)
    {
        SaveSettings();
    }

    /// <summary>Manual update search; the click that ends a completed press-and-hold is ignored.</summary>
    private async void UpdateRefresh_Click(object d, RoutedEventArgs e)
    {
        // A flag still set here means the countdown already ran the hold path for this press, so
        // the release click is consumed and the flag is cleared.
        if (_runUpdate)
        {
            _runUpdate = false;
            return;
        }

        SetUpdatingSpinUp();
        // The finally block also runs on the early returns for "not found" and "cancelled", so the
        // button and spinner always return to idle.
        try
        {
            (bool found, string zipName) = await UpdateHelper.CheckUpdateAsync();
            if (!found)
            {
                DarkMessageBox.Show(Properties.Resources.FormUpdateSettings_UpdateNotFound,
                    Properties.Resources.FormUpdateSettings_UpdateNotFoundTitle,
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info);
                return;
            }
            DarkMessageBoxResult confirm = DarkMessageBox.Show($"{Properties.Resources.FormUpdateSettings_UpdateFound}{zipName}{Properties.Resources.FormUpdateSettings_UpdateFoundContinue}",
                Properties.Resources.FormUpdateSettings_UpdateFoundTitle,
                DarkMessageBoxButtons.OKCancel, DarkMessageBoxIcon.Question);
            if (confirm != DarkMessageBoxResult.OK) return;
            if (!UpdateHelper.StartUpdaterAndExit())
            {
                DarkMessageBox.Show(Properties.Resources.FormUpdateSettings_CouldNotStart, Properties.Resources.Error,
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(ex.Message, Properties.Resources.Error, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
        }
        finally
        {
            SetUpdateIdleSpinUp();
        }
    }

    private void StartUpdateAfterHold()
    {
        DarkMessageBoxResult confirm = DarkMessageBox.Show(Localization.StringTable.TextAt1312(), Localization.StringTable.TextAt1313(),
            DarkMessageBoxButtons.OKCancel, DarkMessageBoxIcon.Question);
        if (confirm != DarkMessageBoxResult.OK) return;

        // The manual start is logged only after the user confirms, just before the updater is
        // launched.
        Log.AddLine(Properties.Resources.FormUpdateSettings_ManualUpdateSearch, Log.Mode.minimal, Properties.Resources.User, null, null, default, null, Properties.Resources.Info, Properties.Resources.FormUpdateSettings_ManualUpdateSearch);

        if (!UpdateHelper.StartUpdaterAndExit())
        {
            DarkMessageBox.Show(Properties.Resources.FormUpdateSettings_CouldNotStart, Properties.Resources.Error,
                    DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
        }
    }

    private void UpdateRefresh_MouseDown(object d, MouseButtonEventArgs e)
    {
        if (!CheckButton.IsEnabled) return;
        // Clearing the flag on every new press drops a stale value from an earlier hold whose
        // release click never arrived, for example when the button was released elsewhere.
        _runUpdate = false;
        _initUpdateCountdown = InitUpdateSeconds;
        _initUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _initUpdateTimer.Tick += Countdown_Tick;
        _initUpdateTimer.Start();
    }

    private void UpdateRefresh_MouseLeave(object d, MouseEventArgs e)
    {
        CancelCountdown();
    }

    private void UpdateCountdownText()
    {
        StatusText.Text = $"Update wird initialisiert in {_initUpdateCountdown} s";
    }

    private void CancelCountdown()
    {
        if (_initUpdateTimer == null) return;
        _initUpdateTimer.Stop();
        _initUpdateTimer.Tick -= Countdown_Tick;
        _initUpdateTimer = null;
        // When the button is disabled, the status line is left as it is, so a running check keeps
        // its "Starte Update …" text.
        if (CheckButton.IsEnabled) StatusText.Text = InitUpdateSearchLabel;
    }

    private void Countdown_Tick(object? sender, EventArgs e)
    {
        // With InitUpdateSeconds = 3, the first tick shows 2 s, the second shows 1 s, and the
        // third reaches 0, so the updater prompt opens about three seconds after the press.
        _initUpdateCountdown--;
        if (_initUpdateCountdown > 0)
        {
            UpdateCountdownText();
            return;
        }

        CancelCountdown();
        _runUpdate = true;
        StartUpdateAfterHold();
    }
}
