using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AlarmJobs;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.ScreensUI;
using Alarmmonitor.Form.SettingsUI;
using static Alarmmonitor.Class.Alarm.CallOut;

namespace Alarmmonitor.Form;

// The members of the monitor that the other parts use but none of them writes: devices, shared
// state, start and close, alarm display, the timer ticks and the handlers that FormMonitor.xaml names.
public partial class FormMonitor
{
    // ==================== Geräte und gemeinsamer Zustand ====================

    /// <summary>The opened Motorola radios (OpenMotorolaPortsAsync), in the order of the settings.</summary>
    public static List<ComToMotorola> ComToMotorolaList { get; } = new();

    public static HandleMotorola MotorolaHandler { get; } = new();

    /// <summary>States that arrived before their list entry (SetMainListBoxState), with the time they came.</summary>
    private static readonly ConcurrentDictionary<string, (string, DateTime)> pendingStates = new();
    private static readonly TimeSpan stateExpiry = TimeSpan.FromMinutes(5);

    /// <summary>Ticker lines waiting for the send window; FlushTickerQueue moves them into its lists.</summary>
    private static readonly ConcurrentQueue<(string id, bool isSend, string client, string date, string type, string receiver, string text)> cos = new();

    /// <summary>Pause between the BrivoZa sync attempts of SyncBrivoZa.</summary>
    private static readonly TimeSpan refreshDelay = TimeSpan.FromSeconds(30);

    /// <summary>Calendar reminders already played ("date um time").</summary>
    private readonly List<string> audiodatelist = new();

    private static readonly DelegateCache delegates = new();
    private void ReactivateTimerTick(object? sender, EventArgs e) => delegates.ReactivateTimerTick(sender!, e);
    private Task InitFlorixAsync() => delegates.InitFlorixAsync();
    private Task ProcessPendingAsync() => delegates.ProcessPendingAsync();
    private Task InitPagerPortAsync() => delegates.InitPagerPortAsync();
    private Task OpenMotorolaPortsAsync() => delegates.OpenMotorolaPortsAsync();
    private Task ConnectDeAlarmAsync() => delegates.ConnectDeAlarmAsync();
    private static void InitializeScreens() => delegates.InitializeScreens();

    // ==================== Kopfzeile (x:Static in FormMonitor.xaml, read once when the view loads; the licence after its check) ====================

