/*
 * Code-behind of the WPF send window: the user picks a send mode, builds a receiver list from
 * subscriber or alarm-action search results and from GSSI groups, writes text with the help of
 * presets, and chooses a radio device. The receiver list and its two duplicate-guard sets are
 * changed together on every add, remove and clear, so that each ISSI and each (GSSI, sub-address)
 * pair appears only once. Each activation rebuilds the radio device choice and refreshes the
 * license, service, pre-plan and send state. Closing keeps the instance and only hides it. Helpers
 * map Telegram message types to and from their display texts and turn the chosen remote-control
 * mode into a target string.
 */
namespace Alarmmonitor.Form;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alarmmonitor.Class;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using Localization;


public partial class FrmSend
{
    /// <summary>
    /// Delivery log entries. The constructor binds this list to LbDelivery and re-runs the list's
    /// visibility update on every change.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SendLogEntry> SendItems { get; } = new();
    /// <summary>
    /// Delivery results. These are bound to LbDeliveryResult and handled in the same way as
    /// SendItems.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SendLogEntry> ReceiveItems { get; } = new();

    // Duplicate guards of the receiver list: ISSIs of subscribers, (GSSI, sub-address) of groups.
    // The code reaches the ISSI set under several names.
    private readonly HashSet<int> receiverIssiSet = new();
    /// <summary>
    /// Keyed by GSSI and sub-address. A null sub-address is stored as table string 20 both when
    /// adding and when removing, so the two keys match.
    /// </summary>
    private readonly HashSet<(int, string)> receiverSet = new();
    private HashSet<int> _issis => receiverIssiSet;
    private HashSet<int> _issiById => receiverIssiSet;

    /// <summary>
    /// isFiltering is true while RefreshList rebuilds the search results, so the selection handler
    /// ignores the changes that the rebuild raises.
    /// </summary>
    private bool isFiltering, _sendCheckboxHandlerAttached, _licenseCheked;
    /// <summary>
    /// _ctxIdentifier and _ctxBody hold the identifier and the text of the right-clicked entry, and
    /// the context-menu actions below read them.
    /// </summary>
    private string? searchText, selectedGroupName, _ctxIdentifier, _ctxBody;
    /// <summary>
    /// Entries of the folder chosen in CmbRcGroup. BuildSendTarget appends their GSSIs in group
    /// mode.
    /// </summary>
    private List<RadioGroupEntry> selectedGroupEntries = new();
    private SendMessage.SendType _lastSdsSendType;
    private readonly Dictionary<SendMessage.SendType, ModeConfig> _modeConfigs;

    // Other names the code uses for controls of the view.
    private ComboBox CmbSeverity => CmbCallOutCycle;
    private ComboBox ComboMessage => CmbCallOutCycle;
    private ComboBox listboxFilter => CmbBrivoZaPriority;
    private RadioButton rbRemoteControl => RadioRemoteControl;
    private RadioButton RdbMonitor => D_BtnStandardSDS;
    private RadioButton RdbMonitorEmpf => RadioMsds;
    private RadioButton RdbDisplay => RadioBrivoZa;
    private RadioButton RdbLaufkarte => RadioRemoteControl;
    private RadioButton RdbAlarm24 => RadioPrivateCall;
    private RadioButton RdbTelegram => RadioTelegram;
    private RadioButton RdbFlorix => RadioAgt;
    private RadioButton RdbTelAlarmCall => RadioCall;
    private RadioButton RdbEAIKTokenEmail => RadioEmergencyEye;

    private enum ReceiverTab { Blacklist }

