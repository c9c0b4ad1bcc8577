/*
 * Lists the stored planned sends, sorted by scheduled time, in a grid and lets the user send or
 * delete the selected one. RefreshList rebuilds the bound row collection from PreplannedSend.All,
 * turning each entry into display strings for type, receiver and text. Send and Delete both remove
 * the entry from PreplannedSend.All, save the list and rebuild the grid. They also ask
 * FormMonitor's send and overview windows to update their preplan buttons and badge. Closing only
 * hides the window, so the instance stored in Instance stays reusable.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Styles;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace Alarmmonitor.Form.Alarm
{
    //___________________________________________________________

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormPreplannedList : Window
    //___________________________________________________________
    {
        /// <summary>
        /// Set by the constructor to the most recently created window, so other code can reach it
        /// and call RefreshList.
        /// </summary>
        public static FormPreplannedList? Instance { get; private set; }

        /// <summary>
        /// Bound to the grid as ItemsSource, so clearing and refilling it updates the view without
        /// rebinding.
        /// </summary>
        readonly ObservableCollection<PreplannedRow> _rows = new ObservableCollection<PreplannedRow>();

        public FormPreplannedList()
        //_______________________________
        {
            InitializeComponent();
            Instance = this;
            PreplannedGrid.ItemsSource = _rows;
            DeleteButton.Click += BtnDelete_Click;
            SendButton.Click += BtnSend_Click;
            Closing += FormPreplannedList_Closing;
            Loaded += FormPreplannedList_Loaded;
        }

        /// <summary>
        /// Rebuilds all rows from scratch. It runs on Loaded and after each send or delete, so the
        /// grid follows the saved list.
        /// </summary>
        public void RefreshList()
        //_______________________
        {
            _rows.Clear();
            foreach (PreplannedSend entry in PreplannedSend.All.OrderBy(e => e.ScheduledTime))
            {
                string receiver;
                // The receiver label depends on the send type: actions show an action name,
                // Telegram messages show their message kind, and all other types show resolved
                // subscriber and group names.
                if (entry.Type == SendMessage.SendType.Action)
                {
                    // No actions gives a generic label, exactly one shows its name, and two or
                    // more give a plural label.
                    if (entry.Actions == null || entry.Actions.Count == 0)
                        receiver = Alarmmonitor.Language.FrmPreplanningAction;
                    else if (entry.Actions.Count == 1)
                        receiver = entry.Actions[0];
                    else
                        receiver = Alarmmonitor.Language.FrmPreplanningActions;
                }
                else if (entry.Type == SendMessage.SendType.TelegramMessage)
                {
                    receiver = GetMsgTypeName(entry.msgtype);
                }
                else
                {
                    // Only ISSIs that exist in the current subscriber list produce a name, so
                    // receivers missing from that list are silently left out of the label.
                    List<string> subscriberNames = Subscriber.SubscriberList
                        .Where(s => entry.ReceiverIssis.Contains(s._Issi))
                        .Select(s => s._Name!).ToList();
                    // A group matches only when both the GSSI and the sub-address are equal. A
                    // null sub-address is compared as an empty string.
                    List<string> gssiNames = Gssi.GssiList
                        .Where(g => entry.ReceiverGssis.Any(r => r.Gssi == g._GSSI && r.Sub == (g._SubAdresse ?? string.Empty)))
                        .Select(g => g._NameGSSI!).ToList();

                    List<string> all = subscriberNames.Concat(gssiNames).ToList();
                    // Example: one subscriber plus one group gives two names, so the plural label
                    // is shown. No matches leave the column empty.
                    receiver = all.Count switch
                    {
                        0 => string.Empty,
                        1 => all[0] ?? string.Empty,
                        _ => Alarmmonitor.Language.FrmPreplanningSubs,
                    };
                }

                // Data keeps a reference to the source entry, so the buttons can act on the
                // selected row without looking it up again.
                _rows.Add(new PreplannedRow
                {
                    Data = entry,
                    Date = entry.ScheduledTime.ToString("G"),
                    Type = GetTypeName(entry.Type),
                    Receiver = receiver,
                    Text = entry.Text
                        .Replace(Alarmmonitor.Language.MsgPrioFlash, " ")
                        .Replace("--TYP", " ")
                        .Replace("--TRUPPFÜHRER", " ")
                });
            }
        }

        /// <summary>
        /// Carries out the selected planned entry now, according to its type, then removes it as
        /// done. With no selection it does nothing.
        /// </summary>
        private async void BtnSend_Click(object? sender, RoutedEventArgs e)
        {
            if (PreplannedGrid.SelectedItem is not PreplannedRow row) return;
            var preplannedSend = row.Data;
            FrmSend? frmSend = FormMonitor.FrmSend;

            if (preplannedSend.Type == SendMessage.SendType.Action)
            {
                if (preplannedSend.Actions != null)
                {
                    foreach (var actionName in preplannedSend.Actions)
                    {
                        // Action names are matched case-insensitively against the configured
                        // actions. Names without a match are skipped without notice.
                        AlarmAction? action = AlarmAction.ActionList.FirstOrDefault(a => string.Equals(a._Name, actionName, StringComparison.OrdinalIgnoreCase));
                        if (action != null)
                            AlarmAction.Evaluate(Alarmmonitor.Language.method_vorplanung(), false, action._Name, -1, false, string.Empty, false, false);
                    }
                }
            }
            else if (preplannedSend.Type == SendMessage.SendType.Call)
            {
                // A call is started once for each listed subscriber found in the subscriber list.
                foreach (var sub in Subscriber.SubscriberList.Where(s => preplannedSend.ReceiverIssis.Contains(s._Issi)))
                    FormMonitor.FrmSend?.Call(sub._Name ?? string.Empty);
            }
            else
            {
                if (frmSend != null)
                {

                    // Receivers are resolved from the stored ISSIs and GSSI/sub-address pairs in
                    // the same way RefreshList resolves them. The stored confirmation, response
                    // and severity settings are passed on as they are.
                    await SendMessage.Send(preplannedSend.Text,
                                 preplannedSend.Type,
                                 Subscriber.SubscriberList.Where(s => preplannedSend.ReceiverIssis.Contains(s._Issi)).ToList(),
                                 Gssi.GssiList.Where(g => preplannedSend.ReceiverGssis.Any(r => r.Gssi == g._GSSI && r.Sub == (g._SubAdresse ?? string.Empty))).ToList(),
                                 preplannedSend.Confirmation,
                                 preplannedSend.UserResponse,
                                 preplannedSend.Severity);
                }
            }

            // Runs after every branch, so the entry leaves the saved list once it has been
            // handled.
            PreplannedSend.All.Remove(preplannedSend);
            PreplannedSend.SaveAll();
            RefreshList();
            FormMonitor.FrmSend?.UpdatePrePlanButtons();
            FormMonitor.FrmOverview?.UpdatePreplanBadge();
        }


        /// <summary>
        /// Removes the selected entry without sending it, then saves and refreshes the same views
        /// as a send does.
        /// </summary>
        private void BtnDelete_Click(object? sender, RoutedEventArgs e)
        {
            if (PreplannedGrid.SelectedItem is not PreplannedRow row) return;
            PreplannedSend.All.Remove(row.Data!);
            PreplannedSend.SaveAll();
            RefreshList();
            FormMonitor.FrmSend?.UpdatePrePlanButtons();
            FormMonitor.FrmOverview?.UpdatePreplanBadge();
        }


        /// <summary>
        /// Maps a Telegram message kind to its localized label. Unmapped kinds fall back to the
        /// enum name.
        /// </summary>
        private string GetMsgTypeName(SendMsgToTelegram.MsgType t) => t switch
        {
            SendMsgToTelegram.MsgType.Alarm => Alarmmonitor.Language.FrmTelAlarmidentifier,
            SendMsgToTelegram.MsgType.Request => Alarmmonitor.Language.FrmTelEinsatzidentifier,
            SendMsgToTelegram.MsgType.Action => Alarmmonitor.Language.FormAlarmActionPurpose,
            SendMsgToTelegram.MsgType.Status => Alarmmonitor.Language.FrmTelStatusidentifier,
            SendMsgToTelegram.MsgType.PegelWeather => Alarmmonitor.Language.FrmTelPegelupdateidentifier,
            _ => t.ToString()
        };

        /// <summary>
        /// Maps a send type to its localized label for the Type column. Any type not listed shows
        /// its enum name.
        /// </summary>
        private string GetTypeName(SendMessage.SendType t) => t switch
        {
            SendMessage.SendType.StandardSDS => Alarmmonitor.Language.FrmSendStandardSdsSend,
            SendMessage.SendType.FlashSDS => Alarmmonitor.Language.FrmSendFlashSdsSend,
            SendMessage.SendType.mSDS => Alarmmonitor.Language.FrmSendMsdsSend,

            SendMessage.SendType.CallOut => Alarmmonitor.Language.FrmSendCalloutSend,
            SendMessage.SendType.AskAvailability => Alarmmonitor.Language.FrmFireAlarmAvailabilityRequest,

            SendMessage.SendType.FireboardAlarm => Alarmmonitor.Language.FormAlarmallFireboardalert,
            SendMessage.SendType.PegelData => Alarmmonitor.Language.Web_PegelUpdate,
            SendMessage.SendType.WeatherData => Alarmmonitor.Language.current_weather,
            SendMessage.SendType.WeatherWarning => Alarmmonitor.Language.Web_WeatherUpdate,
            SendMessage.SendType.AGT => Alarmmonitor.Language.Web_AGTSendData,
            SendMessage.SendType.Status => Alarmmonitor.Language.FrmSendStatusSend,
            SendMessage.SendType.Call => Alarmmonitor.Language.FrmFormProgressCode,
            SendMessage.SendType.Action => Alarmmonitor.Language.FormAlarmActionPurpose,
            SendMessage.SendType.EmergencyEye => Alarmmonitor.Language.Web_AlarmButton,
            SendMessage.SendType.DIVERAAlarm => Alarmmonitor.Language.DIVERA_AlarmAlert_Button,
            SendMessage.SendType.DIVERAMessage => Alarmmonitor.Language.Diveramessage,
            SendMessage.SendType.TelegramMessage => Alarmmonitor.Language.Web_SendTelegramm,
            _ => t.ToString()
        };

        private void FormPreplannedList_Closing(object? sender, CancelEventArgs e)
        {
            // Cancelling the close and hiding instead keeps this object alive, so Instance and its
            // row collection stay valid.
            e.Cancel = true;
            Hide();
        }

        private void FormPreplannedList_Loaded(object? sender, RoutedEventArgs e)
        {
            RefreshList();
        }
    }

    /// <summary>
    /// One grid row of display strings, plus the planned entry it was built from.
    /// </summary>
    public class PreplannedRow
    {
        public PreplannedSend? Data { get; set; } = null;
        public string Date { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Receiver { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }
}
