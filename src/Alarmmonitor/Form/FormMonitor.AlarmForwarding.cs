/*
 * Holds the alarm forwarding helpers of the monitor control: async senders that push an alarm to
 * FireboardClient, Telegram (plain text and a generated PDF report), DIVERA and BrivoZa, and
 * report each outcome through Log.AddLine and the main list box. Small static predicates compare
 * Tetra statuses, subgroups, subscribers and GSSI entries with alarm data. They have the shape of
 * LINQ filters. PlayAlarmSoundsAsync times the callout sound from Settings.
 * SubscribeUntilClosedOrHiddenOnce runs a callback once, when a window closes or hides.
 */
using AlarmJobs;
using AlarmNotifications;
using Alarmmonitor.Class;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form.SettingsUI;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;

namespace Alarmmonitor.Form
{
    /// <summary>
    /// Interaction logic for FormMonitor.xaml
    /// </summary>
    public partial class FormMonitor : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The Settings delay and break values are seconds, so they are multiplied by 1000 for
        /// Task.Delay. Zero or negative values skip the wait.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private async Task PlayAlarmSoundsAsync()
        {
            if (Settings.AudioAlarmDelay > 0)
                await Task.Delay(Settings.AudioAlarmDelay * 1000);

            // A repeat setting of 0 or less still plays the sound once. For example, delay 3 and
            // repeat 0 wait 3000 ms and then play once.
            int repeatCount = Math.Max(1, Settings.AudioAlarmRepeat);

            for (int i = 0; i < repeatCount; i++)
            {
                AudioPlayer.Play(Settings.AudioCalloutPath);

                // The pause falls only between plays and never after the last one. With repeat 3
                // and break 2, the order is play, 2 s, play, 2 s, play.
                if (i < repeatCount - 1 && Settings.AudioAlarmBreak > 0)
                    await Task.Delay(Settings.AudioAlarmBreak * 1000);
            }
        }

        /// <summary>
        /// Both handlers detach both events before calling onClose. A window that is hidden and
        /// later closed therefore runs the callback once, not twice. The handlers start as null so
        /// that each lambda can refer to the other.
        /// </summary>
        private static void SubscribeUntilClosedOrHiddenOnce(FormSubscriber window, Action onClose)
        {
            EventHandler? closedHandler = null;
            DependencyPropertyChangedEventHandler? hiddenHandler = null;

            closedHandler = (_, __) =>
            {
                window.Closed -= closedHandler!;
                window.IsVisibleChanged -= hiddenHandler!;

                onClose();
            };

            hiddenHandler = (_, e) =>
            {
                // IsVisibleChanged also fires when the window is shown, so only a change to false
                // counts.
                if (e.NewValue is bool visible && !visible)
                {
                    window.Closed -= closedHandler!;
                    window.IsVisibleChanged -= hiddenHandler!;

                    onClose();
                }
            };

            window.Closed += closedHandler;
            window.IsVisibleChanged += hiddenHandler;
        }

        /// <summary>
        /// Uses ==, so status names must match exactly, including case.
        /// </summary>
        private static bool MatchesStatus(Alarmmonitor.Class.Tetra.Status status, Class.Alarm.AlarmResponseData alarmResponse)
            => status._statusName == alarmResponse.Status;

        private static async Task SendAlarmAsync(Class.Alarm.FullAlarmData alarm)
        {
            await FireboardClient.PostAlarmAsync(alarm);
        }