    public FrmSend()
    {
        // These nine send types count as text modes and set the first flag of their ModeConfig.
        var textModes = new[] { SendMessage.SendType.StandardSDS, SendMessage.SendType.FlashSDS, SendMessage.SendType.mSDS, SendMessage.SendType.CallOut, SendMessage.SendType.BrivoZaAlarm, SendMessage.SendType.FireboardAlarm, SendMessage.SendType.DIVERAAlarm, SendMessage.SendType.DIVERAMessage, SendMessage.SendType.TelegramMessage };
        // Every SendType except Null gets one config. Its arguments are the text-mode flag, the
        // CallOut flag (passed twice), a flag for the three SDS types, the type's SDS length, and
        // the button caption. CallOut and Action take captions from the string table, and every
        // other type uses "Senden".
        _modeConfigs = Enum.GetValues<SendMessage.SendType>().Where(t => t != SendMessage.SendType.Null).ToDictionary(t => t, t => new ModeConfig(
            textModes.Contains(t), t == SendMessage.SendType.CallOut,
            t is SendMessage.SendType.StandardSDS or SendMessage.SendType.FlashSDS or SendMessage.SendType.mSDS,
            t == SendMessage.SendType.CallOut, SendMessage.GetSDSLength(t),
            t == SendMessage.SendType.CallOut ? StringTable.GetCachedString251() : t == SendMessage.SendType.Action ? StringTable.GetCachedString288() : "Senden"));

        // InitializeComponent must run first, because every following line uses controls that it
        // creates.
        InitializeComponent();
        CmbCallOutCycle.ItemsSource = Alarmmonitor.Class.Alarm.Severity.All;
        LbDelivery.ItemsSource = SendItems;
        LbDeliveryResult.ItemsSource = ReceiveItems;
        SendItems.CollectionChanged += UpdateSendItemsVisibility;
        ReceiveItems.CollectionChanged += UpdateReceiveItemsVisibility;
        ApplyTooltips();
        BuildContextMenus();
        LoadSendPosition();
        UpdatePrePlanButtons();
        Activated += (_, _) => FrmSend_Activated();
        // The window is one instance for the whole run (FormMonitor.FrmSend): closing only hides it.
        Closing += (_, e) =>
        {
            // Cancelling comes before Hide because a closed WPF window cannot be shown again. The
            // layout, position and size are saved on every close.
            e.Cancel = true;
            SaveLayout();
            Settings.LocationSend = WindowPlacement.FormatPair(Left, Top);
            Settings.SizeSend = WindowPlacement.FormatPair(Width, Height);
            Settings.SaveXML();
            Hide();
        };
    }

    private void FrmSend_Activated()
    {
        // The key of the current device is remembered before the options are replaced. This lets
        // the same device stay selected when it still exists. Otherwise the first option is
        // selected, or nothing when the list is empty.
        string? key = (CmbRadioDevice.SelectedItem as RadioDeviceOption)?.Key;
        CmbRadioDevice.ItemsSource = RadioDeviceResolver.GetOptions();
        CmbRadioDevice.SelectedItem = CmbRadioDevice.Items.OfType<RadioDeviceOption>().FirstOrDefault(o => o.Key == key) ?? CmbRadioDevice.Items.OfType<RadioDeviceOption>().FirstOrDefault();
        // The remaining refreshes run on every activation, and UpdateSendState runs last, after
        // the other refreshes.
        ValidateLicense();
        UpdateServiceVisibility();
        UpdatePrePlanButtons();
        ReloadFromInput();
        UpdateSendState();
    }

    private IRadioDevice? GetSelectedRadioDevice() => RadioDeviceResolver.Resolve((CmbRadioDevice.SelectedItem as RadioDeviceOption)?.Key);

    /// <summary>
    /// Finds the serial connection whose Id equals the key of the selected option. The result is
    /// null when no option is selected or no connection matches.
    /// </summary>
    private ComToMotorola? GetSelectedMotorola() =>
        FormMonitor.ComToMotorolaList.FirstOrDefault(m => m.Id == (CmbRadioDevice.SelectedItem as RadioDeviceOption)?.Key);
    private ComToMotorola? GetRemoteControlComPort() => GetSelectedMotorola();

    // The send paths under the names their callers use.
    private System.Threading.Tasks.Task SaveAsync() => Send();
    private System.Threading.Tasks.Task SendMessageAsync() => HandleSendContentAsync();
    private System.Threading.Tasks.Task ReloadAsync() => StartRemotePrivateCallAsync();
    public System.Threading.Tasks.Task<bool> Call(string number) => CallNumberAsync(number);
    public void UpdateGUISchedule() => UpdatePrePlanButtons();

