using System.Reflection;
using System.Xml.Linq;
using AlarmNotifications;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.Trigger;
using Xunit;
using static Alarmmonitor.Class.Alarm.FullAlarmData;

namespace Alarmmonitor.Tests;

public class AlarmTests
{
    private static AlarmSequenceItem Rule(int order, AlarmSource source, AlarmSource? waitFor = null, bool active = true) =>
        new() { Order = order, Source = source, Active = active, WaitFor = waitFor, WaitSeconds = waitFor == null ? 0 : 5 };

    /// <summary>Web fires at once, TETRA waits 5 s for Web, BrivoZa 5 s for TETRA; DE-Alarm is switched off.</summary>
    private static AlarmPriorityEngine Engine() => new(new[]
    {
        Rule(3, AlarmSource.BrivoZa, AlarmSource.Tetra), Rule(1, AlarmSource.Web), Rule(2, AlarmSource.Tetra, AlarmSource.Web),
        Rule(4, AlarmSource.DE_ALARM, active: false),
    });

    private static string TempDir() => Directory.CreateTempSubdirectory("amalarm").FullName;

    // AlarmManager drives the engine from a DispatcherTimer (WPF): the tests call the engine as it does, AddAlarm and Tick.
    [Fact]
    public void CompetingAlarmsAreRankedAndMerged()
    {
        var engine = Engine();
        var tetra = new FullAlarmData { Source = AlarmSource.Tetra, Stichwort = "F1", Strasse = "Hauptstr.", TetraCallOutIds = { "77" } };
        var web = new FullAlarmData { Source = AlarmSource.Web, Stichwort = "B3 Wohnhaus", Einsatznummer = "E-12" };

        Assert.Equal(new[] { AlarmEventType.Received, AlarmEventType.Waiting }, engine.AddAlarm(tetra).Select(e => e.Type));
        Assert.Empty(engine.Tick(DateTime.Now.AddSeconds(4)));   // still waiting for Web

        var events = engine.AddAlarm(web).ToList();
        Assert.Same(web, Assert.Single(events, e => e.Type == AlarmEventType.Triggered).AlarmData);
        Assert.All(events.Where(e => e.Type == AlarmEventType.Discarded), e => Assert.Same(tetra, e.AlarmData));
        Assert.Same(web, engine.Winner);
        // Web keeps its own fields; TETRA fills only the empty ones
        Assert.Equal(("B3 Wohnhaus", "E-12", "Hauptstr."), (web.Stichwort, web.Einsatznummer, web.Strasse));
        Assert.Equal(new[] { "77" }, web.TetraCallOutIds);

        // once decided, later alarms of the incident give nothing until Reset
        Assert.Empty(engine.AddAlarm(new FullAlarmData { Source = AlarmSource.BrivoZa }));
        Assert.Empty(engine.Tick(DateTime.Now.AddMinutes(1)));
    }

