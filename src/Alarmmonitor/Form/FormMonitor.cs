/*
 * Handles the alarm lifecycle on the monitor window: alarm updates for sub addresses, Wege2 route
 * building, message logging and alarm reset. Every screen call goes to both
 * ScreenAlarmmonitor.Control and Control2 through ?., so either one can be absent. LogSubAddresses
 * logs and distributes an update, refreshes text, vehicles, header and marker, then hands the
 * alarm to DispatchAlarmUpdate, which builds the route later on the UI dispatcher. AddMainListBox
 * and FlushTickerQueue both insert entries at the top of the send/receive lists and restart
 * quarterHourTimer. ResetAlert undoes the alarm state shared through AlarmIsActive, alarmText,
 * incidentStopwatch and incidentOffset, which the one-second loop in RestartBackgroundWork reads.
 */
using Alarmmonitor.Class.Screens;
using NAudio.Wave;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Styles;
using Alarmmonitor.Form.SettingsUI;
using AlarmJobs;
using Localization;
using System.Diagnostics;


namespace Alarmmonitor.Form;

public partial class FormMonitor
{
    /// <summary>
    /// Processes an alarm update x for the sub addresses in y. It logs and forwards the update,
    /// parses and shows the alarm text, updates vehicles, sound, header and SoSi state, and sets a
    /// marker when coordinates exist. It ends by queuing the route update.
    /// </summary>
    private void LogSubAddresses(FullAlarmData x, List<string> y)
    {
        // The sub addresses are joined with the same separator string later used between sender
        // and incident number in the marker label.
        Log.AddLine(BuildLogLine(StringTable.GetCachedString63() + string.Join(StringTable.GetCachedString64(), y), MessageType.System, MessageDirection.Receive, StringTable.GetCachedString20()), Log.Mode.minimal, StringTable.GetCachedString65(), null, null, default(TimeSpan), null, StringTable.GetCachedString66(), StringTable.GetCachedString57());

        BrivoZaClient.SendAlarmToGroupsAsync(x, true, y);

        // The parsed text is kept in the alarmText field so ResetAlert can later replace it with
        // its idle text on both screens.
        CallOut.AlarmtextParser z = new CallOut.AlarmtextParser(x);
        alarmText = z.Parse();
        ScreenAlarmmonitor.Control?.SetAlarmText(alarmText);
        ScreenAlarmmonitor.Control2?.SetAlarmText(alarmText);

        // The fallback string is used only when x.ToString() returns null.
        ScreenAlarmmonitor.UpdateAlarmVehicles(x.ToString() ?? StringTable.GetCachedString20(), x);

        // The update sound is independent of the SDS and status sounds in PlayMessageSound and
        // depends only on its own setting.
        if (Settings.UseAudioCalloutUPDATE)
        {
            AudioPlayer.Play(Settings.AudioCalloutPathUPDATE);
        }

        // Header and SoSi state come straight from the alarm data. UpdateSoSiState passes x.SoSi
        // unchanged, so a null value clears the display.
        UpdateAlarmHeader(x.Sender, x.Severity);

        UpdateSoSiState(x.SoSi);

        // Brivoza-Marker nur aus vorhandenen Koordinaten setzen, keine Geocode-Aufloesung ueber die Adresse.
        if (x.Latitude is { } markerLat && x.Longitude is { } markerLon)
        {
            // The marker label is sender plus separator plus incident number, drawn with the value
            // 15 on both controls.
            ScreenAlarmmonitor.Control?.SetMonitorMapMarker(markerLat, markerLon, StringTable.GetCachedString67(), x.Sender + StringTable.GetCachedString64() + x.Einsatznummer, 15);
            ScreenAlarmmonitor.Control2?.SetMonitorMapMarker(markerLat, markerLon, StringTable.GetCachedString67(), x.Sender + StringTable.GetCachedString64() + x.Einsatznummer, 15);
        }

        // DispatchAlarmUpdate only queues work, so the route is built after this method returns,
        // using the x passed here.
        DispatchAlarmUpdate(x);
    }

