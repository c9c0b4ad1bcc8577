using System.Net;
using System.Net.Sockets;
using System.Text;
using AlarmJobs;
using AlarmNotifications;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.DE_Alarm;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.TCP;
using Xunit;

namespace Alarmmonitor.Tests;

public class WebClientTests
{
    private static FullAlarmData Alarm() => new()
    {
        Einsatznummer = "2024-17", Stichwort = "B 3", Meldebild = "Brand", Ortsteil = "Nord", Strasse = "Hauptstraße",
        Hausnummer = "5", Latitude = 52.5, Longitude = 13.4, Resource = { "HLF 20" },
        SubAdressList = { new SubAddress { Gssi = 4711, Sub = "01" } },
    };

    [Fact]
    public async Task HeartbeatLogsInPingsWithItsTokenAndLogsInAgainAfterAFailedPing()
    {
        // The monitor passes the server name from the hidden table (empty at run time); here the base address, the
        // client's argument, is a local server. The login and ping paths and the form's field names are hidden too (empty).
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<string>();
        Task server = Task.Run(async () =>
        {
            string[] tokens = { "a b", "c" };
            int logins = 0;
            while (seen.Count < 4)
            {
                HttpListenerContext ctx = await listener.GetContextAsync();
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.RawUrl} {body}");
                bool login = ctx.Request.HttpMethod == "POST";
                // The first ping is refused: the client drops its token and logs in again.
                ctx.Response.StatusCode = !login && seen.Count == 2 ? 500 : 200;
                byte[] answer = Encoding.UTF8.GetBytes(login ? $"{{\"success\":true,\"token\":\"{tokens[logins++]}\"}}" : "");
                ctx.Response.OutputStream.Write(answer);
                ctx.Response.Close();
            }
        });

        using (var client = new AlarmmonitorPingClient($"http://127.0.0.1:{port}/api/", "mail", "pw", "PC", "1.0",
                   TimeSpan.FromMilliseconds(20), "T-1"))
        {
            Assert.True(await client.StartAsync());
            await server.WaitAsync(TimeSpan.FromSeconds(20));
        }
        // The access key is sent instead of mail and password; the token is escaped into the ping address.
        Assert.Equal(new[] { "POST /api =T-1", "GET /apia%20b ", "POST /api =T-1", "GET /apic " }, seen);
    }

    [Fact]
    public async Task DiveraChecksItsKeyAndCannotBuildItsClientFromTheEmptyAddress()
    {
        // The DIVERA base address comes from the hidden table (empty at run time): its shared client can't be built.
        bool use = Settings.UseDIVERA;
        try
        {
            Settings.UseDIVERA = false;
            Assert.False(await DiveraDispatcher.SendAlarmTextAsync("key", Alarm()));
            Settings.UseDIVERA = true;
            Assert.False(await DiveraDispatcher.SendAlarmTextAsync(" ", Alarm()));
            if (Internet.IsAvailable())
            {
                var e = await Assert.ThrowsAsync<TypeInitializationException>(() => DiveraDispatcher.SendAlarmTextAsync("key", Alarm()));
                Assert.IsType<UriFormatException>(e.InnerException);
            }
        }
        finally
        {
            Settings.UseDIVERA = use;
        }
    }

    [Fact]
    public async Task FireboardReportsTheEmptyAddressAsNotSent()
    {
        // The Fireboard base address and paths come from the hidden table (empty at run time): the post fails, as false.
        string key = Settings.FireboardAlarmAuthKey, statusKey = Settings.FireboardStatusAuthKey;
        try
        {
            Settings.FireboardAlarmAuthKey = Settings.FireboardStatusAuthKey = "abc";
            Assert.False(await FireboardClient.PostAlarmAsync(Alarm()));
            Assert.False(await FireboardClient.PostStatusAsync("3", 1234567, 52.5, 13.4, 10));
        }
        finally
        {
            Settings.FireboardAlarmAuthKey = key;
            Settings.FireboardStatusAuthKey = statusKey;
        }
    }

    [Fact]
    public async Task PortalReportsTheEmptyAddressAsNotSent()
    {
        // The portal's form address comes from the hidden table (empty at run time): the alarm post fails, as false.
        Assert.False(await BrivoZaClient.SendAlarmDataAsync("group-key", Alarm(), true, new[] { "Stichwort: B 2 ➜ B 3" }));
        Assert.False(await BrivoZaClient.UpdatePositionAsync(" ", 52.5, 13.4, "HLF"));  // no key: nothing sent
    }

    [Fact]
    public async Task DeAlarmSessionWithTheEmptyAddressGetsNoToken()
    {
        // The DE-Alarm login addresses come from the hidden table (empty at run time): the login fails, no token.
        string user = Settings.DeAlarmUsername, password = Settings.DeAlarmPassword;
        try
        {
            Settings.DeAlarmUsername = "wache";
            Settings.DeAlarmPassword = "geheim";
            var context = new DeAlarmLoginContext { Authenticator = new SessionClient() };
            Assert.False(await context.Authenticator.LoginAsync(Settings.DeAlarmUsername, Settings.DeAlarmPassword));
            await Assert.ThrowsAsync<InvalidOperationException>(() => context.Authenticator.FindRecentAlarmIdsAsync());
            // The websocket's reconnect loop asks the context, which refuses rather than hand on an empty token.
            await Assert.ThrowsAsync<InvalidOperationException>(() => context.AuthenticateAsync());
        }
        finally
        {
            Settings.DeAlarmUsername = user;
            Settings.DeAlarmPassword = password;
        }
    }

    [Fact]
    public async Task NinaAsksNothingForAnIncompleteAreaCode()
    {
        // NINA's address is fixed in the code (no setting): only the code's check is taken, no request is made.
        Assert.Empty(await Alarmmonitor.Class.NINA.API.GetWarningsAsync(null!));
        Assert.Empty(await Alarmmonitor.Class.NINA.API.GetWarningsAsync("12345"));
    }
}
