/*
 * Drives the send window: each time it becomes visible it rebuilds its selectors and preset list,
 * restores the splitter layout and option checkboxes, and selects the standard SDS mode. A mode
 * change runs ApplyModeConfig, which looks up the mode's configuration to show, hide and enable
 * controls and set the shared text length limit, then UpdateSendState decides whether the send
 * buttons are usable. Selected receivers live in ListSelectedReceivers and also in the _issis and
 * receiverSet sets, and the code clears all three together so duplicate checks stay consistent
 * with what is shown. Option checkboxes and the layout are written into Settings and persisted
 * with SaveXML. DisableSendControls and EnableSendControls bracket a send, and the latter may
 * clear receivers and text depending on settings.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.GDI;
using Alarmmonitor.Class.IQ;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.SoundSystem;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.Weather;
using static Alarmmonitor.Class.Config;
using Alarmmonitor.Extern;
using Alarmmonitor.Form.Styles;
using NAudio.Wave;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WindowPlacement = Alarmmonitor.Class.WindowPlacement;

namespace Alarmmonitor.Form;

public partial class FrmSend : Window
{

    /// <summary>
    /// Copies the stored send flags into the checkboxes on every call, but subscribes the change
    /// handlers only on the first call. ChkSendBrivoZa is loaded from Settings only on that first
    /// call, because its assignment comes after the early return.
    /// </summary>
    void InitSendOptions()
    {
        CheckBoxAck.IsChecked = Settings.SendConfirmation;
        CheckBoxSilent.IsChecked = Settings.SendUserResponse;
        CheckBoxPriority.IsChecked = Settings.SendTriggerMonitor;

        // This method runs every time the window is shown, so without the flag each show would add
        // another subscription and a single click would save the settings several times.
        if (_sendCheckboxHandlerAttached) return;
        _sendCheckboxHandlerAttached = true;
        CheckBoxAck.Checked += OnSendOptionChanged;
        CheckBoxAck.Unchecked += OnSendOptionChanged;
        CheckBoxSilent.Checked += OnSendOptionChanged;
        CheckBoxSilent.Unchecked += OnSendOptionChanged;
        CheckBoxPriority.Checked += OnSendOptionChanged;
        CheckBoxPriority.Unchecked += OnSendOptionChanged;
        ChkSendBrivoZa.IsChecked = Settings.SendBrivoZa;
        ChkSendBrivoZa.Checked += OnSendOptionChanged;
        ChkSendBrivoZa.Unchecked += OnSendOptionChanged;
    }

    /// <summary>
    /// One handler serves all four checkboxes; it ignores the sender, rewrites all four settings
    /// from the current states, treats an indeterminate (null) state as false and then saves the
    /// whole settings file.
    /// </summary>
    void OnSendOptionChanged(object sender, RoutedEventArgs e)
    {
        Settings.SendConfirmation = CheckBoxAck.IsChecked ?? false;
        Settings.SendUserResponse = CheckBoxSilent.IsChecked ?? false;
        Settings.SendTriggerMonitor = CheckBoxPriority.IsChecked ?? false;
        Settings.SendBrivoZa = ChkSendBrivoZa.IsChecked ?? false;
        Settings.SaveXML();
    }

    /// <summary>
    /// Stores the message row height and both column widths as one semicolon-separated string, for
    /// example "220;350;390". Invariant culture keeps the decimal separator a dot in every locale.
    /// Any failure is only logged.
    /// </summary>
    void SaveLayout()
    {
        try
        {
            Settings.SendLayout = string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", RowMessages.Height.Value, ColLeft.Width.Value, ColRight.Width.Value);
            Settings.SaveXML();
        }
        catch (Exception ex)
        {
            Log.AddLine(ex.Message, Log.Mode.most);
        }
    }

    /// <summary>
    /// Reverses SaveLayout, with "220;350;390" used when no layout was ever saved. A string without
    /// exactly three parts changes nothing. Each part is applied on its own, only if it parses and
    /// is not below that element's minimum size, so one bad value does not block the other two.
    /// </summary>
    void RestoreLayout()
    {
        var s = Settings.SendLayout ?? "220;350;390";
        var p = s.Split(';');
        if (p.Length != 3) return;
        if (double.TryParse(p[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double h) && h >= RowMessages.MinHeight)
        {
            RowMessages.Height = new GridLength(h);
        }
        if (double.TryParse(p[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double l) && l >= ColLeft.MinWidth)
        {
            ColLeft.Width = new GridLength(l);
        }
        if (double.TryParse(p[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double r) && r >= ColRight.MinWidth)
        {
            ColRight.Width = new GridLength(r);
        }
    }

    /// <summary>
    /// Acts only when the window turns visible (NewValue true); hiding it does nothing.
    /// </summary>
    void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        object? newValue = e.NewValue;
        if (!(newValue is bool visible && visible)) return;

        PopulateSelectors();

        // The list is cleared first because this runs on every show and would otherwise collect
        // duplicate presets.
        ListPresets.Items.Clear();
        foreach (string item in CallOut.CallOutTexteList) ListPresets.Items.Add(item);

        RestoreLayout();
        InitSendOptions();

        CmbCallOutCycle.SelectedIndex = 0;
        CmbBrivoZaPriority.SelectedIndex = 0;
        D_BtnStandardSDS.IsChecked = true;
        RefreshList(searchText);
        FrmSend_Activated();
    }

    void LoadSendPosition()
    {
        WindowPlacement.Apply(this, Settings.LocationSend, Settings.SizeSend);
    }

    /// <summary>
    /// Before the window is loaded the lists are refreshed directly. Once it is loaded, the refresh
    /// is queued with Dispatcher.BeginInvoke, so it runs on the UI thread and the caller does not
    /// wait for it.
    /// </summary>
    void UpdReceiverList()
    {
        if (!IsLoaded)
        {
            RefreshList(TextSearch.Text);
            RefreshReceiverNames();
        }
        else
        {
            Dispatcher.BeginInvoke(() =>
            {
                RefreshList(TextSearch.Text);
                RefreshReceiverNames();
            });
        }
    }

    /// <summary>
    /// Updates each selected receiver's Name to the current display name of the subscriber with the
    /// same ISSI, then does the same for both log collections. The ToList snapshot decouples the
    /// loop from the Items collection, and Items.Refresh redraws the changed names.
    /// </summary>
    void RefreshReceiverNames()
    {
        foreach (var item in ListSelectedReceivers.Items.OfType<ReceiverItem>().ToList())
        {
            var sub = Subscriber.GetSubscriberFromIssi(item.Issi);
            if (sub != null && sub.DisplayName != item.Name)
                item.Name = sub.DisplayName;
        }
        ListSelectedReceivers.Items.Refresh();

        ResolveLogReceivers(SendItems);
        ResolveLogReceivers(ReceiveItems);
    }

    /// <summary>
    /// A log entry's receiver text may hold either a display name or an ISSI written as a number.
    /// Each non-blank entry is matched against SubscriberList in either form and replaced by the
    /// display name; for example an entry holding a subscriber's ISSI digits becomes that
    /// subscriber's name. Unmatched entries stay as they are, and if several subscribers match, the
    /// first one wins.
    /// </summary>
    static void ResolveLogReceivers(ObservableCollection<SendLogEntry> itc)
    {
        foreach (var item in itc)
        {
            var entry = item.Receiver?.Trim();
            if (string.IsNullOrWhiteSpace(entry)) continue;

            // 1. Passenden Eintrag finden
            var sub = Subscriber.SubscriberList.FirstOrDefault(e =>
                e.DisplayName == entry ||
                e._Issi.ToString() == entry);

            if (sub == null) continue;

            // 2. Anzeige aktualisieren
            if (sub.DisplayName != entry)
            {
                item.Receiver = sub.DisplayName;
            }
        }
    }

    /// <summary>
    /// Shared handler for the mode radio buttons; the mode comes from the radio states, not from
    /// the sender.
    /// </summary>
    void OnSendModeChecked(object sender, RoutedEventArgs e)
    {
        ApplyModeConfig(GetSelectedSendType());
    }

    /// <summary>
    /// Checks the radio buttons in a fixed order and returns the type of the first checked one, or
    /// SendType.Null if none is checked. The returned type, not the control name, is what all mode
    /// logic uses; for example RadioCallOut yields Status and RadioSds yields CallOut.
    /// </summary>
    SendMessage.SendType GetSelectedSendType()
    {
        if (D_BtnStandardSDS.IsChecked == true) return SendMessage.SendType.StandardSDS;
        if (RadioStatusAlarm.IsChecked == true) return SendMessage.SendType.FlashSDS;
        if (RadioMsds.IsChecked == true) return SendMessage.SendType.mSDS;
        if (RadioSds.IsChecked == true) return SendMessage.SendType.CallOut;
        if (RadioBrivoZa.IsChecked == true) return SendMessage.SendType.BrivoZaAlarm;
        if (RadioCallOut.IsChecked == true) return SendMessage.SendType.Status;
        if (RadioPegel.IsChecked == true) return SendMessage.SendType.AskAvailability;
        if (RadioRemoteControl.IsChecked == true) return SendMessage.SendType.RemoteControl;
        if (RadioPrivateCall.IsChecked == true) return SendMessage.SendType.PrivateCall;
        if (RadioRequest.IsChecked == true) return SendMessage.SendType.FireboardAlarm;
        if (RadioAction.IsChecked == true) return SendMessage.SendType.DIVERAAlarm;
        if (RadioStatusTelegram.IsChecked == true) return SendMessage.SendType.DIVERAMessage;
        if (RadioTelegram.IsChecked == true) return SendMessage.SendType.TelegramMessage;
        if (RadioPegelData.IsChecked == true) return SendMessage.SendType.PegelData;
        if (RadioWeatherData.IsChecked == true) return SendMessage.SendType.WeatherData;
        if (RadioWeatherWarning.IsChecked == true) return SendMessage.SendType.WeatherWarning;
        if (RadioAgt.IsChecked == true) return SendMessage.SendType.AGT;
        if (RadioCall.IsChecked == true) return SendMessage.SendType.Call;
        if (RadioEmergencyEye.IsChecked == true) return SendMessage.SendType.EmergencyEye;
        if (RadioRunAction.IsChecked == true) return SendMessage.SendType.Action;
        return SendMessage.SendType.Null;
    }

    /// <summary>
    /// False for the web-service types and Action, true for every other type. UpdateSendState uses
    /// this to decide whether at least one receiver is needed.
    /// </summary>
    static bool RequiresReceiver(SendMessage.SendType t) => t switch
    {
        SendMessage.SendType.FireboardAlarm or SendMessage.SendType.DIVERAAlarm or SendMessage.SendType.DIVERAMessage or SendMessage.SendType.TelegramMessage or SendMessage.SendType.Action => false,
        _ => true
    };

    /// <summary>
    /// True for Fireboard, both DIVERA types and Telegram. These types have their receiver groups
    /// disabled.
    /// </summary>
    static bool IsWebService(SendMessage.SendType t) => t switch
    {
        SendMessage.SendType.FireboardAlarm or SendMessage.SendType.DIVERAAlarm or SendMessage.SendType.DIVERAMessage => true,
        _ => t == SendMessage.SendType.TelegramMessage
    };

    /// <summary>
    /// Recomputes whether both send buttons are enabled, with one rule per group of types. For
    /// example, StandardSDS without server-client mode needs an open P8GR port, at least one
    /// receiver and non-blank text. Status sent through the server needs a receiver, because
    /// RequiresReceiver is true for it, but no text, because it is not in isRecRequired.
    /// </summary>
    void UpdateSendState()
    {
        bool hasIssis = ListSelectedReceivers.Items.Count > 0;
        bool hastext = !string.IsNullOrWhiteSpace(TextMessage.Text);
        bool isp8grPortOpen = ComToP8GR.SerialPortP8GR?.IsOpen ?? false;
        var sendType = GetSelectedSendType();
        // Despite its name, this lists the types whose message text must not be blank.
        bool isRecRequired = sendType is SendMessage.SendType.StandardSDS or SendMessage.SendType.FlashSDS or SendMessage.SendType.mSDS or SendMessage.SendType.CallOut or SendMessage.SendType.BrivoZaAlarm or SendMessage.SendType.FireboardAlarm or SendMessage.SendType.DIVERAAlarm or SendMessage.SendType.DIVERAMessage or SendMessage.SendType.TelegramMessage;
        bool isOnlyIssiRequired = RequiresReceiver(sendType);

        GrReceiver.IsEnabled = !IsWebService(sendType);
        GroupRecipients.IsEnabled = !IsWebService(sendType);
        GrGssiPanel.IsEnabled = sendType == SendMessage.SendType.CallOut ||
                               sendType == SendMessage.SendType.BrivoZaAlarm;
        string receiverAction = sendType == SendMessage.SendType.Action ? Properties.Resources.AdditionalCheckAction : Properties.Resources.Receiver;
        GrReceiver.Header = $"{receiverAction}: {ListSelectedReceivers.Items.Count}/";

        bool enableButton;
        if (sendType == SendMessage.SendType.FireboardAlarm)
        {
            enableButton = Settings.UseFireboardAlarm
                           && !string.IsNullOrEmpty(Settings.FireboardAlarmAuthKey)
                           && hastext;
        }
        else if (sendType is SendMessage.SendType.Call or SendMessage.SendType.EmergencyEye or SendMessage.SendType.Action)
        {
            enableButton = hasIssis;
        }
        else if (sendType is SendMessage.SendType.DIVERAAlarm or SendMessage.SendType.DIVERAMessage or SendMessage.SendType.TelegramMessage)
        {
            // RequiresReceiver is false for all three of these types, so in practice only text is
            // required.
            enableButton = (!isOnlyIssiRequired || hasIssis) && hastext;
        }
        else if (sendType == SendMessage.SendType.BrivoZaAlarm)
        {
            enableButton = BrivoZaAlarming.IsConfigured && hasIssis && hastext;
        }
        else
        {
            // Sending goes through the server only when both the server-client feature and client
            // mode are on; otherwise the local P8GR serial port must be open.
            bool sendOverServer = Settings.UseServerClient && Settings.Client;
            bool canSend = sendOverServer ? (!isOnlyIssiRequired || hasIssis) : (isp8grPortOpen && hasIssis);
            enableButton = canSend && (!isRecRequired || hastext);
        }

        ButtonSend.IsEnabled = enableButton;
        BtnSendCopy.IsEnabled = enableButton;
        // Remaining characters against the mode's limit; for example, with a limit of 160 and 40
        // characters typed, the counter shows 120.
        TxbSendCounter.Text = (SendMessage.SDSLength - TextMessage.Text.Length).ToString();
    }

    /// <summary>
    /// An unknown type returns at once and leaves every control and the send state untouched.
    /// </summary>
    void ApplyModeConfig(SendMessage.SendType type)
    {
        if (!_modeConfigs.TryGetValue(type, out var config)) return;

        TextMessage.IsEnabled = config.SendText;
        ListPresets.IsEnabled = config.SendText;
        CheckBoxPriority.IsEnabled = config.Trigger;
        CheckBoxAck.IsEnabled = config.Confirm;
        CheckBoxSilent.IsEnabled = config.UserResp;
        TextMessage.MaxLength = config.MaxLen;
        // SDSLength is static and shared, so the counter in UpdateSendState and OnTextChanged
        // follows the limit of the mode set here.
        SendMessage.SDSLength = config.MaxLen;
        ButtonSend.Content = config.BtnText;

        bool isStatus    = type == SendMessage.SendType.Status;
        bool isAskAvail  = type == SendMessage.SendType.AskAvailability;
        bool isCallOut   = type == SendMessage.SendType.CallOut;
        bool isBrivoZa = type == SendMessage.SendType.BrivoZaAlarm;
        bool isAction    = type == SendMessage.SendType.Action;
        bool isRc        = type == SendMessage.SendType.RemoteControl;
        bool isPc        = type == SendMessage.SendType.PrivateCall;

        SetSelectionPanels(isPc);
        GrRC.Visibility = isRc ? Visibility.Visible : Visibility.Collapsed;
        UpdateRemoteStatus();
        if (isRc) UpdateVisibility();
        CheckBoxPriority.Visibility = isCallOut ? Visibility.Visible : Visibility.Collapsed;
        CheckBoxSilent.Visibility = isCallOut ? Visibility.Visible : Visibility.Collapsed;
        CheckBoxAck.Visibility = isCallOut ? Visibility.Collapsed : Visibility.Visible;
        ChkSendBrivoZa.Visibility = isCallOut ? Visibility.Visible : Visibility.Collapsed;
        ChkSendBrivoZa.IsEnabled = isCallOut;
        CmbStatus.IsEnabled = isStatus;
        CmbStatus.Visibility = isStatus ? Visibility.Visible : Visibility.Collapsed;
        // These modes send no free text, so the message box, its dock and the counter are hidden.
        bool hideMessage = isStatus || isRc || isPc || isAskAvail;
        TextMessage.Visibility = hideMessage ? Visibility.Collapsed : Visibility.Visible;
        DockMessage.Visibility = hideMessage ? Visibility.Collapsed : Visibility.Visible;
        TxbSendCounter.Visibility = hideMessage ? Visibility.Collapsed : Visibility.Visible;

        bool callOut = isCallOut;
        CmbCallOutCycle.IsEnabled = callOut;
        CmbCallOutCycle.Visibility = callOut ? Visibility.Visible : Visibility.Collapsed;
        BtnClearText.Visibility = callOut ? Visibility.Visible : Visibility.Collapsed;

        Visibility brivoZaHidden = isBrivoZa ? Visibility.Collapsed : Visibility.Visible;
        PanelSendOptions.Visibility = brivoZaHidden;
        PanelSendExtras.Visibility = brivoZaHidden;
        // The portal's priority is read for a BrivoZa alarm and for the one that follows a callout.
        CmbBrivoZaPriority.Visibility = isBrivoZa || isCallOut ? Visibility.Visible : Visibility.Collapsed;

        bool telegram = type == SendMessage.SendType.TelegramMessage && Settings.UseTelegram;
        ComboMsgType.Visibility = telegram
            ? Visibility.Visible : Visibility.Collapsed;
        BtnTelegram.Visibility = telegram
            ? Visibility.Visible : Visibility.Collapsed;
        bool sdsSelected = callOut || isBrivoZa;
        ListGssi.IsEnabled = sdsSelected;
        GrGssiPanel.Visibility = sdsSelected ? Visibility.Visible : Visibility.Collapsed;
        // A row height of 0 collapses the GSSI area for modes that cannot address groups.
        RowGssi.Height = sdsSelected ? new GridLength(160) : new GridLength(0);

        // When leaving call-out or BrivoZa mode, any GSSI entries already chosen are removed, with
        // a notice if there were any.
        if (!sdsSelected) RemoveSelectedGssi();

        // The list is titled differently in Action mode, so entries do not carry over when
        // entering or leaving Action. The list and both sets are cleared together to keep them
        // consistent.
        if (isAction)
        {
            ListSelectedReceivers.Items.Clear();
            _issis.Clear(); receiverSet.Clear();
            ListSearchResults.SelectedIndex = -1;
            ListGssi.SelectedIndex = -1;
        }
        else if (_lastSdsSendType == SendMessage.SendType.Action)
        {
            ListSelectedReceivers.Items.Clear();
            _issis.Clear(); receiverSet.Clear();
            ListSearchResults.SelectedIndex = -1;
            ListGssi.SelectedIndex = -1;
        }

        // Must be recorded after the comparison above, so the next mode switch can tell whether it
        // is leaving Action.
        _lastSdsSendType = type;
        RefreshList(searchText);
        UpdateSendState();
    }

    /// <summary>
    /// Rejects a null subscriber, an ISSI of 0 or below, and a second receiver in private call
    /// mode; the last case shows a notice.
    /// </summary>
    public void AddReceiver(Subscriber sub)
    {
        // Check if user input is valid -> if not, don't add
        if (sub == null) return;
        if (sub._Issi <= 0) return;
        var selectedSendType = GetSelectedSendType();
        if (selectedSendType == SendMessage.SendType.PrivateCall && ListSelectedReceivers.Items.Count >= 1)
        {
            DarkMessageBox.Show(Properties.Resources.OnlyOneRecipientAllowedPrivatCall,
            Properties.Resources.TitlePrivateCall, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
            return;
        }

        // Check if already in list
        if (!_issis.Add(sub._Issi)) return;
        // Add new item to listbox
        ListSelectedReceivers.Items.Add(new ReceiverItem
        {
            Name = sub.DisplayName,
            Issi = sub._Issi,
            Group = sub._group ?? ""
        });

        UpdateSendState();
    }

    /// <summary>
    /// Trims the input and returns the first subscriber whose display name or ISSI text matches it
    /// exactly. Blank input or no match returns null.
    /// </summary>
    static Subscriber? FindSubscriber(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var key = text.Trim();
        return Subscriber.SubscriberList.FirstOrDefault(s =>
            s.DisplayName == key ||
            s._Issi.ToString() == key);
    }

    /// <summary>
    /// Rebuilds three selectors on every show. The message type combo always gets five fixed
    /// entries with the first one selected. The status combo selects its first entry only when
    /// statuses exist, so an empty status list leaves it with no selection.
    /// </summary>
    void PopulateSelectors()
    {
        ComboMsgType.Items.Clear();
        ComboMsgType.Items.Add(Properties.Resources.GsiText);
        ComboMsgType.Items.Add(Properties.Resources.GsssiOptionAll);
        ComboMsgType.Items.Add(Properties.Resources.All);
        ComboMsgType.Items.Add(Properties.Resources.PoliceGroup);
        ComboMsgType.Items.Add(Properties.Resources.FWGroup);
        ComboMsgType.SelectedIndex = 0;

        CmbStatus.Items.Clear();
        foreach (var status in Status.StatusList) CmbStatus.Items.Add(status._statusName);
        if (CmbStatus.Items.Count > 0) CmbStatus.SelectedIndex = 0;

        ListGssi.Items.Clear();
        foreach (var now in Gssi.GssiList) ListGssi.Items.Add(now._NameGSSI);
    }

    /// <summary>
    /// Reads the preset file as UTF-8, turns CRLF into CR and splits on CR, dropping empty entries;
    /// for example "A\r\nB\r\n\r\nC" gives A, B and C. Any bare LF left inside an entry becomes
    /// Environment.NewLine, so a file that uses only LF line ends gives one multi-line preset. A
    /// missing file leaves the list empty.
    /// </summary>
    void LoadTextItems()
    {
        // Only Update Call Out List if File exists
        ListPresets.Items.Clear();
        if (!File.Exists(CallOut.CallOutTextePath)) return;

        // Update with data from File
        var text = File.ReadAllText(CallOut.CallOutTextePath, System.Text.Encoding.UTF8);
        var result = text.Replace("\r\n", "\r");
        var split = result.Split(["\r"], StringSplitOptions.RemoveEmptyEntries);
        foreach (string itm in split)
        {
            ListPresets.Items.Add(itm.Replace("\n", Environment.NewLine).TrimEnd('\n'));
        }
    }

    /// <summary>
    /// Runs only in server-client client mode, and at most once per window instance. All results of
    /// TryValidate are discarded, and the flag is set whatever the outcome, so the check is not
    /// repeated.
    /// </summary>
    void ValidateLicense()
    {
        if (!Settings.UseServerClient || !Settings.Client) return;
        if (_licenseCheked) return;
        NetworkLicenseHelper.TryValidate(Settings.LicenseNetwork, out _, out _, out _, out _, out _, out _);
        _licenseCheked = true;
    }

    void ClearText(object sender, RoutedEventArgs e) => TextMessage.Clear();

    /// <summary>
    /// Clears the send and receive log collections, not the selected receivers.
    /// </summary>
    void ClearReceivers(object sender, RoutedEventArgs e)
    {
        SendItems.Clear();
        ReceiveItems.Clear();
    }

    public void SetLicenseColor(System.Drawing.Color color)
    {
        BrdLicense.Background = Functions.ToBrush(color);
    }

    /// <summary>
    /// TMO and DMO are highlighted as alternatives: the active button turns lime and the other
    /// grey.
    /// </summary>
    public void SetTmoActive()
    {
        BtnTMO!.Background = Brushes.Lime;
        BtnDMO!.Background = Brushes.LightGray;
    }

    public void SetDmoActive()
    {
        BtnDMO!.Background = Brushes.Lime;
        BtnTMO!.Background = Brushes.LightGray;
    }


    /// <summary>
    /// UpdateSendState recomputes the same counter, so both always show the same value.
    /// </summary>
    void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        TxbSendCounter.Text = (SendMessage.SDSLength - TextMessage.Text.Length).ToString();
        UpdateSendState();
    }

    /// <summary>
    /// Takes a snapshot with ToList because removing items from Items while enumerating it would
    /// throw.
    /// </summary>
    void RemoveSelectedGssi()
    {
        var petzung = ListSelectedReceivers.Items.OfType<GssiItem>().ToList();
        foreach (var gssiItem in petzung)
        {
            ListSelectedReceivers.Items.Remove(gssiItem);
            // The removal key is the (GSSI, sub) tuple, with a null sub mapped to "", which must
            // match how the entry was added to receiverSet.
            receiverSet.Remove(ValueTuple.Create(gssiItem.Gssi, (gssiItem.Sub ?? "")));
        }
        // The notice is shown only when at least one GSSI entry was actually removed.
        if (petzung.Count > 0)
        {
            DarkMessageBox.Show(
                  Properties.Resources.ReceiverRemoved,
                  Properties.Resources.Clear, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
        }
    }

    /// <summary>
    /// Locks receiver and text input while a send runs; EnableSendControls releases them again.
    /// </summary>
    void DisableSendControls()
    {
        ListSelectedReceivers.IsEnabled = false;
        ListSearchResults.IsEnabled = false;
        ListGssi.IsEnabled = false;
        TextMessage.IsEnabled = false;
        ListPresets.IsEnabled = false;
    }

    /// <summary>
    /// Enables all five controls without regard to the current mode's configuration, clears their
    /// selections and then recomputes the send state.
    /// </summary>
    void EnableSendControls()
    {
        ListSelectedReceivers.IsEnabled = true;
        ListSearchResults.IsEnabled = true;
        ListGssi.IsEnabled = true;
        ListSelectedReceivers.SelectedIndex = -1;
        ListSearchResults.SelectedIndex = -1;
        ListGssi.SelectedIndex = -1;
        TextMessage.IsEnabled = true;
        ListPresets.IsEnabled = true;
        // The list and both sets are cleared together so that later duplicate checks match the
        // empty list.
        if (Settings.RemoveReceiverAfterSend)
        {
            ListSelectedReceivers.Items.Clear();
            _issis.Clear();
            receiverSet.Clear();
        }
        if (Settings.RemoveTextAfterSend) TextMessage.Clear();
        UpdateSendState();
    }
}
