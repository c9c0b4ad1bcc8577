/*
 * Handles incoming subscriber status replies and incoming alarms for the monitor form.
 * SetAlarmInList resolves a status code and its subscriber, then reports the reply to Telegram,
 * the log, the main list, Divera and BrivoZa. While an alarm is active, it also records the reply
 * and recounts group availability. DoAlarm clears stale subgroup flags, evaluates the alarm and
 * sets AlarmIsActive, which the reply bookkeeping depends on. It then drives screens, audio and
 * text, and forwards the alarm outward unless TestALARM or InternalALARM is set. SyncBrivoZa
 * retries a deferred BrivoZa sync until conditions allow it.
 */
using AlarmJobs;
using AlarmNotifications;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using static Alarmmonitor.Class.Alarm.CallOut;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.UpdateChecker;
using Alarmmonitor.Class.VehicleStatus;
using ChurchTracker.Class;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using static Alarmmonitor.Class.Alarm.AlarmManager;
using static Alarmmonitor.Class.Alarm.FullAlarmData;
using static Alarmmonitor.Class.DutyRotationData;
using static Alarmmonitor.Class.Settings;
using static Alarmmonitor.Class.Tetra.Subscriber;
using static Alarmmonitor.Class.Vehicles;
using static Alarmmonitor.Form.TranslateHelper;