    [Fact]
    public void PriorityRulesWaitTimeOutAndIgnore()
    {
        var engine = Engine();
        // switched-off and unlisted sources are ignored
        Assert.Empty(engine.AddAlarm(new FullAlarmData { Source = AlarmSource.DE_ALARM }));
        Assert.Empty(engine.AddAlarm(new FullAlarmData { Source = AlarmSource.Manual }));

        // BrivoZa waits for TETRA; TETRA comes and retires it, then waits for Web itself
        var brivo = new FullAlarmData { Source = AlarmSource.BrivoZa, Ort = "Nordstadt" };
        var tetra = new FullAlarmData { Source = AlarmSource.Tetra, Stichwort = "F1" };
        engine.AddAlarm(brivo);
        Assert.Contains(engine.AddAlarm(tetra), e => e.Type == AlarmEventType.Discarded && e.AlarmData == brivo);
        // a second TETRA alarm is merged into the first, it doesn't start a wait of its own
        var events = engine.AddAlarm(new FullAlarmData { Source = AlarmSource.Tetra, Meldebild = "Feuer" }).ToList();
        Assert.Equal(AlarmEventType.Received, Assert.Single(events).Type);
        Assert.False(engine.Finished);

        // no Web alarm: at the end of the wait TETRA fires, not the retired BrivoZa candidate
        events = engine.Tick(DateTime.Now.AddSeconds(6)).ToList();
        Assert.Equal(AlarmEventType.Timeout, events[0].Type);
        Assert.Same(tetra, Assert.Single(events, e => e.Type == AlarmEventType.Triggered).AlarmData);
        Assert.Equal(("F1", "Feuer", "Nordstadt"), (tetra.Stichwort, tetra.Meldebild, tetra.Ort));

        // Reset opens the next incident: a Web alarm fires at once
        engine.Reset();
        var web = new FullAlarmData { Source = AlarmSource.Web };
        Assert.Equal(new[] { AlarmEventType.Received, AlarmEventType.Triggered }, engine.AddAlarm(web).Select(e => e.Type));
        Assert.Same(web, engine.Winner);
    }

    [Fact]
    public void RepositoryKeepsFindsAndListsAlarms()
    {
        // The file name comes from the hidden table (empty): nothing is written, the alarms are kept in memory
        // and the callers (alarm intake, alarm list) go on.
        var before = AlarmRepository.GetAll();
        try
        {
            var older = new FullAlarmData { Einsatznummer = "E-12", DateTimeAlarm = DateTime.Now.AddHours(-1), TetraCallOutIds = { "3", "9" } };
            var newer = new FullAlarmData { Stichwort = "H1", DeAlarmIds = { "de-1" } };
            AlarmRepository.Add(older);
            AlarmRepository.AddOrUpdate(newer);
            Assert.Same(newer, AlarmRepository.GetAll()[0]);   // the newest on top
            Assert.Same(older, AlarmRepository.Get(older.AlarmId));

            // the incident number (trimmed, any case) wins over the ids, then a shared TETRA id, then a DE-Alarm id
            Assert.Same(older, AlarmRepository.FindMatchingAlarm(new FullAlarmData { Einsatznummer = " e-12 ", DeAlarmIds = { "de-1" } }));
            Assert.Same(older, AlarmRepository.FindMatchingAlarm(new FullAlarmData { TetraCallOutIds = { "7", "9" } }));
            Assert.Same(newer, AlarmRepository.FindMatchingAlarm(new FullAlarmData { Einsatznummer = "E-99", DeAlarmIds = { "de-1" } }));
            Assert.Null(AlarmRepository.FindMatchingAlarm(new FullAlarmData { Einsatznummer = "E-99" }));

            Assert.Same(newer, AlarmRepository.GetMostRecentOpen());
            var ended = newer.Clone();
            ended.DateTimeEnd = DateTime.Now;
            AlarmRepository.Update(ended);
            Assert.Same(ended, AlarmRepository.GetAll()[0]);   // replaced in place
            Assert.Same(older, AlarmRepository.GetMostRecentOpen());
            // the alarm list's delete: true once, then "no entries found"
            Assert.True(AlarmRepository.Delete(older.AlarmId));
            Assert.False(AlarmRepository.Delete(older.AlarmId));

            // with no file at the path, loading leaves an empty list
            AlarmRepository.Load();
            Assert.Empty(AlarmRepository.GetAll());
        }
        finally
        {
            AlarmRepository.Alarms.Clear();
            foreach (var alarm in before) AlarmRepository.Alarms.Add(alarm);
        }
    }

