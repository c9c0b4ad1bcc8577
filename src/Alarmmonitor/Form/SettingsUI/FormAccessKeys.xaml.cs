/*
 * A WPF window edits the API access keys and the API network settings. The constructor binds the
 * window to itself, fills Rows from API.API_List after API.LoadApis, and shows the stored network
 * flag, port and API.Zustand. Edits change only the AccessKeyRow objects. Save copies every row
 * back into API.API_List, calls API.SaveApis, then checks the port and stores port and network
 * flag through Settings.SaveXML. Closing only hides the window, so the same instance and its rows,
 * including unsaved edits, remain for the next opening.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.SettingsUI;

/// <summary>
/// Bindable row for one key; the Name, AccessKey and Mode setters raise PropertyChanged so the list
/// refreshes.
/// </summary>
public class AccessKeyRow : INotifyPropertyChanged
{
    private string? _name = null!;
    private string? _accessKey = null!;

    public string? Name      { get => _name;      set { _name = value;      OnPropertyChanged(); } }
    public string? AccessKey { get => _accessKey; set { _accessKey = value; OnPropertyChanged(); } }

    /// <summary>
    /// This setter raises no change event, so code that swaps the set must call OnPropertyChanged
    /// itself, as Btn_Permissions_Click does.
    /// </summary>
    public HashSet<string> ActionPermissions { get; set; } = new();

    private int _mode;
    public int Mode { get => _mode; set { _mode = value; OnPropertyChanged(); } }

    /// <summary>
    /// Computed on each read, e.g. a set with 3 entries gives "3 actions allowed".
    /// </summary>
    public string StatusText => $"{ActionPermissions.Count} actions allowed";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling property's name, so the setters pass no argument.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>
/// Interaction logic for FormAccessKeys.xaml
/// </summary>
public partial class FormAccessKeys : Window
{
    /// <summary>
    /// ObservableCollection lets the bound list show added and removed rows without a manual
    /// refresh.
    /// </summary>
    public ObservableCollection<AccessKeyRow> Rows { get; } = new();

    public FormAccessKeys()
    {
        InitializeComponent();
        // Binding to the window itself is what lets the XAML reach Rows.
        DataContext = this;
        LoadRows();
        LoadApiSettings();
    }

    private void LoadApiSettings()
    {
        NetworkAccessCheckBox.IsChecked = Settings.ApiNetworkAccess;
        PortTextBox.Text                = Settings.ApiPort.ToString();
        StatusTextBlock.Text            = "Status: " + API.Zustand;
    }

    // ── Daten laden ───────────────────────────────────────────────────────────

    private void LoadRows()
    {
        // Clearing first keeps a reload from duplicating rows; Mode is not loaded and stays 0.
        Rows.Clear();
        API.LoadApis();

        foreach (var a in API.API_List)
        {
            // Null names and keys become empty strings, and the permissions are copied, so editing
            // a row leaves the API object untouched until Save.
            Rows.Add(new AccessKeyRow
            {
                Name              = a.Ac_Name ?? "",
                AccessKey         = a.Ac_AccessKey ?? "",
                ActionPermissions = new HashSet<string>(a.ActionPermissions)
            });
        }

        // Select first row if any
        if (Rows.Count > 0) AccessKeyList.SelectedIndex = 0;
    }

    // ── Rückschreiben in API.API_List ─────────────────────────────────────────

    private void PersistRows()
    {
        // The whole list is rebuilt from Rows, so rows deleted in the window vanish from storage
        // and the saved order follows the list.
        API.API_List.Clear();
        foreach (var row in Rows)
        {
            API.API_List.Add(new API
            {
                Ac_Name          = row.Name,
                Ac_AccessKey     = row.AccessKey,
                ActionPermissions = new HashSet<string>(row.ActionPermissions)
            });
        }
        API.SaveApis();
    }

    // ── Event handlers ────────────────────────────────────────────────────────

    private void FormAccessKeys_Closing(object sender, CancelEventArgs e)
    {
        // Cancelling the close and hiding keeps this instance usable for the next opening.
        e.Cancel = true;
        Hide();
    }

    private void Btn_Add_Row_Click(object sender, RoutedEventArgs e)
    {
        var row = new AccessKeyRow
        {
            Name              = "New key",
            AccessKey         = GenerateKey(),
            ActionPermissions = new HashSet<string>(),
            Mode              = 0
        };
        Rows.Add(row);
        // Selecting the new row makes the regenerate, copy and permission buttons act on it at
        // once.
        AccessKeyList.SelectedItem = row;
    }

    private void Btn_Delete_Row_Click(object sender, RoutedEventArgs e)
    {
        if (AccessKeyList.SelectedItem is not AccessKeyRow row) return;

        var result = DarkMessageBox.Show(
            "Delete selected API key?",
            "Delete key",
            DarkMessageBoxButtons.YesNo,
            DarkMessageBoxIcon.Question);

        if (result != DarkMessageBoxResult.Yes) return;

        // The selection is read again after the confirmation dialog instead of reusing row.
        if (AccessKeyList.SelectedItem is AccessKeyRow r) Rows.Remove(r);

        // Select the first remaining row
        if (Rows.Count > 0)
        {
            AccessKeyList.SelectedItem = Rows[0];
            AccessKeyList.SelectedIndex = 0;
        }
    }

    private void Btn_Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Keys are written before the port is checked, so an invalid port still leaves the key
            // list saved but skips the green flash.
            PersistRows();
            if (!SaveApiSettings()) return;

            // The button turns green, and the timer turns it back to blue after 800 ms, stopping
            // itself after its one tick.
            SaveButton.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x2E, 0xCC, 0x71));
            var reset = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            reset.Tick += (_, _) =>
            {
                SaveButton.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x00, 0x30, 0xA0));
                reset.Stop();
            };
            reset.Start();
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show("Save failed: " + ex.Message, "Error",
                DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
        }
    }

    /// <summary>Reads API panel fields and persists them to Settings XML. Returns false on validation error.</summary>
    private bool SaveApiSettings()
    {
        var parseText = (PortTextBox.Text ?? "").Trim();
        // The port must parse and lie in 1–65535, so "0", "70000" or "abc" are rejected and the
        // text is selected for correction.
        if (!int.TryParse(parseText, out var port) || port < 1 || port > 65535)
        {
            DarkMessageBox.Show($"Invalid port '{parseText}'. Must be 1-65535.",
                "Validation", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning);
            PortTextBox.Focus();
            PortTextBox.SelectAll();
            return false;
        }

        var newEnabled = NetworkAccessCheckBox.IsChecked == true;
        // This comparison must run before the two assignments below, because it needs the old
        // stored values.
        var restartNeeded = newEnabled != Settings.ApiNetworkAccess || port != Settings.ApiPort;

        Settings.ApiNetworkAccess = newEnabled;
        Settings.ApiPort          = port;
        Settings.SaveXML();

        if (restartNeeded)
        {
            var msg = "Port-Änderung erfolgreich. "
                + (newEnabled
                    ? $"Netzwerkzugriff aktiv auf Port {port}."
                    : $"Netzwerkzugriff deaktiviert, Port {port} bleibt gespeichert.")
                + Environment.NewLine
                + Environment.NewLine
                + "Bitte starten Sie den AlarmMonitor neu, damit die Anderungen wirksam werden.";
            DarkMessageBox.Show(msg, "Validation",
                DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info);
        }

        return true;
    }

    private void Btn_Regen_Key_Click(object sender, RoutedEventArgs e)
    {
        var row = AccessKeyList.SelectedItem as AccessKeyRow;
        if (row == null) return;
        // The new key lives only in the row until Save writes it to API.API_List.
        row.AccessKey = GenerateKey();
    }

    private void Btn_Copy_Key_Click(object sender, RoutedEventArgs e)
    {
        var row = AccessKeyList.SelectedItem as AccessKeyRow;
        if (row == null) return;
        // An empty or blank key is never put on the clipboard.
        if (string.IsNullOrWhiteSpace(row.AccessKey)) return;
        Clipboard.SetText(row.AccessKey);
    }

    private void Btn_Permissions_Click(object sender, RoutedEventArgs e)
    {
        if (AccessKeyList.SelectedItem as AccessKeyRow == null) return;
        var row = (AccessKeyRow)AccessKeyList.SelectedItem!;

        // The dialog gets the row's current set; only on OK is it replaced with a copy of the
        // dialog's selection, and Cancel leaves it unchanged.
        var dlg = new FormStatusPermissions(row.ActionPermissions);
        if (dlg.ShowDialog() == true)
        {
            row.ActionPermissions = new HashSet<string>(dlg.SelectedActions);
            row.OnPropertyChanged(nameof(AccessKeyRow.ActionPermissions));
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string GenerateKey()
    {
        // Twenty-four bytes from the cryptographic generator, each written as two lowercase hex
        // digits, give a 48-character key; a byte of 10 becomes "0a".
        Span<byte> bytes = stackalloc byte[24];
        RandomNumberGenerator.Fill(bytes);
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

}
