/*
 * Shows a window listing the serial-attached Motorola radio and each entry of
 * FormMonitor.ComToMotorolaList as colour-coded rows. The constructor restores placement and size
 * and binds an ObservableCollection of DeviceRow to DeviceList. It then rebuilds that collection
 * on a five-second DispatcherTimer and whenever PagerStatus.Changed fires. Refresh puts the radio
 * row first, built from the static PagerStatus, Settings and Cell values, followed by one
 * BuildComRow row per COM device. Both builders use XAge for relative-time suffixes and FieldBrush
 * for bar colours, and the map button passes a row's coordinates to the shared map window.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Call;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Alarmmonitor.Form.Messaging;

/// <summary>
/// Statusfenster: Motorola Funkgerät + COM-Geräte farblich dargestellt.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class FormDeviceStatus : Window
{
    /// <summary>
    /// Päckchen für eine Gerätezeile. Status, Signalstärke und Batterie sind farblich kodiert.
    /// </summary>
    public sealed class DeviceRow
    {
        /// <summary>
        /// DeviceRow raises no change notifications, so each refresh creates new row objects
        /// instead of editing existing ones; the "—" defaults show wherever a builder leaves a text
        /// unset.
        /// </summary>
        public string Icon { get; set; } = "📡";
        public string Name { get; set; } = "—";
        public string Line1 { get; set; } = "—";
        public string Line2 { get; set; } = "—";
        public string StateText { get; set; } = "—";
        public Brush StateBrush { get; set; } = Brushes.Red;

        // ── Signalbalken ──
        public int Battery { get; set; }              // 0–99 %
        public int FieldStrength { get; set; }        // 0–31
        public Brush BatteryBrush { get; set; } = Brushes.Gray;
        public Brush FieldBrush { get; set; } = Brushes.Gray;
        /// <summary>
        /// The bars stay hidden unless a builder makes them visible; the unlicensed COM row leaves
        /// them collapsed.
        /// </summary>
        public Visibility BarsVisibility { get; set; } = Visibility.Collapsed;
        public Visibility BatteryVisibility { get; set; } = Visibility.Visible;

        // ── Karte + Meldung ──
        public double Lat { get; set; }
        public double Lng { get; set; }
        /// <summary>
        /// Becomes visible only when BuildComRow has a usable position, and the map button is then
        /// the only way to reach the map from a row.
        /// </summary>
        public Visibility MapVisibility { get; set; } = Visibility.Collapsed;
        public string Line3 { get; set; } = "—"; // Status/GPS/Geräte-Infos
        public string Message { get; set; } = "—";
        public Visibility MessageVisibility { get; set; } = Visibility.Collapsed;
        public Visibility InfoVisibility { get; set; } = Visibility.Visible;
    }

    /// <summary>
    /// Drives the periodic rebuild; it is stopped in the Closed handler.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Cleared and refilled on every Refresh; bound once as DeviceList's ItemsSource.
    /// </summary>
    private readonly ObservableCollection<DeviceRow> _rows = new();

    public FormDeviceStatus()
    {
        InitializeComponent();
        WindowPlacement.Apply(this, Settings.LocationDeviceStatus);
        // gespeicherte Fenstergröße wiederherstellen (Format "width,height")
        if (!string.IsNullOrWhiteSpace(Settings.SizeDeviceStatus))
        {
            // Exactly two parts that both parse with the current culture are required; otherwise
            // the window keeps its XAML size.
            var parts = Settings.SizeDeviceStatus.Split(',');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], out var w) &&
                double.TryParse(parts[1], out var h))
            {
                Width = w;
                Height = h;
            }
        }
        DeviceList.ItemsSource = _rows;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();

        // sofortiges Update raus, statt auf den nächsten Takt zu warten
        PagerStatus.Changed += RefreshOnDispatcher;
        // PagerStatus.Changed is static, so without this unsubscribe the closed window would stay
        // referenced and keep refreshing.
        Closed += (_, _) =>
        {
            _timer.Stop();
            PagerStatus.Changed -= RefreshOnDispatcher;
        };

        // Fills the list at once, so the window is not empty until the first tick five seconds
        // later.
        Refresh();
    }

    /// <summary>Statusfenster einblenden/in den Vordergrund holen.</summary>
    public static void ShowOrActivate()
    {
        // Works on the single instance held by FormMonitor, so repeated calls reuse one window
        // rather than opening more.
        FormDeviceStatus window = FormMonitor.FrmDeviceStatus;
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    // ── Aktualisierung ──────────────────────────────────────────────────────

    private void RefreshOnDispatcher() => Dispatcher.Invoke(Refresh);

    /// <summary>
    /// Dispatcher.Invoke runs Refresh on the window's thread and blocks the event's raiser until it
    /// finishes, so the event may be raised from any thread.
    /// </summary>
    private void Refresh()
    {
        // Rebuilds everything from scratch, so rows for devices removed from ComToMotorolaList
        // disappear on the next pass.
        _rows.Clear();
        _rows.Add(BuildMotorolaRow());
        foreach (ComToMotorola device in FormMonitor.ComToMotorolaList)
            _rows.Add(BuildComRow(device));

        StatusText.Text = $"{Messages.MsgUpdated}: {DateTime.Now:HH:mm:ss}";
    }

    /// <summary>Zeile für das Motorola-Funkgerät am seriellen Port.</summary>
    private static DeviceRow BuildMotorolaRow()
    {
        bool connected = PagerStatus.Connected;
        var row = new DeviceRow
        {
            Icon = "📟",
            Name = Messages.Pager,
            Line1 = string.IsNullOrWhiteSpace(Settings.ComPortPager)
                ? Messages.MsgNotConfigured
                : Messages.MgsSerial + Settings.ComPortPager,
            StateText = connected ? Messages.Connected : Messages.Disconnected,
            StateBrush = connected ? Brushes.LimeGreen : Brushes.Red,
            BarsVisibility = Visibility.Visible,
            Battery = Math.Max(PagerStatus.Battery, 0),
            FieldStrength = Math.Max(PagerStatus.FieldStrength, 0)
        };
        // The raw values go to FieldBrush so that a negative (unknown) reading turns gray, while
        // the bar lengths above are clamped to 0.
        row.BatteryBrush = FieldBrush(PagerStatus.Battery, 99);
        row.FieldBrush = FieldBrush(PagerStatus.FieldStrength, 31);

        // Field strength maps linearly to dBm: 0 gives -113 dBm, 20 gives -73 dBm, 31 gives -51
        // dBm.
        var line2 = new List<string>
        {
            PagerStatus.Battery < 0 ? Messages.MsgBatteryUnknown : "🔋 " + PagerStatus.Battery + "%",
            PagerStatus.FieldStrength < 0 ? Messages.MsgFieldStrengthUnknown : "📶 " + (-113 + PagerStatus.FieldStrength * 2) + " dBm"
        };
        string? cell = Cell.RXCellName;
        if (!string.IsNullOrWhiteSpace(cell))
            line2.Add(Messages.MsgCell + cell);
        row.Line2 = string.Join(Messages.MsgLineBreak, line2);

        var line3 = new List<string>();
        if (connected && PagerStatus.ConnectedSince.HasValue)
            line3.Add(Messages.MsgConnected + PagerStatus.ConnectedSince.Value.ToString(Logging.DateFormatTime) + XAge(PagerStatus.ConnectedSince));
        if (!string.IsNullOrWhiteSpace(PagerStatus.Manufacturer))
            line3.Add(Messages.MgsManufacturer + PagerStatus.Manufacturer);
        if (!string.IsNullOrWhiteSpace(PagerStatus.SerialNumber))
            line3.Add(Messages.MgsSerialNo + PagerStatus.SerialNumber);
        if (!string.IsNullOrWhiteSpace(PagerStatus.FirmwareVersion))
            line3.Add(Messages.MsgFirmware + PagerStatus.FirmwareVersion);
        row.Line3 = string.Join(Environment.NewLine, line3);

        return row;
    }

    /// <summary>Zeile für ein COM-Meldeempfangsgerät.</summary>
    private static DeviceRow BuildComRow(ComToMotorola device)
    {
        // IsOpen on the device decides the connected state here, not PagerStatus.
        bool connected = device.IsOpen;
        string display = string.IsNullOrWhiteSpace(device.DisplayName) ? device.Id : device.DisplayName;
        var row = new DeviceRow
        {
            Icon = device.IsDataOnly ? "📳" : "📡",
            Name = display,
            StateText = connected ? Messages.Connected : Messages.Disconnected,
            StateBrush = connected ? Brushes.LimeGreen : Brushes.Red
        };

        // ── Unlizenzierter COM-Port: Meldung statt Gerätedaten ──
        if (device.LicenseBlocked)
        {
            // Prefers the ISSI recorded when the licence check failed and falls back to the
            // device's current ISSI.
            string issiRaw = !string.IsNullOrWhiteSpace(device.UnlicensedIssi)
                ? device.UnlicensedIssi
                : device.ISSI;
            row.StateText = Messages.MsgUnlicensed;
            row.StateBrush = Brushes.Red;
            row.Message = string.IsNullOrWhiteSpace(issiRaw)
                ? Messages.MsgNoIssiDetected
                : Messages.MsgUnlicensedMessage + issiRaw + Messages.MsgUnlicensedMessageTwo;
            // The unlicensed row shows only the message: info lines and bars are hidden, and the
            // early return skips all device details.
            row.MessageVisibility = Visibility.Visible;
            row.InfoVisibility = Visibility.Collapsed;
            row.BarsVisibility = Visibility.Collapsed;
            return row;
        }

        // ── Zeile 1: Anschluss / Modus / ISSI ──
        var line1 = new List<string>
        {
            (device.IsNetworkDevice || device.IsDirectTcp) ? Messages.TcpClient : Messages.MgsSerial + device.Id,
            Messages.MsgAiMode + device.AiModeDisplay
        };
        if (device.IsDataOnly) line1.Add(Messages.MgsDataOnly);
        // The ISSI part is added only when one is known; Line1 always holds at least the
        // connection and AI-mode parts.
        if (!string.IsNullOrWhiteSpace(device.ISSI)) line1.Add(Messages.MsgIssiShort + device.ISSI);
        row.Line1 = string.Join(Messages.MsgLineBreak, line1);

        // ── Zeile 2: Gruppen ──
        var line2 = new List<string>();
        if (!string.IsNullOrWhiteSpace(device.Group))
            line2.Add(Messages.MsgGroup + RadioGroupStore.ResolveDisplayName(device.Group));
        // Blank scan-group entries are dropped before display names are resolved, so a list of
        // only blanks falls back to the no-group text.
        List<string> scan = [.. device.ScanGroups.Where(s => !string.IsNullOrWhiteSpace(s))
                                                  .Select(RadioGroupStore.ResolveDisplayName)];
        if (scan.Count > 0)
            line2.Add(Messages.MsgScanGroups + string.Join(Messages.DevComma, scan));
        row.Line2 = line2.Count > 0 ? string.Join(Messages.MsgLineBreak, line2) : Messages.MsgNoGroupConfigured;

        // ── Zeile 3: Status / GPS / Geräteinfos ──
        var line3 = new List<string>();
        if (connected && device.ConnectedSince.HasValue)
            line3.Add(Messages.MsgConnected + device.ConnectedSince.Value.ToString(Logging.DateFormatTime) + XAge(device.ConnectedSince));
        if (!string.IsNullOrWhiteSpace(device.Manufacturer))
            line3.Add(Messages.MgsManufacturer + device.Manufacturer);
        if (!string.IsNullOrWhiteSpace(device.Opta))
            line3.Add(Messages.MsgModel + device.Opta);
        if (!string.IsNullOrWhiteSpace(device.SerialNumber))
            line3.Add(Messages.MgsSerialNo + device.SerialNumber);
        if (!string.IsNullOrWhiteSpace(device.FirmwareVersion))
            line3.Add(Messages.MsgFirmware + device.FirmwareVersion);
        if (!string.IsNullOrWhiteSpace(device.CC))
            line3.Add(Messages.MsgCC + device.CC);

        // RSSI → Signalstärke in dBm + Balken
        bool rssiValid = device.Rssi is >= 0 and <= 31;
        // Values 0–31 are valid and use the same dBm mapping as the radio row; 99 shows the
        // unknown text, and any other value adds nothing.
        if (rssiValid)
            line3.Add(Messages.MsgFieldStrength + (-113 + device.Rssi * 2) + " dBm");
        else if (device.Rssi == 99)
            line3.Add(Messages.MsgFieldStrengthUnknown);

        // A timestamp is required, and 0/0 is treated as no fix, matching the check in
        // CmdMap_Click.
        if (device.PositionTimestamp.HasValue && (device.Lat != 0 || device.Lng != 0))
        {
            line3.Add(string.Format(CultureInfo.InvariantCulture, Messages.MsgPosition, device.Lat, device.Lng)
                      + XAge(device.PositionTimestamp));
            row.Lat = device.Lat;
            row.Lng = device.Lng;
            row.MapVisibility = Visibility.Visible;
        }
        row.Line3 = string.Join(Environment.NewLine, line3);

        // Signalbalken anzeigen, Batterie gibt es bei COM-Geräten nicht
        row.BarsVisibility = Visibility.Visible;
        row.BatteryVisibility = Visibility.Collapsed;
        // An invalid RSSI gives an empty bar coloured OrangeRed, since 0/31 falls below the 30 %
        // step; gray never appears here.
        row.FieldStrength = rssiValid ? device.Rssi : 0;
        row.FieldBrush = FieldBrush(rssiValid ? device.Rssi : 0, 31);

        return row;
    }

    private static string XAge(DateTime? timestamp)
    {
        if (!timestamp.HasValue) return Messages.Never;
        TimeSpan span = DateTime.Now - timestamp.Value;
        // Under a minute the suffix is only MsgAgo, without a comma or number.
        if (span.TotalSeconds < 60) return Messages.MsgAgo;
        // Each step uses the fractional total, e.g. 90 minutes misses the minute step and is shown
        // as 1.5 hours through Devices.FormatMinutes.
        if (span.TotalMinutes < 60) return ", " + span.TotalMinutes.ToString(Devices.FormatMinutes) + Messages.MsgMinutesAgo;
        if (span.TotalHours < 24) return ", " + span.TotalHours.ToString(Devices.FormatMinutes) + Messages.MsgHoursAgo;
        return ", " + span.TotalDays.ToString(Devices.FormatMinutes) + Messages.MsgDaysAgo;
    }

    /// <summary>
    /// Balkenfarbe je Stufe: ≥60 % / ≥30 % / darunter. Negativ = unbekannt (grau).
    /// </summary>
    private static Brush FieldBrush(int value, int max)
    {
        if (value < 0) return Brushes.Gray;
        // The fraction is capped at 1, and a non-positive max counts as 0; e.g. 20/31 ≈ 0.65 is
        // green, 10/31 ≈ 0.32 orange, 59/99 ≈ 0.596 orange.
        double fraction = max <= 0 ? 0 : Math.Min(1.0, (double)value / max);
        if (fraction >= 0.6) return Brushes.LimeGreen;
        return fraction >= 0.3 ? Brushes.Orange : Brushes.OrangeRed;
    }

    // ── Karte ───────────────────────────────────────────────────────────────

    private void CmdMap_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its DeviceRow; any other sender or Tag is ignored.
        if (sender is not Button { Tag: DeviceRow row }) return;
        if (row.Lat == 0 && row.Lng == 0) return;

        FormMapDialog? window = FormMonitor.MapWindow;
        // FormMonitor may hold no map window, in which case the click does nothing.
        if (window is null) return;

        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        window.CenterOn(row.Lat, row.Lng);
    }
}