    [Fact]
    public void StateEvaluatorRanksTheAlarmedSubAddresses()
    {
        var saved = SubGroups.SubGroupsList;
        try
        {
            SubGroups always = new() { _GSSI = 100, _SubGroup = "&01", _ShowAlarm = 1 }, log = new() { _GSSI = 100, _SubGroup = "&02", _ShowAlarm = 0 },
                never = new() { _GSSI = 100, _SubGroup = "&03", _ShowAlarm = 2, _IsAlarmed = true }, other = new() { _GSSI = 200, _SubGroup = "&01", _ShowAlarm = 1 };
            SubGroups.SubGroupsList = new() { always, log, never, other };
            AlarmStateEvaluator.AlarmOutcome Evaluate(params string[] subs) =>
                AlarmStateEvaluator.EvaluateAlarm(new FullAlarmData { SubAdressList = subs.Select(s => new SubAddress(int.Parse(s[..3]), s[4..])).ToList() });

            Assert.Equal(AlarmStateEvaluator.AlarmOutcome.Pending, Evaluate("100_02"));
            Assert.True(log._IsAlarmed);
            // Alarm wins over Pending in either order
            Assert.Equal(AlarmStateEvaluator.AlarmOutcome.Alarm, Evaluate("100_01", "100_02"));
            Assert.Equal(AlarmStateEvaluator.AlarmOutcome.Alarm, Evaluate("100_02", "100_01"));
            Assert.False(other._IsAlarmed);   // same sub, other GSSI
            // "never" is cleared and counts for nothing; unknown subs and an empty list give None
            Assert.Equal(AlarmStateEvaluator.AlarmOutcome.None, Evaluate("100_03", "100_09"));
            Assert.False(never._IsAlarmed);
            Assert.Equal(AlarmStateEvaluator.AlarmOutcome.None, Evaluate());
        }
        finally
        {
            SubGroups.SubGroupsList = saved;
        }
    }

    // AlarmAction.Evaluate names FormMonitor (WPF), so the action itself can't run here: the test stores and loads
    // the rules as the monitor does and matches them to events as TriggerEngine.Process does.
    [Fact]
    public void TriggerRulesAreStoredAndMatchedToTheirEvents()
    {
        string cwd = Environment.CurrentDirectory, dir = TempDir();
        var (triggers, actions) = (TriggerManager.TriggerList, AlarmAction.ActionList);
        try
        {
            Environment.CurrentDirectory = dir;
            Directory.CreateDirectory("data");
            var siren = new AlarmAction { _Name = "Sirene" };
            AlarmAction.ActionList = new() { siren };
            TriggerManager.TriggerList = new()
            {
                new TriggerItem { Name = "Brand", Enabled = true, UseAlarm = true, UseAlarmContains = true, AlarmContains = "brand",
                                  UseAlarmNotContains = true, AlarmNotContains = "Übung", Actions = { "Sirene" } },
                new TriggerItem { Name = "Tor", Enabled = true, UseUsbInput = true, UsbInput = "IN3", Actions = { "Sirene" } },
                new TriggerItem { Name = "Start", Enabled = false, RunOnMonitorStart = true, Actions = { "Sirene" } },
            };
            TriggerManager.Save();
            siren._Name = "Sirene Dach";   // renamed after the rules were saved: they follow it by its id
            TriggerManager.Load();
            var rules = TriggerManager.TriggerList;
            Assert.Equal(new[] { "Brand", "Tor", "Start" }, rules.Select(t => t.Name));
            Assert.All(rules, t => Assert.Equal(new[] { "Sirene Dach" }, t.Actions));

            bool Match(int rule, TriggerEventType type, TriggerContext ctx) => TriggerMatcher.Match(rules[rule], type, ctx);
            Assert.True(Match(0, TriggerEventType.Alarm, new TriggerContext { AlarmText = "B3 Brand Wohnhaus" }));
            Assert.False(Match(0, TriggerEventType.Alarm, new TriggerContext { AlarmText = "B3 Brand Übung" }));
            Assert.False(Match(0, TriggerEventType.Alarm, new TriggerContext { AlarmText = "H1 Türöffnung" }));
            Assert.False(Match(0, TriggerEventType.Sds, new TriggerContext { SdsText = "Brand" }));
            Assert.True(Match(1, TriggerEventType.UsbInput, new TriggerContext { UsbInput = " in3" }));
            Assert.False(Match(1, TriggerEventType.UsbInput, new TriggerContext { UsbInput = "IN4" }));
            Assert.False(Match(2, TriggerEventType.MonitorStart, new TriggerContext()));   // switched off

            // a broken rules file leaves no rules
            File.WriteAllText(Path.Combine("data", "Trigger.json"), "[{ kaputt");
            TriggerManager.Load();
            Assert.Empty(TriggerManager.TriggerList);
            // ... and is kept beside the file that the next save writes; so is a broken actions file
            TriggerManager.Save();
            Assert.Equal("[{ kaputt", File.ReadAllText(Path.Combine("data", "Trigger.json.bak")));
            File.WriteAllText(Path.Combine("data", "AlarmActions.json"), "[{ kaputt");
            AlarmAction.ReadJson();
            Assert.Equal("[{ kaputt", File.ReadAllText(Assert.Single(Directory.GetFiles("data", "AlarmActions.json.*.bak"))));

            // The placeholder tokens come from the hidden table (empty): a text with a brace goes out as written.
            Assert.Equal("{FAHRZEUG} an", Placeholders.Apply("{FAHRZEUG} an", "", "Leitstelle", "Sirene", new TriggerContext { Vehicle = "HLF 1" }, new FullAlarmData()));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            (TriggerManager.TriggerList, AlarmAction.ActionList) = (triggers, actions);
            Directory.Delete(dir, true);
        }
    }

