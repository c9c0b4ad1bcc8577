/*
 * A WPF settings window for the Brivoza integration that edits the static Settings values, three
 * alarm-object rows stored in a CSV, and the message units selected for message sync. The
 * constructor fills the subaddress combo boxes first and then copies Settings and the CSV contents
 * into the controls. Saving writes every control back into Settings, rewrites the whole CSV,
 * persists the XML settings and reloads the CSV. The sync, unit-refresh and login buttons all save
 * or copy the current input into Settings before calling the sync classes or the login service, so
 * those calls act on what is on screen.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Styles;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace Alarmmonitor.Form.SettingsUI;

[SupportedOSPlatform("windows")]
public partial class FormBrivoZaSettings : Window
{
    /// <summary>
    /// One row of the message-unit list, built from a BrivoZaMessageSync unit plus whether its Id
    /// is in the saved unit selection.
    /// </summary>
    public sealed class MessageUnitRow
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public string Color { get; init; } = "";
        /// <summary>
        /// Settable, unlike the other properties, because it is the only value the user changes;
        /// SelectedMessageUnits reads it back when saving.
        /// </summary>
        public bool Selected { get; set; }
        /// <summary>
        /// Parses Color with ColorConverter and returns a frozen SolidColorBrush. A blank string, a
        /// value that is not a colour, or a converter exception all fall back to DimGray, so the
        /// getter never throws.
        /// </summary>
        public Brush Accent
        {
            get
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(Color) &&
                        ColorConverter.ConvertFromString(Color.Trim()) is Color c)
                    {
                        var b = new SolidColorBrush(c);
                        // Freezing makes the brush read-only; a new brush is built on every read.
                        b.Freeze();
                        return b;
                    }
                }
                catch
                {
                }

                return Brushes.DimGray;
            }
        }
        /// <summary>
        /// Returns Name, so anything that displays the row as text shows the unit name.
        /// </summary>
        public override string ToString() => Name;
    }
    /// <summary>
    /// True while the plain TextBox holds the ticket password and the PasswordBox is hidden; saving
    /// reads whichever control this flag points to.
    /// </summary>
    private bool _passwordVisible;
    /// <summary>
    /// Reused for every reload; LoadMessageUnits clears and refills it instead of replacing it.
    /// </summary>
    private readonly List<MessageUnitRow> _messageUnits = [];

    public FormBrivoZaSettings()
    {
        InitializeComponent();
        // Must run before LoadSettingsIntoUI, because the combo boxes need their items before
        // SetAlarmObjectToField can select index 0 or an entry by value.
        init_comboBoxes();
        this.LoadSettingsIntoUI();
    }
    private void LoadSettingsIntoUI()
    {
        this.UseBrivoZaCheckBox.IsChecked = Settings.UseBrivoZa;
        this.AccessKeyTextBox.Text = Settings.BrivoZaAccessKey ?? string.Empty;
        this.SendGroupAlarmCheckBox.IsChecked = Settings.BrivoZaSendGesamtalarm;
        this.SyncContactsCheckBox.IsChecked = Settings.SyncContactsWithBrivoZa;
        this.LiveAlarmCheckBox.IsChecked = Settings.BrivoZaLiveAlarm;
        this.MessageSyncCheckBox.IsChecked = Settings.UseBrivoZaMessageSync;
        // The refresh handler is attached here, so this method has to stay constructor-only; a
        // second call would attach it again and refresh twice per click.
        this.RefreshUnitsButton.Click += this.ButtonMessageRefresh_Click;
        this.LoadMessageUnits();

        this.TicketUsernameTextBox.Text = Settings.TicketUsername;
        this.TicketPasswordBox.Password = Settings.TicketPassword;

        // Reloads alarm_list from the CSV so the fields show the file's current contents.
        BrivoZaAlarm.ReadCsv();

        // ElementAtOrDefault yields null for missing rows; with one stored alarm, rows 2 and 3 get
        // null and are cleared.
        var objects = BrivoZaAlarm.alarm_list ?? [];
        SetAlarmObjectToField(objects.ElementAtOrDefault(0), Alarm1NameTextBox, Alarm1AccessKeyTextBox, Alarm1GssiTextBox, Alarm1Subaddress1ComboBox, Alarm1Subaddress2ComboBox, Alarm1Subaddress3ComboBox, Alarm1Subaddress4ComboBox, Alarm1Subaddress5ComboBox);
        SetAlarmObjectToField(objects.ElementAtOrDefault(1), Alarm2NameTextBox, Alarm2AccessKeyTextBox, Alarm2GssiTextBox, Alarm2Subaddress1ComboBox, Alarm2Subaddress2ComboBox, Alarm2Subaddress3ComboBox, Alarm2Subaddress4ComboBox, Alarm2Subaddress5ComboBox);
        SetAlarmObjectToField(objects.ElementAtOrDefault(2), Alarm3NameTextBox, Alarm3AccessKeyTextBox, Alarm3GssiTextBox, Alarm3Subaddress1ComboBox, Alarm3Subaddress2ComboBox, Alarm3Subaddress3ComboBox, Alarm3Subaddress4ComboBox, Alarm3Subaddress5ComboBox);
    }
    private void LoadMessageUnits()
    {
        var units = BrivoZaMessageSync.Units;
        this._messageUnits.Clear();
        // Organisation entries are left out; each remaining unit is pre-selected when its Id is in
        // Settings.BrivoZaMessageUnits.
        foreach (var unit in units.Where(unit => !unit.IsOrganisation))
        {
            this._messageUnits.Add(new MessageUnitRow
            {
                Id = unit.Id,
                Name = unit.Name,
                Color = unit.Color,
                Selected = Settings.BrivoZaMessageUnits.Contains(unit.Id),
            });
        }

        if (this._messageUnits.Count == 0)
        {
            // With no units available a placeholder with Id 0 is shown. SelectedMessageUnits drops
            // Id 0, so ticking it saves an empty selection.
            this._messageUnits.Add(new MessageUnitRow { Id = 0, Name = "Alle Einheiten" });
        }

        // Setting ItemsSource to null first forces the ListBox to rebind; reassigning the same
        // List instance alone would not show the new contents, since a List raises no change
        // notifications.
        this.MessageUnitsListBox.ItemsSource = null;
        this.MessageUnitsListBox.ItemsSource = this._messageUnits;
    }
    private async Task RefreshMessageUnitsAsync()
    {
        // The typed key goes into Settings without SaveXML, so the refresh uses it before the user
        // has saved.
        Settings.BrivoZaAccessKey = (this.AccessKeyTextBox.Text ?? string.Empty).Trim();
        var useMessageSync = Settings.UseBrivoZaMessageSync;
        // Message sync is switched on just for the RefreshAsync call and set back to its previous
        // value afterwards, so refreshing does not change the saved option.
        Settings.UseBrivoZaMessageSync = true;
        var success = await BrivoZaMessageSync.RefreshAsync();
        Settings.UseBrivoZaMessageSync = useMessageSync;
        if (!success)
        {
            DarkMessageBox.Show(
                "Die Brivoza-Einheiten konnten nicht abgerufen werden.\n\n" + BrivoZaMessageSync.LastError,
                "Fehler",
                DarkMessageBoxButtons.OK,
                DarkMessageBoxIcon.Warning,
                this);
            // On failure the list keeps its previous rows.
            return;
        }

        this.LoadMessageUnits();
    }
    private List<int> SelectedMessageUnits()
    {
        // Only ticked rows with a positive Id are kept, which excludes the Id 0 placeholder.
        return this._messageUnits.Where(item => item.Selected && item.Id > 0).Select(item => item.Id).ToList();
    }
    private void SaveSettingsFromUI()
    {
        Settings.UseBrivoZa = this.UseBrivoZaCheckBox.IsChecked ?? false;
        Settings.BrivoZaAccessKey = this.AccessKeyTextBox.Text?.Trim() ?? string.Empty;
        Settings.BrivoZaSendGesamtalarm = this.SendGroupAlarmCheckBox.IsChecked ?? false;
        Settings.SyncContactsWithBrivoZa = this.SyncContactsCheckBox.IsChecked ?? false;
        Settings.BrivoZaLiveAlarm = this.LiveAlarmCheckBox.IsChecked ?? false;
        Settings.UseBrivoZaMessageSync = this.MessageSyncCheckBox.IsChecked ?? false;
        Settings.BrivoZaMessageUnits = this.SelectedMessageUnits();
        Settings.TicketUsername = (this.TicketUsernameTextBox.Text ?? string.Empty).Trim();
        // Reads whichever password control is currently visible, since only that one holds the
        // latest edits.
        Settings.TicketPassword = this._passwordVisible ? this.TicketPasswordTextBox.Text : this.TicketPasswordBox.Password;

        // The CSV is always rebuilt with this header and three rows, including rows whose fields
        // are all empty.
        var alarms = new List<string> { "Name;AccessKey;GSSI;Suadresse1;Suadresse2;Suadresse3;Suadresse4;Suadresse5" };
        alarms.Add(FormatAlarmObject(this.Alarm1NameTextBox.Text, this.Alarm1AccessKeyTextBox.Text, this.Alarm1GssiTextBox.Text,
            this.Alarm1Subaddress1ComboBox, this.Alarm1Subaddress2ComboBox, this.Alarm1Subaddress3ComboBox, this.Alarm1Subaddress4ComboBox, this.Alarm1Subaddress5ComboBox));
        alarms.Add(FormatAlarmObject(this.Alarm2NameTextBox.Text, this.Alarm2AccessKeyTextBox.Text, this.Alarm2GssiTextBox.Text,
            this.Alarm2Subaddress1ComboBox, this.Alarm2Subaddress2ComboBox, this.Alarm2Subaddress3ComboBox, this.Alarm2Subaddress4ComboBox, this.Alarm2Subaddress5ComboBox));
        alarms.Add(FormatAlarmObject(this.Alarm3NameTextBox.Text, this.Alarm3AccessKeyTextBox.Text, this.Alarm3GssiTextBox.Text,
            this.Alarm3Subaddress1ComboBox, this.Alarm3Subaddress2ComboBox, this.Alarm3Subaddress3ComboBox, this.Alarm3Subaddress4ComboBox, this.Alarm3Subaddress5ComboBox));

        // Creates Export.ExportPath before the write so the write does not fail on a missing
        // directory.
        Directory.CreateDirectory(Export.ExportPath);
        File.WriteAllLines(BrivoZaAlarm.csv_path, alarms);

        Settings.SaveXML();
        // The CSV is read back so that BrivoZaAlarm.alarm_list matches what was just written.
        BrivoZaAlarm.ReadCsv();
    }
    /// <summary>
    /// Joins the eight fields with FileSystem.separator in header order; a null text becomes an
    /// empty field and each combo contributes its selected item's text.
    /// </summary>
    private static string FormatAlarmObject(string? name, string? acceskey, string? gssi, ComboBox subaddress1, ComboBox subaddress2, ComboBox subaddress3, ComboBox subaddress4, ComboBox subaddress5)
    {
        return string.Join(FileSystem.separator, [
            name ?? string.Empty,
            acceskey ?? string.Empty,
            gssi ?? string.Empty,
            SelectedComboValueToText(subaddress1.SelectedItem),
            SelectedComboValueToText(subaddress2.SelectedItem),
            SelectedComboValueToText(subaddress3.SelectedItem),
            SelectedComboValueToText(subaddress4.SelectedItem),
            SelectedComboValueToText(subaddress5.SelectedItem),
        ]);
    }
    internal static string SelectedComboValueToText(object? selectedItem)
    {
        // Null becomes an empty string, so a combo with no selection writes an empty field rather
        // than "---".
        return selectedItem?.ToString() ?? string.Empty;
    }
    private static void SetAlarmObjectToField(BrivoZaAlarm? item, TextBox name, TextBox accessKey, TextBox gssi, ComboBox subaddress1, ComboBox subaddress2, ComboBox subaddress3, ComboBox subaddress4, ComboBox subaddress5)
    {
        // A missing alarm object clears the texts and resets each combo to index 0, the "---"
        // entry.
        if (item == null)
        {
            name.Text = string.Empty;
            accessKey.Text = string.Empty;
            gssi.Text = string.Empty;
            subaddress1.SelectedIndex = 0;
            subaddress2.SelectedIndex = 0;
            subaddress3.SelectedIndex = 0;
            subaddress4.SelectedIndex = 0;
            subaddress5.SelectedIndex = 0;
            return;
        }

        name.Text = item._name ?? string.Empty;
        accessKey.Text = item._acceskey ?? string.Empty;
        gssi.Text = item._gssi.ToString() ?? string.Empty;
        // Fewer than five stored subaddresses yield null for the rest. Setting SelectedItem to
        // null clears those combos instead of choosing "---", and saving then writes empty fields
        // for them.
        var subadresses = item.subadress ?? [];
        subaddress1.SelectedItem = subadresses.ElementAtOrDefault(0);
        subaddress2.SelectedItem = subadresses.ElementAtOrDefault(1);
        subaddress3.SelectedItem = subadresses.ElementAtOrDefault(2);
        subaddress4.SelectedItem = subadresses.ElementAtOrDefault(3);
        subaddress5.SelectedItem = subadresses.ElementAtOrDefault(4);
    }
    private void init_comboBoxes()
    {
        // The 66 entries are "---", "Gesamtalarm" and "Subadresse 1" to "Subadresse 64". All
        // fifteen combos share this one list instance.
        var items = new List<string> { "---", "Gesamtalarm" };
        items.AddRange(Enumerable.Range(1, 64).Select(index => $"Subadresse {index}"));
        var comboBoxes = new[]
        {
            Alarm1Subaddress1ComboBox, Alarm1Subaddress2ComboBox, Alarm1Subaddress3ComboBox, Alarm1Subaddress4ComboBox, Alarm1Subaddress5ComboBox,
            Alarm2Subaddress1ComboBox, Alarm2Subaddress2ComboBox, Alarm2Subaddress3ComboBox, Alarm2Subaddress4ComboBox, Alarm2Subaddress5ComboBox,
            Alarm3Subaddress1ComboBox, Alarm3Subaddress2ComboBox, Alarm3Subaddress3ComboBox, Alarm3Subaddress4ComboBox, Alarm3Subaddress5ComboBox
        };
        foreach (var combo in comboBoxes)
        {
            combo.ItemsSource = items;
            combo.SelectedIndex = 0;
        }
    }
    private void ButtonSave_Click(object sender, RoutedEventArgs e)
    {
        this.SaveSettingsFromUI();
    }
    /// <summary>
    /// Returns false only when the user cancels, which stops the sync. "No" continues without keys,
    /// and "Yes" gives every listed subscriber a generated key and writes the user file first.
    /// </summary>
    private bool SyncUsersBeforeBrivoZaSync()
    {
        // Sirens are skipped; only subscribers with a blank BrivoZaKey count.
        var usersNeedingBrivoZaKey = Subscriber.SubscriberList.Where(subscriber => !subscriber.IstSirene && string.IsNullOrWhiteSpace(subscriber.BrivoZaKey)).ToList();
        if (usersNeedingBrivoZaKey.Count == 0)
            return true;
        // Shows at most eight names. With 11 such subscribers the dialog lists 8 and adds "... und
        // 3 weitere".
        var userListPreview = string.Join(", ", usersNeedingBrivoZaKey.Take(8).Select(subscriber => subscriber.DisplayName));
        if (usersNeedingBrivoZaKey.Count > 8)
            userListPreview += $"\n... und {usersNeedingBrivoZaKey.Count - 8} weitere";
        var localUserSyncAnswer = DarkMessageBox.Show(
            $"{usersNeedingBrivoZaKey.Count} lokale Teilnehmer haben noch keinen Brivoza-Schlüssel." +
            "\n\nBei der Synchronisierung der Teilnehmerdaten mit Brivoza werden diese nicht gesendet. Wie fortfahren?" +
            Environment.NewLine + Environment.NewLine + userListPreview + Environment.NewLine + Environment.NewLine +
            "Einen Brivoza-Schlüssel bei allen Teilnehmern hinzufügen?",
            "Brivoza",
            Styles.DarkMessageBoxButtons.YesNoCancel,
            Styles.DarkMessageBoxIcon.Question,
            this);
        if (localUserSyncAnswer == DarkMessageBoxResult.Cancel)
            return false;
        if (localUserSyncAnswer != DarkMessageBoxResult.Yes)
            return true;
        foreach (var subscriber in usersNeedingBrivoZaKey)
            subscriber.BrivoZaKey = BrivoZaContactSync.GenerateKey();
        Subscriber.WriteUser();
        return true;
    }
    private void ButtonBrivoZaCleanup_Click(object sender, RoutedEventArgs e)
    {
        var cleanupDialog = new FormBrivoZaCleanup
        {
            Owner = this
        };
        cleanupDialog.ShowDialog();
    }
    private async void ButtonBrivoZa_Click(object sender, RoutedEventArgs e)
    {
        // Saving first makes the sync classes read the settings as shown in the window.
        this.SaveSettingsFromUI();
        if (!this.SyncUsersBeforeBrivoZaSync())
            return;
        var pulseIndex = 0;
        var pulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Every 350 ms the button text cycles through zero to three dots: pulseIndex goes 1, 2, 3,
        // 0 and so on.
        pulseTimer.Tick += (_, _) =>
        {
            pulseIndex = (pulseIndex + 1) % 4;
            this.SyncNowButton.Content = "Synchronisiere" + new string('.', pulseIndex);
        };
        this.SyncNowButton.IsEnabled = false;
        pulseIndex = 0;
        this.SyncNowButton.Content = "Synchronisiere";
        pulseTimer.Start();
        try
        {
            // The settings sync and the contact sync run one after the other; a null result is
            // shown as "-".
            var settingsResult = await BrivoZaSettingsSync.SyncNow(manual: true);
            var contactResult = await BrivoZaContactSync.SyncNow(manual: true);
            DarkMessageBox.Show(
                "Synchronisierung abgeschlossen.\n\n" +
                (settingsResult ?? "-") + Environment.NewLine + "\n" +
                (contactResult ?? "-"),
                "Brivoza",
                DarkMessageBoxButtons.OK,
                DarkMessageBoxIcon.Info);
        }
        finally
        {
            // The finally block stops the timer and restores the button even when a sync call
            // throws.
            pulseTimer.Stop();
            this.SyncNowButton.IsEnabled = true;
            this.SyncNowButton.Content = "Kontaktsynchronisierung";
        }
    }
    private void PasswordReveal_Click(object sender, RoutedEventArgs e)
    {
        // The password is copied between the two controls on each toggle, so both hold the same
        // value when the visible one changes.
        this._passwordVisible = !this._passwordVisible;
        if (this._passwordVisible)
        {
            this.TicketPasswordTextBox.Text = this.TicketPasswordBox.Password;
            this.TicketPasswordTextBox.Visibility = Visibility.Visible;
            this.TicketPasswordBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            this.TicketPasswordBox.Password = this.TicketPasswordTextBox.Text;
            this.TicketPasswordBox.Visibility = Visibility.Visible;
            this.TicketPasswordTextBox.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The property names are lower case so that System.Text.Json, which matches names
    /// case-sensitively by default, binds the response's "success" and "token" keys.
    /// </summary>
    private sealed class LoginTokenResponse
    {
        public bool success { get; set; }

        public string token { get; set; } = "";
    }

    private async void ButtonRelogin_Click(object sender, RoutedEventArgs e)
    {
        // Saving first puts the entered username and password into Settings, which the request
        // reads.
        this.SaveSettingsFromUI();
        try
        {
            // The 20-second timeout makes a stalled request end in the catch block instead of
            // waiting indefinitely.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var username = (Settings.TicketUsername ?? string.Empty).Trim();
            var password = Settings.TicketPassword ?? string.Empty;
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                DarkMessageBox.Show("Teamleiter-Anmeldung fehlt.", "Fehler", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info);
                return;
            }

            var form = new Dictionary<string, string>
            {
                ["username"] = username,
                ["password"] = password
            };
            // The credentials are sent as form-encoded fields named "username" and "password".
            var response = await httpClient.PostAsync(
                "https://alarm.example/login/get-token.php",
                new FormUrlEncodedContent(form));
            if (!response.IsSuccessStatusCode)
            {
                DarkMessageBox.Show(
                    "Anmeldung am Dispo-System fehlgeschlagen. Der Login-Service antwortete mit " + (int)response.StatusCode + ".",
                    "TicketManager",
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Error);
                return;
            }

            var body = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<LoginTokenResponse>(body);
            // A body that parses but lacks success or a non-blank token counts as a failed login,
            // is logged and is shown to the user.
            if (result == null || !result.success || string.IsNullOrWhiteSpace(result.token))
            {
                Log.AddLine(
                    "TicketManager-Anmeldung am Dispo-System fehlgeschlagen. Teamleiter=" + username
                    + ". Antwort: " + body,
                    Log.Mode.minimal,
                    Log.AlbeLor);
                DarkMessageBox.Show(
                    "Anmeldung am Dispo-System fehlgeschlagen." + Environment.NewLine + "\nBenutzername: " + username + Environment.NewLine + "Antwort: " + body,
                    "TicketManager",
                    DarkMessageBoxButtons.OK,
                    DarkMessageBoxIcon.Error);
                return;
            }

            // The token is URL-escaped before it goes into the query string, so characters such as
            // '+' or '&' arrive intact.
            var loginUrl = "https://alarm.example/login/login-with-token.php?token="
                + Uri.EscapeDataString(result.token);
            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = loginUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Network errors, the timeout, JSON parse errors and a failed browser start all end up
            // here.
            DarkMessageBox.Show(
                "Anmeldung am Dispo-System fehlgeschlagen.\n\n" + ex.Message,
                "TicketManager",
                DarkMessageBoxButtons.OK,
                DarkMessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// An async void wrapper lets the awaitable refresh serve as a Click handler; it is attached in
    /// LoadSettingsIntoUI.
    /// </summary>
    private async void ButtonMessageRefresh_Click(object sender, RoutedEventArgs e)
    {
        await this.RefreshMessageUnitsAsync();
    }

}