    private static readonly FileVersionInfo ProgramFile = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? typeof(FormMonitor).Assembly.Location);
    public static string TextCopyright => ProgramFile.LegalCopyright ?? "";
    public static string TextVersion => "Version " + string.Join(".", (ProgramFile.FileVersion ?? "").Split('.').Take(3));
    public static string TextLicense => "Lizenz: " + Class.Security.License.GetModeName();
    public static string TextLaunchTraditional { get; } = "Gestartet " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
    public static string textDatabaseName => Settings.DbFileName;
    public static string textStatus => "Bereit";

    // The inactive receivers in the status row and the spacer columns that FormMonitor.xaml binds.
    public TextBlock tbInactiveFWZ02 { get; } = new();
    public TextBlock tbInactiveFWZ03 { get; } = new();
    public TextBlock tbInactiveFWZ04 { get; } = new();
    public TextBlock tbInactiveGM0001 { get; } = new();
    public FrameworkElement SpanVorBef { get; } = new();
    public FrameworkElement SpanNachBef { get; } = new();

    /// <summary>
    /// Receivers whose status doesn't count as available (Subscriber.ChangeAvailability): the
    /// vehicles in the three FWZ boxes (the last takes the rest), the other receivers in the GM box.
    /// </summary>
    public void ShowInactiveReceivers()
    {
        var inactive = Subscriber.SubscriberList.Where(s => Status.FindByValue(s._StatusValue) is { _CountsAsAvailable: false }).ToList();
        var vehicles = inactive.Where(s => s.IstFahrzeug).Select(s => s.DisplayNameOrIssi).ToList();
        tbInactiveFWZ02.Text = vehicles.ElementAtOrDefault(0) ?? "";
        tbInactiveFWZ03.Text = vehicles.ElementAtOrDefault(1) ?? "";
        tbInactiveFWZ04.Text = string.Join(", ", vehicles.Skip(2));
        tbInactiveGM0001.Text = string.Join(", ", inactive.Where(s => !s.IstFahrzeug).Select(s => s.DisplayNameOrIssi));
    }

    // ==================== Vollbild, Start und Ende ====================

    /// <summary>Raised with true to enter and false to leave full screen; FrmMonitor resizes the window.</summary>
    public event Action<bool>? FullScreenRequested;

    private Action<bool>? fullscreenCallback => SetFullScreen;

    public void FullScreen() => SetFullScreen(!FullScreenMode);

    private void SetFullScreen(bool on)
    {
        FullScreenMode = on;
        FullScreenRequested?.Invoke(on);
        UpdateMonitorGroupWidths();
    }

    private DispatcherTimer? statusPollTimer;
    /// <summary>The message window; closing only hides it, so one instance serves.</summary>
    private static Messaging.FormMessage? messageWindow;
    private CancellationTokenSource? tabRotation;
    private bool closing;

    /// <summary>
    /// After the view is loaded: the one-shot timer that runs FormMonitor_Init, the tab rotation,
    /// the two entries of the status refresh box and the autostart windows.
    /// </summary>
    private void OnMonitorLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnMonitorLoaded;

        var initTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        initTimer.Tick += FormMonitor_Init;
        initTimer.Start();

        TabShell.TabSelectionChanged += (s, args) => { if (args.OriginalSource == TabShell.tcMain) ScheduleNextTab(); };

        // The XAML puts the entry list (UpdateStatusos) into the box as one item; its entries become the items.
        if (UpdateStatusComboBox.Items.Count == 1 && UpdateStatusComboBox.Items[0] is Alarmmonitor.Class.Tetra.UpdateStatusos entries)
        {
            UpdateStatusComboBox.Items.Clear();
            foreach (var entry in entries) UpdateStatusComboBox.Items.Add(entry);
        }

        _ = FormMonitorLoaded();
    }

    private static async Task RunStep(bool enabled, string label, Func<Task> step)
    {
        if (!enabled) return;
        var watch = Stopwatch.StartNew();
        try
        {
            await step();
            Log.AddLine(label + " (" + watch.ElapsedMilliseconds + " ms)", Log.Mode.most);
        }
        catch (Exception ex)
        {
            Log.AddLine(label + ": " + ex.Message, Log.Mode.minimal);
        }
    }

    private static Task RunStep(bool enabled, string label, Action step)
        => RunStep(enabled, label, () => { step(); return Task.CompletedTask; });

    /// <summary>Start-up work off the UI thread: the BrivoZa sync as soon as the internet is there.</summary>
    private Task RunStartupTasks() => SyncBrivoZa();

    private static Task RunDeferredWorkAsync() => GetThis()?.RunDeferredWorkAsync2() ?? Task.CompletedTask;

    /// <summary>Audio callout of an alarm (PlayAudioCallout).</summary>
    private Task RunStartupAsync() => PlayAlarmSoundsAsync();

    /// <summary>
    /// Ends the program: saves the window positions and the settings, closes the serial ports and
    /// shuts the application down. Runs once.
    /// </summary>
    public void HandleClosing()
    {
        if (closing) return;
        closing = true;
        try
        {
            if (Window.GetWindow(this) is Window window && window.WindowState == WindowState.Normal)
            {
                // "left,top" and "width,height" as whole numbers, the form RestoreWindowPosition reads.
                Settings.LocationMonitor = (int)window.Left + "," + (int)window.Top;
                Settings.SizeMonitor = (int)window.Width + "," + (int)window.Height;
            }
            // A ticker that was never shown has no bounds to keep.
            if (tickerForm?.IsLoaded == true)
            {
                Settings.LocationTicker = (int)tickerForm.Left + "," + (int)tickerForm.Top;
                Settings.SizeTicker = (int)tickerForm.Width + "," + (int)tickerForm.Height;
            }
            Settings.SaveXML();
            backgroundCancellation?.Cancel();
            ComToP8GR.Close();
            CommunicationToRelais.Close();
            foreach (ComToMotorola com in ComToMotorolaList) _ = com.CloseAsync();
        }
        catch (Exception ex)
        {
            Log.AddLine("Beenden: " + ex.Message, Log.Mode.minimal);
        }
        Application.Current?.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
    }

    /// <summary>Closes the monitor window (and with it the program).</summary>
    public void Close() => Window.GetWindow(this)?.Close();

    // ==================== Alarme ====================

    /// <summary>A status response of a subscriber to the current alarm.</summary>
    public Task ChangeResponse(int issi, string status, string? responseType, bool cancelAlarm, DateTime? timestamp, string? info)
        => SetAlarmInList(issi, status, responseType, cancelAlarm, timestamp, info);

    /// <summary>Shows an alarm built by the program (simulation, API, pre-planned send) like a received one.</summary>
    public void GenerateMonitorAlarm(FullAlarmData alarm) => _alarmManager.AddAlarm(alarm);

    private void OnAlarmTriggered(FullAlarmData alarm)
    {
        Dispatcher.Invoke(() => DoAlarm(alarm));
        // Test and internal alarms are shown but not forwarded.
        if (!FormSimulation.TestALARM && !InternalALARM)
        {
            _ = GenerateMonitorAlarmAsync(alarm);
            _ = SendPdfAsync(alarm);
        }
    }

    private void OnAlarmUpdated(FullAlarmData alarm)
    {
        Dispatcher.Invoke(() =>
        {
            RefreshAlarmDisplay();
            RefreshVehicleDisplay();
            DispatchAlarmUpdate(alarm);
        });
    }

    /// <summary>Alarm text and header of the current alarm on both alarm screens.</summary>
    private void RefreshAlarmDisplay()
    {
        FullAlarmData? alarm = _alarmManager?.CurrentAlarm;
        if (alarm == null) return;
        DisplayAlarmtext(new AlarmtextParser(alarm).Parse());
        UpdateAlarmHeader(alarm.Sender, alarm.Severity);
        UpdateSoSiState(alarm.SoSi);
    }

    private void RefreshVehicleDisplay()
        => ScreenAlarmmonitor.UpdateAlarmVehicles(alarmText, _alarmManager?.CurrentAlarm);

    private void DisplayAlarmtext(string text)
    {
        alarmText = text;
        ScreenAlarmmonitor.Control?.SetAlarmText(text);
        ScreenAlarmmonitor.Control2?.SetAlarmText(text);
    }

    /// <summary>House alarm of a simulated alarm: the alarm as a callout line in the list and the log.</summary>
    private void DisplayHausalarmierung(string text, string sender)
    {
        AddMainListBox(text, MessageType.Callout, MessageDirection.Receive, sender);
        Log.AddLine(BuildLogLine(text, MessageType.Callout, MessageDirection.Receive, sender), Log.Mode.most);
    }

    /// <summary>The subgroups (by name) that the sub-addresses of the alarm call.</summary>
    private static List<string> GetAlarmSubGroups(FullAlarmData alarm)
        => SubGroups.SubGroupsList
            .Where(group => alarm.SubAdressList.Any(sub => MatchesActiveSubGroup(group, sub)))
            .Select(group => group._SubGroup)
            .ToList();

    /// <summary>A list line with its text in the given colours (simulated external requests).</summary>
    public static string AddMainListBoxStatic(string text, MessageType t, MessageDirection d, string r, bool WriteAll, string id, Brush textBackground, Brush textForeground, string client)
    {
        string result = AddMainListBoxStatic(text, t, d, r, WriteAll, id, "", "", client);
        // The line was inserted on top of its list before AddMainListBoxStatic returned.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var items = d == MessageDirection.Send ? FrmSend.SendItems : FrmSend.ReceiveItems;
            if (items.Count == 0) return;
            items[0].TextBackground = textBackground;
            items[0].TextForeground = textForeground;
        });
        return result;
    }

    /// <summary>A list line that is also printed (API notices); the flag is the WriteAll of the full form.</summary>
    public static string AddMainListBoxStatic(string text, MessageType t, MessageDirection d, string r, bool toPrinter)
        => AddMainListBoxStatic(text, t, d, r, WriteAll: toPrinter);

    /// <summary>Hands the alarm text on to the server and the clients.</summary>
    private static void ForwardAlarmText(string text, string sender)
        => _ = SendTextToServerAndClientAsync(text, MessageType.Callout, MessageDirection.Send, sender);

    private static string FormatSubAddress(SubAddress subAddress) => subAddress.ToString();

    private static string FormatWege2Coordinate(double? value)
        => value?.ToString("0.000000", CultureInfo.InvariantCulture) ?? "";

    /// <summary>Prints the report of the alarm; the document setting names the printer (empty: default printer).</summary>
    private async Task Print(Guid alarmId, string document)
    {
        FullAlarmData? alarm = _alarmManager.CurrentAlarm?.AlarmId == alarmId
            ? _alarmManager.CurrentAlarm
            : AlarmRepository.Alarms.FirstOrDefault(a => a.AlarmId == alarmId);
        if (alarm == null) return;
        string pdf = await Task.Run(() => AlarmReportGenerator.GenerateAlarmReport(alarm));
        if (string.IsNullOrEmpty(pdf)) return;
        Process.Start(new ProcessStartInfo(pdf)
        {
            UseShellExecute = true,
            Verb = string.IsNullOrWhiteSpace(document) ? "print" : "printto",
            Arguments = string.IsNullOrWhiteSpace(document) ? "" : "\"" + document + "\"",
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    /// <summary>Clears the alarm screens at midnight while no alarm runs.</summary>
    private void ResetAlarmScreen()
    {
        alarmText = "";
        DisplayAlarmtext(alarmText);
        SyncAlarmedSubs(Array.Empty<string>());
        ScreenAlarmmonitor.Control?.ResetMonitorMapMarker(true);
        ScreenAlarmmonitor.Control2?.ResetMonitorMapMarker(true);
        ScreenAlarmmonitor.Control?.SetHeader(string.Empty);
        ScreenAlarmmonitor.Control2?.SetHeader(string.Empty);
    }

    /// <summary>Message board (the BrivoZa "Schwarzes Brett") after its messages were loaded.</summary>
    private void InitScreenblackout() => ScreenMessage.Renew();

    /// <summary>Shows on the red toggle whether an emergency runs.</summary>
    private static void ApplyEmergencyState()
    {
        if (GetThis()?.TryFindResource("data") is DataAccessKeys data)
            data.VarAlarmActive = EmergencyState.AnyActive;
    }

    /// <summary>The BrivoZa alarm points ("Punkt") as the refresh tick uses them.</summary>
    private static class PunktAlarmHelper
    {
        /// <summary>Day change: the alarm points are read again, so points edited meanwhile apply.</summary>
        public static void CheckAlarmState() => BrivoZaAlarm.ReadCsv();

        /// <summary>A pre-planned BrivoZa alarm of the point to the subscribers and groups.</summary>
        public static Task SendData(string punktId, bool includeUnmatched, List<Subscriber> subscribers, List<Gssi> gssis)
            => SendBrivoZaAsync(punktId, subscribers, gssis, includeUnmatched);
    }

    // ==================== Tabs ====================

    private void SelectTab(TabItem tab) => ActivateTab(tab);

    private void ActivateTab(TabItem tab)
    {
        TabShell.tcMain.SelectedItem = tab;
        ScheduleNextTab();
    }

    /// <summary>
    /// Automatic screen change: while no alarm runs, the progress bar of the shown screen runs for
    /// ChangeScreenTime, then the next active screen follows.
    /// </summary>
    private async void ScheduleNextTab()
    {
        tabRotation?.Cancel();
        if (!Settings.AutomaticControlChange || AlarmIsActive) return;
        Screens.SetActivateScreenList();
        // By tab, not by name: hidden screen names are all alike.
        var tabs = Screens.ActivateScreens.Select(s => s.TabPage).ToList();
        if (tabs.Count < 2) return;
        int current = tabs.IndexOf(TabShell.SelectedTab);
        TabItem? next = tabs[(current + 1) % tabs.Count];
        if (next == null) return;
        var bar = current >= 0 && Screens.WpfBars.TryGetValue(TabShell.SelectedTab, out var b) ? b as ScreenProgressBar : null;
        tabRotation = new CancellationTokenSource();
        try { await RunTabChangeProgressAsync(bar, next, tabRotation.Token); }
        catch (OperationCanceledException) { }
    }

    // ==================== Timer ====================

    /// <summary>Clock and date in the header.</summary>
    private void OnSecondaryEventAsync(object? sender, EventArgs e)
    {
        DateTime now = DateTime.Now;
        lblNow.Text = now.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        lblDate.Text = now.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>Availability of the subscribers (responses, groups) every 30 s.</summary>
    private void OnAlarmTimerTick(object? sender, EventArgs e) => Subscriber.ChangeAvailability();

    /// <summary>Fifteen minutes without a message: the ticker line of the alarm screen is cleared.</summary>
    private void EveryQuarterHour_Tick(object? sender, EventArgs e)
    {
        quarterHourTimer?.Stop();
        ScreenAlarmmonitor.Control?.SetTickerData("", "", "", "");
    }

    /// <summary>Reloads the BrivoZa message board every five minutes.</summary>
    private async void EveryFiveMinutes_Tick(object? sender, EventArgs e)
    {
        try
        {
            if (BrivoZaMessageSync.Configured && await BrivoZaMessageSync.RefreshAsync())
                InitScreenblackout();
        }
        catch (Exception ex)
        {
            Log.AddLine(ex.Message, Log.Mode.most);
        }
    }

    /// <summary>Moves ticker lines that came before the send window existed into its lists.</summary>
    private async Task RunBackgroundWorkAsync()
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(1));
            if (!cos.IsEmpty) await Dispatcher.InvokeAsync(FlushTickerQueue);
        }
    }

    private static void SimulationWindow_Closed(object? sender, EventArgs e) => simulationWindow = null;
    private static void GroupsWindow_Closed(object? sender, EventArgs e) => groupsWindow = null;
    private static void WeatherSettingsWindow_Closed(object? sender, EventArgs e) => weatherSettingsWindow = null;
    private static void DeviceWindow_Closed(object? sender, EventArgs e) => deviceStatusWindow = null;
    private static void CellsWindow_Closed(object? sender, EventArgs e) => cellsWindow = null;
    private static void TableauWindow_Closed(object? sender, EventArgs e) => vehicleTableauWindow = null;
    private static void SettingHousecontrolWindow_Closed(object? sender, EventArgs e) => houseControlSettingsWindow = null;
    private static void SubscriberWindow_Closed(object? sender, EventArgs e) => subscriberWindow = null;

    // ==================== Knöpfe der Ansicht ====================

    private static void ShowWindow(Window? window)
    {
        if (window == null) return;
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void MafuButton_Click(object sender, RoutedEventArgs e) => ShowSubscriberWindow();

    /// <summary>The red toggle starts an emergency of this monitor (ISSI 0) or ends the running ones.</summary>
    private void AlarmButton_Click(object sender, RoutedEventArgs e)
    {
        bool on = (sender as ToggleButton)?.IsChecked == true;
        // Checked and Click both arrive for one click, and the binding sets the toggle too.
        if (on == EmergencyState.AnyActive) return;
        if (on)
        {
            EmergencyState.Start(0, Environment.MachineName, "Alarmmonitor");
            if (Settings.UseAudioEmergency) AudioPlayer.Play(Settings.AudioEmergencyPath);
            AddMainListBox("Notfall ausgelöst", MessageType.System, MessageDirection.Send, Environment.MachineName);
        }
        else
        {
            foreach (var emergency in EmergencyState.Active) EmergencyState.Stop(emergency.Issi);
            AddMainListBox("Notfall beendet", MessageType.System, MessageDirection.Send, Environment.MachineName);
        }
    }

    /// <summary>
    /// The options menu: the settings editor (inside the monitor, sharing its state),
    /// sending, emergency call, messages, and the windows for simulation, groups, interfaces and radios.
    /// </summary>
    private void OptionButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = Styles.ContextMenus.Erzeuge();
        void Add(string header, Action open) => menu.Items.Add(Styles.ContextMenus.MenuEntry(header, "", (_, _) => open()));
        Add("Einstellungen", () => ShowWindow(new FormSettings("")));
        Add("Senden", () => ShowWindow(FrmSend));
        Add("Notruf", () => ShowWindow(FormCall));
        Add("Nachrichten", () => ShowWindow(messageWindow ??= new Messaging.FormMessage()));
        Add("Haussteuerung", () => _ = Aktionen.AlarmEingang.HouseControlManager.RequestAutostartAsync());
        Add("Statustableau", Aktionen.AlarmEingang.WindowStatusTableau.StartTimer);
        Add("Fahrzeugtableau", () => ShowWindow(FrmVehicleTableau));
        Add("Pegel", Aktionen.AlarmEingang.PegelManager.RequestAutostart);
        Add("Wetter", Aktionen.AlarmEingang.WeatherMangager.RequestAutostart);
        Add("Simulation", () => ShowWindow(FrmSimulation));
        Add("Gruppen", () => ShowWindow(FrmGroups));
        Add("Haussteuerung einrichten", () => ShowWindow(FrmSettingsHouseControl));
        Add("Schnittstellen", () => ShowWindow(new FormSerialSettings()));
        Add("TETRA-Gruppen", () => ShowWindow(new FormTetraGroups()));
        Add("GSSI-Verwaltung", () => ShowWindow(new FormGSSIAdministration()));
        Add("Fünfton", () => ShowWindow(new FormFuenfton()));
        Add("Gerätestatus", Messaging.FormDeviceStatus.ShowOrActivate);
        Add("Funkzellen", () => ShowWindow(FrmCells));
        Add("Funkgeräte", RadioControlManager.Show);
        if (Settings.UseServerClient) Add("Monitore im Netzwerk", () => ShowWindow(FrmClients));
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
    }

    /// <summary>Prints the monitor view with its tabs.</summary>
    private void AlarmMonitorButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() == true)
            dialog.PrintVisual(TabShell, WindowTitle);
    }

    /// <summary>Demo simulation: on starts a simulated alarm, off ends it.</summary>
    private void CheckboxDemoSimulation_CheckedOrUnchecked(object sender, RoutedEventArgs e)
    {
        if (Checkboxdemosimulation.IsChecked == true) FormSimulation.CreateSimAlarm();
        else ResetAlert("Demosimulation beendet");
    }

    private void ShowTicker_Click(object sender, RoutedEventArgs e)
    {
        if (tickerForm == null) CreateTickerWindow();
        ShowWindow(tickerForm);
    }

    private void btnAccessKeys_Click(object sender, RoutedEventArgs e) => ShowWindow(FrmAccessKeys);

    /// <summary>Automatic: the radio status values are polled every minute (Timer_Tick); manual: no polling.</summary>
    private void UpdateStatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        bool automatic = UpdateStatusComboBox.SelectedIndex == 0;
        if (statusPollTimer == null)
        {
            statusPollTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            statusPollTimer.Tick += Timer_Tick;
        }
        statusPollTimer.IsEnabled = automatic;
        if (automatic) Timer_Tick(statusPollTimer, EventArgs.Empty);
    }

    private void ButtonIncidents_Click(object sender, RoutedEventArgs e) => ShowWindow(FrmCallout);

    private void ButtonCalendar_Click(object sender, RoutedEventArgs e) => ShowWindow(FrmCalendar);

    private void FormActionButton_Click(object sender, RoutedEventArgs e) => ShowWindow(FrmAction);

    private void SirenWindowButton_Click(object sender, RoutedEventArgs e) => ShowWindow(SirenControl);

    /// <summary>Ends the local session: the program closes.</summary>
    private void End_Client(object sender, RoutedEventArgs e) => Close();

    // ==================== Tastenbefehle (FormMonitor.xaml) ====================

    private sealed class KeyCommand : ICommand
    {
        private readonly Action _run;
        public KeyCommand(Action run) => _run = run;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _run();
    }

    /// <summary>F6: prints the current alarm.</summary>
    public ICommand KeyPrintAlarm => new KeyCommand(() =>
    {
        if (_alarmManager.CurrentAlarm is FullAlarmData alarm) _ = Print(alarm.AlarmId, Settings.PrintDocument);
    });

    /// <summary>F7: shows the last alarm that is still open again.</summary>
    public ICommand KeyLoadOldAlarm => new KeyCommand(RestoreActiveAlarm);

    /// <summary>F8: forwards the current alarm text to the server and the clients.</summary>
    public ICommand KeyForwardAlarm => new KeyCommand(() =>
    {
        if (_alarmManager.CurrentAlarm is FullAlarmData alarm) ForwardAlarmText(alarmText, alarm.Sender);
    });

    /// <summary>F11: full screen on and off.</summary>
    public ICommand KeyWTest => new KeyCommand(FullScreen);

    /// <summary>F20: starts an alarm of this monitor.</summary>
    public ICommand KeyAlarmStart => new KeyCommand(() =>
    {
        InternalALARM = true;
        GenerateMonitorAlarm(new FullAlarmData
        {
            Sender = Environment.MachineName,
            DateTimeAlarm = DateTime.Now,
            Source = FullAlarmData.AlarmSource.Manual
        });
    });

    /// <summary>F21: opens the alarm simulation.</summary>
    public ICommand KeyAlarmSimulation => new KeyCommand(() => ShowWindow(FrmSimulation));

    /// <summary>F22: ends the current alarm.</summary>
    public ICommand KeyAlarmStop => new KeyCommand(() => ResetAlert("Alarm beendet"));

    /// <summary>F23: creates a test alarm with the simulation settings.</summary>
    public ICommand KeyCreateTestAlarm => new KeyCommand(FormSimulation.CreateSimAlarm);

    /// <summary>F24: clears the vehicle responses and cards of the alarm.</summary>
    public ICommand KeyClearVehicleAlarm => new KeyCommand(Vehicles.ShowVehicleToUI);
}

internal static class ResourcesIn3Lookup
{
    /// <summary>Departure (status 3) time of the unit in ResourcesIn3, FormMonitor's lookup by alarm point.</summary>
    public static bool TryGetValue(this List<AlarmTimerStatistic> resources, int issi, out DateTime departed)
    {
        AlarmTimerStatistic? entry = resources.FirstOrDefault(r => r.ISSI == issi);
        departed = entry?.DateTimeValue ?? default;
        return entry != null;
    }
}