namespace Alarmmonitor.Form
{
    public partial class FormMonitor : UserControl
    {
        private async Task SetAlarmInList(int iIssi, string iStatus, string? iResponseType, bool cancel_alarm, DateTime? timestamp, string? iInfo)
        {
            // The status is found by an exact match on its code; an unknown code skips the whole
            // method, so nothing is logged or forwarded.
            Status? Status = (Status.StatusList.FirstOrDefault(s => s._status == iStatus));

            if (Status != null)
            {
                Subscriber? subscriber = Subscriber.GetSubscriberFromIssi(iIssi);

                // Replies from unknown ISSIs, or from subscribers with ProcessIncomingData off,
                // stop here before any output or bookkeeping.
                if (subscriber == null || !subscriber.ProcessIncomingData) return;

                // An ISSI without a mapped name is shown as "Unbekannt" in every message below.
                string tsi = GetNameFromIssi(iIssi) ?? "Unbekannt";
                string statusMsg = Status._statusName;
                string? diveraStatus = Status._diveraStatus;
                string sendertext = !cancel_alarm ? "(Sender: " + iResponseType + ")" : "(Zurückgezogen)";
                // A repeated reply suppresses Telegram, the log, the main list entry and the
                // stored reply. It still reaches Divera and BrivoZa and still updates the icon and
                // card colour.
                bool avoidMessage = Alarmmonitor.Class.Alarm.StatusChangeProcessor.IsRepeatedResponse(iIssi, iStatus);


                // Telegram only gets new replies and never during a simulated test alarm.
                if (!avoidMessage && (!Settings.ShowOnlyAuthorisedSenders || subscriber != null) && !Alarmmonitor.Form.SettingsUI.FormSimulation.TestALARM)
                {
                    string message = $"*BOS-Status* {tsi}{Environment.NewLine}{statusMsg} {sendertext}";
                    SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Request, SendMsgToTelegram.TextPicture.Text, message);
                    // BrivoZa is only asked about the status while its alarm list holds at
                    // least one alarm.
                    if (Alarmmonitor.Class.Alarm.BrivoZaAlarm.alarm_list.Count > 0)
                        await BrivoZaClient.CheckStatusAsync(StringTable.GetCachedString100(), message);

                }

                if (!avoidMessage)
                {
                    string statusMessage = statusMsg + " " + sendertext;
                    Class.Log.AddLine(BuildLogLine(statusMessage, MessageType.Status, MessageDirection.Receive, tsi), Log.Mode.most, StyleConfig.Colors.logOthers);
                    // The info column takes iInfo when it has text; otherwise it shows "-" for a
                    // normal reply or the DeAlarm response type for a withdrawal.
                    AddMainListBox(statusMessage, MessageType.Status, MessageDirection.Receive, tsi, false, "-", String.IsNullOrWhiteSpace(iInfo) ? (!cancel_alarm ? "-" : ResponseType.DeAlarm) : iInfo, StringTable.GetCachedString96(), "-");
                }

                // Because && binds tighter than ||, this is true either when InternalALARM is set,
                // or when no test runs, some subgroup is alarmed, and the reply is not a
                // withdrawal or withdrawals are allowed by UseDeAlarmSendResponseToInterface. For
                // example, a withdrawal with that setting off is forwarded only during an internal
                // alarm.
                if (
                    !FormMonitor.InternalALARM &&
                    !Alarmmonitor.Form.SettingsUI.FormSimulation.TestALARM &&
                    SubGroups.SubGroupsList.Any(s => s._IsAlarmed) &&
                    (!cancel_alarm || Settings.UseDeAlarmSendResponseToInterface) ||
                    FormMonitor.InternalALARM
                  )
                {
                    // Divera and BrivoZa are called in parallel and awaited together, so a
                    // fault in either surfaces from Task.WhenAll after both have run.
                    List<Task> tasks = new List<Task>();
                    // Subscribers without a Divera key are not sent to Divera.
                    if (!string.IsNullOrEmpty(subscriber.divera_key))
                    {
                        tasks.Add(DiveraDispatcher.SendStatusAsync(subscriber.divera_key, diveraStatus));
                    }

                    if (!string.IsNullOrEmpty(subscriber.BrivoZaKey))
                    {
                        // BrivoZa gets the status text code, or its decimal form when the text
                        // code is blank.
                        tasks.Add(BrivoZaClient.RegisterAccessKeyAsync(subscriber.BrivoZaKey, String.IsNullOrWhiteSpace(Status._status) ? Status._statusDecimal.ToString()! : Status._status, Status._statusName, tsi));
                    }


                    // Nothing is awaited when the subscriber has neither key.
                    if (tasks.Count > 0)
                    {
                        await Task.WhenAll(tasks);
                    }

                }


                // Icon, card and counter updates only happen while an alarm is active, which
                // DoAlarm sets.
                if (AlarmIsActive == true)
                {
                    subscriber.SetDeAlarmIcon(cancel_alarm);

                    // A reply is stored on the subscriber only if the subscriber has cards.
                    if (AlarmIsActive == true & subscriber.HasCards == true)
                    {
                        // A missing timestamp falls back to the local time of arrival.
                        var response = new Subscriber.Reply
                        {
                            status = iStatus,
                            timestamp = timestamp ?? DateTime.Now
                        };
                        string? colorstring = Status._Color;
                        // The card gets a feedback colour and becomes visible only when the status
                        // defines a colour, given as an HTML colour string.
                        if (!string.IsNullOrEmpty(colorstring))
                        {
                            var colorx = System.Drawing.ColorTranslator.FromHtml(colorstring);
                            subscriber.SetFeedbackColor(colorx);
                            subscriber.SetCardVisible();
                        }

                        if (!avoidMessage)
                        {
                            // Each non-repeated reply is appended, so the list keeps every status
                            // change in order.
                            subscriber.response.Add(response);


                            if (_alarmManager?.CurrentAlarm != null)
                            {
                                // SourceId is the de-alarm user id for withdrawals and the ISSI as
                                // text otherwise; the repository is saved after each added
                                // response.
                                _alarmManager.CurrentAlarm.Responses.Add(new AlarmResponseData
                                {
                                    Issi = iIssi,
                                    Name = tsi,
                                    Typ = !cancel_alarm ? ResponseType.Alarm : ResponseType.DeAlarm,
                                    SourceId = cancel_alarm ? subscriber.dealarm_userid : iIssi.ToString(),
                                    Status = Status._statusName,
                                    Timestamp = timestamp ?? DateTime.Now
                                });
                                AlarmRepository.Save();
                            }
                        }
                    }
                    // Counters are zeroed first so the recount below does not add onto earlier
                    // totals.
                    foreach (var group in MonitorGroup.MonitorGroupsList)
                    {
                        group.count_avail = 0;
                    }

                    // Only subscribers with at least one reply who have not withdrawn count as
                    // available. One subscriber in two groups raises both groups' counts.
                    List<Subscriber> subscribers = Subscriber.SubscriberList.Where(t => t.response.Any() && !t.cancel_alarm).ToList();
                    foreach (var subscriber1 in subscribers)
                    {
                        foreach (var item in MonitorGroup.MonitorGroupsList)
                        {
                            if (subscriber1.IsInGroup(item._Name))
                            {
                                item.count_avail += 1;

                            }
                        }
                    }

                    foreach (var item in MonitorGroup.MonitorGroupsList)
                    {
                        // For example, 3 available out of 12 members shows "3/12" on both the main
                        // and second screen labels.
                        string text = $"{item.count_avail}/{item.count}";
                        if (item.LblValueMain != null) item.LblValueMain.Text = text;
                        if (item.LblValueSScreen != null) item.LblValueSScreen.Text = text;
                    }
                    // The overall counter uses the number of distinct available subscribers, not
                    // the sum of the group counts.
                    int anzresponse = subscribers.Count;
                    ResponseCounterText = FormatResponseCounter(anzresponse, MonitorGroup.CountTotal);
                }

            }
            return;
        }

