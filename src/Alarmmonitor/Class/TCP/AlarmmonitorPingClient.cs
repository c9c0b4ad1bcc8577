/*
 * Keeps a session with a remote HTTP service alive by logging in and then pinging it on a fixed
 * interval. StartAsync launches one background loop. On each tick the loop logs in if no token is
 * held, then sends a GET carrying the escaped token. A non-success ping status clears the token,
 * so the next tick logs in again. Stop cancels the loop, and Dispose also releases the HTTP
 * client.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.TCP;

/// <summary>
/// Alarmmonitor: logt in via een form-POST (access key of e-mail/wachtwoord, met clientnaam en versie)
/// en stuurt daarna periodiek (standaard elke 30 s) een GET-ping met het token.
/// Bij een mislukte ping wordt het token gewist en opnieuw ingelogd.
/// </summary>
public sealed class AlarmmonitorPingClient : IDisposable
{
    /// <summary>
    /// A single client with a 15-second timeout serves both login and ping requests.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _email;
    private readonly string _password;
    private readonly string _accessKey;
    private readonly string _clientName;
    private readonly string _version;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Null or blank means not logged in; only LoginAsync sets it and only a failed ping clears it.
    /// </summary>
    private string? _token;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    public bool IsRunning => _loopTask is not null;

    public AlarmmonitorPingClient(
        string baseUrl,
        string email,
        string password,
        string clientName,
        string version,
        TimeSpan? interval = null,
        string ticketType = "")
    {
        // Request URLs are built by plain concatenation of this base and a path, so trailing
        // slashes are trimmed here.
        _baseUrl = baseUrl.TrimEnd('/');
        _email = email;
        _password = password;
        // The fallback applies only when null is passed explicitly; the default "" gives an empty
        // key, which makes LoginAsync send email and password.
        _accessKey = ticketType ?? Localization.StringTable.GetCachedString20();
        _clientName = clientName;
        _version = version;
        _interval = interval ?? TimeSpan.FromSeconds(30);
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public Task<bool> StartAsync()
    {
        // Returns true in both cases, so the result never reflects whether login worked.
        if (_loopTask is not null) return Task.FromResult(true);
        _cts = new CancellationTokenSource();
        // Runs on the thread pool, so StartAsync returns before the first login attempt.
        _loopTask = Task.Run(() => PingLoopAsync(_cts.Token));
        return Task.FromResult(true);
    }

    private async Task<bool> LoginAsync()
    {
        var body = new Dictionary<string, string>
        {
            [Localization.StringTable.Bgl()] = _clientName,
            [Localization.StringTable.BFr()] = _version
        };
        // A non-empty access key replaces email and password in the form.
        if (_accessKey.Length > 0)
        {
            body[Localization.StringTable.BgM()] = _accessKey;
        }
        else
        {
            body[Localization.StringTable.BCP()] = _email;
            body[Localization.StringTable.BCp()] = _password;
        }

        try
        {
            using var resp = await _http.PostAsync($"{_baseUrl}{Localization.StringTable.Bgm()}", new FormUrlEncodedContent(body));
            if (!resp.IsSuccessStatusCode) return false;
            var raw = await resp.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<LoginResponse>(raw);
            // Default serializer options are case-sensitive, so the reply's keys must match the
            // lowercase property names.
            if (parsed is null || !parsed.success || string.IsNullOrWhiteSpace(parsed.token)) return false;
            _token = parsed.token;
            return true;
        }
        catch
        {
            // Timeouts, network errors and malformed JSON all yield false and leave the token
            // unchanged.
            return false;
        }
    }

    private async Task PingLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_token))
                    await LoginAsync();
                if (!string.IsNullOrWhiteSpace(_token))
                {
                    var r = await _http.GetAsync(
                        $"{_baseUrl}{Localization.StringTable.BgN()}{Uri.EscapeDataString(_token)}",
                        cancellationToken);
                    // Only a status failure clears the token; a thrown exception keeps it for the
                    // next tick.
                    if (!r.IsSuccessStatusCode) _token = null;
                }
            }
            catch
            {
                // best-effort; login probeert bij volgende tick opnieuw
            }

            try { await Task.Delay(_interval, cancellationToken); } catch { break; }
        }
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        // Clearing this lets StartAsync create a fresh loop while the old one exits at its next
        // cancellation check.
        _loopTask = null;
    }

    public void Dispose()
    {
        Stop();
        _http.Dispose();
        _cts?.Dispose();
    }

    private sealed class LoginResponse
    {
        public bool success { get; set; }
        public string? token { get; set; }
    }
}