    // Apply writes to FormMonitor (WPF) and Subscriber's type initializer reaches FormMonitor (no subscriber is known here):
    // the test takes the filters that the pager, radio and portal paths call before Apply.
    [Fact]
    public void StatusChangesAreFilteredPerSender()
    {
        var (statuses, onlyAuthorised) = (Status.StatusList, Settings.ShowOnlyAuthorisedSenders);
        try
        {
            Status.StatusList = new() { new Status { _status = "2", _statusName = "Frei Wache" }, new Status { _status = "7", _Show = false } };
            int issi = Random.Shared.Next(1_000_000, 9_000_000);   // the filter is static: a sender new to this run
            Assert.True(StatusChangeProcessor.ShouldProcess(issi, 2));    // first report
            Assert.False(StatusChangeProcessor.ShouldProcess(issi, 2));   // unchanged value
            Assert.True(StatusChangeProcessor.ShouldProcess(issi, 3));
            Assert.True(StatusChangeProcessor.ShouldProcess(issi, 7));    // a hidden status always passes
            Assert.True(StatusChangeProcessor.ShouldProcess(issi, 7));

            Settings.ShowOnlyAuthorisedSenders = true;
            Assert.False(StatusChangeProcessor.IsSenderAllowed(issi));
            Settings.ShowOnlyAuthorisedSenders = false;
            Assert.True(StatusChangeProcessor.IsSenderAllowed(issi));

            // status codes are decimal, else hex; blank is 0
            Assert.Equal((12, 10, 0), (StatusChangeProcessor.ValueFromCode("12"), StatusChangeProcessor.ValueFromCode("A"), StatusChangeProcessor.ValueFromCode(" ")));
        }
        finally
        {
            (Status.StatusList, Settings.ShowOnlyAuthorisedSenders) = (statuses, onlyAuthorised);
        }
    }

    [Fact]
    public void CallJobIsSignedWithTheMachineWhileNoOperatorIsSignedIn()
    {
        // The call window's jobs carry Operator.ForProtocol; the markers it removes are hidden (empty at run time).
        Alarmmonitor.Class.Call.Operator.FromSettings();
        var job = AlarmJobs.AlarmJobUtilities.Create(status: App.Common.I18n.OperationalValue.Open);
        Assert.Equal(Environment.MachineName.Trim(), job.Bearbeiter);
    }

