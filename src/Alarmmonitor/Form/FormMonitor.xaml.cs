/*
 * Holds the main monitor window's shared sub-windows, subscriber lookup and map helpers, and its
 * startup sequence. Most windows are static fields behind lazy properties, so the whole
 * application shares one instance of each kind. Some are rebuilt when their field is null and
 * others when the window is not loaded. The constructor loads settings, checks the licence, starts
 * startup and background work, builds the tab shell and wires the alarm manager. Last, it restores
 * a still-open alarm, resuming the incident clock, screens and recorded replies from where the
 * alarm stands.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using static Alarmmonitor.Class.Alarm.CallOut;
using Alarmmonitor.Class.Calendars;
using Alarmmonitor.Class.Dispo;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.TMO;
using Alarmmonitor.Class.UI;
using Alarmmonitor.Form.Alarm;
using Alarmmonitor.Form.Messaging;
using Alarmmonitor.Form.Pegel;
using Alarmmonitor.Form.SettingsUI;
using Alarmmonitor.Form.Weather;
using AlarmJobs;
using AlarmNotifications;
using Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Alarmmonitor.Form;

[SupportedOSPlatform("windows")]
public partial class FormMonitor
{
    /// <summary>
    /// Static backing field, so the active-alarm state is the same for every reader in the process.
    /// </summary>
    private static bool alarmIsActive;
    private static bool cachedFlag;

    public Alarmmonitor.Class.Alarm.AlarmManager _alarmManager;
    public MainTabShell TabShell;

    public static bool InternalALARM;
    private CancellationTokenSource? alarmCancellation;
    public static DateTime AlarmTime;

    public static bool AlarmIsActive
    {
        get => alarmIsActive;
        private set => alarmIsActive = value;
    }

    /// <summary>
    /// The setter stores the value and updates the overview's status indicator, if one exists,
    /// through that window's dispatcher. Dispatcher.Invoke blocks until the fill is applied, and
    /// only then are the settings written to XML.
    /// </summary>
    public static bool AllAllowedToSendStatus
    {
        get => Settings.AllAllowedToSendStatus;
        set
        {
            var context = new IndicatorFillContext();
            context.Active = value;
            Settings.AllAllowedToSendStatus = context.Active;
            if (FrmOverview?.statusIndicator != null)
            {
                FrmOverview.Dispatcher.Invoke(new Action(context.ApplyIndicatorFill));
            }
            Settings.SaveXML();
        }
    }

    public bool FullScreenMode { get; private set; } = false;

    /// <summary>
    /// Adds the stopwatch's running time to the offset carried over from a restored alarm. Example:
    /// an alarm restored at 12 minutes old, with the stopwatch now at 3 minutes, gives 15.
    /// </summary>
    public double IncidentElapsedMinutes => (incidentStopwatch.Elapsed + incidentOffset).TotalMinutes;
    #region Other Forms

    public TickerWindow tickerForm = null;

    public static FrmHouseControl HouseControlWindow;
    public static FormPegel frmpegel;
    public static FormWeather frmweather;
    public static FormOverviews FrmOverview;
    public static FormSpeechRequest FrmSpeechRequest;
    #endregion

    #region Events
    public static event Action<Subscriber, string>? OnSirenStatusReceived;
    public static void RaiseSirenStatusReceived(Subscriber sub, string text)
    {
        OnSirenStatusReceived?.Invoke(sub, text);
    }
    #endregion

    #region öffentliche Propertys

    public string WindowTitle
    {
        get => windowTitle;
        private set => windowTitle = value;
    }

    /// <summary>
    /// Matches any run of two or more whitespace characters. In "a   b" it matches the three
    /// spaces.
    /// </summary>
    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex WhitespaceRegex();
    #endregion

    #region Subform

    /// <summary>
    /// Backing fields for the lazy window properties below; being static, each kind of window
    /// exists at most once per process.
    /// </summary>
    private static Call.FrmCall? callWindow;
    private static Call.FormMapDialog? mapDialog;
    private static SirenControl? sirenControl;
    private static FrmSend? sendWindow;
    private static FormCallout? calloutWindow;
    private static FormSimulation? simulationWindow;
    private static FormMonitor? currentInstance;
    private static FormCalendar? calendarWindow;
    private static FormGroups? groupsWindow;
    private static FormAction? actionWindow;
    private static FrmWeatherSettings? weatherSettingsWindow;
    private static FormAccessKeys? accessKeysWindow;
    private static FormDeviceStatus? deviceStatusWindow;
    private static CellsWindow? cellsWindow;
    private static FormVehicleTableau? vehicleTableauWindow;
    private static FormClientsWindow? clientsWindow;
    private static FormSettingsHouseControl? houseControlSettingsWindow;
    private static FormSubscriber? subscriberWindow;

    private const int ResponseTimeoutMinutes = 20;
    private static AlarmmonitorPingClient pingClient;
    private int pendingCount;
    private bool relayLossReported;
    private ScreensUI.TpInfosControl infoControl;
    private bool mapReady;
    private bool tabsInitialized;

    /// <summary>
    /// The one call window, shown or not (it takes the call network's jobs); it is made again only
    /// after it was closed, because a closed WPF window cannot be shown again. Getters below that
    /// check only for null keep the same instance even after it has been closed.
    /// </summary>
    public static Call.FrmCall? FormCall
    {
        get
        {
            if (callWindow == null)
            {
                callWindow = new Call.FrmCall();
                callWindow.Closed += (_, _) => callWindow = null;
            }

            return callWindow;
        }
    }

    /// <summary>
    /// IsLoaded stays false until a window has been shown, so every read before the dialog is shown
    /// creates a new instance. Callers therefore read it once into a local and use that.
    /// </summary>
    public static Call.FormMapDialog? MapWindow
    {
        get
        {
            if (mapDialog == null || !mapDialog.IsLoaded)
            {
                mapDialog = new Call.FormMapDialog();
            }
            return mapDialog;
        }
    }

    /// <summary>
    /// A position of exactly 0/0 counts as none. A subscriber at latitude 0 and longitude 5 still
    /// counts as having a position.
    /// </summary>
    public static bool HasLastPosition(Subscriber? sub) =>
        sub != null && (sub._LastLat != 0 || sub._LastLng != 0);

    /// <summary>
    /// Tries a lookup by any name first and falls back to the digits as an ISSI. Null, empty or
    /// whitespace input returns null. Input with no digits leaves an empty string, which fails to
    /// parse and also returns null.
    /// </summary>
    public static Subscriber? FindSubscriber(string? nameOrIssi)
    {
        var q = (nameOrIssi ?? "").Trim();
        if (q.Length == 0) return null;

        var byName = Subscriber.ByAnyName(q);
        if (byName != null) return byName;

        var digits = new string(q.Where(char.IsDigit).ToArray()).TrimStart('0');
        // Keeps only the last seven digits. Example: "0012345678" loses its leading zeros to
        // become "12345678" (eight digits) and is cut to "2345678", which is looked up as ISSI
        // 2345678.
        if (digits.Length > 7) digits = digits[^7..];
        return int.TryParse(digits, out var issi) ? Subscriber.GetSubscriberFromIssi(issi) : null;
    }

    /// <summary>
    /// Returns silently without a position. Otherwise it shows the shared map dialog, restores it
    /// if minimised, brings it to the front and centres it on the subscriber's last coordinates.
    /// </summary>
    public static void ShowSubscriberOnMap(Subscriber? sub)
    {
        if (!HasLastPosition(sub)) return;
        var map = MapWindow;
        if (!map.IsVisible) map.Show();          // non-modal
        if (map.WindowState == WindowState.Minimized) map.WindowState = WindowState.Normal;
        map.Activate();
        map.CenterOn(sub!._LastLat, sub._LastLng);
    }

    /// <summary>
    /// Always shows and activates the map. It focuses at zoom 16 only when both latitude and
    /// longitude are given; a missing title becomes an empty string.
    /// </summary>
    public void ShowMapWindow(double? focusLat = null, double? focusLon = null,
                              string? focusTitle = null, string? focusInfo = null)
    {
        var map = MapWindow;
        map.Show();
        map.Activate();
        if (focusLat.HasValue && focusLon.HasValue)
            map.FocusOn(focusLat.Value, focusLon.Value, focusTitle ?? "", focusInfo, 16);
    }

    /// <summary>
    /// EmergencyState.Changed may be raised off the UI thread, so the update is queued with
    /// BeginInvoke and the raiser is not blocked. Without a current Application, for example while
    /// shutting down, nothing is queued.
    /// </summary>
    private static void PostToUiDispatcher()
    {
        var app = System.Windows.Application.Current;
        if (app == null) return;

        app.Dispatcher.BeginInvoke(new Action(ApplyEmergencyState));
    }

    /// <summary>
    /// Created on first read and never reset here, so the same control is returned for the rest of
    /// the process.
    /// </summary>
    public static SirenControl? SirenControl
    {
        get
        {
            if (sirenControl == null)
            {
                sirenControl = new SirenControl();
            }

            return sirenControl;
        }
    }
    /// <summary>
    /// Same pattern: one send window, created on first use and never replaced by this getter.
    /// </summary>
    public static FrmSend FrmSend { get { if (sendWindow == null) sendWindow = new FrmSend(); return sendWindow; } }

    public static FormCallout? FrmCallout
    {
        get
        {
            // One window, hidden or shown, made again only after it was closed.
            if (calloutWindow == null)
            {
                calloutWindow = new FormCallout();
                calloutWindow.Closed += (_, _) => calloutWindow = null;
            }

            return calloutWindow;
        }
    }

    public static FormSimulation? FrmSimulation
    {
        get
        {
            // A window that was closed, or that was created but not yet shown, reports IsLoaded
            // false, so both cases get a new instance with its Closed handler attached.
            if (simulationWindow == null ||
                !simulationWindow.IsLoaded)
            {
                simulationWindow = new FormSimulation();
                simulationWindow.Closed += SimulationWindow_Closed;
            }

            return simulationWindow;
        }
    }

    /// <summary>
    /// Starts as an already completed task, so code that awaits it before weather initialisation
    /// assigns a real task does not block.
    /// </summary>
    public static Task? WeatherInitTask { get; private set; } = Task.CompletedTask;
    public static FormCalendar? FrmCalendar
    {
        get
        {
            if (calendarWindow == null)
            {
                calendarWindow = new FormCalendar();
            }

            return calendarWindow;
        }
    }
    /// <summary>
    /// Reads the field into a local so the instance that is checked, and created if needed, is the
    /// one returned.
    /// </summary>
    public static FormGroups FrmGroups
    {
        get
        {
            var g = groupsWindow;

            if (g == null || g.IsLoaded == false)
            {
                g = new FormGroups();
                g.Closed += GroupsWindow_Closed;
                groupsWindow = g;
            }

            return g;
        }
    }

    public static FormAction? FrmAction
    {
        get
        {
            if (actionWindow == null)
            {
                actionWindow = new FormAction();
            }

            return actionWindow;
        }
    }

    public static FrmWeatherSettings? FrmWeatherSettings
    {
        get
        {
            if (weatherSettingsWindow == null ||
                weatherSettingsWindow.IsLoaded == false)
            {
                weatherSettingsWindow = new FrmWeatherSettings();
                weatherSettingsWindow.Closed += WeatherSettingsWindow_Closed;
            }

            return weatherSettingsWindow;
        }
    }
    public static FormAccessKeys FrmAccessKeys
    {
        get
        {
            if (accessKeysWindow == null || !accessKeysWindow.IsLoaded)
            {
                accessKeysWindow = new FormAccessKeys();
            }

            return accessKeysWindow;
        }
    }
    /// <summary>
    /// Same local-variable pattern as the groups window: a new window is built whenever the current
    /// one is missing or not loaded.
    /// </summary>
    public static FormDeviceStatus FrmDeviceStatus
    {
        get
        {
            var g = deviceStatusWindow;
            if (g == null || g.IsLoaded == false)
            {
                g = new FormDeviceStatus();
                g.Closed += DeviceWindow_Closed;
                deviceStatusWindow = g;
            }

            return g;
        }
    }
    public static CellsWindow? FrmCells
    {
        get
        {
            var g = cellsWindow;
            if (g == null || g.IsLoaded == false)
            {
                g = new CellsWindow();
                g.Closed += CellsWindow_Closed;
                cellsWindow = g;
            }

            return g;
        }
    }
    public static FormVehicleTableau FrmVehicleTableau
    {
        get
        {
            if (vehicleTableauWindow == null ||
                !vehicleTableauWindow.IsLoaded)
            {
                vehicleTableauWindow = new FormVehicleTableau();
                vehicleTableauWindow.Closed += TableauWindow_Closed;
            }

            return vehicleTableauWindow;
        }
    }
    public static FormClientsWindow FrmClients
    {
        get
        {
            if (clientsWindow == null)
            {
                clientsWindow = new FormClientsWindow();
                // Closing only hides it, so the one window serves every opening.
                clientsWindow.Closing += (_, e) => { e.Cancel = true; clientsWindow.Hide(); };
            }

            return clientsWindow;
        }
    }

    public static FormSettingsHouseControl? FrmSettingsHouseControl
    {
        get
        {
            if (houseControlSettingsWindow == null ||
                !houseControlSettingsWindow.IsLoaded)
            {
                houseControlSettingsWindow = new FormSettingsHouseControl();
                houseControlSettingsWindow.Closed += SettingHousecontrolWindow_Closed;
            }

            return houseControlSettingsWindow;
        }
    }

    /// <summary>Offenes Kontaktfenster (geladenes Subscriber-Fenster) oder null</summary>
    public static FormSubscriber? OffenesKontaktfenster
    {
        get
        {
            var w = subscriberWindow;
            return (w != null && w.IsLoaded) ? w : null;
        }
    }
    /// <summary>
    /// Creates a new contact window when none exists or the current one is not loaded, and attaches
    /// the Closed handler to each new instance.
    /// </summary>
    public static FormSubscriber FrmSubscriber
    {
        get
        {
            if (subscriberWindow == null || !subscriberWindow.IsLoaded)
            {
                subscriberWindow = new FormSubscriber();
                subscriberWindow.Closed += SubscriberWindow_Closed;
            }
            return subscriberWindow;
        }
    }

    /// <summary>
    /// Kontakt-Fenster öffnen (oder fokussieren), optional
    /// auf einen Subscriber schalten.
    /// </summary>
    public static FormSubscriber ShowSubscriberWindow(Subscriber? select = null, Action? onClosed = null)
    {
        var w = FrmSubscriber; // existierendes oder neues Fenster

        if (select != null)
            w.SelectSubscriber(select);

        // The callback runs once when the window closes; its handler then detaches.
        if (onClosed is not null)
        {
            w.Closed += SubscriberOnHelperClosed;

            void SubscriberOnHelperClosed(object? s, EventArgs e)
            {
                w.Closed -= SubscriberOnHelperClosed;
                onClosed();
            }
        }

        if (!w.IsVisible)
            w.Show();
        if (w.WindowState == System.Windows.WindowState.Minimized)
            w.WindowState = System.Windows.WindowState.Normal;
        w.Activate();
        w.Focus();
        return w;
    }
    #endregion

    /// <summary>
    /// Builds the ticker and applies its saved geometry. A location such as "100,200" sets Left 100
    /// and Top 200. int.Parse throws a FormatException if either part is not an integer. Size
    /// values that fail TryParse are skipped, and the default size stays.
    /// </summary>
    private void CreateTickerWindow()
    {
        tickerForm = new TickerWindow();

        string[] location = Settings.LocationTicker.Split(',');
        if (location != null && location.Length == 2)
        {
            tickerForm.Left = int.Parse(location[0]);
            tickerForm.Top = int.Parse(location[1]);
        }

        if (!string.IsNullOrWhiteSpace(Settings.SizeTicker))
        {
            string[] size = Settings.SizeTicker.Split(',');
            if (size.Length == 2 &&
                double.TryParse(size[0], out double width) &&
                double.TryParse(size[1], out double height))
            {
                tickerForm.Width = width;
                tickerForm.Height = height;
            }
        }

        // The ticker is created in every case, but it is shown at start only when autostart is
        // set.
        if (Settings.AutostartTicker)
        {
            tickerForm.Show();
        }
    }

    /// <summary>
    /// The order matters: settings are loaded before the licence check, the operator, the tab shell
    /// and the alarm manager read them.
    /// </summary>
    public FormMonitor()
    {
        InitializeComponent();
        currentInstance = this;

        // Timer ticks are raised through the dispatcher, so they run only once the UI thread is
        // free to process them.
        StartTimers();

        Settings.LoadXML();

        #region License
        // The licence result is compared with a value from the string table. When it matches and
        // the settings select both server client and client, a fatal error is shown.
        if (Class.Security.License.Check() == StringTable.GetCachedString49())
        {
            // ServerClient only when fully licensed
            if (Settings.UseServerClient &&
                Settings.Client)
            {
                SessionManager.ShowFatalError(StringTable.GetCachedString50(),
                                              StringTable.GetCachedString51());
            }
        }

        // The brand text is the licence mode name alone, or the mode name, a separator from the
        // string table and the customer when a customer is set.
        if (Class.Security.License.Payload != null)
        {
            string customer = Class.Security.License.Payload.Customer;
            string text = string.IsNullOrWhiteSpace(customer)
                ? Class.Security.License.GetModeName()
                : string.Concat(Class.Security.License.GetModeName(), StringTable.GetCachedString52(), customer);
            HostFactory.Current()?.SetBrand(text);
        }
        // The header shows the licence as the check found it.
        lblLicense.ToolTip = lblLicense.Text = TextLicense;
        #endregion

        Class.Trigger.TriggerManager.Load();

        Class.Call.Operator.FromSettings();

        // Startup tasks run on the thread pool and are not awaited, so the constructor goes on
        // while they work.
        Task.Run(RunStartupTasks);

        // Every emergency-state change is routed to PostToUiDispatcher, which applies it on the UI
        // thread.
        EmergencyState.Changed += PostToUiDispatcher;

        TabShell = new MainTabShell();
        contentHost.Content = TabShell;
        TabShell.TabSelectionChanged += OnControlEventAsync;

        Loaded += OnMonitorLoaded;

        Class.Fuenfton.FuenftonModus.Init();

        // Not awaited; the rest of the constructor runs while initialisation continues.
        InitializeAsync();

        // The restart warning is skipped while a debugger is attached.
        if (!Debugger.IsAttached)
        {
            ShowRestartWarning();
        }

        // The manager is built with the alarm sequence from the loaded settings. Its handlers are
        // attached before RestoreActiveAlarm, so the manager is fully wired when it receives the
        // restored alarm.
        _alarmManager = new Alarmmonitor.Class.Alarm.AlarmManager(Settings.AlarmSequence);
        _alarmManager.AlarmTriggered += OnAlarmTriggered;
        _alarmManager.AlarmUpdated += OnAlarmUpdated;
        _alarmManager.AlarmSubAddressAdded += LogSubAddresses;

        RestoreActiveAlarm();
    }

    /// <summary>
    /// Measures the running incident time; together with incidentOffset it feeds
    /// IncidentElapsedMinutes.
    /// </summary>
    private readonly Stopwatch incidentStopwatch = new();
    private TimeSpan incidentOffset = TimeSpan.Zero;
    /// <summary>
    /// Set to the next midnight at the moment the window is constructed.
    /// </summary>
    private DateTime midnightTime = DateTime.Today.AddDays(1);

    /// <summary>
    /// -1 stands for unset; a restored alarm already past the print time sets it to that time.
    /// </summary>
    private int printTimeSeconds = -1;
    private System.Windows.Threading.DispatcherTimer? clockTimer = null;
    private System.Windows.Threading.DispatcherTimer? statusTimer = null;
    private System.Windows.Threading.DispatcherTimer? refreshTimer = null;
    private System.Windows.Threading.DispatcherTimer? quarterHourTimer = null;
    private System.Windows.Threading.DispatcherTimer? fiveMinuteTimer = null;

    private string windowTitle = "";
    public bool IsTMO = false;
    private CancellationTokenSource? backgroundCancellation = null;
    private string alarmText = "";

    /// <summary>
    /// Stellt einen noch offenen Alarm nach dem Programmstart wieder her.
    /// </summary>
    private void RestoreActiveAlarm()
    {
        FullAlarmData alarm = AlarmRepository.GetMostRecentOpen();
        if (alarm == null) return;

        TimeSpan elapsed = DateTime.Now - alarm.DateTimeAlarm;
        if (elapsed.TotalMinutes < 0 || elapsed.TotalSeconds >= Settings.ResetAlarmTimeInMinutes * 60)
            return;

        _alarmManager.RestoreCurrentAlarm(alarm);
        AlarmTimerStatistic.CurrentAlarmId = alarm.AlarmId;
        AlarmTime = alarm.DateTimeAlarm;
        AlarmIsActive = true;

        // Starting from the offset makes the elapsed incident time count from the original alarm
        // time, not from the restart.
        incidentOffset = elapsed;
        incidentStopwatch.Start();
        RestartBackgroundWork();

        int printTime = Settings.PrintTime;
        // Example: PrintTime 120 and an alarm 300 s old give printTimeSeconds 120. With PrintTime
        // 0 the value stays -1.
        if (printTime > 0 && elapsed.TotalSeconds >= printTime)
            printTimeSeconds = printTime;

        AlarmStateEvaluator.EvaluateAlarm(alarm);

        var parser = new AlarmtextParser(alarm);
        alarmText = parser.Parse();

        ScreenAlarmmonitor.Control?.SetAlarmActive(true);
        ScreenAlarmmonitor.Control2?.SetAlarmActive(true);
        ScreenAlarmmonitor.Control?.SetAlarmText(alarmText);
        ScreenAlarmmonitor.Control2?.SetAlarmText(alarmText);

        ShowAlarmView();
        UpdateAlarmHeader(alarm.Sender, alarm.Severity);
        UpdateSoSiState(alarm.SoSi);

        // The pattern test is true only when both nullable coordinates hold a value, so no marker
        // is placed for an alarm without a full position.
        if (alarm.Latitude is double && alarm.Longitude is double)
        {
            ScreenAlarmmonitor.Control?.SetAlarmMapMarker(alarm);
            ScreenAlarmmonitor.Control2?.SetAlarmMapMarker(alarm);
        }

        // With the alarm state and screens set, the display is refreshed, the update is dispatched
        // and the stored replies are replayed onto subscribers.
        RefreshAlarmDisplay();
        DispatchAlarmUpdate(alarm);
        ApplyAlarmResponses(alarm);

        // Logs the incident number and the alarm's age in minutes, formatted with a format string
        // from the string table.
        string message = StringTable.GetCachedString53()
            + alarm.Einsatznummer
            + StringTable.GetCachedString54()
            + elapsed.TotalMinutes.ToString(StringTable.GetCachedString14())
            + StringTable.GetCachedString55();
        Log.AddLine(BuildLogLine(message, MessageType.System, MessageDirection.Receive, ""),
            Log.Mode.minimal, StringTable.GetCachedString45());
    }

    /// <summary>
    /// Replays the stored replies onto subscribers. Replies whose ISSI matches no subscriber, whose
    /// status is blank or which match no known status are skipped. Each remaining reply is added to
    /// the subscriber's list with its original timestamp.
    /// </summary>
    private static void ApplyAlarmResponses(FullAlarmData alarm)
    {
        foreach (AlarmResponseData response in alarm.Responses)
        {
            // A new matcher per reply, because the matcher carries the reply that MatchesStatus
            // compares against.
            var matcher = new StatusMatcher();
            matcher.alarmResponse = response;

            Subscriber subscriber = Subscriber.GetSubscriberFromIssi(matcher.alarmResponse.Issi);
            if (subscriber == null || string.IsNullOrWhiteSpace(matcher.alarmResponse.Status))
                continue;

            Status status = Status.StatusList.FirstOrDefault(matcher.MatchesStatus);
            if (status == null)
                continue;

            subscriber.response.Add(new Subscriber.Reply
            {
                status = status.StatusValue,
                timestamp = matcher.alarmResponse.Timestamp
            });

            // Colour and card are updated only for subscribers with cards and a status that has a
            // colour. FromHtml parses HTML colour text such as "#FF0000".
            if (subscriber.HasCards && !string.IsNullOrEmpty(status.Color))
            {
                System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(status.Color);
                subscriber.SetFeedbackColor(color);
                subscriber.SetCardVisible(true);
            }
        }
    }

    /// <summary>
    /// Logs the sub-addresses joined by the separator from the string table. The alarm text is
    /// forwarded only when the alarm is neither a simulation test nor internal, and the alarm and
    /// vehicle displays are refreshed in every case.
    /// </summary>
    private void LogSubAddresses(FullAlarmData alarm, List<SubAddress> subAddresses)
    {
        string message = StringTable.GetCachedString58()
            + string.Join(StringTable.GetCachedString59(), subAddresses.Select(FormatSubAddress));
        Log.AddLine(BuildLogLine(message, MessageType.System, MessageDirection.Receive, ""),
            Log.Mode.minimal, StringTable.GetCachedString45());

        var parser = new AlarmtextParser(alarm);
        if (!FormSimulation.TestALARM && !InternalALARM)
        {
            ForwardAlarmText(parser.Parse(), alarm.Sender);
        }

        RefreshAlarmDisplay();
        RefreshVehicleDisplay();
        DispatchAlarmUpdate(alarm);
    }

    /// <summary>
    /// Creates the dispatcher timers: 1 s, 30 s, 5 s and 5 minutes, all started here. The
    /// quarter-hour timer gets its handler but is not started in this method.
    /// </summary>
    private void StartTimers()
    {
        clockTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };
        clockTimer.Tick += OnSecondaryEventAsync;
        clockTimer.Start();

        statusTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(30000)
        };
        statusTimer.Tick += OnAlarmTimerTick;
        statusTimer.Start();

        refreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(5000)
        };
        refreshTimer.Tick += CheckSerialConnections;
        refreshTimer.Start();

        quarterHourTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(15)
        };
        quarterHourTimer.Tick += EveryQuarterHour_Tick;

        fiveMinuteTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(5)
        };
        fiveMinuteTimer.Tick += EveryFiveMinutes_Tick;
        fiveMinuteTimer.Start();

        // Starts the background loop under the name "TrySendDouble" with no extra state.
        BackgroundWork.Run("TrySendDouble", RunBackgroundWorkAsync, null);

        BrivoZaStatusLive.Start();

        BrivoZaAlarmLive.Start();

        BrivoZaResponsesLive.Start();
    }
}
