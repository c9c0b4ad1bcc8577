using System.Net;
using System.Text.Json;
using Alarmmonitor.Class;
using Xunit;

namespace Alarmmonitor.Tests;

// Route and query names (Definitions) and the answer texts (API.Texts) are plain constants: no hidden string on these paths.
public class ApiTests
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly Lazy<Task<int>> Started = new(StartAsync);

    /// <summary>The API as the monitor starts it: access keys from data/API.json, listening on Settings.ApiPort on this machine only.</summary>
    private static async Task<int> StartAsync()
    {
        string folder = Directory.CreateTempSubdirectory("api").FullName, saved = Environment.CurrentDirectory;
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllText(Path.Combine(folder, "data", "API.json"),
            "[{\"Ac_Name\":\"Leitstelle\",\"Ac_AccessKey\":\"Key-123\"},{\"Ac_Name\":\"ohne\",\"Ac_AccessKey\":\"\"}]");
        (int port, bool network) = (Settings.ApiPort, Settings.ApiNetworkAccess);
        Settings.ApiPort = NetworkTests.FreePort();
        Settings.ApiNetworkAccess = false;
        Environment.CurrentDirectory = folder;
        try
        {
            typeof(Settings).Assembly.GetType("Alarmmonitor.Class.TCP.API")!.GetMethod("StartServer")!.Invoke(null, null);
            for (int i = 0; ; i++)
            {
                try { await Http.GetAsync($"http://127.0.0.1:{Settings.ApiPort}/"); return Settings.ApiPort; }
                catch (HttpRequestException) when (i < 50) { await Task.Delay(100); }
            }
        }
        finally
        {
            Environment.CurrentDirectory = saved;
            (Settings.ApiPort, Settings.ApiNetworkAccess) = (port, network);
        }
    }

    private static async Task<(HttpStatusCode, string)> Get(string pathAndQuery)
    {
        HttpResponseMessage response = await Http.GetAsync($"http://127.0.0.1:{await Started.Value}{pathAndQuery}");
        string body = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, JsonDocument.Parse(body).RootElement.GetProperty("Result").GetString()!);
    }

    [Fact]
    public async Task RequestsNeedAValidAccessKey()
    {
        const string unauthorized = "Nicht autorisiert: accesskey fehlt oder ist unbekannt";
        Assert.Equal((HttpStatusCode.Unauthorized, unauthorized), await Get("/callsend?caller=0123&callstate=incoming"));
        // an empty key matches no client, not even one stored with an empty key; keys compare case-sensitively
        Assert.Equal((HttpStatusCode.Unauthorized, unauthorized), await Get("/callsend?accesskey=&caller=0123&callstate=incoming"));
        Assert.Equal((HttpStatusCode.Unauthorized, unauthorized), await Get("/callsend?accesskey=key-123&caller=0123&callstate=incoming"));
        // a valid key (query names in any case) gets past the check to the parameters, which are missing here
        Assert.Equal((HttpStatusCode.BadRequest, "Parameter in der URL fehlen"), await Get("/CallSend?AccessKey=Key-123&caller=0123"));
        Assert.Equal((HttpStatusCode.NotFound, "Pfad existiert nicht"), await Get("/alarm?accesskey=Key-123"));
    }

    [Fact]
    public async Task HelpPageComesFromBesideTheProgram()
    {
        // the working folder holds only data/API.json; the help page is shipped to the output folder
        HttpResponseMessage response = await Http.GetAsync($"http://127.0.0.1:{await Started.Value}/");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "API.html")), await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AlarmSendRequestIsRoutedToTheAlarmHandover()
    {
        // API_AlarmSend hands the alarm over the WPF dispatcher to FormMonitor.GenerateMonitorAlarm, so here it stops at its route: 500.
        Assert.Equal((HttpStatusCode.InternalServerError, "Interner Serverfehler"), await Get("/alarmsend?accesskey=Key-123&keyword=B3%20Wohnhaus"));
        // the listener goes on with the next request
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/callsend")).Item1);
    }
}