    // AlarmManager hands an update of the running alarm and the alarm it holds to CompareAlarms.
    [Fact]
    public void AnAlarmUpdateReportsItsChangesFromOldToNew()
    {
        var current = new FullAlarmData { Stichwort = "B2", Meldebild = "Rauch" };
        var update = new FullAlarmData { Stichwort = "B3", Meldebild = "Feuer" };
        Assert.Equal(new[] { "Stichwort: B2 ➜ B3", "Meldebild: Rauch ➜ Feuer" }, AlarmNotifier.CompareAlarms(update, current, true));
    }

    // The vehicle list renames and removes its vehicles in every AAO entry.
    [Fact]
    public void AaoVehicleChangesLeaveAnUnreadableFileAsItIs()
    {
        string cwd = Environment.CurrentDirectory, dir = TempDir(), file = Path.Combine("data", "aao.json");
        try
        {
            Environment.CurrentDirectory = dir;
            AaoStore.Save(new[] { new Alarmmonitor.Form.SettingsUI.AAOEntry { Begriff = "B3", Vehicles = { new() { Fahrzeugname = "HLF 1", IsEnabled = true } } } });
            AaoStore.RenameVehicle("hlf 1", "HLF 10");
            Assert.Equal("HLF 10", AaoStore.Load().Single().Vehicles.Single().Fahrzeugname);

            File.WriteAllText(file, "[{ kaputt");
            AaoStore.RenameVehicle("HLF 10", "HLF 2");
            AaoStore.RemoveVehicle("HLF 10");
            Assert.Equal("[{ kaputt", File.ReadAllText(file));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            Directory.Delete(dir, true);
        }
    }

    // AlarmTimerStatistic (timer statistics) keeps a DispatcherTimer in a static field: its type can't be initialised here.

