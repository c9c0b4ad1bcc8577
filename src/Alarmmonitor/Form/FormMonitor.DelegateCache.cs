/*
 * Startup and timer handlers for the monitor form, kept in a nested helper that works on shared
 * static state such as the alarm action list, Settings, the Motorola port list and the DE alarm
 * relay. A timer tick re-enables alarm actions whose reactivation time has passed, then logs and
 * announces each one. The async initializers start Florix, pending services, the pager port, the
 * Motorola radio ports and the DE alarm login with its websocket. The remaining members set up the
 * screens, hide subscribers on the UI thread and answer alarm-state checks for groups and
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AlarmJobs;
using AlarmNotifications;
using Alarmmonitor.Class;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.DE_Alarm;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Localization;

namespace Alarmmonitor.Form;

public partial class FormMonitor : UserControl
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Runs on each timer tick and restores actions that were disabled with a reactivation
        /// time.
        /// </summary>
        internal void ReactivateTimerTick(object sender, EventArgs e)
        {
            bool changed = false;
            // Iterates over a ToList copy, so changes to ActionList during the loop cannot break
            // the enumeration.
            foreach (AlarmAction action in AlarmAction.ActionList.ToList())
            {
                // Skips actions that are enabled, have no reactivation time, or whose time is
                // still ahead; with ReactivateAt at 10:00 and the clock at 09:59, the action stays
                // disabled until a later tick.
                if (!action.IsDisabled || action.ReactivateAt == null ||
                    DateTime.Now < action.ReactivateAt.Value)
                    continue;

                // All three fields are cleared so the same action does not match again on the next
                // tick.
                action.IsDisabled = false;
                action.DisabledBy = null;
                action.ReactivateAt = null;
                changed = true;

                string actionMsg = StringTable.Vb() + action._Name + StringTable.GetCachedString205() +
                                   Environment.NewLine + StringTable.Vf();

                // Built the same way as actionMsg except for its leading string.
                string notificationMsg = StringTable.Gi() + action._Name +
                                         StringTable.GetCachedString205() + Environment.NewLine + StringTable.Vf();

                Log.AddLine(
                    BuildLogLine(StringTable.VG() + action._Name, MessageType.System,
                        MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.minimal,
                    StringTable.GetCachedString45(), null, null,
                    default(TimeSpan), null, StringTable.GetCachedString107(), StringTable.GetCachedString57());

                // Each reactivation is announced three ways: Telegram, a status check whose task
                // is discarded and not awaited, and the main list box.
                SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Action, SendMsgToTelegram.TextPicture.Text, actionMsg,
                    StringTable.GetCachedString20(), false);
                _ = BrivoZaClient.CheckStatusAsync(StringTable.GetCachedString100(), actionMsg);
                AddMainListBoxStatic(notificationMsg, MessageType.System, MessageDirection.Send,
                    StringTable.GetCachedString20(), false, StringTable.GetCachedString20(),
                    StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20());
            }

            // The JSON file is written once after the loop and only when at least one action
            // changed, so quiet ticks cause no write.
            if (changed)
            {
                AlarmAction.SaveJson();
            }
        }

        internal async Task InitFlorixAsync()
        {
            await Florix.InitAsync();
        }

        internal async Task ProcessPendingAsync()
        {
            await ServiceStarter.LoadAndStartAsync();
        }

        internal async Task InitPagerPortAsync()
        {
            // The pager port is opened only when server-client mode is off or this instance is the
            // server; otherwise the pager port setting is overwritten instead.
            if (!Settings.UseServerClient || Settings.Server)
            {
                await ComToP8GR.InitAsync();
                // The init PEI command is sent only after InitAsync has completed.
                await ComToP8GR.SendInitPeiAsync();
            }
            else Settings.ComPortPager = StringTable.GetCachedString20();
        }

        internal async Task OpenMotorolaPortsAsync()
        {
            // The index lines up three parallel lists; the data-only and name lists may be
            // shorter, so with two ports and one data-only entry, port 1 gets IsDataOnly false and
            // the fallback name.
            for (int index = 0; index < Settings.ComPortsMotorola.Count; index++)
            {
                string text = Settings.ComPortsMotorola[index];
                if (!string.IsNullOrWhiteSpace(text))
                {
                    ComToMotorola comToMotorola = new ComToMotorola(text, 115200)
                    {
                        IsDataOnly = index < Settings.MotorolaDataOnly.Count && Settings.MotorolaDataOnly[index],
                        DisplayName = index >= Settings.MotorolaNames.Count
                            ? StringTable.GetCachedString20()
                            : Settings.MotorolaNames[index] ?? StringTable.GetCachedString20()
                    };
                    // Each device is added to the list and registered with both handlers before
                    // its port is opened.
                    ComToMotorolaList.Add(comToMotorola);

                    ClientRegistry.AttachCom(comToMotorola);
                    MotorolaHandler.AddDevice(comToMotorola);

                    // Ports are opened one at a time, each awaited before the next.
                    await comToMotorola.OpenAsync();
                }
            }

            // DevicesReady is posted to the UI dispatcher only after the loop, and is skipped when
            // there is no current Application.
            Application.Current?.Dispatcher.BeginInvoke(new Action(RadioControlManager.DevicesReady));
        }

        internal async Task ConnectDeAlarmAsync()
        {
            DeAlarmLoginContext loginContext = new DeAlarmLoginContext();
            loginContext.Authenticator = new SessionClient();
            // The relay gets the same authenticator instance that performs the login.
            DeAlarmRelay.Client = loginContext.Authenticator;
            bool loggedIn = await loginContext.Authenticator.LoginAsync(Settings.DeAlarmUsername, Settings.DeAlarmPassword);
            // On a failed login, the failure is logged and no websocket is started.
            if (!loggedIn)
            {
                Log.AddLine(BuildLogLine(StringTable.Ber(), MessageType.System, MessageDirection.Send,
                        StringTable.GetCachedString20()), Log.Mode.minimal, StringTable.GetCachedString45(), null, null,
                    default(TimeSpan), null, StringTable.GetCachedString107(), StringTable.GetCachedString57());
                return;
            }

            List<string> list = await loginContext.Authenticator.FindRecentAlarmIdsAsync();
            // The recent alarm ids are joined into one log line.
            Log.AddLine(BuildLogLine(StringTable.Bqr() + string.Join(StringTable.ad(), list),
                    MessageType.System, MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.minimal,
                StringTable.GetCachedString45(), null, null,
                default(TimeSpan), null, StringTable.GetCachedString107(), StringTable.GetCachedString57());

            DeAlarmWebSocket deAlarmWebSocket = new DeAlarmWebSocket();
            // Three callbacks are registered through AddFaulted on the websocket.
            deAlarmWebSocket.AddFaulted(LogInfo);
            deAlarmWebSocket.AddFaulted(LogError);
            deAlarmWebSocket.AddFaulted(HandleMessageAsync);
            // The login context's AuthenticateAsync is passed as a delegate for the websocket to
            // call.
            await deAlarmWebSocket.StartAsync(loginContext.AuthenticateAsync, true);
        }

        internal void LogInfo() => Log.AddLine(BuildLogLine(StringTable.GetString5480(), MessageType.System,
                MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.minimal,
            StringTable.GetCachedString45(), null, null, default(TimeSpan),
            null, StringTable.GetCachedString107(), StringTable.GetCachedString57());

        /// <summary>
        /// The exception message, wrapped in two fixed strings, is appended only when ex is not
        /// null.
        /// </summary>
        internal void LogError(Exception ex) => Log.AddLine(BuildLogLine(StringTable.GetString5481() +
                (ex != null
                    ? StringTable.GetCachedString284() + ex.Message + StringTable.GetCachedString126()
                    : StringTable.GetCachedString20()),
                MessageType.System, MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.minimal,
            StringTable.GetCachedString45(), null, null,
            default(TimeSpan), null, StringTable.GetCachedString107(), StringTable.GetCachedString57());

        /// <summary>
        /// Forwards each websocket message text to the relay.
        /// </summary>
        internal async void HandleMessageAsync(string text)
        {
            await DeAlarmRelay.ProcessMessageAsync(text);
        }

        /// <summary>
        /// Order matters: both screens are initialized before availability and status are changed,
        /// and any exception skips the remaining steps and is logged at Log.Mode.most.
        /// </summary>
        internal void InitializeScreens()
        {
            try
            {
                ScreenAlarmmonitor.Init();
                ScreenAvailability.Init();
                Subscriber.ChangeAvailability();
                StatusScreen.CreateScreen();
                StatusScreen.ChangeStatus(false);
                ScreenAlarmmonitor.ChangeStatus();
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.GetString5482() + ex.Message, Log.Mode.most, StringTable.GetCachedString45(),
                    null, null, default(TimeSpan), null, StringTable.GetString5483(), StringTable.GetCachedString57());
            }
        }

        internal bool IsNotBlank(string text) => !string.IsNullOrWhiteSpace(text);

        internal async Task HideAllSubscribersAsync()
        {
            // Awaits the action built by the subscriber code, then runs it through the UI
            // dispatcher.
            Action action = await Subscriber.UnVisibleAllSubscriber();
            Application.Current.Dispatcher.BeginInvoke(action);
        }

        internal bool IsAlarmed(SubGroups group)
        {
            return group._IsAlarmed;
        }

        internal bool IsSubscriberInAlarm(Subscriber group)
        {
            // A subscriber counts as in alarm when the status of its last response counts and
            // MonitorGroup.Counts also agrees; with no responses, a null status is passed to
            // CountsInAlarm.
            return Status.CountsInAlarm(group.response.LastOrDefault()?.status) && MonitorGroup.Counts(group);
        }
    }
}