    /// <summary>A private call takes no text, so the preset texts are hidden in that mode.</summary>
    private void SetSelectionPanels(bool privateCall) =>
        ListPresets.Visibility = privateCall ? Visibility.Collapsed : Visibility.Visible;

    // The groups (folders of the radio's group list) offered for a remote-control group switch.
    private void OnRcGroupDropDown(object? sender, EventArgs e)
    {
        // Without a resolved radio the list is set to null. Otherwise it holds each folder of that
        // radio's groups once.
        string? radioKey = GetRemoteControlComPort()?.Id;
        CmbRcGroup.ItemsSource = radioKey == null ? null : RadioGroupStore.GetGroups(radioKey).Select(g => g.Folder).Distinct().ToList();
    }

    private void OnRcGroupSelected(object sender, SelectionChangedEventArgs e)
    {
        selectedGroupName = CmbRcGroup.SelectedItem as string;
        string? radioKey = GetRemoteControlComPort()?.Id;
        // The group entries are re-read on every selection. An empty list means no radio or no
        // group is chosen.
        selectedGroupEntries = radioKey == null || selectedGroupName == null ? new() : RadioGroupStore.GetGroups(radioKey).Where(g => g.Folder == selectedGroupName).ToList();
    }

    // -- Context menu of the search, GSSI and message lists (acts on the right-clicked entry) --

    private void RemoveReceiver() => OnRemoveReceiverClicked(this, new RoutedEventArgs());

    /// <summary>Adds the subscriber of the clicked entry to the receivers.</summary>
    private void MoveReceivers(ReceiverTab tab)
    {
        // An identifier that parses as an integer is looked up as an ISSI. Any other identifier,
        // including a null one, which is passed as "", is looked up by name. Nothing is added when
        // no subscriber is found.
        Subscriber? sub = ParseNullableInt(_ctxIdentifier) is int issi ? Subscriber.GetSubscriberFromIssi(issi) : FindSubscriber(_ctxIdentifier ?? "");
        if (sub != null) AddReceiver(sub);
    }

    /// <summary>Copies the text (0) or the identifier of the clicked entry to the clipboard.</summary>
    private void SendLageinfo(int part) => Clipboard.SetText((part == 0 ? _ctxBody : _ctxIdentifier) ?? "");

    /// <summary>Calls the number of the clicked entry, or the subscriber it names.</summary>
    private void LaunchTruppEinsatzkarte()
    {
        // When the extracted number equals SendText.msgUnknown, the raw identifier is dialed
        // instead. The call task is started and not awaited.
        string number = ExtractPhoneNumber(_ctxIdentifier);
        _ = CallNumberAsync(number != SendText.msgUnknown ? number : _ctxIdentifier ?? "");
    }


    private void FindSubscriber(object sender, SelectionChangedEventArgs e)
    {
        if (isFiltering) return;
        // Setting SelectedIndex to -1 at the end raises this handler again, and this check makes
        // that second call return at once.
        if (ListSearchResults.SelectedIndex < 0) return;

        string? text = ListSearchResults.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(text)) return;

        // In Action mode, add the selected action instead of a subscriber
        if (GetSelectedSendType() == SendMessage.SendType.Action)
        {
            var actionName = AlarmAction.ActionList.FirstOrDefault(n => n._Name == text);
            if (actionName != null)
            {
                // Actions are compared by name, so the same action is listed at most once. They
                // are not entered in either guard set.
                bool alreadyExists = ListSelectedReceivers.Items
                    .OfType<AlarmAction>()
                    .Any(a => a._Name == actionName._Name);
                if (!alreadyExists)
                    ListSelectedReceivers.Items.Add(actionName);
            }
        }
        else
        {
            // If the text is "group: name" (combined view), only the name part is looked up.
            Subscriber? found;
            if (Settings.ShowMonitorGroupInList)
            {
                // In the combined view the entry text is group, separator, name. The lookup uses
                // the trimmed text starting two characters after the separator's position. If the
                // separator is missing, the whole text is used.
                int sep = text.IndexOf(StringTable.GetCachedString287());
                string subscriberName = sep >= 0 ? text.Substring(sep + 2).Trim() : text;
                found = FindSubscriber(subscriberName);
            }
            else
            {
                found = FindSubscriber(text);
            }

            if (found != null) AddReceiver(found);
        }

