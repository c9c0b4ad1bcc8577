/*
 * Carries out the send action of this window for the send type chosen in it. Send branches on that
 * type: some types use helpers on the same form (SendMessageAsync, ReloadAsync, Call), some go
 * straight to outside dispatchers (Fireboard, DIVERA, Telegram, EmergencyEye), alarm actions are
 * evaluated per selected item, and every other type falls through to ApplyModeAsync.
 * ApplyModeAsync matches the selected list entries against the global subscriber and group lists,
 * picks the text for the type and sends it through SendMessage.Send with the checkbox and cycle
 * options. On success it logs, and for call-outs it can start a second send and a local monitor
 * alarm.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Querschlaeger;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.Tetra;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Alarmmonitor.Class.SendDataToWeb;
using Localization;

namespace Alarmmonitor.Form
{
    public partial class FrmSend : Window
    {
        /// <summary>
        /// Exactly one branch runs per call. The awaited branches finish before Send returns, while
        /// the Fireboard call and the two BackgroundWork.Run calls are not awaited here.
        /// </summary>
        private async Task Send()
        {
            SendMessage.SendType sendType = this.GetSelectedSendType();
            if (sendType == SendMessage.SendType.RemoteControl)
            {
                await this.SendMessageAsync();
            }
            else if (sendType == SendMessage.SendType.PrivateCall)
            {
                await this.ReloadAsync();
            }
            else if (sendType == SendMessage.SendType.FireboardAlarm)
            {
                // Fireboard gets the raw text box content; the receiver list is not consulted.
                global::AlarmJobs.FireboardClient.SendAlarm(this.TextMessage.Text);
            }
            else if (sendType == SendMessage.SendType.DIVERAAlarm)
            {
                // When Settings.UseDIVERA is false, both DIVERA types do nothing at all, not even
                // a log entry.
                if (Settings.UseDIVERA)
                {
                    // Only the first entry of DIVERAAlarm.alarm_list is used; if the list is empty
                    // or its access key is blank, nothing is sent and nothing is logged.
                    DIVERAAlarm diveraAlarm = DIVERAAlarm.alarm_list.FirstOrDefault();
                    if (diveraAlarm != null && !string.IsNullOrWhiteSpace(diveraAlarm._acceskey))
                        BackgroundWork.Run(StringTable.BBz(), () => global::AlarmJobs.DiveraDispatcher.SendMessageAsync(diveraAlarm._acceskey, this.TextMessage.Text), null, StringTable.aOQ(), StringTable.GetCachedString275());
                }
            }
            else if (sendType == SendMessage.SendType.DIVERAMessage)
            {
                if (Settings.UseDIVERA)
                {
                    try
                    {
                        // Posts with the global access key and a new Guid per call, so each press
                        // gets its own identifier. No cancellation token is passed from here, so a
                        // cancellation caught below can only arise inside the call.
                        bool cr = await global::AlarmJobs.DiveraDispatcher.PostNewsAsync(DIVERAAlarm.GlobalAccessKey, Guid.NewGuid().ToString(StringTable.GD()), StringTable.GetCachedString100(), this.TextMessage.Text, default(CancellationToken));
                        // A true result is logged at minimal mode and shown in the main list as a
                        // sent DIVERA message. A false result is logged at mode most and shown as
                        // a system message.
                        if (cr)
                        {
                            string txt = this.TextMessage.Text;
                            Log.AddLine(FormMonitor.BuildLogLine(txt, FormMonitor.MessageType.DIVERA, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.minimal, StringTable.GetCachedString45(), null, null, TimeSpan.Zero, null, StringTable.aOQ(), StringTable.GetCachedString275());
                            FormMonitor.AddMainListBoxStatic(txt, FormMonitor.MessageType.DIVERA, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20(), true, StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20());
                            txt = null;
                        }
                        else
                        {
                            string str = StringTable.BbA();
                            Log.AddLine(FormMonitor.BuildLogLine(str, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.most, StringTable.GetCachedString45(), null, null, TimeSpan.Zero, null, StringTable.aOQ(), StringTable.GetCachedString275());
                            FormMonitor.AddMainListBoxStatic(str, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20(), true, StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20());
                            str = null;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Unlike the false and exception paths, a cancellation is only logged and
                        // is not added to the main list box.
                        string text8 = StringTable.Bba();
                        Log.AddLine(FormMonitor.BuildLogLine(text8, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.most, StringTable.GetCachedString45(), null, null, TimeSpan.Zero, null, StringTable.aOQ(), StringTable.GetCachedString275());
                        text8 = null;
                    }
                    catch (Exception ex)
                    {
                        // The exception message is appended so the log and the list show the
                        // cause.
                        string text9 = StringTable.BbB() + ex.Message;
                        Log.AddLine(FormMonitor.BuildLogLine(text9, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.most, StringTable.GetCachedString45(), null, null, TimeSpan.Zero, null, StringTable.aOQ(), StringTable.GetCachedString275());
                        FormMonitor.AddMainListBoxStatic(text9, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20(), true, StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20());
                        text9 = null;
                    }
                }
            }
            else if (sendType == SendMessage.SendType.TelegramMessage)
            {
                // The chat id and text are copied into locals before the lambda, so the background
                // delegate works on the values read at the moment of sending.
                var chatId = this.GetMsgType();
                string message = this.TextMessage.Text;
                BackgroundWork.Run(StringTable.BBz(), () => Alarmmonitor.Class.Telegram.FrmTelegramm.SendText(chatId, message, CancellationToken.None), null, StringTable.aOQ(), StringTable.GetCachedString275());
            }
            else if (sendType == SendMessage.SendType.Call)
            {
                // Only the first selected ReceiverItem is called and any further ones are ignored.
                // With no receiver selected, nothing happens.
                ReceiverItem receiverItem = this.ListSelectedReceivers.Items.OfType<ReceiverItem>().FirstOrDefault();
                if (receiverItem != null)
                {
                    await this.Call(receiverItem.Name);
                }
            }
            else if (sendType == SendMessage.SendType.EmergencyEye)
            {
                // Same rule as for calls: only the first selected receiver starts a session.
                ReceiverItem receiverItem2 = this.ListSelectedReceivers.Items.OfType<ReceiverItem>().FirstOrDefault();
                if (receiverItem2 != null)
                {
                    await EmergencyEye.StartEmergencyEyeSession(receiverItem2.Name);
                }
            }
            else if (sendType == SendMessage.SendType.Action)
            {
                // Every AlarmAction in the selected list is evaluated by its name; items of other
                // types are skipped by OfType.
                foreach (AlarmAction item in this.ListSelectedReceivers.Items.OfType<AlarmAction>())
                {
                    AlarmAction.Evaluate(StringTable.sz(), false, item._Name, -1, false, StringTable.GetCachedString20(), false, false, null, null);
                }
            }
            else
            {
                // Every send type not handled above ends up here, including CallOut, Status and
                // the report types.
                await this.ApplyModeAsync(sendType);
            }
        }

        private async Task ApplyModeAsync(SendMessage.SendType requestedType)
        {
            // Selected receivers are keyed by ISSI and groups by (Number, Name), so duplicates in
            // the selection collapse. Example: two list entries with Issi 1234 yield one key, and
            // every subscriber in SubscriberList with Issi 1234 is then included.
            HashSet<int> receiverIssis = this.ListSelectedReceivers.Items.OfType<ReceiverItem>().Select((ReceiverItem x) => x.Issi).ToHashSet();
            HashSet<(int, string)> gssiKeys = this.ListSelectedReceivers.Items.OfType<GssiItem>().Select((GssiItem x) => (x.Number, x.Name)).ToHashSet();
            List<Subscriber> rList = Subscriber.SubscriberList.Where((Subscriber x) => receiverIssis.Contains(x.Issi)).ToList();
            // A group must match on number and name both, so a listed group whose name differs
            // from the global entry is dropped.
            List<Gssi> list = Gssi.GssiList.Where((Gssi x) => gssiKeys.Contains((x.Number, x.Name))).ToList();
            IRadioDevice radioDevice = this.GetSelectedRadioDevice();
            // Stays false when no send is attempted, as for AGT without receivers, so the success
            // steps below are skipped.
            bool flag = false;
            switch (requestedType)
            {
                case SendMessage.SendType.WeatherData:
                    // Weather, warning and level reports are built here and always sent as mSDS,
                    // not as their own send type.
                    flag = await SendMessage.Send(global::AlarmJobs.ServiceStarter.GetSummaryText(), SendMessage.SendType.mSDS, rList, list, this.CheckBoxAck.IsChecked == true, this.CheckBoxSilent.IsChecked == true, this.CmbCallOutCycle.SelectedIndex, radioDevice, isFallbackAttempt: false);
                    break;
                case SendMessage.SendType.WeatherWarning:
                    flag = await SendMessage.Send(ScreenWeatherWarnings.GetSendText(), SendMessage.SendType.mSDS, rList, list, this.CheckBoxAck.IsChecked == true, this.CheckBoxSilent.IsChecked == true, this.CmbCallOutCycle.SelectedIndex, radioDevice, isFallbackAttempt: false);
                    break;
                case SendMessage.SendType.AGT:
                {
                    // AGT needs at least one resolved subscriber because the text is built from
                    // the first one; the same text then goes to all receivers and groups.
                    if (rList.Count == 0)
                    {
                        break;
                    }
                    Subscriber firstDevice = rList.First();
                    string text = await Florix.GetSendText(firstDevice);
                    flag = await SendMessage.Send(text, SendMessage.SendType.mSDS, rList, list, this.CheckBoxAck.IsChecked == true, this.CheckBoxSilent.IsChecked == true, this.CmbCallOutCycle.SelectedIndex, radioDevice, isFallbackAttempt: false);
                    break;
                }
                case SendMessage.SendType.Status:
                    // The selected status name is turned into its hex code; with no selection
                    // StringTable.GetCachedString20() is passed to GetHexStatusCodeFromName
                    // instead.
                    flag = await SendMessage.Send(Status.GetHexStatusCodeFromName(this.CmbStatus.SelectedItem?.ToString() ?? StringTable.GetCachedString20()), SendMessage.SendType.Status, rList, list, this.CheckBoxAck.IsChecked == true, this.CheckBoxSilent.IsChecked == true, this.CmbCallOutCycle.SelectedIndex, radioDevice, isFallbackAttempt: false);
                    break;
                case SendMessage.SendType.BrivoZaAlarm:
                    // This path passes only the resolved lists; the acknowledge, silent, cycle and
                    // radio device options are not used.
                    flag = await this.SendMessagesAsync(rList, list);
                    break;
                case SendMessage.SendType.PegelData:
                    flag = await SendMessage.Send(global::AlarmJobs.Sample.BuildReport(), SendMessage.SendType.mSDS, rList, list, this.CheckBoxAck.IsChecked == true, this.CheckBoxSilent.IsChecked == true, this.CmbCallOutCycle.SelectedIndex, radioDevice, isFallbackAttempt: false);
                    break;
                default:
                    // For all other types the text box content and the requested type are passed
                    // through unchanged.
                    flag = await SendMessage.Send(this.TextMessage.Text, requestedType, rList, list, this.CheckBoxAck.IsChecked == true, this.CheckBoxSilent.IsChecked == true, this.CmbCallOutCycle.SelectedIndex, radioDevice, isFallbackAttempt: false);
                    break;
            }
            if (flag)
            {
                Log.AddLine(StringTable.Bbb(), Log.Mode.minimal, StringTable.GetCachedString45(), null, null, TimeSpan.Zero, null, StringTable.BbC(), StringTable.GetCachedString275());
                // For a successful call-out with ChkSendBrivoZa checked, SendMessagesAsync runs as
                // well; its result does not change anything here.
                if (requestedType == SendMessage.SendType.CallOut && this.ChkSendBrivoZa.IsChecked == true)
                {
                    await this.SendMessagesAsync(rList, list);
                }
                // A priority call-out also raises an alarm on the monitor, but only when
                // FormMonitor.GetThis() returns a window. InternalALARM is set before the alarm is
                // generated.
                if (requestedType == SendMessage.SendType.CallOut && this.CheckBoxPriority.IsChecked == true && FormMonitor.GetThis() != null)
                {
                    FormMonitor.InternalALARM = true;
                    FullAlarmData sa = new FullAlarmData();
                    sa.Einsatznummer = StringTable.GetCachedString310();
                    sa.Sender = StringTable.sz();
                    sa.Stichwort = this.TextMessage.Text;
                    sa.DateTimeAlarm = DateTime.Now;
                    // Severity is looked up from the cycle index as text. Example: index 2 becomes
                    // "2".
                    sa.Severity = Severity.GetSeverity(this.CmbCallOutCycle.SelectedIndex.ToString());
                    FormMonitor.GetThis()?.GenerateMonitorAlarm(sa);
                }
            }
        }
    }
}
