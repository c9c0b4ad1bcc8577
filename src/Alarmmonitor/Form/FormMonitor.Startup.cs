/*
 * Runs the monitor form's startup and holds the helpers that feed its message log and alarm
 * panels. InitializeApplication first deletes a leftover file. It then initialises the subsystems,
 * starts two one-second DispatcherTimers, and switches features on by settings and license,
 * handing slow port and network work to BackgroundWork. Response counters, response lists and
 * headers are written to both alarm panels, ScreenAlarmmonitor.Control and Control2, and each null
 * panel is skipped. Send-log entries are found by id. A state that arrives before its entry is
 * parked in the static pendingStates map until it is claimed or expires. Texts and states are
 * mirrored to the connected server and/or the clients as one-line messages built by
 * FormatMessageLine and BuildStateMessage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SkiaSharp;
using AlarmJobs;
using Localization;
using Alarmmonitor.Class;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.ScreensUI;
using Brushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;

namespace Alarmmonitor.Form
{
    public partial class FormMonitor
    {
        // ==================== Konstruktor / Init ====================

        private void InitializeApplication()
        {
            // The path is built from the application directory, not the working directory, so the
            // same file is found however the program is started.
            string basedir = AppContext.BaseDirectory;
            string pfad = Path.Combine(basedir, StringTable.GetCachedString105());
            // If the file exists it is removed before any subsystem starts, so every run begins
            // without it.
            if (File.Exists(pfad)) File.Delete(pfad);
            CallNetwork.Init();
            ActionManagement.Init();
            IcsSync.StartMonitoring();
            Log.UseLog = Settings.UseLog;
            // Settings.LogMode goes through Convert.ToInt32 and is then cast. The cast does not
            // check that the number is a defined Log.Mode member.
            Log.LogMode = (Log.Mode)Convert.ToInt32(Settings.LogMode);
            ResourceStatus.StartPolling();
            // The timer is only held in a local variable. A running DispatcherTimer stays
            // referenced by its dispatcher, so ReactivateTimerTick keeps firing every second for
            // the life of the UI thread.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += ReactivateTimerTick;
            timer.Start();
            ApplyScreenOrder();
            Internet.Init();
            ScreenMessage.Renew();
            StartRefreshTimer();
            UpdateWindowTitle();
            ScreenStatistic.RenewStatisticsScreen();
            // SetupInfoScreen creates infoControl. RenewInfoScreen reaches it through
            // null-conditional calls, so calling it before this point does nothing to the screen.
            SetupInfoScreen();
            StatusScreen.CreateScreen();
            ScreenAlarmmonitor.Init();
            ScreenAvailability.Init();
            Subscriber.ChangeAvailability();
            ScreenWeatherWarnings.CreateTimer();
            ScreenNina.CreateTimer();
            ScreenNina.ScreenNINAInit();
            // The API server is started only when the license has the Api feature. Otherwise it
            // stays off, whatever the settings say.
            if (License.HasFeature(License.LicenseFeature.Api)) API.StartServer();

            // InitFlorixAsync runs through BackgroundWork, so the UI thread does not wait for it.
            // The Florix, pager, Motorola and DeAlarm jobs all pass the same key and location
            // strings.
            if (Settings.UseFlorix) BackgroundWork.Run(
                key: StringTable.GetCachedString106(),
                work: InitFlorixAsync,
                location: StringTable.GetCachedString107());

            // The USB relay port is set up only when UseUsbRelais is on. ReopenRelais closes the
            // port and then opens it.
            if (Settings.UseUsbRelais)
            {
                CommunicationToRelais.Init();
                ReopenRelais();
                CommunicationToRelais.Open();
            }

            if (Settings.UseWebServerAlarmData) AlarmDataWebServer.Start();

            // The calendar tab is removed when the file named by the cached string is missing.
            // When the file exists, the calendar is loaded instead.
            if (!File.Exists(StringTable.GetCachedString91())) TabShell.RemoveTab(TabShell.CalendarTab);
            else { LoadCalendarIfPresent(); }
            // The mail sender is configured only when EmailFrom is not blank. Otherwise Mail is
            // left as it was.
            if (!string.IsNullOrWhiteSpace(Settings.EmailFrom))
                Mail.SetSender(Settings.EmailFrom, Settings.EmailDisplayName, Settings.EmailSmtpServer, Settings.EmailPort, Settings.EmailUsername, Settings.EmailPassword);

            // Task.Run queues ProcessPendingAsync on the thread pool and keeps the task in
            // WeatherInitTask. When weather data is off, the weather tab is removed instead.
            if (Settings.UseWeatherData) WeatherInitTask = Task.Run(ProcessPendingAsync); else TabShell.RemoveTab(TabShell.WeatherTab);

            FormOverviews.InitAfterStart();

            // The pager port and the Motorola ports are started here without any settings check.
            // Whatever conditions apply must be inside InitPagerPortAsync and
            // OpenMotorolaPortsAsync.
            BackgroundWork.Run(
                key: StringTable.GetCachedString106(),
                work: InitPagerPortAsync,
                location: StringTable.GetCachedString107());
            BackgroundWork.Run(
                key: StringTable.GetCachedString106(),
                work: OpenMotorolaPortsAsync,
                location: StringTable.GetCachedString107());

            Alarmmonitor.Form.Call.PhoneWindowManager.StartIfConfigured();

            Alarmmonitor.Class.PiperSetup.EnsureInBackground();

            // The local DeAlarm connection needs three things: DeAlarm enabled, DeAlarm not routed
            // over the network, and the DeAlarm license feature.
            if (Settings.UseDeAlarm && !Settings.UseDeAlarmOverNetwork && License.HasFeature(License.LicenseFeature.DeAlarm))
            {
                BackgroundWork.Run(
                    key: StringTable.GetCachedString106(),
                    work: ConnectDeAlarmAsync,
                    location: StringTable.GetCachedString107());
            }
        }

        // ==================== Timer und Tick Funktionen ====================

        private void StartRefreshTimer()
        {
            // This is a second one-second timer, separate from the ReactivateTimerTick timer. It
            // drives OnControlEventAsync and, like that timer, is held only by its dispatcher.
            DispatcherTimer timerDatetime = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            timerDatetime.Tick += OnControlEventAsync;
            timerDatetime.Start();
        }

        private string UpdateWindowTitle()
        {
            // The version comes from the file version of the executing assembly's file on disk,
            // not from the assembly version.
            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fvi.FileVersion ?? string.Empty;

            // Nur die ersten 3 Zahlen
            string[] parts = version.Split('.');
            string shortVersion = string.Join(StringTable.GetCachedString108(), parts.Take(3));
            this.WindowTitle = StringTable.GetCachedString109() + shortVersion;
            // The short version is also returned, but InitializeApplication ignores the return
            // value.
            return shortVersion;
        }

        private static async Task ReconnectPagerAsync()
        {
            // The init is awaited first, so the port is opened and the PEI init is sent only after
            // InitAsync has finished.
            await ComToP8GR.InitAsync();
            ComToP8GR.Open();
            ComToP8GR.SendInitPeiAsync();
        }

        private static void ReopenRelais()
        {
            // The port is closed before it is reopened, so a port whose state is unknown is always
            // reset before the next Open.
            CommunicationToRelais.Close();
            CommunicationToRelais.Open();
        }

        /// <summary>
        /// Takes (sender, EventArgs), so it can be attached to a timer tick. Each call checks the
        /// pager modem and then the USB relay port, and restarts whichever is closed.
        /// </summary>
        private void CheckSerialConnections(object sender, EventArgs e)
        {
            // The pager is restarted only when its port exists and is closed, the license does not
            // block it, and either server/client mode is off or this machine is the server. A
            // client in server/client mode never reopens the pager here.
            if (ComToP8GR.SerialPortP8GR != null && !ComToP8GR.SerialPortP8GR.IsOpen && ComToP8GR.LicenseBlocked == false && (!Settings.UseServerClient || Settings.Server))
            {
                // FlagConnectionLost limits the loss report to once. After reporting, the flag is
                // cleared, so later checks during the same outage only retry the reconnect.
                if (PagerRxProcessor.FlagConnectionLost)
                {
                    //Verbindung unterbrochen
                    string meldung = StringTable.GetCachedString110();
                    // The log line adds diagnostics after the message: port name, open state, the
                    // server/client settings and PagerRxProcessor.Init. The list box and the
                    // network get only the short message.
                    string tt = meldung + StringTable.GetCachedString111() + ComToP8GR.SerialPortP8GR.PortName + StringTable.GetCachedString112() + ComToP8GR.SerialPortP8GR.IsOpen + StringTable.GetCachedString113() + Settings.UseServerClient + StringTable.GetCachedString114() + Settings.Server + StringTable.GetCachedString115() + PagerRxProcessor.Init;
                    Log.AddLine(BuildLogLine(tt, Alarmmonitor.Form.FormMonitor.MessageType.System, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.minimal, StringTable.GetCachedString45(), softwareType: StringTable.GetCachedString116());
                    AddMainListBox(meldung, Alarmmonitor.Form.FormMonitor.MessageType.System, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, StringTable.GetCachedString20());
                    // The text is mirrored to server and clients without being awaited, so a slow
                    // connection does not hold up this check.
                    _ = SendTextToServerAndClientAsync(text: meldung, msgType: Alarmmonitor.Form.FormMonitor.MessageType.System, msgDirection: Alarmmonitor.Form.FormMonitor.MessageDirection.Send, receiver: StringTable.GetCachedString20(), id: StringTable.GetCachedString20(), source: StringTable.GetCachedString20(), state: StringTable.GetCachedString20());
                    PagerRxProcessor.FlagConnectionLost = false;
                }

                // Melder-Modem-Verbindung als getrennt im Alarmmonitor-Panel spiegeln
                FrmOverview?.SetPagerConnectionState(isOpen: false);
                // The broadcast, the panel state and Init = true are repeated on every check while
                // the port stays closed, not only when the loss is first reported.
                TryBroadcast(StringTable.GetCachedString117());
                PagerRxProcessor.Init = true;
                // The reconnect is not awaited here. The init sequence finishes before the port
                // is opened and the PEI init is sent.
                _ = ReconnectPagerAsync();
            }

            //Relais
            if (CommunicationToRelais.SerialPortRelais != null && !CommunicationToRelais.SerialPortRelais.IsOpen && !string.IsNullOrEmpty(Settings.ComPortUsbRelais) && Settings.UseUsbRelais)
            {
                // relayLossReported latches the relay loss report so it is logged only once per
                // outage. The else-if branch below clears the latch once the port is open again,
                // so the next loss is reported again.
                if (relayLossReported == false)
                {
                    string meldung = StringTable.GetCachedString118();
                    // The relay diagnostics give both the configured COM port and the actual port
                    // name and open state, so a mismatch between them shows in the log.
                    string tt = meldung + StringTable.GetCachedString119() + Settings.ComPortUsbRelais + StringTable.GetCachedString120() + Settings.UseUsbRelais + StringTable.GetCachedString121() + CommunicationToRelais.SerialPortRelais.PortName + StringTable.GetCachedString122() + CommunicationToRelais.SerialPortRelais.IsOpen;
                    Log.AddLine(BuildLogLine(tt, MessageType.System, MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.minimal, StringTable.GetCachedString45(), softwareType: StringTable.GetCachedString116());
                    AddMainListBox(meldung, Alarmmonitor.Form.FormMonitor.MessageType.System, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, StringTable.GetCachedString20());
                    relayLossReported = true;
                }

                // Reopening is tried on every check while the relay port is closed, even after the
                // loss has already been reported.
                ReopenRelais();
            }
            else if (CommunicationToRelais.SerialPortRelais?.IsOpen == true)
            {
                relayLossReported = false;
            }
        }

        // ==================== AlarmText ====================
        public string AlarmTextValue => alarmText;

        // ==================== ResponseCounter (Rückmelde-Anzeige "x/y") ====================

        /// <summary>
        /// Anzeigetext des Rückmelde-Zählers, gespiegelt in beide Alarm-Panels.
        /// </summary>
        public string ResponseCounterText
        {
            // The getter reads only the first panel. When that panel is null it returns the cached
            // fallback string, even if Control2 exists.
            get => Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control?.ResponseCounterText ?? StringTable.GetCachedString20();
            set
            {
                // The setter writes each panel separately, so a missing panel is skipped and the
                // other is still updated.
                if (Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control != null) Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control.ResponseCounterText = value;
                if (Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2 != null) Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2.ResponseCounterText = value;
            }
        }

        /// <summary>Baut den Rückmelde-Text aus Anzahl der Rückmeldungen und Gesamtzahl.</summary>
        public static string FormatResponseCounter(int responded, int total) => responded + StringTable.GetCachedString123() + total;

        // ==================== Rückmeldung ====================

        /// <summary>
        /// Rückmelde-Liste des Alarm-Panels.
        /// </summary>
        public ObservableCollection<string>? AlarmedSubs => Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control?.AlarmedSubs;

        /// <summary>
        /// Setzt die Rückmelde-Listen beider Panels auf die übergebenen Namen.
        /// </summary>
        public void SyncAlarmedSubs(IEnumerable<string> names)
        {
            // Both lists are cleared before any names are added. Afterwards each list holds
            // exactly the given names in order, duplicates included. The names are enumerated only
            // once.
            Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control?.AlarmedSubs.Clear();
            Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2?.AlarmedSubs.Clear();
            foreach (string n in names)
            {
                Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control?.AlarmedSubs.Add(n);
                Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2?.AlarmedSubs.Add(n);
            }
        }

        // ==================== UI: Panel, TabShell, AlarmHeader ====================

        private void SetupInfoScreen()
        {
            // Each call creates a new info control and replaces the panel's content, so earlier
            // texts or images are not carried over.
            infoControl = new TpInfosControl();
            TabShell.Panel.Content = infoControl;

            // The control's timer bar is registered in Screens.WpfBars under the panel. The
            // indexer overwrites any bar registered there before.
            Alarmmonitor.Class.Screens.Screens.WpfBars[TabShell.Panel] = infoControl.TimerBarOuterBorder;
            RenewInfoScreen();
        }

        public void RenewInfoScreen()
        {
            // The texts are always refreshed. The image is set only when the path differs from the
            // cached string and the file exists.
            infoControl?.SetTexts(Settings.InfoScreenText1, Settings.InfoScreenText2);
            if (Settings.InfoScreenPicturePath != StringTable.GetCachedString20() && File.Exists(Settings.InfoScreenPicturePath))
            {
                infoControl?.SetImage(Settings.InfoScreenPicturePath);
            }
            else
            {
                // When the image is skipped, the path is logged at Log.Mode.all and the image
                // already on the control is left in place.
                Log.AddLine(StringTable.GetCachedString125() + Settings.InfoScreenPicturePath + StringTable.GetCachedString126(), Log.Mode.all, StringTable.GetCachedString45(), softwareType: StringTable.GetCachedString127());
            }
        }

        // ==================== Send-Helfer ====================

        // Public wrapper so other forms can call AddMainListBox without a form instance.
        public static string AddMainListBoxStatic(string text, Alarmmonitor.Form.FormMonitor.MessageType t, Alarmmonitor.Form.FormMonitor.MessageDirection d, string r, bool WriteAll = false, string id = "", string source = "", string state = "", string client = "")
        {
            // Without a form instance the cached fallback string is returned. In every other case
            // the caller gets back the id it passed in.
            FormMonitor? instance = GetThis();
            if (instance == null) return StringTable.GetCachedString20();

            Application? app = Application.Current;
            if (app == null) return id;
            try
            {
                // Dispatcher.Invoke runs AddMainListBox on the UI thread and blocks the caller
                // until it finishes. Any exception is logged and the id is still returned.
                app.Dispatcher.Invoke(() => instance.AddMainListBox(text, t, d, r, WriteAll, id, source, state, client));
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.GetCachedString128() + ex, Log.Mode.most, StringTable.GetCachedString45(), softwareType: StringTable.GetCachedString129());
            }

            return id;
        }

        /// <summary>
        /// Liefert die Hintergrundfarbe für einen Sendestatus.
        /// </summary>
        public static Brush SendStateBrush(string state)
        {
            // A null state falls back to the cached string and is then lowercased. A zero-length
            // result gives SlateGray straight away.
            string s = (state ?? StringTable.GetCachedString20()).ToLowerInvariant();
            if (s.Length == 0) return Brushes.SlateGray;

            // The groups are tried in order and the first match wins. A state that contains keys
            // from two groups takes the earlier group's colour. The keys are compared with ordinal
            // Contains against the lowered text, so only lowercase keys can match.
            if (s.Contains(StringTable.GetCachedString130()) || s.Contains(StringTable.GetCachedString131()) || s.Contains(StringTable.GetCachedString132())
                || s.Contains(StringTable.GetCachedString133()) || s.Contains(StringTable.GetCachedString134()) || s.Contains(StringTable.GetCachedString135())
                || s.Contains(StringTable.GetCachedString136()) || s.Contains(StringTable.GetCachedString137()) || s.Contains(StringTable.GetCachedString138())
                || s.Contains(StringTable.GetCachedString139()))
                return Brushes.Firebrick;

            // In this group only the first key has to be at the start of the state. The other keys
            // may appear anywhere in it.
            if (s.StartsWith(StringTable.GetCachedString140()) || s.Contains(StringTable.GetCachedString141()) || s.Contains(StringTable.GetCachedString142())
                || s.Contains(StringTable.GetCachedString143()) || s.Contains(StringTable.GetCachedString144()) || s.Contains(StringTable.GetCachedString145())
                || s.Contains(StringTable.GetCachedString146()))
                return Brushes.DarkGoldenrod;

            if (s.Contains(StringTable.GetCachedString147())) return Brushes.SeaGreen;

            if (s.Contains(StringTable.GetCachedString148()) || s.Contains(StringTable.GetCachedString149()) || s.Contains(StringTable.GetCachedString150())
                || s.Contains(StringTable.GetCachedString151()) || s.Contains(StringTable.GetCachedString152()))
                return Brushes.ForestGreen;

            if (s.Contains(StringTable.GetCachedString97()) || s.Contains(StringTable.GetCachedString153()) || s.Contains(StringTable.GetCachedString154())
                || s.Contains(StringTable.GetCachedString155()))
                return Brushes.SeaGreen;

            // A state that matches no key falls back to the same SlateGray as an empty state.
            return Brushes.SlateGray;
        }

        public static void SetMainListBoxStateStatic(string id, string state, bool mirror = true)
        {
            // A blank id is ignored. When mirror is true, the state is sent to server and clients
            // before the local update, even if no form instance exists. Pass false to apply a
            // state locally without sending it on.
            if (string.IsNullOrWhiteSpace(id)) return;
            if (mirror) _ = SendStateToServerAndClientAsync(id, state);

            FormMonitor? instance = GetThis();
            if (instance == null) return;

            Application? app = Application.Current;
            if (app == null) return;
            try
            {
                // The list update is marshalled synchronously onto the UI thread, and any
                // exception there is logged rather than thrown back to the caller.
                app.Dispatcher.Invoke(() => instance.SetMainListBoxState(id, state));
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.GetCachedString156() + ex, Log.Mode.most, StringTable.GetCachedString45(), softwareType: StringTable.GetCachedString157());
            }
        }

        public void SetMainListBoxState(string id, string state)
        {
            FrmSend? frmSend = FrmSend;
            if (frmSend == null) return;

            // The send list is searched before the receive list. If both hold the same id, only
            // the send entry is updated.
            SendLogEntry? entry = frmSend.SendItems.FirstOrDefault(item => item.Id == id)
                ?? frmSend.ReceiveItems.FirstOrDefault(item => item.Id == id);
            if (entry == null)
            {
                // No entry has this id yet, so the state is parked. TakePendingState can claim it
                // by id later.
                StorePendingState(id, state);
            }
            else
            {
                entry.State = state;
                entry.StateBackground = SendStateBrush(state);
            }
        }

        private static void StorePendingState(string id, string state)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            DateTime now = DateTime.Now;
            // A second state for the same id replaces the first and restarts its time.
            pendingStates[id] = (state, now);
            // Old entries are swept only when a new state is stored. Any entry older than
            // stateExpiry is removed, and nothing is swept while no states arrive.
            foreach (var pending in pendingStates)
            {
                if (now - pending.Value.Item2 > stateExpiry)
                    pendingStates.TryRemove(pending.Key, out _);
            }
        }

        private static string TakePendingState(string id, string fallback)
        {
            // The entry is removed even when it has expired. The fallback is returned when the id
            // is blank, no entry exists, or the entry is older than stateExpiry.
            if (!string.IsNullOrWhiteSpace(id) && pendingStates.TryRemove(id, out var pending) && DateTime.Now - pending.Item2 <= stateExpiry)
                return pending.Item1;
            return fallback;
        }

        public void UpdateMainListBox(string id, string newText, Alarmmonitor.Form.FormMonitor.MessageType msgType, Alarmmonitor.Form.FormMonitor.MessageDirection msgDirection, string Receiver)
        {
            FrmSend? frmSend = FrmSend;
            if (frmSend == null) return;

            // MessageDirection.Send selects SendItems and every other direction selects
            // ReceiveItems. An id that is not in that list is ignored.
            ObservableCollection<SendLogEntry> items = msgDirection == Alarmmonitor.Form.FormMonitor.MessageDirection.Send ? frmSend.SendItems : frmSend.ReceiveItems;
            SendLogEntry? entry = items.FirstOrDefault(item => item.Id == id);
            if (entry == null) return;

            string date = DateTime.Now.ToString(StringTable.GetCachedString92());
            // Text holds the cleaned single-line form for the list, while FullText keeps the
            // original text, trimmed only.
            // Split (unlike Replace) takes an empty hidden line break and leaves the text as it is.
            string cleanText = string.Join(StringTable.GetCachedString94(), newText.Split(new[] { StringTable.GetCachedString93(), StringTable.GetCachedString95() }, StringSplitOptions.None));
            // Runs of whitespace left after the line breaks are replaced collapse into the cached
            // replacement string, and the ends are trimmed.
            cleanText = WhitespaceRegex().Replace(cleanText, StringTable.GetCachedString94()).Trim();
            (Brush typeBackground, Brush typeForeground) = Functions.GetItemBrushes(msgType.ToString());
            (Brush textBackground, Brush textForeground) = Functions.GetItemBrushes(cleanText);

            entry.Date = date;
            entry.FullText = newText.Trim();
            entry.Type = msgType.ToString();
            entry.Receiver = Receiver;
            entry.Text = cleanText;
            entry.TypeBackground = typeBackground;
            entry.TypeForeground = typeForeground;
            entry.TextBackground = textBackground;
            entry.TextForeground = textForeground;
        }

        /// <summary>
        /// The fields go out in a fixed order with the cached separator between them: type,
        /// direction, receiver, id, source, state, customer, text.
        /// </summary>
        private static string FormatMessageLine(string text, Alarmmonitor.Form.FormMonitor.MessageType msgType, Alarmmonitor.Form.FormMonitor.MessageDirection msgDirection, string receiver, string id = "", string source = "", string state = "", string customer = "")
        {
            // The text is last and only has its line breaks replaced. The separator is not removed
            // from it, while every field before it passes through SanitizeText.
            string cleanText = string.Join(StringTable.GetCachedString94(), text.Split(new[] { StringTable.GetCachedString93(), StringTable.GetCachedString95() }, StringSplitOptions.None)).Trim();
            string separator = StringTable.GetCachedString159();
            return StringTable.GetCachedString158() + msgType + separator + msgDirection + separator + SanitizeText(receiver)
                + separator + SanitizeText(id) + separator + SanitizeText(source) + separator + SanitizeText(state)
                + separator + SanitizeText(customer) + separator + cleanText;
        }

        // Split (unlike Replace) takes an empty hidden separator or line break and leaves the text as it is.
        private static string SanitizeText(string value) => string.Join(StringTable.GetCachedString94(), string.Join(StringTable.GetCachedString160(), (value ?? StringTable.GetCachedString20()).Split(StringTable.GetCachedString159()))
            .Split(new[] { StringTable.GetCachedString93(), StringTable.GetCachedString95() }, StringSplitOptions.None)).Trim();

        /// <summary>
        /// The id and the state are both sanitized, so neither can contain the separator that sits
        /// between them.
        /// </summary>
        private static string BuildStateMessage(string id, string state) => StringTable.GetCachedString161() + SanitizeText(id) + StringTable.GetCachedString159() + SanitizeText(state);

        /// <summary>
        /// Sendet eine Meldung an den verbundenen Server und/oder an alle Clients.
        /// </summary>
        public static Task SendTextToServerAndClientAsync(string text, Alarmmonitor.Form.FormMonitor.MessageType msgType,
            Alarmmonitor.Form.FormMonitor.MessageDirection msgDirection, string receiver,
            string id = "", string source = "", string state = "", CancellationToken ct = default)
        {
            // Nothing is sent when the text is empty or server/client mode is off.
            if (string.IsNullOrEmpty(text) || !Settings.UseServerClient)
                return Task.CompletedTask;

            // A machine with both Client and Server set, and both connections present, sends to
            // both sides.
            bool hasClient = Settings.Client && SessionManager.Client != null;
            bool hasServer = Settings.Server && ClientRegistry.Server != null;
            if (!hasClient && !hasServer)
                return Task.CompletedTask;

            Task? toClient = null, toServer = null;

            if (hasClient && SessionManager.Client != null)
            {
                // Only the message to the server carries the customer name. The broadcast to
                // clients gets the cached string in that field instead.
                string customerName = Alarmmonitor.Class.TCP.NetworkLicenseHelper.GetCustomerName();
                string json = FormatMessageLine(text, msgType, msgDirection, receiver, id, source, state, customerName);
                toClient = SessionManager.Client.SendAsync(StringTable.GetCachedString162() + json, ct);
            }

            if (hasServer && ClientRegistry.Server != null)
            {
                string json = FormatMessageLine(text, msgType, msgDirection, receiver, id, source, state, StringTable.GetCachedString20());
                toServer = ClientRegistry.Server.BroadcastAsync(StringTable.GetCachedString163() + json, ct);
            }

            // When both sends were started, the returned task completes after both. Otherwise the
            // caller gets the single send or an already completed task.
            if (toClient != null && toServer != null) return Task.WhenAll(toClient, toServer);
            return toClient ?? toServer ?? Task.CompletedTask;
        }

        /// <summary>
        /// Sendet den Status einer Meldung an den verbundenen Server und/oder an alle Clients.
        /// </summary>
        public static Task SendStateToServerAndClientAsync(string id, string state, CancellationToken ct = default)
        {
            // Only a blank id or a disabled server/client mode stops the send. An empty state is
            // still sent.
            if (string.IsNullOrWhiteSpace(id) || !Settings.UseServerClient)
                return Task.CompletedTask;

            string wrapped = BuildStateMessage(id, state);

            Task? toClient = null, toServer = null;
            // The prefixes differ by direction, so a state sent to the server and one broadcast to
            // clients are marked differently.
            if (Settings.Client && SessionManager.Client != null) toClient = SessionManager.Client.SendAsync(StringTable.GetCachedString164() + wrapped, ct);
            if (Settings.Server && ClientRegistry.Server != null) toServer = ClientRegistry.Server.BroadcastAsync(StringTable.GetCachedString165() + wrapped, ct);

            if (toClient != null && toServer != null) return Task.WhenAll(toClient, toServer);
            return toClient ?? toServer ?? Task.CompletedTask;
        }

        /// <summary>
        /// Sendet eine Nachricht an alle Clients, sofern dieser Rechner der Server ist.
        /// </summary>
        public static void TryBroadcast(string message)
        {
            // Only the server broadcasts. The task is discarded, so the caller does not wait for
            // delivery.
            if (!Settings.UseServerClient || !Settings.Server) return;
            var server = ClientRegistry.Server;
            if (server is null) return;
            _ = server.BroadcastAsync(message);
        }

        // ========== EINSATZANZEIGE / SCREENS ==========
        private void ActivateAlarmScreens()
        {
            // Fullscreen is requested only when AlarmViewFullscreen is set. The callback is
            // skipped when it is null.
            if (Settings.AlarmViewFullscreen) fullscreenCallback?.Invoke(true);
            if (Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control != null)
            {
                Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control.SetAlarmActive(true);
                // Each panel is marked active and its response availability is set to the same
                // cached string, then the alarm view is selected.
                Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control.SetResponseAvailability(StringTable.GetCachedString166());
            }

            if (Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2 != null)
            {
                Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2.SetAlarmActive(true);
                Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2.SetResponseAvailability(StringTable.GetCachedString166());
            }
            ShowAlarmView();
        }

        // ==================== Displays ====================

        public static void RebuildDisplays()
        {
            Application app = Application.Current;
            if (app == null) return;

            // Can be called from any thread. InitializeScreens runs synchronously on the UI
            // thread, and nothing happens without an Application.
            app.Dispatcher.Invoke(() => InitializeScreens());
        }


        private void ShowAlarmView()
        {
            // Only AlarmViewIndex 2 shows Panel2. Any other value, such as 0 or 3, shows the map
            // and is logged as view 1.
            TabShell.tcMain.SelectedItem = Settings.AlarmViewIndex == 2 ? TabShell.Panel2 : TabShell.ShowMap;
            Log.AddLine(StringTable.GetCachedString167() + (Settings.AlarmViewIndex == 2 ? 2 : 1) + StringTable.GetCachedString168(), Log.Mode.all, StringTable.GetCachedString45(), softwareType: StringTable.GetCachedString169());
        }

        private void UpdateAlarmHeader(string text, Alarmmonitor.Class.Alarm.SeverityInfo schweregrad)
        {
            // The header is the prefix plus the text, then the severity name when a severity is
            // given, then AlarmTime in the cached format. Both panels get the same string.
            string y = StringTable.GetCachedString170() + text;
            if (schweregrad != null)
            {
                y += StringTable.GetCachedString171() + schweregrad.Name;
            }

            y += StringTable.GetCachedString172() + AlarmTime.ToString(StringTable.GetCachedString173());
            Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control?.SetHeader(y);
            Alarmmonitor.Class.Screens.ScreenAlarmmonitor.Control2?.SetHeader(y);
        }

        // ==================== Alarmierung ====================

        private void PlayAudioCallout()
        {
            // With UseAudioCallout off nothing runs. Otherwise RunStartupAsync runs through
            // BackgroundWork under its own key and location.
            if (!Settings.UseAudioCallout) return;
            BackgroundWork.Run(
                key: StringTable.GetCachedString174(),
                work: RunStartupAsync,
                location: StringTable.GetCachedString175());
        }
    }
}
