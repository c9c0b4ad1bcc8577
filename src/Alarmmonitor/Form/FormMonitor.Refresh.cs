/*
 * Runs the control's periodic refresh pass and builds the Telegram messages for a monitor alarm.
 * OnControlEventAsync lets only one pass run at a time and then awaits RunRefreshAsync. That pass
 * updates the clock, starts background loads and does a once-per-day renewal. It then checks the
 * license, times an active alarm for auto-reset and a one-time print, and expires DIVERA alarms.
 * Finally it plays exercise reminders, fires a scheduled simulation and sends every preplanned
 * message that is due. State carried between passes lives in pendingCount, midnightTime,
 * incidentStopwatch, incidentOffset, printTimeSeconds and audiodatelist.
 */
using AlarmJobs;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.SettingsUI;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;
using Point = System.Windows.Point;

#pragma warning disable CS8618

namespace Alarmmonitor.Form
{
    /// <summary>
    /// Interaktionslogik für FormMonitor.xaml
    /// </summary>
    public partial class FormMonitor : UserControl
    {
        private async Task RunRefreshAsync()
        {
            // Most checks below compare against this one snapshot, so they agree on the same
            // instant within a pass.
            var now = DateTime.Now;
            infoControl?.SetTime(now.ToLongTimeString() + Alarmmonitor.Language.Uhr);
            BackgroundWork.Run(nameof(WetterWarnungen), () => WetterWarnungen.LoadWarnings(Webserver.ClientDomain), nameof(FormMonitor));
            ReadDataFromTetraControlServer.ReadInBackground();
            // midnightTime holds the start of the next day. Moving it forward to tomorrow's
            // midnight right away means this daily block runs once per day: a pass at 00:00:02
            // sets it to the following 00:00 and later passes skip it.
            if (now >= midnightTime)
            {
                midnightTime = DateTime.Today.AddDays(1);
                BackgroundWork.Run(nameof(PunktAlarmHelper), () => PunktAlarmHelper.CheckAlarmState(), nameof(FormMonitor));

                if (!AlarmIsActive)
                {
                    // BeginInvoke queues the reset on the UI thread without waiting for it. The
                    // reset is skipped while an alarm is shown so the running display is not
                    // cleared.
                    Application.Current.Dispatcher.BeginInvoke(ResetAlarmScreen);
                }

                LoadCalendarIfPresent();
                ScreenMessage.Renew();
                // Clearing both day markers lets the weather state be tracked afresh for the new
                // day.
                Settings.WeatherDataDayMarker = false;
                Settings.WeatherDataFaultyDayMarker = false;
                ScreenStatistic.RenewStatisticsScreen();
                BackgroundWork.Run(nameof(WebMessageController), () => WebMessageController.SetMessages(), nameof(Webserver));
            }

            // A failed license check closes the monitor and ends the pass before any alarm timing
            // or sending happens.
            if (await License.CheckLicensedIssiAsync() == false)
            {
                HandleClosing();
                return;
            }

            if (AlarmIsActive)
            {
                // The stopwatch starts on the first pass that sees an active alarm, so elapsed
                // time counts from that pass.
                if (!incidentStopwatch.IsRunning)
                {
                    incidentStopwatch.Start();
                }

                // Alarm age is the stopwatch time plus incidentOffset. With an offset of 2
                // minutes, 3 minutes elapsed and ResetAlarmTimeInMinutes set to 5, the total is
                // 300 seconds and the alert is reset.
                TimeSpan AlarmTimer = incidentStopwatch.Elapsed + incidentOffset;
                if (AlarmTimer.TotalSeconds >= Settings.ResetAlarmTimeInMinutes * 60)
                {
                    ResetAlert(Alarmmonitor.Language.Reset_nach_x_Minuten_erfolgt);
                }

                int pt = Settings.PrintTime;
                // The print fires once per alarm: after it fires, printTimeSeconds equals pt, so
                // later passes fail that test until it is set back to -1. Internal and test alarms
                // never print. With pt = 120, it fires on the first pass where the alarm is at
                // least 120 seconds old.
                if (pt > 0 && (int)AlarmTimer.TotalSeconds >= pt && printTimeSeconds != pt && !InternalALARM && !FormSimulation.TestALARM)
                {
                    Log.AddLine("Druckzeitpunkt erreicht.", Log.Mode.full, nameof(FormMonitor));
                    var alarm = _alarmManager.CurrentAlarm;
                    if (alarm != null)
                    {
                        // The alarm is read before the task starts, so the task prints that alarm
                        // even if CurrentAlarm changes meanwhile. The task is not awaited.
                        Task.Run(async () =>
                        {
                            await Print(alarm.Id, Settings.PrintDocument);
                        });
                    }
                    else
                    {
                        Log.AddLine(Alarmmonitor.Language.Der_Alarm_konnte_nicht_zugewiesen_werden, Log.Mode.full, nameof(FormMonitor));
                    }

                    // Set even when no alarm was found, so a missing alarm is logged once instead
                    // of on every pass.
                    printTimeSeconds = pt;
                }
            }
            else
            {
                // The cleanup runs only on the first pass after an alarm ends, since the stopwatch
                // is running only then.
                if (incidentStopwatch.IsRunning)
                {
                    incidentStopwatch.Reset();
                    incidentOffset = TimeSpan.Zero;
                    printTimeSeconds = -1;
                    CancelBackgroundWork();
                }
                printTimeSeconds = -1;
            }
            // Loops over a copy of alarm_list. An alarm expires once it was raised at or before
            // now minus the reset time: with 30 minutes and now at 10:00, an alarm from 09:30 is
            // cleared.
            foreach (var alert in DIVERAAlarm.alarm_list.ToList())
            {
                if (alert.isAlarmed)
                {
                    if (alert._alarmedAt <= now.AddMinutes(-Settings.ResetAlarmTimeInMinutes))
                    {
                        alert.isAlarmed = false;
                        Subscriber.RefreshDIVERA();
                    }
                }
            }
            if (Settings.UseAudioDate)
            {
                foreach (var exercise in ScreenCalendar.exercise_List)
                {
                    if (exercise.TimeEvent == null)
                        continue;

                    // A time-only string parses onto today's date, so time minus now gives the
                    // seconds until today's event.
                    if (DateTime.TryParse(exercise.TimeEvent, out DateTime time))
                    {
                        string dt = $"{exercise.DateEvent.ToString(Alarmmonitor.Language.dd_MM_yyyy)}{Alarmmonitor.Language.um_str}{time.ToString(Alarmmonitor.Language.HH_mm_ss)}";

                        double alarmDateInSec = (time - now).TotalSeconds;
                        // Plays when the event is today and AudioDateTime minutes away, give or
                        // take one second. With 10 minutes and an event at 19:00, it plays between
                        // 18:49:59 and 18:50:01. The date-and-time key stops a second play inside
                        // that window.
                        if (!audiodatelist.Contains(dt) && exercise.DateEvent.Date == now.Date && Math.Abs(alarmDateInSec - Settings.AudioDateTime * 60) <= 1)
                        {
                            AudioPlayer.Play(Settings.AudioDatePath);
                            audiodatelist.Add(dt);
                        }
                    }
                }
            }
            if (Settings.SimulationVorplanungDatum != null && Settings.SimulationVorplanungDatum != DateTime.MinValue)
            {
                // The scheduled simulation is cleared and saved before the alarm is created, so it
                // fires only once and does not fire again after a restart.
                if (now >= Settings.SimulationVorplanungDatum)
                {
                    Settings.SimulationVorplanungDatum = DateTime.MinValue;
                    Settings.SaveXML();
                    Application.Current.Dispatcher.BeginInvoke(FormSimulation.CreateSimAlarm);
                }
            }

            // Entries due by now are taken out of All before they are handled. Each therefore
            // fires once, even when a branch below skips it with continue.
            var sendDatas = PreplannedSend.All.Where(x => x.ScheduledTime <= DateTime.Now).ToList();
            foreach (var preSend in sendDatas)
            {
                PreplannedSend.All.Remove(preSend);
                var receiver = Subscriber.SubscriberList.Where(x => MatchesSubscriber(x, preSend)).ToList();
                // With no GSSIs set on the entry, the GSSI list stays empty instead of matching
                // against all groups.
                var gssiList = preSend.ReceiverGssis == null || preSend.ReceiverGssis.Count == 0 ? new List<Gssi>() : Gssi.GssiList.Where(x => MatchesGssi(x, preSend)).ToList();
                // These five types do not need ISSI or GSSI receivers. All other types are
                // silently dropped when no receiver matches.
                if (receiver.Count == 0 && gssiList.Count == 0 && preSend.Type != SendMessage.SendType.Action && preSend.Type != SendMessage.SendType.TelegramMessage && preSend.Type != SendMessage.SendType.DIVERAMessage && preSend.Type != SendMessage.SendType.DIVERAAlarm && preSend.Type != SendMessage.SendType.FireboardAlarm)
                {
                    continue;
                }
                // Places one call per matched subscriber, using the unknown label when the name is
                // null; nothing happens while FrmSend is null.
                if (preSend.Type == SendMessage.SendType.Call)
                {
                    foreach (var Issi in receiver)
                    {
                        FrmSend?.Call(Issi._Name ?? Alarmmonitor.Language.Unbekannt);
                    }
                }
                else if (preSend.Type == SendMessage.SendType.DIVERAAlarm)
                {
                    if (!Settings.UseDIVERA)
                    {
                        continue;
                    }
                    // Uses the first DIVERA alarm in the list and skips sending when there is none
                    // or it has no access key.
                    Alarmmonitor.Class.Alarm.DIVERAAlarm? currAlarm = Alarmmonitor.Class.Alarm.DIVERAAlarm.alarm_list.FirstOrDefault();
                    if (currAlarm == null || string.IsNullOrWhiteSpace(currAlarm._acceskey))
                    {
                        continue;
                    }

                    BackgroundWork.Run("SendTelegram", async () =>
                    {
                        var result = await SendMessage.SendDutyToDIVERA(currAlarm, new SendDutyMessage(currAlarm._acceskey), preSend.Text);
                        // When DIVERA does not accept the message, the text goes to Telegram
                        // instead, followed by a system alarm noting the DIVERA result.
                        if (!result)
                        {
                            await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Generally, SendMsgToTelegram.TextPicture.Text, LanguageClass.NonNull(preSend.Text));
                            await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Generally, SendMsgToTelegram.TextPicture.Text, "Systemalarm", $"DIVERA-Antwort: {result}");
                        }
                    });
                }
                else if (preSend.Type == SendMessage.SendType.DIVERAMessage)
                {
                    if (!Settings.UseDIVERA)
                    {
                        continue;
                    }
                    // Runs without being awaited. A false result from DIVERA makes Telegram carry
                    // the original text plus an explanatory system message.
                    _ = Task.Run(async () =>
                    {
                        if (await SendMessage.SendMessageToDIVERA(preSend.Text) == false)
                        {
                            await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Generally, SendMsgToTelegram.TextPicture.Text, LanguageClass.NonNull(preSend.Text));
                            await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Generally, SendMsgToTelegram.TextPicture.Text, "Systemalarm", "Ursprungsmeldung wird per Telegram versendet da ein Fehler bei DIVERA aufgetreten wird.");
                        }
                    });
                }
                else if (preSend.Type == SendMessage.SendType.CallOut)
                {
                    SendMessage.Send(preSend.Text, SendMessage.SendType.CallOut, receiver, gssiList, preSend.Confirmation, preSend.UserResponse, preSend.Severity, alarm: null);

                    // When TriggerMonitor is set, the monitor also raises its own alarm.
                    // InternalALARM is set first, which keeps the print step above from firing for
                    // it.
                    if (preSend.TriggerMonitor)
                    {
                        InternalALARM = true;
                        GenerateMonitorAlarm(new FullAlarmData()
                        {
                            Sender = Alarmmonitor.Language.SendungvonAlbeLor,
                            Stichwort = preSend.Text,
                            Severity = Severity.GetSeverity(preSend.Severity.ToString()),
                            Einsatznummer = Alarmmonitor.Language.Leer,
                            DateTimeAlarm = DateTime.Now,
                            Source = FullAlarmData.AlarmSource.Manual
                        });
                    }
                }
                else if (preSend.Type == SendMessage.SendType.Action)
                {
                    // Each action name is looked up in ActionList, and names that are not found
                    // are skipped.
                    foreach (var item in preSend.Actions)
                    {
                        var al = AlarmAction.ActionList.FirstOrDefault(x => x._Name == item);
                        if (al != null)
                        {
                            AlarmAction.Evaluate(Alarmmonitor.Language.message, false, al._Name, -1, true, Alarmmonitor.Language.Unbekannt);
                        }
                    }
                }
                else if (preSend.Type == SendMessage.SendType.TelegramMessage)
                {
                    BackgroundWork.Run("SendTelegram", async () =>
                    {
                        await Alarmmonitor.Class.SendDataToWeb.SendMsgToTelegram.Send(preSend.msgtype, Class.SendDataToWeb.SendMsgToTelegram.TextPicture.Text, LanguageClass.NonNull(preSend.Text));
                    });
                }
                else if (preSend.Type == SendMessage.SendType.BrivoZaAlarm)
                {
                    BackgroundWork.Run("SendBrivoZaMessage", async () =>
                    {
                        await PunktAlarmHelper.SendData(preSend.Text, preSend.Severity > 0, receiver.ToList(), gssiList.ToList());
                    }, Alarmmonitor.Language.UnrealValueNo);
                }
                else if (preSend.Type == SendMessage.SendType.FireboardAlarm)
                {
                    // Passes the text to the Fireboard handler and then logs the request in the
                    // main list box as a sent system message.
                    FireboardClient.HandleAlarm(preSend.Text);
                    AddMainListBoxStatic("Simulierte Externe Anfrage " + preSend.Text, MessageType.System, MessageDirection.Send, Alarmmonitor.Language.Unbekannt, false, Alarmmonitor.Language.Unbekannt, new SolidColorBrush(Color.FromRgb(255, 255, 255)), new SolidColorBrush(Color.FromRgb(0, 120, 215)), Alarmmonitor.Language.Unbekannt);
                }
                else if (preSend.Type == SendMessage.SendType.EmergencyEye || preSend.Type == SendMessage.SendType.RemoteControl)
                {
                    // Picks the display name used in both the log line and the list box entry.
                    string SendTypeName = preSend.Type switch
                    {
                        SendMessage.SendType.EmergencyEye => Alarmmonitor.Language.EmergencyEye,
                        SendMessage.SendType.RemoteControl => Alarmmonitor.Language.RemoteControl,
                        _ => Alarmmonitor.Language.Symbol,
                    };
                    Log.AddLine($"Simulierte Externe Anfrage {SendTypeName} ausgelöst.", Log.Mode.important, nameof(FormMonitor));
                    AddMainListBoxStatic($"Simulierte Externe Anfrage {SendTypeName} ausgelöst.", MessageType.System, MessageDirection.Send, Alarmmonitor.Language.Unbekannt, false, Alarmmonitor.Language.Unbekannt, System.Windows.Media.Brushes.Black, System.Windows.Media.Brushes.Orange, Alarmmonitor.Language.Unbekannt);
                }
                else
                {
                    // Every other type goes to the general sender with the matched subscribers and
                    // groups.
                    SendMessage.Send(preSend.Text, preSend.Type, receiver, gssiList, preSend.Confirmation, preSend.UserResponse, preSend.Severity, alarm: null);
                }
            }
            // Saves and refreshes the schedule view only if this pass removed entries. Invoke
            // waits until the view has been updated on FrmSend's dispatcher.
            if (sendDatas.Count > 0)
            {
                PreplannedSend.SaveAll();
                FrmSend?.Dispatcher.Invoke(() => FrmSend?.UpdateGUISchedule());
            }
        }

        private async void OnControlEventAsync(object? sender, EventArgs e)
        {
            // Exchange sets the flag to 1 and returns its old value. A 1 means an earlier pass is
            // still awaiting, so this event is dropped rather than queued.
            if (Interlocked.Exchange(ref pendingCount, 1) == 1)
            {
                return;
            }

            // The handler is async void, so any exception from the pass has to be caught here; it
            // is logged and the next event tries again.
            try
            {
                await RunRefreshAsync();
            }
            catch (Exception ex)
            {
                Log.AddLine("Fehler bei der zyklischen Aktualisierung: " + ex, Log.Mode.most, nameof(FormMonitor));
            }
            finally
            {
                // Clearing the flag in finally lets the next event run a pass even after this one
                // threw.
                Interlocked.Exchange(ref pendingCount, 0);
            }
        }

        /// <summary>
        /// Sends three Telegram messages in order: the alarm text with emoji, navigation buttons if
        /// a location can be built, and a map image if one is produced.
        /// </summary>
        private async Task GenerateMonitorAlarmAsync(FullAlarmData alarm)
        {
            await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Alarm, SendMsgToTelegram.TextPicture.Text, FullAlarmData.GetAlarmTextWithEmoji(alarm), Alarmmonitor.Language.Unbekannt, false);
            string? mapsLink = null;

            // Coordinates are used only when both are present and nonzero. Invariant culture keeps
            // the decimal point independent of the system locale.
            if (alarm.Latitude != null && alarm.Longitude != null && alarm.Latitude != 0 && alarm.Longitude != 0)
            {
                mapsLink = alarm.Latitude.Value.ToString(CultureInfo.InvariantCulture) + Alarmmonitor.Language.Komma + alarm.Longitude.Value.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Ortsteil is preferred over Ort when it is set.
                string? town = !string.IsNullOrWhiteSpace(alarm.Ortsteil) ? alarm.Ortsteil : alarm.Ort;
                // Blank parts are left out before joining. Street "Hauptstr.", number "5", no
                // Ortsteil and Ort "X" give those three parts joined by the Space separator, and
                // the result is then URL-escaped.
                string address = string.Join(Alarmmonitor.Language.Space, new[] { alarm.Strasse, alarm.Hausnummer, town }.Where(x => !string.IsNullOrWhiteSpace(x)));
                if (!string.IsNullOrWhiteSpace(address))
                {
                    mapsLink = Uri.EscapeDataString(address);
                }
            }

            // The same location string is added to both map links, so the buttons are sent only
            // when a location was built.
            if (!string.IsNullOrWhiteSpace(mapsLink))
            {
                await SendMsgToTelegram.SendWithButtons(SendMsgToTelegram.MsgType.Alarm,
                    Alarmmonitor.Language.Navigationsoptionen_anzeigen,
                    new ButtonRow<(string, string)>(new[]
                    {
                        (Alarmmonitor.Language.Apple_Maps, Alarmmonitor.Language.https_maps_apple_com_q + mapsLink),
                        (Alarmmonitor.Language.Google_Maps, Alarmmonitor.Language.https_maps_google_com_api_1_dir + mapsLink)
                    }));
            }

            // Renders a 1000 by 500 map at zoom 15 on the thread pool. An empty result sends no
            // image.
            var bild = (await Task.Run(async () => await StaticMap.CreateMapLeaflet(alarm, 1000, 500, 15, -1, false)))!;
            if (!string.IsNullOrEmpty(bild))
            {
                await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Alarm, SendMsgToTelegram.TextPicture.Pdf, Alarmmonitor.Language.Der_Alarm, bild, false);
            }
        }
    }
}
