/*
 * Runs the monitor's startup sequence, refreshes radio status on a timer and animates the
 * countdown before a tab change. FormMonitor_Init chooses the alarm view or the first activated
 * screen, starts the ping client, optionally starts server or client mode, and awaits the web
 * syncs in RunDeferredWorkAsync2 before starting weather, ticker, maps, triggers and gauge data.
 * Timer_Tick sends four queries through ComToP8GR and uses mapReady as a busy flag so ticks never
 * overlap. RunTabChangeProgressAsync fills a progress bar in 300 steps and switches tabs unless it
 * is cancelled.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Local;
using Alarmmonitor.Class.LoRa;
using Alarmmonitor.Class.Maps;
using Alarmmonitor.Class.Maps.Google;
using Alarmmonitor.Class.Maps.OpenStreetMaps;
using Alarmmonitor.Class.Pegel;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Telegram;
using Alarmmonitor.Class.Telegram.DB;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.Weather;
using Alarmmonitor.Form.Map;
using Alarmmonitor.Form.ScreensUI;
using Alarmmonitor.Styles;
using OpenStreetMap.Class;
using OpenStreetMap.Data;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using Menu = Alarmmonitor.Form.ScreensUI.Menu;
using RichTextBox = Alarmmonitor.Form.ScreensUI.RichTextBox;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.Trigger;
using static Alarmmonitor.Class.Functions;
using Alarmmonitor.Class.Security;
using AlarmJobs;
using Localization;
using Path = System.IO.Path;

namespace Alarmmonitor.Form;

public partial class FormMonitor : UserControl
{
    private async void FormMonitor_Init(object? sender, EventArgs e)
    {
        // When the sender is a DispatcherTimer it is stopped, so a timer-driven start runs this
        // handler only once; any other sender leaves dt null and nothing is stopped.
        DispatcherTimer? dt = sender as DispatcherTimer;
        dt?.Stop();

        if (AlarmIsActive)
        {
            ShowAlarmView();
        }
        else
        {
            if (Settings.AutomaticControlChange)
            {
                Screens.SetActivateScreenList();
                if (Screens.ActivateScreens.Count > 0)
                {
                    TabItem? tabPage = Screens.ActivateScreens[0].TabPage;
                    if (tabPage != null)
                        TabShell.tcMain.SelectedItem = tabPage;
                }
            }
        }

        // Takes the first TicketType that is not blank from the alarm list; an empty list or
        // all-blank values fall back to the cached string.
        string ticketType = BrivoZaAlarm.alarm_list.Select(x => x.TicketType).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? StringTable.GetCachedString20();

        pingClient = new AlarmmonitorPingClient(
            StringTable.GetServerName(),
            Settings.TicketUsername ?? StringTable.GetCachedString20(),
            Settings.TicketPassword ?? StringTable.GetCachedString20(),
            Environment.MachineName,
            UpdateWindowTitle(),
            ticketType: ticketType
        );

        // The returned task is not awaited, so startup continues while the ping client runs.
        pingClient.StartAsync();
        if (Settings.UseServerClient && !cachedFlag && License.HasFeature(License.LicenseFeature.MultiLocation))
        {
            // The flag is set before starting, so a later call of this handler skips server and
            // client startup.
            cachedFlag = true;
            if (Settings.Server)
                ClientRegistry.StartServer();
            if (Settings.Client)
                Wireguard.Init();
        }

        // The syncs finish before weather, maps and triggers start below.
        await RunDeferredWorkAsync2();

        if (Settings.UseWeatherData)
        {
            BackgroundWork.Run(StringTable.GetWeatherTaskName(), ScreenWeatherData.RefreshWeatherData, StringTable.GetWeatherTaskDescription(),
                StringTable.GetSharedLabel(),
                StringTable.GetTrailingLabel());
        }

        CreateTickerWindow();

        ScreenAlarmmonitor.Control?.InitMap();
        ScreenAlarmmonitor.Control2?.InitMap();

        TriggerEngine.Process(TriggerEventType.MonitorStart, new TriggerContext());
        Log.AddLine(StringTable.GetPegelLogPrefix() + Settings.UsePegelData, Log.Mode.most, StringTable.GetCachedString45(), null, null,
            default, null, StringTable.GetSharedLabel(), StringTable.GetTrailingLabel());
        if (Settings.UsePegelData)
        {
            Threshold.Init();
            PegelRecord.Load();
            ScreensPegel.Init();
        }
        else
        {
            // Without gauge data the maps tab is removed.
            TabShell.RemoveTab(TabShell.tpMaps);
        }

        if (Settings.FullScreenMode)
        {
            // Full screen is entered one second after the rest of startup.
            await Task.Delay(1000);
            FullScreen();
        }

        UpdateMonitorGroupWidths();
        await Functions.UpdateCheck();
    }

    private async Task RunDeferredWorkAsync2()
    {
        // The three syncs run one after another, each awaiting the previous.
        await Class.SendDataToWeb.BrivoZaSettingsSync.SyncNow(false);
        await Class.SendDataToWeb.BrivoZaContactSync.SyncNow(false);
        await LagekarteSync.SyncNow();

        if (Class.SendDataToWeb.BrivoZaMessageSync.Configured)
        {
            if (await Class.SendDataToWeb.BrivoZaMessageSync.RefreshAsync())
            {
                // InitScreenblackout is queued on the UI dispatcher; if there is no current
                // Application, nothing is queued.
                Application.Current?.Dispatcher.BeginInvoke((Action)(() => { InitScreenblackout(); }));
            }
        }
    }

    public enum MessageType
    {
        System = 0,
        SdsMessage = 1,
        Callout = 2,
        Status = 3,
        P8Gr = 4,
        Anruf = 5,
        Funk = 6,
        Aktion = 7,
        DIVERA = 8
    }

    public enum MessageDirection
    {
        Send = 0,
        Receive = 1,
        NotSet = 2,
        // Names the callers use for the same two directions.
        Sent = Send,
        Out = Send,
        Outgoing = Send,
        Received = Receive,
        In = Receive,
        Incoming = Receive
    }

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        // A tick is skipped while an earlier tick still runs, while the radio link is busy, or
        // while the modem gate has no free count.
        if (mapReady || ComToP8GR.IsBusy || ModemGate.Gate.CurrentCount == 0)
            return;
        mapReady = true;
        try
        {
            try
            {
                Cell.ClearCells(StringTable.GetCellGroupName());

                // Cells are cleared even on a client; returning here still runs the finally block,
                // which resets mapReady.
                if (Settings.UseServerClient && !Settings.Server) //wenn im Serverclient und nicht Server
                    return;

                // Four queries follow, each with a 2 second timeout and 50 ms pauses between them.
                await ComToP8GR.Send(StringTable.GetCachedString313(), TimeSpan.FromSeconds(2));
                await Task.Delay(50);

                await ComToP8GR.Send(StringTable.GetRadioQuery2(), TimeSpan.FromSeconds(2));
                await Task.Delay(50);

                await ComToP8GR.Send(StringTable.GetCachedString228(), TimeSpan.FromSeconds(2));
                await Task.Delay(50);

                await ComToP8GR.Send(StringTable.GetRadioQuery4(), TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so one failed tick does not stop later
                // ticks.
                Log.AddLine(StringTable.GetRadioErrorPrefix() + ex, Log.Mode.most, StringTable.GetCachedString45(), null, null,
                    default, null, StringTable.GetRadioLogLabel(), StringTable.GetTrailingLabel());
            }
        }
        finally
        {
            mapReady = false;
        }
    }

    private async Task RunTabChangeProgressAsync(ScreenProgressBar? progressBar, TabItem tabItem, CancellationToken cancellationToken)
    {
        // With ChangeScreenTime 30 the total is 30000 ms and each of 300 steps waits 100 ms;
        // integer division gives a step of 0 ms for totals under 300 ms.
        int totalDelayMs = Settings.ChangeScreenTime * 1000;
        int stepDelayMs = totalDelayMs / 300;

        for (int stepIndex = 1; stepIndex <= 300; stepIndex++)
        {
            if (cancellationToken.IsCancellationRequested)
                break;
            progressBar?.SetProgress(stepIndex, 300);
            // Cancellation during a delay throws TaskCanceledException out of this method, so the
            // tab is not activated; the check above only catches a cancel that comes between
            // steps.
            await Task.Delay(stepDelayMs, cancellationToken);
        }

        if (!cancellationToken.IsCancellationRequested)
            ActivateTab(tabItem);
    }
}