        ListSearchResults.SelectedIndex = -1;
        UpdateSendState();
    }

    private void OnGssiSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ListGssi.SelectedIndex < 0) return;

        // Groups can only be receivers in CallOut mode. In any other mode the click is undone and
        // nothing is added.
        if (GetSelectedSendType() != SendMessage.SendType.CallOut)
        {
            ListGssi.SelectedIndex = -1;
            return;
        }

        string? gssiDescription = ListGssi.SelectedItem?.ToString();

        // The group is found by comparing its ToString with the text of the list entry. A text
        // that matches no group adds nothing.
        Gssi? gssi = Gssi.GssiList.FirstOrDefault(g => g.ToString() == gssiDescription);
        if (gssi != null)
        {
            var tuple = (gssi._GSSI, gssi._SubAdresse ?? StringTable.GetCachedString20());
            // HashSet.Add returns false for a pair already present, so the same GSSI with the same
            // sub-address is listed once. The same GSSI with a different sub-address is still
            // added.
            if (receiverSet.Add(tuple))
            {
                ListSelectedReceivers.Items.Add(new GssiItem
                {
                    Name = gssi._NameGSSI,
                    Gssi = gssi._GSSI,
                    Sub = gssi._SubAdresse ?? StringTable.GetCachedString20()
                });
            }
        }

        ListGssi.SelectedIndex = -1;
        UpdateSendState();
    }

    private void OnModeRefresh(object sender, SelectionChangedEventArgs e)
    {
        UpdateSendState();
    }

    private void OnCallOutModeChecked(object sender, SelectionChangedEventArgs e)
    {
        // Switching to call out
        TextMessage.IsEnabled = true;
        ListPresets.IsEnabled = true;

        RadioSds.IsChecked = true;
        RadioStatusAlarm.IsChecked = false;
        RadioPegel.IsChecked = false;
        RadioRequest.IsChecked = false;
        CheckBoxSilent.IsEnabled = true;
        CheckBoxPriority.IsEnabled = true;
        CheckBoxAck.IsEnabled = false;

        ButtonSend.Content = StringTable.GetCachedString251();
        // The text box limit and the shared SendMessage.SDSLength are both set to the CallOut
        // length. OnPresetSelected reads SDSLength to decide how much preset text still fits.
        TextMessage.MaxLength = SendMessage.GetSDSLength(SendMessage.SendType.CallOut);
        SendMessage.SDSLength = SendMessage.GetSDSLength(SendMessage.SendType.CallOut);

        RadioAction.IsChecked = false;
        RadioStatusTelegram.IsChecked = false;
        rbRemoteControl.IsChecked = false;

        UpdateSendState();
    }

    private void OnActionModeChecked(object sender, SelectionChangedEventArgs e)
    {
        // Actions carry no text, so the text box and the presets are disabled and the Send button
        // gets the action caption.
        TextMessage.IsEnabled = false;
        ListPresets.IsEnabled = false;

        RadioSds.IsChecked = false;
        RadioStatusAlarm.IsChecked = false;
        RadioPegel.IsChecked = false;
        RadioRequest.IsChecked = false;
        CheckBoxSilent.IsEnabled = false;
        CheckBoxAck.IsEnabled = false;

        RadioCallOut.IsChecked = false;
        RadioAction.IsChecked = true;
        RadioStatusTelegram.IsChecked = false;
        rbRemoteControl.IsChecked = false;

        ButtonSend.Content = StringTable.GetCachedString288();

        UpdateSendState();
    }

    private void OnRemoveReceiverClicked(object sender, RoutedEventArgs e)
    {
        // The key is dropped from its guard set before the item leaves the list, so the same
        // receiver can be added again later. The sub-address gets the same null substitution as in
        // OnGssiSelected so that the key matches.
        if (ListSelectedReceivers.SelectedItem is ReceiverItem r)
            receiverIssiSet.Remove(r.Issi);

        if (ListSelectedReceivers.SelectedItem is GssiItem g)
            receiverSet.Remove((g.Gssi, g.Sub ?? StringTable.GetCachedString20()));

        if (ListSelectedReceivers.SelectedItem != null)
            ListSelectedReceivers.Items.Remove(ListSelectedReceivers.SelectedItem);

        UpdateSendState();
    }

    private void OnClearAllClicked(object sender, RoutedEventArgs e)
    {
        // The list and both guard sets are cleared together so they stay in step.
        ListSelectedReceivers.Items.Clear();
        receiverIssiSet.Clear();
        receiverSet.Clear();
        ListSearchResults.SelectedIndex = -1;
        ListGssi.SelectedIndex = -1;
        UpdateSendState();
    }

    private void OnStatusChanged(object sender, RoutedEventArgs e)
    {
        UpdateVisibility();
    }

    private void UpdateRemoteStatus()
    {
        // The panel is shown only in RemoteControl mode. In any other mode the method stops after
        // hiding it.
        PanelRemoteControl.Visibility = GetSelectedSendType() == SendMessage.SendType.RemoteControl
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (PanelRemoteControl.Visibility != Visibility.Visible) return;

        ComToMotorola? comPort = GetRemoteControlComPort();
        if (comPort == null)
        {
            RemoteStatusLed.Fill = Brushes.LimeGreen;
            RemoteStatusText.Text = StringTable.GetCachedString289();
            System.Windows.Controls.ToolTipService.SetToolTip(PanelRemoteControl, StringTable.GetCachedString290());
        }
        else
        {
            // The position in ComToMotorolaList is the index that RemoteControl uses for the lock
            // and PIN lookups.
            int index = FormMonitor.ComToMotorolaList.IndexOf(comPort);
            bool locked = RemoteControl.IsLocked(index);
            bool pinValid = RemoteControl.IsValidPin(RemoteControl.GetPin(index));
            // The lock is checked before the PIN, so a locked radio shows the locked status even
            // when its PIN is also invalid.
            if (locked)
            {
                RemoteStatusLed.Fill = Brushes.Red;
                RemoteStatusText.Text = StringTable.GetCachedString291();
                System.Windows.Controls.ToolTipService.SetToolTip(PanelRemoteControl, StringTable.GetCachedString292());
            }
            else if (!pinValid)
            {
                RemoteStatusLed.Fill = Brushes.Red;
                RemoteStatusText.Text = StringTable.GetCachedString293();
                System.Windows.Controls.ToolTipService.SetToolTip(PanelRemoteControl, StringTable.GetCachedString294());
            }
            else
            {
                RemoteStatusLed.Fill = Brushes.LimeGreen;
                RemoteStatusText.Text = StringTable.GetCachedString289();
                System.Windows.Controls.ToolTipService.SetToolTip(PanelRemoteControl, StringTable.GetCachedString295());
            }
        }
    }

    private void UpdateVisibility()
    {
        UpdateRemoteStatus();
        PanelGroupOptions.Visibility = RadioModeGroup.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
        PanelAlarmOptions.Visibility = RadioModeAlarm.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
    }

    private string? BuildSendTarget()
    {
        // The mode buttons are checked in a fixed order and the first checked one decides. The
        // result is null when no mode is checked, or in group mode when no group is chosen.
        if (RadioModeNone.IsChecked.GetValueOrDefault())
            return StringTable.GetCachedString297();

        if (RadioModeGroup.IsChecked.GetValueOrDefault())
        {
            if (string.IsNullOrWhiteSpace(selectedGroupName)) return null;

            var builder = new StringBuilder(StringTable.GetCachedString298() + selectedGroupName);
            // Only the first 20 entries are used. For a folder with 25 groups, the string holds
            // the folder name and 20 GSSIs, each preceded by table string 299.
            foreach (RadioGroupEntry entry in selectedGroupEntries.Take(20))
                builder.Append(StringTable.GetCachedString299()).Append(entry.Gssi);
            return builder.ToString();
        }

        if (RadioModeFixed.IsChecked.GetValueOrDefault())
            return StringTable.GetCachedString300();

        if (RadioModeAlarm.IsChecked.GetValueOrDefault())
            return RadioAlarmAck.IsChecked.GetValueOrDefault() ? StringTable.GetCachedString302() : StringTable.GetCachedString301();

        if (RadioModeOther.IsChecked.GetValueOrDefault())
            return StringTable.GetCachedString303();

        return null;
    }

    // -- Helpers ---------------------------------------------------------------------------

    private static string GetActionTitle(string name)
    {
        // Prefixes are compared case-insensitively in this order, and the first match decides. One
        // prefix is split further by a suffix check, which uses the default culture-sensitive
        // comparison and is case-sensitive. A name that matches no prefix gets table string 315.
        if (name.StartsWith(StringTable.GetCachedString297(), StringComparison.OrdinalIgnoreCase)) return StringTable.GetCachedString304();
        if (name.StartsWith(StringTable.GetCachedString305(), StringComparison.OrdinalIgnoreCase)) return StringTable.GetCachedString306();
        if (name.StartsWith(StringTable.GetCachedString307(), StringComparison.OrdinalIgnoreCase)) return StringTable.GetCachedString308();
        if (name.StartsWith(StringTable.GetCachedString309(), StringComparison.OrdinalIgnoreCase)) return name.EndsWith(StringTable.GetCachedString310()) ? StringTable.GetCachedString312() : StringTable.GetCachedString311();
        if (name.StartsWith(StringTable.GetCachedString313(), StringComparison.OrdinalIgnoreCase)) return StringTable.GetCachedString314();
        return StringTable.GetCachedString315();
    }

    private static string ResolveDisplayName(string? callGroup)
    {
        // A null or blank group is returned unchanged without a lookup.
        if (string.IsNullOrWhiteSpace(callGroup)) return callGroup!;
        return RadioGroupStore.ResolveDisplayName(callGroup);
    }

    private List<(string Id, string Name, bool IsGssi)> CollectRecipients()
    {
        var result = new List<(string, string, bool)>();
        // Subscriber rows, group rows and bare Subscriber objects become (id, name, is-group)
        // triples. Other items, such as the alarm actions added in Action mode, match no case and
        // are left out.
        foreach (var item in ListSelectedReceivers.Items)
        {
            switch (item)
            {
                case ReceiverItem r:
                    result.Add((r.Issi.ToString(), r.Name, false));
                    break;
                case GssiItem g:
                    result.Add((g.Gssi.ToString(), g.Name, true));
                    break;
                case Subscriber s:
                    result.Add((s._Issi.ToString(), s.DisplayName, false));
                    break;
            }
        }
        return result;
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        searchText = TextSearch.Text;
        RefreshList(TextSearch.Text);
    }

    private void RefreshList(string? text)
    {
        SendMessage.SendType type = GetSelectedSendType();
        string search = (text ?? string.Empty).Trim();
        string normalizedSearch = NormalizeSearch(search);

        isFiltering = true;
        // Clearing and refilling the list raises selection events. isFiltering stays true until
        // the end so that FindSubscriber ignores them.
        ListSearchResults.Items.Clear();

        if (type == SendMessage.SendType.Action)
        {
            IEnumerable<AlarmAction> actions = AlarmAction.ActionList.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(normalizedSearch))
                actions = actions.Where(a => NormalizeSearch(a._Name).Contains(normalizedSearch));

            foreach (AlarmAction action in actions.OrderBy(a => a._Name, StringComparer.OrdinalIgnoreCase))
                ListSearchResults.Items.Add(action._Name);

            // actions is a deferred query, so Count() evaluates the filter again. The header
            // therefore shows the number of matches after filtering.
            GroupRecipients.Header = $"{StringTable.GetCachedString316()}{actions.Count()}{StringTable.GetCachedString126()}";
        }
        else
        {
            IEnumerable<Subscriber> subscribers = Subscriber.SubscriberList.Where(s => s != null);
            // total counts every non-null subscriber before filtering, so the header reads as
            // matches out of all subscribers.
            int total = subscribers.Count();
            if (!string.IsNullOrWhiteSpace(normalizedSearch))
                subscribers = subscribers.Where(s => NormalizeSearch(s.DisplayName).Contains(normalizedSearch)
                                                     || s._Issi.ToString().Contains(search));

            // Results are sorted by monitor group and then by display name, both ignoring case.
            foreach (Subscriber subscriber in subscribers
                         .OrderBy(s => s._group, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                if (Settings.ShowMonitorGroupInList)
                    ListSearchResults.Items.Add(StringTable.GetCachedString317() + subscriber._group + StringTable.GetCachedString287() + subscriber.DisplayName);
                else
                    ListSearchResults.Items.Add(subscriber.DisplayName);
            }

            GroupRecipients.Header = $"{StringTable.GetCachedString318()}{subscribers.Count()}{StringTable.GetCachedString160()}{total}{StringTable.GetCachedString126()}";
        }

        ListSearchResults.SelectedIndex = -1;
        isFiltering = false;
    }

    /// <summary>
    /// Makes search matching ignore accents and case. Example: "Müller" decomposes to "Mu" plus a
    /// combining diaeresis plus "ller", the non-spacing mark is dropped, and the result is
    /// "muller". Null or blank input gives "".
    /// </summary>
    private static string NormalizeSearch(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        string decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        }
        return builder.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    private void OnPresetSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ListPresets.SelectedIndex < 0) return;

        string preset = ListPresets.SelectedItem?.ToString() ?? StringTable.GetCachedString20();
        // Every occurrence of one table string is removed and every occurrence of another becomes
        // a line break, so the inserted length is known only after these replacements and before
        // the remaining-space check below. Split (unlike Replace) takes an empty table string and
        // leaves the preset as it is.
        preset = string.Join(Environment.NewLine, string.Concat(preset.Split(StringTable.GetCachedString93()))
                       .Split(StringTable.GetCachedString95()));

        // Presets are appended only while space is left, and a preset that is too long is cut to
        // fit. With a limit of 140 and 130 characters already typed, only the first 10 characters
        // of the preset are appended. With no space left, the selection is cleared and nothing is
        // appended.
        int remaining = SendMessage.SDSLength - TextMessage.Text.Length;
        if (remaining <= 0)
        {
            ListPresets.SelectedIndex = -1;
            return;
        }

        if (preset.Length > remaining) preset = preset.Substring(0, remaining);
        TextMessage.AppendText(preset);
        TextMessage.Focus();
        // After appending, the caret is moved to the end so that typing continues after the
        // inserted preset.
        TextMessage.CaretIndex = TextMessage.Text.Length;
        // Clearing the selection lets the same preset be chosen again. The resulting second event
        // returns early at the index check.
        ListPresets.SelectedIndex = -1;
    }

    private SendMsgToTelegram.MsgType GetMsgType()
    {
        // Compares the combo text with the same table strings that GetTelegramMsgTypeText returns,
        // so the two methods map in both directions. No selection or an unknown text gives Alarm.
        string? selected = ComboMsgType.SelectedItem?.ToString();
        if (selected == StringTable.GetCachedString276()) return SendMsgToTelegram.MsgType.Alarm;
        if (selected == StringTable.GetCachedString184()) return SendMsgToTelegram.MsgType.Request;
        if (selected == StringTable.GetCachedString277()) return SendMsgToTelegram.MsgType.Action;
        if (selected == StringTable.GetCachedString278()) return SendMsgToTelegram.MsgType.Status;
        if (selected == StringTable.GetCachedString279()) return SendMsgToTelegram.MsgType.PegelWeather;
        return SendMsgToTelegram.MsgType.Alarm;
    }

    public static string GetTelegramMsgTypeText(SendMsgToTelegram.MsgType type)
    {
        switch (type)
        {
            case SendMsgToTelegram.MsgType.Alarm:
                return StringTable.GetCachedString276();
            case SendMsgToTelegram.MsgType.Request:
                return StringTable.GetCachedString184();
            case SendMsgToTelegram.MsgType.Action:
                return StringTable.GetCachedString277();
            case SendMsgToTelegram.MsgType.Status:
                return StringTable.GetCachedString278();
            case SendMsgToTelegram.MsgType.PegelWeather:
                return StringTable.GetCachedString279();
            default:
                // Types without a table string are shown by their enum name.
                return type.ToString();
        }
    }
}
