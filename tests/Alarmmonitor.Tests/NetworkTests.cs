using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Channels;
using Alarmmonitor.Class;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.TCP;
using Xunit;

namespace Alarmmonitor.Tests;

public class NetworkTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    internal static int FreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Server and client as ClientRegistry.StartServer and SessionManager.Start make them, from the settings.</summary>
    private sealed class Link : IAsyncDisposable
    {
        public readonly ResilientTcpServer Server;
        public readonly ResilientTcpClient Client;
        public readonly Channel<string> AtServer = Channel.CreateUnbounded<string>(), AtClient = Channel.CreateUnbounded<string>();
        public readonly Channel<string> Remotes = Channel.CreateUnbounded<string>();
        private readonly CancellationTokenSource _stop = new();
        private readonly (string, int) _saved = (Settings.ServerIp, Settings.Port);

        public Link()
        {
            Settings.ServerIp = "127.0.0.1";
            Settings.Port = FreePort();
            Server = new ResilientTcpServer(Settings.Port);
            Server.ClientConnected += (_, remote) => Remotes.Writer.TryWrite(remote);
            Server.MessageReceived += (_, m) => AtServer.Writer.TryWrite(m.Item2);
            _ = Server.StartAsync(_stop.Token);
            Client = new ResilientTcpClient(Settings.ServerIp, Settings.Port);
            Client.MessageReceived += (_, m) => AtClient.Writer.TryWrite(m);
        }

        public async Task<string> ConnectAsync()
        {
            _ = Client.StartAsync();
            return await Remotes.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        }

        public async ValueTask DisposeAsync()
        {
            await Client.StopAsync();
            _stop.Cancel();
            (Settings.ServerIp, Settings.Port) = _saved;
        }
    }

    private static Task<string> Next(Channel<string> channel) => channel.Reader.ReadAsync().AsTask().WaitAsync(Wait);

    [Fact]
    public async Task ClientAndServerExchangeFramedTextOverTls()
    {
        await using Link link = new();
        string remote = await link.ConnectAsync();

        // one frame keeps its line breaks and multi-byte characters; a burst arrives whole and in order
        await link.Client.SendAsync("Hällo Wache\nzweite Zeile €");
        await link.Client.SendAsync("");   // not sent: the client's send drops an empty text
        for (int i = 0; i < 50; i++) await link.Client.SendAsync("Zeile " + i);
        Assert.Equal("Hällo Wache\nzweite Zeile €", await Next(link.AtServer));
        for (int i = 0; i < 50; i++) Assert.Equal("Zeile " + i, await Next(link.AtServer));

        Assert.True(await link.Server.SendToAsync(remote, "Grüße vom Server"));
        Assert.Equal("Grüße vom Server", await Next(link.AtClient));
        Assert.False(await link.Server.SendToAsync("127.0.0.1:1", "an niemanden"));
        Assert.Equal(1, link.Server.ConnectedClients);
    }

    [Fact]
    public async Task EmptyKeepAlivesKeepTheSessionAndADroppedClientReconnects()
    {
        await using Link link = new();
        Channel<string> events = Channel.CreateUnbounded<string>();
        link.Client.Connected += (_, _) => events.Writer.TryWrite("up");
        link.Client.Disconnected += (_, _) => events.Writer.TryWrite("down");
        string remote = await link.ConnectAsync();
        DateTime connected = DateTime.UtcNow;
        Assert.Equal("up", await Next(events));

        // The keep-alive texts are hidden strings, empty at run time: the client's (after 10 s) and the
        // server's go out as empty frames, and the session stays. The server answers the client's with the
        // heartbeat reply, which the client counts as activity without passing it on.
        Assert.Equal("", await Next(link.AtServer));
        DateTime keptAlive = connected.AddSeconds(5);
        FieldInfo lastActivity = typeof(ResilientTcpClient).GetField("_lastActivityUtc", BindingFlags.NonPublic | BindingFlags.Instance)!;
        for (int i = 0; i < 40 && (DateTime)lastActivity.GetValue(link.Client)! < keptAlive; i++) await Task.Delay(50);
        Assert.True((DateTime)lastActivity.GetValue(link.Client)! >= keptAlive);
        Assert.False(link.AtClient.Reader.TryRead(out _));
        Assert.True(await link.Server.SendToAsync(remote, ""));
        Assert.True(await link.Server.SendToAsync(remote, "noch da"));
        Assert.Equal("noch da", await Next(link.AtClient));
        Assert.False(events.Reader.TryRead(out _));

        // a client the server drops connects again
        link.Server.DisconnectClient(remote);
        Assert.Equal("down", await Next(events));
        Assert.Equal("up", await Next(events));
        await Next(link.Remotes);
        await link.Client.SendAsync("wieder da");
        Assert.Equal("wieder da", await Next(link.AtServer));
    }

    [Fact]
    public void PagerStateLineOfANewClientsResyncIsBuiltWithTheHiddenTextsEmpty()
    {
        // the first line ClientRegistry's resync sends a new client; its separator and prefixes are hidden, empty texts
        PagerStatus.SetDeviceInfo("SN 1", "FW 2", "Hersteller");
        PagerStatus.SetBattery(80);
        PagerStatus.SetFieldStrength(21);
        Assert.Equal("8021HerstellerSN 1FW 2", PagerStatus.BuildStateMessage());
    }

    private static readonly Type Registry = typeof(Settings).Assembly.GetType("AlarmJobs.ClientRegistry")!;

    private static Task<bool> Handle(string handler, string remote, string line) =>
        (Task<bool>)Registry.GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { remote, line })!;

    [Fact]
    public async Task ServerRefusesAClientWithoutValidLicence()
    {
        // ClientRegistry.StartServer and ProcessIncomingAsync (the line handler) name FormMonitor, so they can't
        // run here: the test sets the registry's server as StartServer does and hands each client line to the
        // handler ProcessIncomingAsync calls for it. Its prefixes and reply prefixes are hidden strings, empty at
        // run time: every handler claims every line (ProcessIncomingAsync's first one, RouteCommandAsync, gets
        // them all) and a reply is the bare text after its prefix.
        PropertyInfo serverProperty = Registry.GetProperty("Server")!;
        await using Link link = new();
        serverProperty.SetValue(null, link.Server);
        try
        {
            string remote = await link.ConnectAsync();

            // the rules file's name is hidden (empty): nothing is read, no machine gets permissions or manage rights
            Registry.GetMethod("LoadRules")!.Invoke(null, null);
            var (permissions, roles) = ((HashSet<string>, HashSet<string>))Registry.GetMethod("RulesFor", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { "M2" })!;
            Assert.Empty(permissions);
            Assert.Empty(roles);

            // licence line with a key that is no signed licence: refused with the reason
            await link.Client.SendAsync("kein gültiger Schlüssel");
            Assert.True(await Handle("HandleLicenseCommandAsync", remote, await Next(link.AtServer)));
            Assert.Equal("Netzwerklizenz ungültig", await Next(link.AtClient));
            Assert.False((bool)Registry.GetMethod("CheckPermission")!.Invoke(null, new object[] { remote, "*" })!);

            // request for another monitor's settings ("name|machine"): this client may manage none, refused by name
            await link.Client.SendAsync("anfrage1|M2");
            Assert.True(await Handle("RelayAsync", remote, await Next(link.AtServer)));
            Assert.Equal("anfrage1", await Next(link.AtClient));

            // a client leaving changes the server's roster, which the clients window follows
            int rosterChanges = 0;
            Action changed = () => rosterChanges++;
            ClientRoster.Changed += changed;
            Registry.GetMethod("OnClientDisconnected", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object?[] { null, remote });
            ClientRoster.Changed -= changed;
            Assert.Equal(1, rosterChanges);
        }
        finally
        {
            serverProperty.SetValue(null, null);
        }
    }

    [Fact]
    public void RemoteSettingsBundleCarriesOnlyKnownFilesAndSeesChanges()
    {
        string root = Directory.CreateTempSubdirectory("net").FullName, source = Path.Combine(root, "a"), target = Path.Combine(root, "b");
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, "Einsatz.xml"), "<Einsatz/>");
        File.WriteAllText(Path.Combine(source, "dienstplan.xml"), "<Plan/>");
        File.WriteAllText(Path.Combine(source, "notizen.txt"), "privat");

        // packed on the monitor, unpacked in the editor's folder: the known data files, nothing else
        byte[] bundle = RemoteSettingsBundle.Pack(source);
        Assert.Equal(new[] { "Einsatz.xml", "dienstplan.xml" }, RemoteSettingsBundle.Unpack(bundle, target).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal("<Plan/>", File.ReadAllText(Path.Combine(target, "dienstplan.xml")));
        Assert.False(File.Exists(Path.Combine(target, "notizen.txt")));
        using (ZipArchive only = new(new MemoryStream(RemoteSettingsBundle.Pack(source, new[] { "notizen.txt", "Einsatz.xml" }))))
            Assert.Equal("Einsatz.xml", Assert.Single(only.Entries).FullName);

        // entries of a foreign bundle that are no known data file never reach the disk
        MemoryStream foreign = new();
        using (ZipArchive zip = new(foreign, ZipArchiveMode.Create, true))
            foreach (string name in new[] { "../boese.xml", "Rahmen.xml" })
                using (StreamWriter w = new(zip.CreateEntry(name).Open())) w.Write("<x/>");
        Assert.Equal(new[] { "Rahmen.xml" }, RemoteSettingsBundle.Unpack(foreign.ToArray(), target));
        Assert.False(File.Exists(Path.Combine(root, "boese.xml")));

        // editing: the same content with a new time is no change, new content and a deleted file are
        Dictionary<string, string> before = RemoteSettingsBundle.Snapshot(target);
        File.WriteAllText(Path.Combine(target, "Einsatz.xml"), "<Einsatz/>");
        File.SetLastWriteTimeUtc(Path.Combine(target, "Einsatz.xml"), DateTime.UtcNow.AddMinutes(5));
        Assert.Empty(RemoteSettingsBundle.ChangedSince(target, before));
        File.WriteAllText(Path.Combine(target, "dienstplan.xml"), "<Plan neu=\"1\"/>");
        File.Delete(Path.Combine(target, "Rahmen.xml"));
        Assert.Equal(new[] { "dienstplan.xml", "Rahmen.xml" }, RemoteSettingsBundle.ChangedSince(target, before));

        // Applying on the target unpacks into the data folder, a hidden string (empty at run time): the package is refused.
        Assert.Throws<ArgumentException>(() => RemoteSettingsReload.ApplyIncomingPackage(Convert.ToBase64String(bundle)));
    }

    [Fact]
    public void SettingsTemplatePackageNeedsItsHiddenEntryNames()
    {
        // The package's entry names (manifest, files) and category keys are hidden strings, empty at run time:
        // no package can be written (a ZIP entry needs a name) and a received one has no manifest, so it is refused.
        Assert.Throws<ArgumentException>(() => SettingsTemplatePackage.ExportBytes(Array.Empty<string>()));
        MemoryStream package = new();
        using (ZipArchive zip = new(package, ZipArchiveMode.Create, true))
            using (StreamWriter w = new(zip.CreateEntry("manifest.json").Open())) w.Write("{\"Categories\":[\"\"]}");
        Assert.Throws<InvalidDataException>(() => SettingsTemplatePackage.ApplyPackageBytes(package.ToArray()));
    }
}
