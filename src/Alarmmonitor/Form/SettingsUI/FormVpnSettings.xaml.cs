/*
 * Edits whether the app manages a WireGuard tunnel and which configuration file it uses, and
 * offers start and stop buttons for that tunnel. The constructor snapshots the active config path
 * and the managed flag. ApplyAndSave compares the new choice against that snapshot to decide
 * whether the previously managed tunnel must be stopped before the settings are saved. Start and
 * stop run only when the checkbox and path box match the saved settings, so edits must be saved
 * first. UpdateManagedControls refreshes which controls are enabled and the status texts after
 * every change.
 */
using System.Runtime.Versioning;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Alarmmonitor.Class;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.SettingsUI;

/// <summary>
/// Settings window for WireGuard bundle integration.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class FormVpnSettings
{
    /// <summary>
    /// These readonly snapshots are never refreshed after a save, so a second save in the same
    /// window still compares against the values from when the window opened.
    /// </summary>
    private readonly string _pfad;
    private readonly bool _verwaltet;

    public FormVpnSettings()
    {
        InitializeComponent();
        _pfad = Wireguard.ConfPath;  // captured at window open time
        _verwaltet = Settings.WireguardManaged;
        InitSettings();
    }

    private void InitSettings()
    {
        ManagedCheckBox.IsChecked = Settings.WireguardManaged;
        ConfigPathBox.Text = Wireguard.ConfPath;
        UpdateManagedControls();
    }

    private void CheckManagedChanged(object sender, RoutedEventArgs e)
    {
        UpdateManagedControls();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog picker = new()
        {
            Title = Properties.Resources.FormVpnSettings_FileSelection,
            Filter = Properties.Resources.FormVpnSettings_ConfigFilter,
        };

        string current = ConfigPathBox.Text.Trim();
        // Only an existing folder from the current path is used as the dialog's starting folder,
        // and an empty box leaves the dialog's default.
        if (current.Length > 0)
        {
            string? dir = Path.GetDirectoryName(current);
            if (dir != null && Directory.Exists(dir)) picker.InitialDirectory = dir;
        }

        if (picker.ShowDialog() != true) return;
        // A rejected file name leaves the path box unchanged.
        if (!Wireguard.IsValidTunnelName(picker.FileName))
        {
            DarkMessageBox.Show(Properties.Resources.FormVpnSettings_TunnelTooLongOne + Path.GetFileName(picker.FileName) + Properties.Resources.FormVpnSettings_TunnelTooLongTwo, Properties.Resources.Info, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
            return;
        }

        ConfigPathBox.Text = picker.FileName;
        UpdateManagedControls();
    }

    private async void ButtonStartTunnel_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplyManaged()) return;

        StartButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        StatusText.Text = "Tunnel wird gestartet …";

        try
        {
            bool began = await Wireguard.StartTunnelAsync();
            // Polling runs only when the start call reports success, and the status is then
            // re-read by UpdateManagedControls.
            if (began) await WaitUntilTunnelRunningAsync();
        }
        finally
        {
            // The buttons are re-enabled even when starting throws, although UpdateManagedControls
            // is then skipped.
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = true;
        }

        UpdateManagedControls();
    }

    /// <summary>
    /// Polls every 500 ms up to 20 times, about 10 seconds, and returns quietly whether or not the
    /// tunnel came up.
    /// </summary>
    private static async Task WaitUntilTunnelRunningAsync()
    {
        for (int i = 0; i < 20; i++)
        {
            await Task.Delay(500);
            if (Wireguard.IsTunnelRunning()) return;
        }
    }

    private async void ButtonStopTunnel_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplyManaged()) return;

        StopButton.IsEnabled = false;
        try
        {
            await Wireguard.StopWireGuardAsync();
        }
        finally
        {
            StopButton.IsEnabled = true;
        }

        UpdateManagedControls();
    }

    private void ButtonSave_Click(object sender, RoutedEventArgs e)
    {
        ApplyAndSave();
    }

    private void ApplyAndSave()
    {
        bool managedAn = ManagedCheckBox.IsChecked == true;
        string newPath = ConfigPathBox.Text.Trim();
        // A path equal to the default config path, ignoring case, is stored as the bundle config
        // name. An empty path skips the file-existence check below.
        if (string.Equals(newPath, Wireguard.DefaultConfPath, StringComparison.OrdinalIgnoreCase)) newPath = Properties.Resources.BundleConfigName;

        if (managedAn && newPath.Length > 0 && !File.Exists(newPath))
        {
            DarkMessageBox.Show(Properties.Resources.FormVpnSettings_InvalidConfig + newPath, Properties.Resources.Info, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
            return;
        }

        // Example: the tunnel was managed when the window opened and the checkbox is now cleared,
        // so the old tunnel is stopped. If it is still managed and the same path differs only in
        // case, nothing is stopped. An empty new path is compared as the default path.
        bool stopOld = _verwaltet && (!managedAn || !string.Equals(_pfad, newPath.Length > 0 ? newPath : Wireguard.DefaultConfPath, StringComparison.OrdinalIgnoreCase));
        if (stopOld) Wireguard.StopWireGuardAsync(_pfad);

        Settings.WireguardManaged = managedAn;
        Settings.WireguardConfig = newPath;
        Settings.SaveXML();

        // The tunnel is initialised again only in client mode with server/client use enabled.
        if (managedAn && Settings.UseServerClient && Settings.Client) Wireguard.Init();

        UpdateManagedControls();
    }

    private void UpdateManagedControls()
    {
        bool managedAn = ManagedCheckBox.IsChecked == true;

        ConfigLabel.IsEnabled = managedAn;
        ConfigPathBox.IsEnabled = managedAn;
        BrowseButton.IsEnabled = managedAn;
        ActionsPanel.IsEnabled = managedAn;

        TunnelStatusText.Text = managedAn ? Properties.Resources.FormVpnSettings_TunnelService + Wireguard.TunnelName(ConfigPathBox.Text) + Properties.Resources.FormVpnSettings_TunnelService + Wireguard.ServiceName(ConfigPathBox.Text) : Properties.Resources.FormVpnSettings_TunnelOff;
        StatusText.Text = StatusLine(managedAn);
    }

    /// <summary>
    /// The checks run in order and the first failing one sets the text. They use the saved
    /// Wireguard.ConfPath, not the text in the path box.
    /// </summary>
    private static string StatusLine(bool managedAn)
    {
        if (!managedAn) return Properties.Resources.FormVpnSettings_NotSet;
        if (!Wireguard.Installed) return Properties.Resources.FormVpnSettings_NotFound;
        if (!Wireguard.IsAdministrator()) return Properties.Resources.FormVpnSettings_NoRights;
        if (!File.Exists(Wireguard.ConfPath)) return Properties.Resources.FormVpnSettings_NotFoundConfig + Wireguard.ConfPath;
        return Wireguard.IsTunnelRunning() ? Properties.Resources.FormVpnSettings_TunnelOn : Properties.Resources.Unknown;
    }

    private bool ApplyManaged()
    {
        // The path comparison trims the box text and ignores case. Any mismatch with the saved
        // settings shows a notice and returns false, so the start or stop action is skipped.
        bool unchanged = (ManagedCheckBox.IsChecked == true) == Settings.WireguardManaged && string.Equals(ConfigPathBox.Text.Trim(), Wireguard.ConfPath, StringComparison.OrdinalIgnoreCase);
        if (unchanged) return true;

        DarkMessageBox.Show(Properties.Resources.FormVpnSettings_FailedStopTunnel, Properties.Resources.Info, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
        return false;
    }
}
