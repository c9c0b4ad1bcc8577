/*
 * Turns the send form's current settings into a scheduled send and manages the counter button for
 * scheduled sends. It also sets tooltips, shows send modes only when their service is configured,
 * and builds context menus and mouse handlers for the receiver and log lists. OnSendClick2 reads
 * the receivers, text and checkboxes into a PreplannedSend, adds it to the shared
 * PreplannedSend.All list and saves it. It then calls UpdatePrePlanButtons, which redraws the
 * counter button and any open list window from that same list. The right-click preview handler
 * stores the clicked entry's identifier and text in _ctxIdentifier and _ctxBody.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form.Alarm;
using Alarmmonitor.Form.Styles;
using System.Collections.Specialized;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Alarmmonitor.Form;

public partial class FrmSend : Window
{
    // ---- PrePlan ----
    private void OnSendClick2(object _, RoutedEventArgs __)
    {
        var dlg = new Alarm.FormPreplanning(false);
        // A cancelled dialog, or DateTime.MinValue meaning no time was picked, leaves the list
        // unchanged.
        if (dlg.ShowDialog() != true || dlg.Preplanning == DateTime.MinValue) return;
        var when = dlg.Preplanning;
        var delta = when - DateTime.Now;
        // Asks for confirmation only when the chosen time is between one minute ago and two
        // minutes ahead; for example a time 90 seconds ahead gives delta 1.5 and triggers the
        // question, while times further in the past skip this check.
        if (delta.TotalMinutes <= 2 && delta.TotalMinutes >= -1)
        {
            var confirm = DarkMessageBox.Show(
                $"Die Vorplanung sollte erst zukünftig stattfinden.\nDie Vorplanung sollte um {when:dd.MM.yyyy HH:mm}Uhr versendet werden.\nDie Versendung in 1 Minute geplant.\nIst das so gewollt?",
                "Info", DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Question, this);
            if (confirm != DarkMessageBoxResult.Yes) return;
        }

        // Copies the checkbox states and the severity combo index as they are at the moment of the
        // click.
        var entry = new PreplannedSend
        {
            ScheduledTime   = when,
            Type            = GetSelectedSendType(),
            Text            = TextMessage.Text,
            TriggerMonitor  = CheckBoxPriority.IsChecked == true,
            UserResponse    = CheckBoxSilent.IsChecked == true,
            Confirmation    = CheckBoxAck.IsChecked == true,
            Severity        = CmbSeverity.SelectedIndex,
        };

        // Only one kind of receiver data is stored per entry, chosen by the send type; OfType
        // drops list items of other types without error.
        if (entry.Type == SendMessage.SendType.Action)
        {
            entry.Actions.AddRange(ListSelectedReceivers.Items.OfType<AlarmAction>().Select(a => a.Name));
        }
        else if (entry.Type == SendMessage.SendType.TelegramMessage)
        {
            // Telegram entries keep a message type instead of any receivers from the list.
            entry.msgtype = GetMsgType();
        }
        else
        {
            entry.ReceiverIssis.AddRange(ListSelectedReceivers.Items.OfType<ReceiverItem>().Select(r => r.Issi));
            entry.ReceiverGssis.AddRange(ListSelectedReceivers.Items.OfType<GssiItem>().Select(r => r.ToEntry()));
        }

        // The entry is saved before the button and badge are refreshed, so both show the new
        // count; the ?. skips the badge when no overview window exists.
        PreplannedSend.All.Add(entry);
        PreplannedSend.SaveAll();
        UpdatePrePlanButtons();
        FormMonitor.FrmOverview?.UpdatePreplanBadge();

        // The list, _issiById and receiverSet are cleared together so they stay consistent with
        // one another.
        if (Settings.RemoveReceiverAfterSend)
        {
            ListSelectedReceivers.Items.Clear();
            _issiById.Clear();
            receiverSet.Clear();
        }
        if (Settings.RemoveTextAfterSend)
        {
            TextMessage.Clear();
        }
    }

    // ---- PrePlan List ----
    private void OnPreplannedListClick(object _, RoutedEventArgs __)
    {
        // With no entries the list dialog is not opened; the button is also disabled in that case.
        if (PreplannedSend.All.Count == 0) return;
        new FormPreplannedList().ShowDialog();
        // Refreshes the count after the dialog closes, since entries may have been removed in it.
        UpdatePrePlanButtons();
    }

    public void UpdatePrePlanButtons()
    {
        int count = PreplannedSend.All.Count;
        // With three entries the button shows "3", is enabled and has black text on a bright
        // background; with zero it shows "0", is disabled and has white text on grey.
        BtnPrePlanList.Content = count.ToString();
        BtnPrePlanList.IsEnabled = count > 0;
        BtnPrePlanList.Background = count > 0
            ? new SolidColorBrush(Color.FromRgb(0xDC, 0xF2, 0x3D))
            : new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78));
        BtnPrePlanList.Foreground = count > 0 ? Brushes.Black : Brushes.White;
        // Live-update an already-open list window.
        FormPreplannedList.Instance?.RefreshList();
    }


    /// <summary>
    /// ToolTips für die Send-Modi und Optionen setzen.
    /// </summary>
    private void ApplyTooltips()
    {
        // RadioAction and RadioStatusTelegram get the same tooltip text.
        RdbMonitor.ToolTip = SendText.ttMonitor;
        RadioStatusAlarm.ToolTip = SendText.ttAlarmtelefone;
        RdbMonitorEmpf.ToolTip = SendText.ttAlarmtelefoneDisplay;
        RadioSds.ToolTip = SendText.ttAlarmtelefoneDisplayAmb;
        RadioCallOut.ToolTip = SendText.ttPager;
        RadioPegel.ToolTip = SendText.ttLaptop;
        RadioRequest.ToolTip = SendText.ttAmbulanz;
        RdbTelegram.ToolTip = SendText.ttTelegram;
        RadioAction.ToolTip = SendText.ttDivera;
        RadioStatusTelegram.ToolTip = SendText.ttDivera;
        RdbDisplay.ToolTip = SendText.ttAlarmmonitor;
        RdbLaufkarte.ToolTip = SendText.ttLaufkarte;
        RdbAlarm24.ToolTip = SendText.ttAlarm24;
        RdbFlorix.ToolTip = SendText.ttFlorix;
        RdbTelAlarmCall.ToolTip = SendText.ttTelAlarmCall;
        RdbEAIKTokenEmail.ToolTip = SendText.ttEAIKTokenEmail;
        CheckBoxAck.ToolTip = SendText.ttConfirmation;
        CheckBoxSilent.ToolTip = SendText.ttResponse;
        CheckBoxPriority.ToolTip = SendText.ttTrigger;
        ComboMessage.ToolTip = SendText.ttSeverity;
    }

    private void UpdateServiceVisibility()
    {
        // The token option is visible only when a non-blank API token is set.
        var hasEaikToken = !string.IsNullOrWhiteSpace(Settings.EmergencyEyeApiToken);
        RdbEAIKTokenEmail.Visibility = hasEaikToken ? Visibility.Visible : Visibility.Collapsed;

        // Both DIVERA modes need the feature flag and a non-blank global access key; if either is
        // missing, both are hidden.
        var diveraActive = Settings.UseDIVERA && !string.IsNullOrWhiteSpace(DIVERAAlarm.GlobalAccessKey);
        RadioAction.Visibility = diveraActive ? Visibility.Visible : Visibility.Collapsed;
        RadioStatusTelegram.Visibility = diveraActive ? Visibility.Visible : Visibility.Collapsed;

        RdbTelegram.Visibility = Settings.UseTelegram ? Visibility.Visible : Visibility.Collapsed;
        RdbFlorix.Visibility = Settings.UseFlorix ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildContextMenus()
    {
        // One menu instance is shared by four lists; the delete entries call RemoveReceiver, and
        // delete-all clears ReceiveItems with both lookups.
        var contextMenu = ContextMenus.Erzeuge();
        var menuDelete = ContextMenus.MenuEntry(SendText.menu_DeleteReceiver, SendText.menu_DeleteAllReceiver, null);
        menuDelete.Click += (_, _) => RemoveReceiver();
        contextMenu.Items.Add(menuDelete);
        var menuDeleteAll = ContextMenus.MenuEntry(SendText.menu_DeleteAllReceiver, SendText.menu_DeleteAllReceiver, null);
        menuDeleteAll.Click += (_, _) => { ReceiveItems.Clear(); _issiById.Clear(); receiverSet.Clear(); };
        contextMenu.Items.Add(menuDeleteAll);

        var menuBlacklist = ContextMenus.MenuEntry(SendText.menu_Blacklist, SendText.menu_BlacklistRD, null);
        menuBlacklist.Click += (_, _) => MoveReceivers(ReceiverTab.Blacklist);
        contextMenu.Items.Add(menuBlacklist);

        var menuEkSend = ContextMenus.MenuEntry(SendText.menu_EinsatzkartenSend, SendText.menu_EinsatzkartenSendRD, null);
        menuEkSend.Click += (_, _) => SendLageinfo(0);
        contextMenu.Items.Add(menuEkSend);

        // The two extra entries are added only when a PhonerLite path is configured.
        if (!string.IsNullOrEmpty(Settings.PhonerLitePath))
        {
            var menuEk = ContextMenus.MenuEntry(SendText.menu_EinsatzkartenOpen, SendText.menu_EinsatzkartenHilfeOpen, null);
            menuEk.Click += (_, _) => LaunchTruppEinsatzkarte();
            contextMenu.Items.Add(menuEk);
            var menuEkInfo = ContextMenus.MenuEntry(SendText.menu_EinsatzkartenInfo, SendText.menu_ToolTipEinsatzkartenInfo, null);
            menuEkInfo.Click += (_, _) => DarkMessageBox.ShowInformation(SendText.msgEinsatzkartenInfo, "Info", this);
            contextMenu.Items.Add(menuEkInfo);
        }

        ListSearchResults.ContextMenu = contextMenu;
        ListGssi.ContextMenu = contextMenu;
        LbDelivery.ContextMenu = contextMenu;
        LbDeliveryResult.ContextMenu = contextMenu;

        // Right-click remembers the entry under the cursor for the context menu
        ListSearchResults.PreviewMouseRightButtonDown += OnItemPreviewRightButton;
        ListGssi.PreviewMouseRightButtonDown += OnItemPreviewRightButton;
        LbDelivery.PreviewMouseRightButtonDown += OnItemPreviewRightButton;
        LbDeliveryResult.PreviewMouseRightButtonDown += OnItemPreviewRightButton;

        // Double-click shows sent message details in a popup
        LbDelivery.MouseDoubleClick += OnItemDoubleClick;
        LbDeliveryResult.MouseDoubleClick += OnItemDoubleClick;

        // ListPresets gets its own single-entry menu, which also calls RemoveReceiver.
        var contextMenu2 = ContextMenus.Erzeuge();
        var menuDelete2 = ContextMenus.MenuEntry(SendText.menu_DeleteAction, SendText.menu_DeleteAllActions, null);
        menuDelete2.Click += (_, _) => RemoveReceiver();
        contextMenu2.Items.Add(menuDelete2);
        ListPresets.ContextMenu = contextMenu2;
    }

    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var clicked = e.OriginalSource as DependencyObject;
        // Walks up the visual tree from the clicked element to its ListBoxItem; a double-click on
        // empty list space reaches null and does nothing.
        while (clicked != null && clicked is not ListBoxItem)
            clicked = VisualTreeHelper.GetParent(clicked);
        if (clicked is not ListBoxItem item) return;
        // Passes the item's bound data object to the details popup.
        FormMessageDetails.Show(item.DataContext, this);
    }

    private void OnItemPreviewRightButton(object sender, MouseButtonEventArgs e)
    {
        // Find the ListBoxItem under the cursor
        var source = e.OriginalSource as DependencyObject;
        while (source != null && source is not ListBoxItem)
            source = VisualTreeHelper.GetParent(source);
        // If the click was not on an item, item is null and the fields below fall back to
        // SendText.msgUnknown.
        var item = source as ListBoxItem;

        // Remember the identifier & body text of the clicked entry.
        var ctxData = (item as FrameworkElement)?.DataContext;
        // Log entries supply the receiver and text directly; any other item is parsed from its
        // ToString text.
        if (ctxData is SendLogEntry sle)
        {
            _ctxIdentifier = sle.Receiver;
            _ctxBody       = sle.Text;
        }
        else
        {
            string s = ctxData?.ToString() ?? SendText.msgUnknown;
            _ctxIdentifier = TrimReceiverPrefix(s);
            _ctxBody       = s;
        }
    }

    // Extracts just the recipient identifier from a send-log line.
    private static string TrimReceiverPrefix(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        int idx = text.IndexOf(SendText.sendlog_Nr);
        // Strips the prefix only when the text starts with sendlog_Issi and contains sendlog_Nr;
        // it then keeps everything from two characters after the found position, trimmed.
        // Otherwise it returns the whole text trimmed.
        return text.StartsWith(SendText.sendlog_Issi) && idx >= 0
            ? text[(idx + 2)..].Trim()
            : text.Trim();
    }

    // Parse display text like "0123456789 (Name)" → "0123456789"
    private static string ExtractPhoneNumber(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return SendText.msgUnknown;
        var match = System.Text.RegularExpressions.Regex.Match(
            text, @"^[\d\s+\-()]{6,20}(?=\D|$)");
        return match.Success
            ? Functions.NormalizePhoneNumber(match.Value)
            : SendText.msgUnknown;
    }

    // Parse display text like "12345 (Name)" → 12345
    private static int? ParseNullableInt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Needs 2 to 10 leading digits: "12345 (Name)" gives 12345, "7 x" gives null, and
        // "9999999999" matches but fails int.TryParse, so it also gives null.
        var match = System.Text.RegularExpressions.Regex.Match(text, @"^\d{2,10}(?=\D|$)");
        return match.Success && int.TryParse(match.Value, out int val) ? val : null;
    }

    /// <summary>
    /// The placeholder border is visible only while the collection is empty; it runs on every
    /// collection change.
    /// </summary>
    private void UpdateSendItemsVisibility(object sender, NotifyCollectionChangedEventArgs e)
        => ResultBorder.Visibility = SendItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateReceiveItemsVisibility(object sender, NotifyCollectionChangedEventArgs e)
        => ReceiveBorder.Visibility = ReceiveItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void OnResetClick(object sender, RoutedEventArgs e) => UpdateRemoteStatus();

    private void ReloadFromInput()
    {
        // The list is filtered by the current search text first, then the receiver names are
        // refreshed.
        RefreshList(TextSearch.Text);
        RefreshReceiverNames();
    }

    /// <summary>
    /// Groups per-mode options, a maximum text length and a button caption in one immutable record.
    /// </summary>
    private record ModeConfig(bool SendText, bool Trigger, bool Confirm, bool UserResp, int MaxLen, string BtnText);
}