        /// <summary>
        /// Compares case-insensitively with ordinal rules. Two null values count as equal.
        /// </summary>
        private static bool MatchesSub(Class.Alarm.SubAddress subAddress, string subName)
            => string.Equals(subAddress.Sub, subName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// All three must hold: the GSSI is equal, the subgroup name equals the StringTable.hk()
        /// prefix plus the sub (ignoring case), and the subgroup's _Telegram flag is set.
        /// </summary>
        private static bool MatchesSubGroup(Alarmmonitor.Class.Tetra.SubGroups subGroup, Class.Alarm.SubAddress subAddress)
            => subGroup._GSSI == subAddress.Gssi
               && string.Equals(subGroup._SubGroup, StringTable.hk() + subAddress.Sub, StringComparison.OrdinalIgnoreCase)
               && subGroup._Telegram;

        /// <summary>
        /// Gets the alarm's subgroups once, syncs them, then writes one log line per subgroup. An
        /// empty list syncs nothing new and logs nothing.
        /// </summary>
        private void SyncAndLogAlarm(Class.Alarm.FullAlarmData alarm)
        {
            List<string> subs = GetAlarmSubGroups(alarm);
            SyncAlarmedSubs(subs);

            foreach (string sub in subs)
            {
                Log.AddLine(string.Concat(StringTable.GetString5484(), sub),
                    Log.Mode.most,
                    StringTable.GetCachedString45(),
                    null, null, default, null,
                    StringTable.GetString5485(), StringTable.GetCachedString57());
            }
        }

        /// <summary>
        /// Unlike MatchesSubGroup, this strips every leading '&amp;' (so "&amp;&amp;A" becomes
        /// "A"), rejects a blank sub and skips subgroups whose _ShowAlarm is 2. A null _SubGroup
        /// gives null, which never equals the non-blank sub.
        /// </summary>
        private static bool MatchesActiveSubGroup(Alarmmonitor.Class.Tetra.SubGroups subGroup, Class.Alarm.SubAddress subAddress)
            => subGroup._GSSI == subAddress.Gssi
               && subGroup._ShowAlarm != 2
               && !string.IsNullOrWhiteSpace(subAddress.Sub)
               && string.Equals(subGroup._SubGroup?.TrimStart('&'), subAddress.Sub, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs the action at once on the caller's thread and returns an already completed task. An
        /// exception thrown by the action comes straight out of this call instead of being stored
        /// in the task.
        /// </summary>
        private static Task RunAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        [SupportedOSPlatform("windows")]
        private async Task SendPdfAsync(Class.Alarm.FullAlarmData alarm)
        {
            try
            {
                // The path is logged before it is checked, so an empty result is logged too.
                string pdfFilePath = AlarmReportGenerator.GenerateAlarmReport(alarm);

                Log.AddLine(StringTable.BqS() + pdfFilePath, Log.Mode.all, StringTable.GetCachedString45(),
                    null, null, default, null, StringTable.GetString5508(), StringTable.GetCachedString57());

                // The Telegram upload is skipped when no file path came back. Its bool result is
                // not checked.
                if (!string.IsNullOrEmpty(pdfFilePath))
                {
                    await SendMsgToTelegram.Send(
                        SendMsgToTelegram.MsgType.Alarm,
                        SendMsgToTelegram.TextPicture.Pdf,
                        StringTable.Bqs(),
                        pdfFilePath,
                        false);
                }
            }
            catch (Exception ex)
            {
                // Any exception from generating the report or sending it is logged here and not
                // rethrown, so the caller continues.
                Log.AddLine(StringTable.BqT() + ex, Log.Mode.most, StringTable.GetCachedString45(),
                    null, null, default, null, StringTable.GetString5508(), StringTable.GetCachedString57());
            }
        }

        private static bool MatchesSubscriber(Alarmmonitor.Class.Tetra.Subscriber subscriber, Class.Alarm.PreplannedSend preplannedSend)
            => preplannedSend.ReceiverIssis.Contains(subscriber._Issi);

        private static bool MatchesGssi(Alarmmonitor.Class.SendDataToWeb.Gssi gssi, Class.Alarm.PreplannedSend preplannedSend)
            => preplannedSend.ReceiverGssis.Any(entry => MatchesEntry(entry, gssi));

        /// <summary>
        /// Posts the text as DIVERA news under the global access key. Each post gets a fresh GUID
        /// formatted with StringTable.GD(). Both a true and a false result are logged and shown in
        /// the list box, differing only in status text.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static async Task SendDiveraAsync(Class.Alarm.PreplannedSend preplannedSend)
        {
            try
            {
                bool result =
                    await DiveraDispatcher.PostNewsAsync(
                        Class.Alarm.DIVERAAlarm.GlobalAccessKey,
                        Guid.NewGuid().ToString(StringTable.GD()),
                        StringTable.GetCachedString100(),
                        preplannedSend.Text,
                        default);

                // A false result gets the same failure text, aOR, that the general exception path
                // shows.
                string statusText = result ? StringTable.GetCachedString97() : StringTable.aOR();

                Log.AddLine(BuildLogLine(StringTable.Bqt() + statusText,
                        MessageType.DIVERA,
                        MessageDirection.Send,
                        StringTable.GetCachedString20()),
                    Log.Mode.minimal,
                    StringTable.GetCachedString45(),
                    null, null, default, null, StringTable.GetString5508(), StringTable.GetCachedString57());
                AddMainListBoxStatic(
                    preplannedSend.Text,
                    MessageType.DIVERA,
                    MessageDirection.Send,
                    StringTable.GetCachedString20(),
                    true,
                    StringTable.GetCachedString20(),
                    StringTable.pB(),
                    statusText,
                    StringTable.GetCachedString20());
            }
            catch (OperationCanceledException)
            {
                // A cancelled post is only logged. Unlike the other outcomes, it adds no list box
                // entry.
                string cancelText = StringTable.BqU();
                Log.AddLine(BuildLogLine(cancelText,
                        MessageType.System,
                        MessageDirection.Send,
                        StringTable.GetCachedString20()),
                    Log.Mode.most,
                    StringTable.GetCachedString45(),
                    null, null, default, null, StringTable.GetString5508(), StringTable.GetCachedString57());
            }
            catch (Exception ex)
            {
                // Other failures are logged and shown with the exception message and the failure
                // status text.
                var rtfText = StringTable.Bqu() + ex.Message;
                Log.AddLine(BuildLogLine(rtfText,
                        MessageType.System,
                        MessageDirection.Send,
                        StringTable.GetCachedString20()),
                    Log.Mode.most,
                    StringTable.GetCachedString45(),
                    null, null, default, null, StringTable.GetString5508(), StringTable.GetCachedString57());
                AddMainListBoxStatic(
                    rtfText,
                    MessageType.DIVERA,
                    MessageDirection.Send,
                    StringTable.GetCachedString20(),
                    true,
                    StringTable.GetCachedString20(),
                    StringTable.pB(),
                    StringTable.aOR(),
                    StringTable.GetCachedString20());
            }
        }

        /// <summary>
        /// A null _SubAdresse is replaced by GetCachedString20 before the comparison. The
        /// comparison uses ==, so it is case-sensitive.
        /// </summary>
        private static bool MatchesEntry(Class.Alarm.PreplannedSend.GssiEntry entry, Alarmmonitor.Class.SendDataToWeb.Gssi gssi)
            => entry.Gssi == gssi._GSSI && entry.Sub == (gssi._SubAdresse ?? StringTable.GetCachedString20());

        /// <summary>
        /// There is no try/catch here, so an exception from SendMessageAsync reaches the caller and
        /// nothing is logged or shown.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static async Task SendAccessKeyAsync(Class.Alarm.DIVERAAlarm alarm, Class.Alarm.PreplannedSend preplannedSend)
        {
            bool result =
                await DiveraDispatcher.SendMessageAsync(
                    alarm._acceskey,
                    preplannedSend.Text,
                    default);

            var rtfText =
                StringTable.BqV() +
                alarm._acceskey +
                StringTable.GetCachedString126();
            // The log line joins the text and status into one string. The list box receives them
            // as separate arguments.
            string statusText = result ? StringTable.GetCachedString153() : StringTable.BMI();

            Log.AddLine(BuildLogLine(rtfText + StringTable.GetCachedString211() + statusText,
                    MessageType.DIVERA,
                    MessageDirection.Send,
                    StringTable.GetCachedString20()),
                Log.Mode.most,
                StringTable.GetCachedString45(),
                null, null, default, null, StringTable.GetString5508(), StringTable.GetCachedString57());
            AddMainListBoxStatic(
                rtfText,
                MessageType.DIVERA,
                MessageDirection.Send,
                StringTable.GetCachedString20(),
                true,
                StringTable.GetCachedString20(),
                StringTable.pB(),
                statusText,
                StringTable.GetCachedString20());

            // Only a successful send marks the alarm as alarmed and stamps it with local time. A
            // failure leaves both fields as they were.
            if (result)
            {
                alarm._alarmedAt = DateTime.Now;
                alarm.isAlarmed = true;
            }
        }

        private static bool MatchesActionName(Alarmmonitor.Class.AlarmActions.AlarmAction action, string actionName)
            => string.Equals(action._Name, actionName, StringComparison.OrdinalIgnoreCase);

        [SupportedOSPlatform("windows")]
        private static async Task SendTelegramAsync(SendMsgToTelegram.MsgType msgType, string message)
        {
            bool sent =
                await SendMsgToTelegram.Send(
                    msgType,
                    SendMsgToTelegram.TextPicture.Text,
                    message,
                    StringTable.GetCachedString20(),
                    false);

            // After the await, the code may not be on the UI thread, so the list box update is
            // queued on the application dispatcher. The BeginInvoke operation is discarded, so
            // this method does not wait for the update.
            _ = Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // When sending failed, a fixed failure text is shown instead of the message.
                string text = sent ? message : StringTable.GetString5486();
                string typeText = FrmSend.GetTelegramMsgTypeText(msgType);

                AddMainListBoxStatic(
                    text,
                    MessageType.System,
                    MessageDirection.Send,
                    typeText + StringTable.GetString5487(),
                    false,
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20(),
                    StringTable.GetCachedString20());
            }));
        }

        [SupportedOSPlatform("windows")]
        private static async Task SendBrivoZaAsync(
            string punktId,
            List<Alarmmonitor.Class.Tetra.Subscriber> subscribers,
            List<Alarmmonitor.Class.SendDataToWeb.Gssi> gssis,
            bool includeUnmatched)
        {
            // The result's success count and total decide the status text further down.
            var result = await BrivoZaAlarming.SendAsync(punktId, Settings.BrivoZaAlarmTitle,
                                            subscribers, gssis, includeUnmatched, null);

            // Lists every subscriber ISSI first and then every GSSI, joined by the
            // GetCachedString59 separator.
            string succ = string.Join(StringTable.GetCachedString59(),
                                subscribers.Select(x => x._Issi.ToString())
                                .Concat(gssis.Select(x => x._GSSI.ToString())));

            // The zero check comes first, so 0 of 5 shows the failure text, not a partial count.
            // With Erfolgreich 3, Total 5 and HatFehler true, the status text is built from 3 and
            // 5. Any other case shows the success text.
            AddMainListBoxStatic(
                StringTable.BBc() + punktId,
                MessageType.System,
                MessageDirection.NotSet,
                succ,
                false,
                StringTable.GetCachedString20(),
                StringTable.pa(),
                result.Erfolgreich == 0 ? StringTable.aOR() :
                  result.HatFehler ? $"{StringTable.BBs()}{result.Erfolgreich}{StringTable.GetCachedString160()}{result.Total}{StringTable.GetCachedString126()}" :
                  StringTable.GetCachedString97(),
                StringTable.GetCachedString20());
        }
    }
}