    [Fact]
    public void SettingsFileIsSavedAndLoadedBack()
    {
        // LoadXML sets every setting: all are restored afterwards
        FieldInfo[] fields = typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Where(f => !f.IsInitOnly && !f.IsLiteral).ToArray();
        object?[] values = fields.Select(f => f.GetValue(null)).ToArray();
        var sequence = Settings.AlarmSequence.ToList();
        string cwd = Environment.CurrentDirectory, dir = TempDir(), file = Path.Combine("data", "Settings.xml");
        try
        {
            Environment.CurrentDirectory = dir;
            Directory.CreateDirectory("data");
            (Settings.ComPortPager, Settings.ComPortsMotorola, Settings.MotorolaNames) = ("/dev/ttyUSB0", new() { "COM3", "COM4", "COM5" }, new() { "MRT 1", "", "MRT 3" });
            (Settings.MotorolaDataOnly, Settings.WeatherReportMinutes, Settings.FontSizeFactor) = (new() { true, false, true }, 15, 1.25m);
            (Settings.UseWebServerAlarmData, Settings.UseDeAlarm, Settings.UseBrivoZa, Settings.PagerViaServer) = (true, false, false, true);
            Settings.AlarmSequence = new() { Rule(1, AlarmSource.Tetra, AlarmSource.Tetra), Rule(2, AlarmSource.Web), Rule(3, AlarmSource.Tetra) };
            Settings.SaveXML();

            (Settings.ComPortPager, Settings.ComPortsMotorola, Settings.MotorolaNames) = ("", new(), new());
            (Settings.MotorolaDataOnly, Settings.WeatherReportMinutes, Settings.FontSizeFactor) = (new(), 60, 1m);
            Settings.LoadXML();
            Assert.Equal("/dev/ttyUSB0", Settings.ComPortPager);
            Assert.Equal(new[] { "COM3", "COM4", "COM5" }, Settings.ComPortsMotorola);
            Assert.Equal(new[] { "MRT 1", "", "MRT 3" }, Settings.MotorolaNames);   // names keep their port's place
            Assert.Equal(new[] { true, false, true }, Settings.MotorolaDataOnly);
            Assert.Equal((15, 1.25m), (Settings.WeatherReportMinutes, Settings.FontSizeFactor));
            // the alarm sequence comes back normalised: one rule per source, renumbered, no wait for itself, unused sources off
            Assert.Equal(new[] { "1 Tetra True  0", "2 Web True  0", "3 DE_ALARM False Web 5", "4 BrivoZa False Web 5" },
                Settings.AlarmSequence.Select(r => $"{r.Order} {r.Source} {r.Active} {r.WaitFor} {r.WaitSeconds}"));

            // a value that doesn't parse stops only the rest of its section; the file is written again with the values in force
            File.WriteAllText(file, File.ReadAllText(file).Replace("<PagerViaServer>true<", "<PagerViaServer>ja<"));
            (Settings.ComPortPager, Settings.ComPortUsbRelais, Settings.WeatherReportMinutes) = ("", "geändert", 99);
            Settings.LoadXML();
            Assert.Equal(("/dev/ttyUSB0", "geändert", 15), (Settings.ComPortPager, Settings.ComPortUsbRelais, Settings.WeatherReportMinutes));
            Assert.Equal("geändert", XDocument.Load(file).Root!.Element("Pager")!.Element("ComPortUsbRelais")!.Value);

            // a file that isn't XML is replaced by the settings in force
            File.WriteAllText(file, "<Config><Pager>");
            Settings.LoadXML();
            Assert.Equal(("/dev/ttyUSB0", 15), (Settings.ComPortPager, Settings.WeatherReportMinutes));
            Assert.Equal("15", XDocument.Load(file).Root!.Element("WeatherData")!.Element("WeatherReportMinutes")!.Value);

            // a file that another process holds open can't be read: it is kept, not written over with the settings in force
            string stored = File.ReadAllText(file);
            Settings.WeatherReportMinutes = 99;
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)) Settings.LoadXML();
            Assert.Equal(stored, File.ReadAllText(file));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, values[i]);
            Settings.AlarmSequence = sequence;
            Directory.Delete(dir, true);
        }
    }

    private static readonly FieldInfo IcsTimer = typeof(AlarmJobs.IcsSync).GetField("refreshTimer", BindingFlags.NonPublic | BindingFlags.Static)!;

    // The steps of the monitor's start (FormMonitor constructor) that have no WPF type, as a new user's folder meets them:
    // no data/, the hidden file names empty.
    [Fact]
    public async Task StartStepsRunInAFreshFolder()
    {
        string cwd = Environment.CurrentDirectory, dir = TempDir();
        try
        {
            Environment.CurrentDirectory = dir;
            // no settings file: the settings in force are written, the data folder made for them
            Settings.LoadXML();
            Assert.Equal("0", XDocument.Load(Path.Combine("data", "Settings.xml")).Root!.Element("Allgemein")!.Element("LogMode")!.Value);
            Assert.Equal(0, Convert.ToInt32(Settings.LogMode));   // InitializeApplication's log level
            // no DIVERA list: no forwarding and no global key
            DIVERAAlarm.ReadCsv();
            Assert.Equal((0, ""), (DIVERAAlarm.alarm_list.Count, DIVERAAlarm.GlobalAccessKey));
            // the message records' file name is hidden: none are read (and none written back)
            AlarmJobs.AlarmRecord.LoadRecords();
            Assert.Empty(AlarmJobs.AlarmRecord.Records);
            // no calendar address: the ICS sync only starts its two-minute timer
            await AlarmJobs.IcsSync.StartMonitoring();
            Assert.True(((System.Timers.Timer)IcsTimer.GetValue(null)!).Enabled);
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            (IcsTimer.GetValue(null) as IDisposable)?.Dispose();
            IcsTimer.SetValue(null, null);
            Directory.Delete(dir, true);
        }
    }
}