        /// <summary>
        /// Being async void, callers can't await this method or catch its exceptions; it runs to
        /// its first await synchronously.
        /// </summary>
        private async void DoAlarm(FullAlarmData iCurrentAlarm)
        {
            Log.AddLine(BuildLogLine(TranslateHelper.Tr("LogAlarmReceived", "Alarm empfangen"), MessageType.System, MessageDirection.Send, "Connection"), Log.Mode.most, StyleConfig.Colors.logOthers);
            Log.AddLine($"Alarm ID: {iCurrentAlarm?.ToString()}, Quelle: {AlarmSequenceItem.GetSourceDisplay(iCurrentAlarm!.Source)}", Log.Mode.minimal, StyleConfig.Colors.logOthers);

            AlarmtextParser AlarmtextParser = new AlarmtextParser(iCurrentAlarm);
            // Subgroups alarmed more than five minutes ago are cleared before evaluation. For
            // example, a subgroup alarmed at 10:00 is reset by an alarm at 10:06.
            foreach (SubGroups subGroups in SubGroups.SubGroupsList)
            {
                if (subGroups._TimeStampAlarm < DateTime.Now.AddMinutes(-5))
                {
                    subGroups._IsAlarmed = false;
                }
            }
            AlarmStateEvaluator.EvaluateAlarm(iCurrentAlarm!);

            if (!Alarmmonitor.Form.SettingsUI.FormSimulation.TestALARM)
            {
                // Resource statistics are reset only for real alarms, so a test run keeps the last
                // real alarm's data.
                AlarmTimerStatistic.ResourcesIn3.Clear();

            }

            AlarmTimerStatistic.CurrentAlarmId = iCurrentAlarm!.AlarmId;
            AlarmTime = iCurrentAlarm.DateTimeAlarm;
            // Setting this before the screens and services run lets replies that arrive meanwhile
            // be counted by SetAlarmInList.
            FormMonitor.AlarmIsActive = true;

            ActivateAlarmScreens();
            RestartBackgroundWork();
            PlayAudioCallout();
            DisplayAlarmtext(AlarmtextParser.Parse());

            if (!Alarmmonitor.Form.SettingsUI.FormSimulation.TestALARM && !FormMonitor.InternalALARM)
            {
                // Alarm text is forwarded only for real, non-internal alarms.
                ForwardAlarmText(AlarmtextParser.Parse(), iCurrentAlarm.Sender);
            }

            ShowVehicleToUI();
            UpdateDutyRotationAssignedDisplay();

            // Fireboard is fed once per incident number. Storing the number before the background
            // run means a repeated alarm with the same number is not sent again; the run is not
            // awaited.
            if (!Alarmmonitor.Form.SettingsUI.FormSimulation.TestALARM && !FormMonitor.InternalALARM && Settings.UseFireboardAlarm && FireboardClient.einsatznummer != iCurrentAlarm.Einsatznummer)
            {
                FireboardClient.einsatznummer = iCurrentAlarm.Einsatznummer;
                _ = Alarmmonitor.Class.BackgroundWork.Run(TranslateHelper.Tr("FireboardServer", "Fireboard Server"), async () => await FireboardClient.HandleAlarm(iCurrentAlarm!), null);
            }

            Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control?.SetAlarmMapMarker(iCurrentAlarm);
            Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2?.SetAlarmMapMarker(iCurrentAlarm);

            DispatchAlarmUpdate(iCurrentAlarm);

            Subscriber? subscriber = null;
            // The sender is looked up by ISSI when it is positive; a null or non-positive ISSI
            // falls back to the sender name.
            int? issi = (iCurrentAlarm.SenderISSI);
            if (issi > 0)
            {
                subscriber = GetSubscriberFromIssi(iCurrentAlarm.SenderISSI);
            }
            else
            {
                subscriber = GetSubscriberFromName(iCurrentAlarm.Sender);
            }

            // At most one main list entry is added. It needs the first subgroup that is alarmed,
            // has _ShowAlarm of 1 or less, was alarmed within the last minute and appears in the
            // alarm's sub-addresses. A leading '&' is ignored, so "&12" matches "12", and with
            // ShowOnlyAuthorisedSenders the sender must be known.
            foreach (SubGroups subgroup in SubGroups.SubGroupsList)
            {
                string? subgroupname = subgroup._SubGroup?.TrimStart('&');
                if (subgroup._IsAlarmed == false) continue;
                if (subgroup._ShowAlarm > 1) continue;
                if (subgroup._TimeStampAlarm < DateTime.Now.AddMinutes(-1)) continue;
                if (!iCurrentAlarm.SubAdressList.Any(s => s.Sub?.TrimStart('&') == subgroupname)) continue;
                if (Settings.ShowOnlyAuthorisedSenders && subscriber == null) continue;
                AddMainListBox(AlarmtextParser.Parse(), MessageType.Callout, MessageDirection.Receive, iCurrentAlarm.Sender);
                break;
            }
            UpdateAlarmHeader(iCurrentAlarm.Sender, iCurrentAlarm.Severity);

            UpdateSoSiState(iCurrentAlarm.SoSi);

            alarmText = AlarmtextParser.Parse();
            Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control?.SetAlarmText(alarmText);
            Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2?.SetAlarmText(alarmText);
            Alarmmonitor.Class.Screens.ScreenAlarmmonitor.UpdateAlarmVehicles(AlarmtextParser.Parse(), iCurrentAlarm);

            // Subgroups are fetched only when some sub-address requests a vehicle, and only for
            // real, non-internal alarms.
            bool anyvehiclealarmed = iCurrentAlarm.SubAdressList.Count > 0 && iCurrentAlarm.SubAdressList.Any(t => t.Request == true);
            if (anyvehiclealarmed && !Alarmmonitor.Form.SettingsUI.FormSimulation.TestALARM && !FormMonitor.InternalALARM)
            {
                GetAlarmSubGroups(iCurrentAlarm);
            }

            // Divera and BrivoZa are awaited in turn; a failed Divera send (its client can't be
            // built while its hidden base address is empty) is logged and BrivoZa still runs.
            if (!Alarmmonitor.Form.SettingsUI.FormSimulation.TestALARM && !FormMonitor.InternalALARM)
            {
                try { await DiveraDispatcher.SendAlarmAsync(iCurrentAlarm); }
                catch (Exception ex) { Log.AddLine(BuildLogLine(ex.Message, MessageType.System, MessageDirection.Send, "DIVERA"), Log.Mode.most, StyleConfig.Colors.logOthers); }
                await BrivoZaClient.SendAlarmToGroupsAsync(iCurrentAlarm, false, null);
            }

            // The house alarm view is shown only in a simulated test with UseHouseAlarm on and no
            // internal alarm.
            bool useHouseAlarm = Alarmmonitor.Form.SettingsUI.FormSimulation.UseHouseAlarm && Alarmmonitor.Form.SettingsUI.FormSimulation.TestALARM && !FormMonitor.InternalALARM;
            if (useHouseAlarm) DisplayHausalarmierung(AlarmtextParser.Parse(), iCurrentAlarm.Sender);
        }

        /// <summary>
        /// Makes up to 20 attempts: the first after 10 seconds, the rest after refreshDelay each.
        /// The deferred work runs once, on the first attempt where sync is enabled and the internet
        /// is available, and the loop then ends. If that never happens, the method returns without
        /// running it or logging.
        /// </summary>
        public static async Task SyncBrivoZa()
        {
            for (int i = 0; i < 20; i++)
            {
                await Task.Delay(i == 0 ? TimeSpan.FromSeconds(10) : refreshDelay);
                if (BrivoZaContactSync.Enabled && Internet.IsAvailable())
                {
                    await RunDeferredWorkAsync();
                    // The {i+1} placeholder is replaced with the one-based attempt, so the third
                    // try (i = 2) logs "3".
                    Log.AddLine(TranslateHelper.Tr("LogBrivoZaSync", "BrivoZa-Abgleich beim {i+1}. Versuch").Replace("{i+1}", (i + 1).ToString()), Log.Mode.most, StringTable.GetCachedString77());
                    break;
                }
            }
        }
    }

}