    /// <summary>
    /// Baut aus den ausgewerteten Alarm-Koordinaten die Wege2-Route: letzte bekannte RIC-Position bzw. GPS des
    /// zuerst alarmierten Fahrzeugs (originale Rufadresse beim Alarmstart) ueber den aufbereiteten Status 2 bis zur
    /// originalen Rufadresse - bzw. beim Statuspunkt-Alarm (`Punkt`) vorhandene Status-2-Einheiten bis zur Punkt-Angabe.
    /// Wurde fuer diesen Alarm bereits eine Route gebildet, erzwingt ein spaeter nachgereichter Statuspunkt keinen neuen
    /// Aufbau. Fehlende Koordinaten sind kein Fehler; eine leere Route blendet beide Karten wieder aus.
    /// </summary>
    private void DispatchAlarmUpdate(FullAlarmData? x = null)
    {
        // The body runs later on the UI thread. A null x is resolved there, at run time, to the
        // alarm AlarmManager reports as current.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            x ??= AlarmManager.GetCurrentAlarm();
        // Provider and API key are pushed to both controls before the active check, so a settings
        // change reaches the maps even without an active alarm.
        Wege2RouteProvider provider = Settings.Wege2RouteProvider;
        ScreenAlarmmonitor.Control?.ConfigureWege2Routing(provider, Settings.Wege2RouteApiKey);
        ScreenAlarmmonitor.Control2?.ConfigureWege2Routing(provider, Settings.Wege2RouteApiKey);

        // Fahrzeugkarten nur bei aktivem, geoeffneten Alarm versorgen (sonst bleibt der Ruhezustand aktiv).
        if (AlarmIsActive == false)
        {
            return;
        }
        // Routing switched off, an empty base URL or no alarm data each clear both maps instead of
        // leaving a stale route.
        if (Settings.UseWege2Alarming == false || Settings.Wege2AlarmingBaseUrl.Length == 0 || x == null)
        {
            ScreenAlarmmonitor.Control?.ClearWege2Route();
            ScreenAlarmmonitor.Control2?.ClearWege2Route();
            return;
        }

        // Folge-Alarm/Statuspunkt-Nachtrag: eine bereits gebildete Route bleibt bestehen - kein Neuaufbau, damit
        // Fahrzeugpositionen, Trennzeitpunkt und Gesamtzeit nicht verloren gehen.
        if (ScreenAlarmmonitor.Control?.HasWege2Route == true || ScreenAlarmmonitor.Control2?.HasWege2Route == true)
        {
            return;
        }

        // Erstes alarmiertes (nicht nachgezogenes) Fahrzeug mit bekannter GPS-Position ermitteln.
        Subscriber? vehicle = x.Vehicle.Values
            .Where(v => v.IsFollow == false && v.HasValidGpsPosition)
            .OrderBy(v => v.AlarmSequence ?? int.MaxValue)
            .FirstOrDefault();

        // Ordering by AlarmSequence ?? int.MaxValue puts vehicles without a sequence last. With
        // sequences 3, null and 1, the vehicle with 1 is chosen. No match leaves the origin as the
        // placeholder string.
        double[]? vehiclePosition = vehicle is { HasValidGpsPosition: true }
            ? new[] { vehicle.GpsLatitude!.Value, vehicle.GpsLongitude!.Value }
            : null;

        // Coordinates are written as "latitude;longitude" through FormatWege2Coordinate. The same
        // format is used for every stop below.
        Wege2Request vehicleRequest = new Wege2Request();
        vehicleRequest.Origin = vehiclePosition != null
            ? FormatWege2Coordinate(vehiclePosition[0]) + ";" + FormatWege2Coordinate(vehiclePosition[1])
            : StringTable.GetCachedString20();
        // The first intermediate is always this placeholder string; status-2 and status-1 stops
        // are appended after it.
        vehicleRequest.Intermediates.Add(StringTable.GetCachedString20());
        // The base URL is only the default destination. The non-Punkt branch replaces it when
        // coordinates exist, and the status-1 loop overwrites it with each stop.
        vehicleRequest.Destination = Settings.Wege2AlarmingBaseUrl;

        // A Punkt on the alarm selects the direct route to the Punkt. Otherwise the route leads to
        // the alarm coordinates.
        if (x.Punkt != null)
        {
            // Direkter Weg auf den Brivoza mit vorhandenen Status-2-Einheiten; ein brivozabezogener Abfahrtszeitpunkt
            // aus der Punkt-Statistik ist maßgeblich, sonst der aktuelle Alarmtimer (Fallback).
            BrivoZaAlarm alarmPoint = x.Punkt;
            vehicleRequest.Name = alarmPoint.Vehicle;
            vehicleRequest.PunktBezeichnung = alarmPoint.Bezeichnung;
            // The departure time stored for this Punkt ID in ResourcesIn3 wins over
            // AlarmTimerStatistic.RefrashTime. When both are null, the request keeps its own
            // RefrashTime.
            DateTime? refrashTime = AlarmTimerStatistic.ResourcesIn3.TryGetValue(alarmPoint.ID, out DateTime punktAbfahrt)
                ? punktAbfahrt
                : AlarmTimerStatistic.RefrashTime;
            if (refrashTime != null)
            {
                vehicleRequest.RefrashTime = refrashTime;
            }
            // Here only Control's total timer is reset, and without a start time.
            ScreenAlarmmonitor.Control?.ResetWege2TotalTimer();
        }
        else
        {
            // Alarm an der originalen Einsatzstelle: Status-2-Ruecklaeufer sind die Zwischenstopps der Karte.
            vehicleRequest.Name = vehicle?.Name;
            vehicleRequest.PunktBezeichnung = StringTable.GetCachedString20();
            // ChainedFirstIntermediate is set only for the non-Punkt route.
            vehicleRequest.ChainedFirstIntermediate = true;

            // The alarm coordinates are the preferred destination. The loop below fills them only
            // when either value is null.
            double? nextLatitude = x.Latitude;
            double? nextLongitude = x.Longitude;
            foreach (Subscriber subscriber in x.Vehicle.Values.Where(v => v.LastStatus == "2" && v.HasValidGpsPosition).OrderBy(v => v.AlarmSequence ?? int.MaxValue))
            {
                // Once nextLatitude and nextLongitude are both non-null, later vehicles no longer
                // change them. With missing alarm coordinates, the earliest status-2 vehicle in
                // sequence order with non-null GPS values supplies the destination.
                vehicleRequest.Intermediates.Add(FormatWege2Coordinate(subscriber.GpsLatitude) + ";" + FormatWege2Coordinate(subscriber.GpsLongitude));
                if (nextLatitude == null || nextLongitude == null)
                {
                    // Alarmkoordinaten fehlen: GPS des letztzurueckgemeldeten (hier des letzten) Fahrzeugs setzt das Ziel.
                    nextLatitude = subscriber.GpsLatitude;
                    nextLongitude = subscriber.GpsLongitude;
                }
            }

            // Koordinaten aus Alarmdatei oder letzter GPS-Position als Ziel; ohne jede Koordinate: Fallback-Geocoder.
            vehicleRequest.Destination = nextLatitude != null && nextLongitude != null
                ? FormatWege2Coordinate(nextLatitude) + ";" + FormatWege2Coordinate(nextLongitude)
                : Settings.Wege2AlarmingBaseUrl;
            // Control's total timer is reset to the current alarm timer value rather than to a
            // Punkt departure time.
            ScreenAlarmmonitor.Control?.ResetWege2TotalTimer(AlarmTimerStatistic.RefrashTime);
        }

        // Status-1-Einheiten bleiben als Wege2-Nachricht Ziel/Intermediate, werden aber nicht gezeichnet
        // (redundante Ankuenfte an allen Einsatz- und Punkt-Koordinaten entfallen auf der Karte).
        foreach (Subscriber subscriber in x.Vehicle.Values.Where(v => v.LastStatus == "1" && v.HasValidGpsPosition).OrderBy(v => v.AlarmSequence ?? int.MaxValue))
        {
            // Each status-1 vehicle becomes both an intermediate and the destination, so the last
            // one in sequence order ends up as destination. For status-1 vehicles with sequences 1
            // and 2, both are intermediates and vehicle 2's position is the destination.
            string stop = FormatWege2Coordinate(subscriber.GpsLatitude) + ";" + FormatWege2Coordinate(subscriber.GpsLongitude);
            vehicleRequest.Intermediates.Add(stop);
            vehicleRequest.Destination = stop;
        }

        // Both controls get the same request object.
        ScreenAlarmmonitor.Control?.SetWege2Route(vehicleRequest);
        ScreenAlarmmonitor.Control2?.SetWege2Route(vehicleRequest);
        }));
    }


    /// <summary>
    /// Runs only when the reflected name of the running method equals the cached string.
    /// HandleClosing is called only when the dialog returns OK.
    /// </summary>
    private void ShowRestartWarning()
    {
        var currentMethod = MethodBase.GetCurrentMethod();
        if (currentMethod?.Name == StringTable.GetCachedString68())
        {
            Log.AddLine(StringTable.GetCachedString69(), Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default(TimeSpan), null, StringTable.GetCachedString68(), StringTable.GetCachedString57());
            if (DarkMessageBox.Show(StringTable.GetCachedString70() + Environment.NewLine + Environment.NewLine + StringTable.GetCachedString71(), StringTable.GetCachedString72(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, null) == DarkMessageBoxResult.OK)
            {
                HandleClosing();
            }
        }
    }

    /// <summary>
    /// Erzeugt einen einheitlichen Logtext aus Typ-Label, Richtung, Empfaenger und Text.
    /// </summary>
    public static string BuildLogLine(string text, MessageType type, MessageDirection dir, string receiver = "")
    {
        // Several types share a label: Status and Funk use one, Callout and Aktion another. System
        // and every other unlisted type fall to the default label.
        string label;
        switch (type)
        {
            case MessageType.SdsMessage:
                label = StringTable.GetCachedString73();
                break;
            case MessageType.Callout:
                label = StringTable.GetCachedString65();
                break;
            case MessageType.Status:
                label = StringTable.GetCachedString74();
                break;
            case MessageType.P8Gr:
                label = StringTable.GetCachedString75();
                break;
            case MessageType.Anruf:
                label = StringTable.GetCachedString76();
                break;
            case MessageType.Funk:
                label = StringTable.GetCachedString74();
                break;
            case MessageType.Aktion:
                label = StringTable.GetCachedString65();
                break;
            case MessageType.DIVERA:
                label = StringTable.GetCachedString77();
                break;
            default:
                label = StringTable.GetCachedString78();
                break;
        }

        // Every direction other than Send gets the receive label. Label, direction, receiver and
        // text are then combined by Log.Compose in that order.
        string direction = dir == MessageDirection.Send ? StringTable.GetCachedString80() : StringTable.GetCachedString79();
        return Log.Compose(label, direction, receiver, text);
    }

    /// <summary>
    /// All steps run synchronously in this order on the caller's thread. Only ScheduledJobs.Run is
    /// handed to BackgroundWork.Run.
    /// </summary>
    public void InitializeAsync()
    {
        // LoadAllData reads every data file before the network and application are initialised.
        LoadAllData();

        Internet.Init();
        InitializeApplication();

        // FormOverviews.InitAfterStart runs here and again in HandleShown.
        FrmOverview = new FormOverviews();
        FormOverviews.InitAfterStart();

        BackgroundWork.Run(StringTable.GetCachedString81(), ScheduledJobs.Run, StringTable.GetCachedString82(), StringTable.GetCachedString83(), StringTable.GetCachedString57());

        ScreenAlarmmonitor.Control?.InitBlaulicht(new Uri(StringTable.GetCachedString84(), UriKind.RelativeOrAbsolute));
        ScreenAlarmmonitor.Control2?.InitBlaulicht(new Uri(StringTable.GetCachedString84(), UriKind.RelativeOrAbsolute));

        // default(bool?) is null, so the SoSi display starts cleared, as after ResetAlert.
        UpdateSoSiState(default(bool?));

        ScreenAlarmmonitor.Control?.SetResponseAvailability(StringTable.GetCachedString85());
        ScreenAlarmmonitor.Control2?.SetResponseAvailability(StringTable.GetCachedString85());

        ScreenAlarmmonitor.Control?.SetElapsed(StringTable.GetCachedString86());
        ScreenAlarmmonitor.Control2?.SetElapsed(StringTable.GetCachedString86());
    }

    /// <summary>
    /// Tabs are ordered by the enumeration order of the keys in Screens.ScreenList.
    /// </summary>
    private void ApplyScreenOrder()
    {
        TabShell.ApplyOrder(Screens.ScreenList.Select(x => x.Key));
    }

    private void UpdateSoSiState(bool? x = null)
    {
        ScreenAlarmmonitor.Control?.SetSoSi(x);
        ScreenAlarmmonitor.Control2?.SetSoSi(x);
    }
    /// <summary>
    /// Shows the overview window and then moves every entry waiting in the cos queue into the log
    /// lists.
    /// </summary>
    public void HandleShown()
    {
        FrmOverview?.Show();
        FormOverviews.InitAfterStart();
        FlushTickerQueue();
    }

    /// <summary>
    /// Returns the static currentInstance, which can be null. AddMainListBox and FlushTickerQueue
    /// both check for that.
    /// </summary>
    public static FormMonitor? GetThis() => currentInstance;

    /// <summary>
    /// Cancelling the previous source first means the earlier loop stops at its next check. Each
    /// loop captures its own token, so only the newest loop keeps running.
    /// </summary>
    private void RestartBackgroundWork()
    {
        backgroundCancellation?.Cancel();
        backgroundCancellation = new CancellationTokenSource();
        CancellationToken token = backgroundCancellation.Token;
        BackgroundWork.Run(StringTable.GetCachedString87(), async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // The shown time is the stopwatch value plus incidentOffset. ResetAlert zeroes
                // both, so the display restarts at zero.
                TimeSpan elapsed = incidentStopwatch.Elapsed + incidentOffset;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ScreenAlarmmonitor.Control?.SetElapsed(FormatElapsed(elapsed));
                    ScreenAlarmmonitor.Control2?.SetElapsed(FormatElapsed(elapsed));
                }));
                // Cancellation is checked only between one-second delays, so a cancelled loop can
                // push one more update.
                await Task.Delay(TimeSpan.FromSeconds(1.0));
            }
        }, StringTable.GetCachedString65(), StringTable.GetCachedString88(), StringTable.GetCachedString57());
    }

    /// <summary>
    /// Below 60 minutes the result is minutes, separator and seconds, each with the cached number
    /// format. From 60 minutes on, seconds are dropped. For 2:05:30, TotalMinutes is 125.5, cast to
    /// 125, giving hours 2 and minutes 5; only the minutes use the number format.
    /// </summary>
    private static string FormatElapsed(TimeSpan x)
    {
        int num = (int)x.TotalMinutes;
        int num2 = x.Seconds;
        if (num < 60)
        {
            return $"{num.ToString(StringTable.GetCachedString89())}{StringTable.GetCachedString90()}{num2.ToString(StringTable.GetCachedString89())}";
        }

        int num3 = num / 60;
        int num4 = num % 60;
        return $"{num3}{StringTable.GetCachedString90()}{num4.ToString(StringTable.GetCachedString89())}";
    }

    /// <summary>
    /// Only signals the loop to stop. RestartBackgroundWork must run again to resume elapsed
    /// updates.
    /// </summary>
    private void CancelBackgroundWork()
    {
        backgroundCancellation?.Cancel();
    }

    /// <summary>
    /// The calendar screen is initialised only when the cached file path exists.
    /// </summary>
    private static void LoadCalendarIfPresent()
    {
        if (File.Exists(StringTable.GetCachedString91()))
        {
            ScreenCalendar.ScreenCalendarInit();
        }
    }

    /// <summary>
    /// Adds a message to the send or receive list and to the ticker, and plays its sound. Returns
    /// -1 when FrmSend or the current instance is missing and 0 otherwise. A call from another
    /// thread also returns 0 at once, before the queued call has run.
    /// </summary>
    public int AddMainListBox(string text, MessageType msgType, MessageDirection msgDirection, string Receiver, bool WriteAll = false, string id = "", string source = "", string state = "", string client = "")
    {
        if (!base.Dispatcher.CheckAccess())
        {
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                AddMainListBox(text, msgType, msgDirection, Receiver, WriteAll, id, source, state, client);
            }));
            return 0;
        }

        FrmSend frmSend = FrmSend;
        if (frmSend == null)
        {
            return -1;
        }

        // The timestamp is taken once and shared by ticker, ticker form and list entry.
        string text2 = DateTime.Now.ToString(StringTable.GetCachedString92());
        // Line breaks become spaces; Split (unlike Replace) takes an empty hidden line break and leaves the text as it is.
        string sendLogTextWithGps = string.Join(StringTable.GetCachedString94(), (text ?? StringTable.GetCachedString20()).Split(new[] { StringTable.GetCachedString93(), StringTable.GetCachedString95() }, StringSplitOptions.None));
        // Runs matched by WhitespaceRegex become the same joiner string used for line breaks, then
        // the text is trimmed.
        sendLogTextWithGps = WhitespaceRegex().Replace(sendLogTextWithGps, StringTable.GetCachedString94()).Trim();
        FormMonitor? formMonitor = GetThis();
        if (formMonitor == null)
        {
            return -1;
        }

        // Setting IsEnabled false and then true restarts the DispatcherTimer, so the quarter-hour
        // interval counts from the latest message.
        formMonitor.quarterHourTimer.IsEnabled = false;
        formMonitor.quarterHourTimer.IsEnabled = true;
        ScreenAlarmmonitor.Control?.SetTickerData(text2, msgType.ToString(), Receiver ?? StringTable.GetCachedString20(), sendLogTextWithGps);
        formMonitor.tickerForm?.SetData(text2, msgType.ToString(), Receiver ?? StringTable.GetCachedString20(), sendLogTextWithGps);
        PlayMessageSound(msgType, msgDirection);
        // Everything not sent goes to ReceiveItems.
        ObservableCollection<SendLogEntry> collection = ((msgDirection != MessageDirection.Send) ? frmSend.ReceiveItems : frmSend.SendItems);
        var (typeBackground, typeForeground) = Functions.GetItemBrushes(msgType.ToString());
        var (textBackground, textForeground) = Functions.GetItemBrushes(sendLogTextWithGps);
        // A state pending for this id replaces the passed state before the defaults apply. An
        // empty source then takes the local name, and an empty state takes a direction-based
        // default.
        state = TakePendingState(id, state);
        if (string.IsNullOrWhiteSpace(source))
        {
            source = ResolveLocalName();
        }

        if (string.IsNullOrWhiteSpace(state))
        {
            state = ((msgDirection == MessageDirection.Send) ? StringTable.GetCachedString97() : StringTable.GetCachedString96());
        }

        var item = new SendLogEntry
        {
            Id = id,
            Date = text2,
            Type = msgType.ToString(),
            Receiver = Receiver ?? StringTable.GetCachedString20(),
            Text = sendLogTextWithGps,
            FullText = (text ?? StringTable.GetCachedString20()).Trim(),
            Direction = ((msgDirection == MessageDirection.Send) ? StringTable.GetCachedString35() : StringTable.GetCachedString98()),
            Source = source,
            Client = client,
            State = state,
            StateBackground = SendStateBrush(state),
            TypeBackground = typeBackground,
            TypeForeground = typeForeground,
            TextBackground = textBackground,
            TextForeground = textForeground
        };
        // Collection-Beobachter verlangen den UI-Thread.
        if (((DispatcherObject)frmSend).Dispatcher.CheckAccess())
        {
            // Inserting at index 0 keeps the newest entry on top. frmSend's own dispatcher is
            // checked because it is a separate DispatcherObject, and Invoke waits for the insert.
            collection.Insert(0, item);
        }
        else
        {
            ((DispatcherObject)frmSend).Dispatcher.Invoke(delegate
            {
                collection.Insert(0, item);
            });
        }

        return 0;
    }

    /// <summary>
    /// In server mode with UseServerClient set, a fixed name is returned. Otherwise the network's
    /// own name is used, or a fallback when it is blank.
    /// </summary>
    private static string ResolveLocalName()
    {
        if (Settings.UseServerClient && Settings.Server)
        {
            return StringTable.GetCachedString99();
        }

        string ownName = CallNetwork.OwnName;
        if (string.IsNullOrWhiteSpace(ownName))
        {
            return StringTable.GetCachedString100();
        }

        return ownName;
    }

    /// <summary>
    /// Sent messages never play a sound. SDS and status messages each play their own file when
    /// enabled; every other type stays silent.
    /// </summary>
    private static void PlayMessageSound(MessageType x, MessageDirection y)
    {
        if (y == MessageDirection.Send)
        {
            return;
        }

        if (x == MessageType.SdsMessage && Settings.UseAudioSds)
        {
            AudioPlayer.Play(Settings.AudioSdsPath);
        }

        if (x == MessageType.Status && Settings.UseAudioStatus)
        {
            AudioPlayer.Play(Settings.AudioStatusPath);
        }
    }

    /// <summary>
    /// Returns before dequeuing when the instance or FrmSend is missing, so queued entries stay for
    /// a later call. Entries get no Source, Client or State, unlike AddMainListBox. The third tuple
    /// element is ignored.
    /// </summary>
    private static void FlushTickerQueue()
    {
        FormMonitor? formMonitor = GetThis();
        if (formMonitor == null)
        {
            return;
        }

        FrmSend frmSend = FrmSend;
        if (frmSend == null)
        {
            return;
        }

        while (cos.TryDequeue(out var result))
        {
            var (id, isSend, _, date, type, receiver, text) = result;
            ObservableCollection<SendLogEntry> collection = ((!isSend) ? frmSend.ReceiveItems : frmSend.SendItems);
            var (typeBackground, typeForeground) = Functions.GetItemBrushes(type);
            var (textBackground, textForeground) = Functions.GetItemBrushes(text);
            collection.Insert(0, new SendLogEntry
            {
                Id = id,
                Date = date,
                Type = type,
                Receiver = receiver,
                Text = text,
                FullText = text,
                Direction = (isSend ? StringTable.GetCachedString35() : StringTable.GetCachedString98()),
                TypeBackground = typeBackground,
                TypeForeground = typeForeground,
                TextBackground = textBackground,
                TextForeground = textForeground
            });
            // The quarter-hour timer is restarted once per dequeued entry.
            formMonitor.quarterHourTimer.IsEnabled = false;
            formMonitor.quarterHourTimer.IsEnabled = true;
            ScreenAlarmmonitor.Control?.SetTickerData(date, type, receiver, text);
            formMonitor.tickerForm?.SetData(date, type, receiver, text);
        }
    }

    /// <summary>
    /// Ends the current alarm. It clears timer statistics, fires the AlarmEnded trigger, reports a
    /// real active alarm, stops timing, resets both screens, flags, groups and subscribers, and
    /// returns to a tab or the alarm view.
    /// </summary>
    public void ResetAlert(string reason)
    {
        // ResourcesIn3 is the per-Punkt departure lookup read by DispatchAlarmUpdate. Clearing it
        // here drops all departures of the ended alarm.
        AlarmTimerStatistic.CurrentAlarmId = Guid.Empty;
        AlarmTimerStatistic.ResourcesIn3.Clear();
        // The trigger fires before any check, so it runs even when no alarm was active.
        Alarmmonitor.Class.Trigger.TriggerEngine.Process(Alarmmonitor.Class.Trigger.TriggerEventType.AlarmEnded, null);
        // Reporting happens only for an active alarm that is neither a test nor internal.
        if (AlarmIsActive && !FormSimulation.TestALARM && !FormMonitor.InternalALARM)
        {
            // At most one DIVERA refresh runs: the loop breaks at the first group that is alarmed
            // and has its reset flag set.
            foreach (SubGroups subGroupsList in SubGroups.SubGroupsList)
            {
                if (subGroupsList._IsAlarmed == true && subGroupsList._ResetDIVERA == true)
                {
                    Subscriber.RefreshDIVERA();
                    break;
                }
            }

            // The fixed text goes only to the log; reason and statistics text each go to Telegram
            // and to the send list.
            string text = StringTable.GetCachedString101();
            Log.AddLine(FormMonitor.BuildLogLine(text, MessageType.System, MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default(TimeSpan), null, StringTable.GetCachedString102(), StringTable.GetCachedString57());

            SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Request, SendMsgToTelegram.TextPicture.Text, reason, StringTable.GetCachedString20(), PlayInternalTone: false);
            AddMainListBox(reason, MessageType.System, MessageDirection.Send, StringTable.GetCachedString20(), WriteAll: false, StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20());
            string sendTextAlarmStatistic = AlarmStatistic.GetSendTextAlarmStatistic();
            Log.AddLine(FormMonitor.BuildLogLine(sendTextAlarmStatistic, MessageType.System, MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default(TimeSpan), null, StringTable.GetCachedString102(), StringTable.GetCachedString57());
            SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Request, SendMsgToTelegram.TextPicture.Text, sendTextAlarmStatistic, StringTable.GetCachedString20(), PlayInternalTone: false);
            AddMainListBox(sendTextAlarmStatistic, MessageType.System, MessageDirection.Send, StringTable.GetCachedString20(), WriteAll: false, StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20());
        }

        // By De Morgan this is AlarmIsActive || TestALARM || InternalALARM, so timing and alarm
        // data are reset for test and internal alarms even when not active.
        if (!(!AlarmIsActive && !FormSimulation.TestALARM) || FormMonitor.InternalALARM)
        {
            UpdateSoSiState(null);
            incidentStopwatch.Stop();
            incidentStopwatch.Reset();
            incidentOffset = TimeSpan.Zero;
            _alarmManager.EndCurrentAlarm();

            // The HTTP input call runs in the background with the value 0, so ResetAlert does not
            // wait for it.
            BackgroundWork.Run(StringTable.GetCachedString103(), async () =>
                {
                    await Subscriber.RAHttpInput(StringTable.GetCachedString184(), 0);
                }, null, StringTable.GetCachedString102(), StringTable.GetCachedString57());
            ScreenAlarmmonitor.UpdateAlarmVehicles(string.Empty, null);
        }

        ScreenAlarmmonitor.Control?.SetResponseAvailability(StringTable.GetCachedString85());
        ScreenAlarmmonitor.Control2?.SetResponseAvailability(StringTable.GetCachedString85());

        // From here every step runs unconditionally, whatever the alarm state was.
        AlarmIsActive = false;
        PagerRxProcessor.AlarmedCallOutId.Clear();
        ScreenAlarmmonitor.Control?.SetAlarmActive(active: false);
        ScreenAlarmmonitor.Control2?.SetAlarmActive(active: false);
        alarmText = StringTable.GetCachedString104();
        ScreenAlarmmonitor.Control?.SetAlarmText(alarmText);
        ScreenAlarmmonitor.Control2?.SetAlarmText(alarmText);
        ScreenAlarmmonitor.Control?.SetElapsed(StringTable.GetCachedString86());
        ScreenAlarmmonitor.Control2?.SetElapsed(StringTable.GetCachedString86());

        // An empty array leaves no subscriber marked as alarmed.
        SyncAlarmedSubs(Array.Empty<string>());
        ScreenAlarmmonitor.Control?.ResetMonitorMapMarker(true);
        ScreenAlarmmonitor.Control2?.ResetMonitorMapMarker(true);

        ScreenAlarmmonitor.Control?.SetHeader(string.Empty);
        ScreenAlarmmonitor.Control2?.SetHeader(string.Empty);

        // Group alarm flags are cleared only after the DIVERA check above has read them.
        foreach (SubGroups subGroupsList2 in SubGroups.SubGroupsList)
        {
            subGroupsList2._IsAlarmed = false;
        }

        // TestALARM and InternalALARM are cleared after their checks, so the next alarm starts as
        // a real one unless it is set again.
        FormSimulation.TestALARM = InternalALARM = false;
        // Availability is recalculated, then the de-alarm icon is removed from every subscriber.
        Subscriber.ChangeAvailability();
        foreach (Subscriber subscriberList in Subscriber.SubscriberList)
        {
            subscriberList.SetDeAlarmIcon(isDeAlarm: false);
        }

        // Nach Alarmende auf den gewählten Tab zurückwechseln, sofern die automatische Umschaltung aktiviert ist.
        if (Settings.AutomaticControlChange && TabShell.SelectedTab != null)
        {
            SelectTab(TabShell.SelectedTab);
        }
        else
        {
            // Runs when automatic switching is off or no tab is selected.
            ShowAlarmView();
        }

        // The statistics screen is rebuilt last, after all alarm state has been reset.
        ScreenStatistic.RenewStatisticsScreen();
    }

    /// <summary>
    /// Value labels get fixed widths; group labels take the window width minus an offset. At width
    /// 1000, full screen gives 928 and 925, windowed gives 913 and 908. Groups missing either value
    /// label are left unchanged.
    /// </summary>
    private void UpdateMonitorGroupWidths()
    {
        int actualWidth = (int)base.ActualWidth;
        foreach (MonitorGroup monitorGroups in MonitorGroup.MonitorGroupsList)
        {
            if (monitorGroups.LblValueMain != null && monitorGroups.LblValueSScreen != null)
            {
                monitorGroups.LblValueMain.Width = 60.0;
                monitorGroups.LblValueSScreen.Width = 70.0;
                if (FullScreenMode)
                {
                    monitorGroups.LblGroupMain.Width = actualWidth - 72;
                    monitorGroups.LblGroupScreen.Width = actualWidth - 75;
                }
                else
                {
                    monitorGroups.LblGroupMain.Width = actualWidth - 87;
                    monitorGroups.LblGroupScreen.Width = actualWidth - 92;
                }
            }
        }
    }

    /// <summary>
    /// Loads every data store in a fixed order. MigrateQualifications runs after both the
    /// qualification CSV and the subscriber JSON are read. MigrateGuids runs only after call-outs,
    /// DIVERA, calendar, status, monitor groups and subgroups are loaded, so moving either call
    /// changes the data it sees.
    /// </summary>
    internal static void LoadAllData()
    {
        FormQualification.LoadCsv();
        Gssi.ReadCsv();
        SendMsgToTelegram.ReadCsv();
        Subscriber.ReadJson();
        Subscriber.MigrateQualifications();
        CallOut.ReadCsv();
        DIVERAAlarm.ReadCsv();
        ScreenCalendar.ReadCsv();
        Status.ReadCsv();
        GroupsOnMonitor.ReadCsv();
        SubGroups.ReadCsv();
        Subscriber.MigrateGuids();
        AlarmAction.ReadJson();
        ExternalDisplayBridge.Load();
        Screens.ReadCsv();
        ResourceStatus.ReadCsv();
        AlarmTimerStatistic.ReadCSV();
        BrivoZaAlarm.ReadCsv();
        AlarmRepository.Load();
        PreplannedSend.LoadAll();
        // Alarm records are loaded last, after the alarm repository and preplanned sends.
        AlarmRecord.LoadRecords();
    }
}
