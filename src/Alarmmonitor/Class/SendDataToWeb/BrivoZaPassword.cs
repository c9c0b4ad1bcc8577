/*
 * Checks or changes a subscriber's password on a remote portal by posting a JSON request and
 * turning the reply into a Result. VerifyAsync and ChangeAsync both go through Post, which returns
 * Unavailable when the portal can't be used, there is no internet, the reply can't be read, the
 * server reports failure, or the request throws. CheckAsync builds on VerifyAsync and falls back
 * to the locally stored hash when the portal gives no usable answer. All requests share one
 * HttpClient with a 15-second timeout.
 */
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Serialization;
using AlarmJobs;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.SendDataToWeb;

/// <summary>
/// Client-Gegenstück zu api/sync/password.php auf dem Brivoza.
///
/// Ohne Passwort am Brivoza (no_password) wird auf den lokalen Hash
/// zurückgefallen, damit eine Wache ohne Eintrag nicht ausgesperrt ist.
/// </summary>
[SupportedOSPlatform("windows")]
public static class BrivoZaPassword
{
    public enum Result { Ok, Wrong, NoPassword, Locked, Unavailable }

    private const string Url = "https://portal.example/api/sync/password.php";
    public const string ForgotPasswordUrl = "https://portal.example/forgot_password.php";

    /// <summary>
    /// One static client is reused for every request. A timeout throws inside Post, and Post turns
    /// that into Unavailable.
    /// </summary>
    private static readonly HttpClient Http = UserAgentProvider.AddUserAgent(new HttpClient { Timeout = TimeSpan.FromSeconds(15) });

    /// <summary>
    /// Requires the setting to be on and an access key that is not blank and differs from
    /// BrivoZaContactSync.DefaultApiKey.
    /// </summary>
    public static bool Enabled =>
        Settings.UseBrivoZa &&
        !string.IsNullOrWhiteSpace(Settings.BrivoZaAccessKey) &&
        Settings.BrivoZaAccessKey != BrivoZaContactSync.DefaultApiKey;

    /// False, wenn dieser Stab keinen Zugangsschluessel hat. Dann taugt das
    /// Passwort hier nicht zum Abgleich im Clientbereich, und die Passwortprüfung
    /// der Sofortalarmierung muss auf den lokalen Hash zurückfallen.
    public static bool CanUsePortal(Subscriber? sub) =>
        Enabled && !string.IsNullOrWhiteSpace(sub?.BrivoZaKey);

    /// Fragt den Brivoza über Anmeldewert und Passwort ab.
    /// Wirft nie, Netzfehler und Zeitüberschreitung führen zu Unavailable.
    public static Task<Result> VerifyAsync(Subscriber sub, string password)
        => Post(sub, password, null, "verify");

    public static async Task<Result> CheckAsync(Subscriber sub, string password)
    {
        var result = await VerifyAsync(sub, password);
        // Ok, Wrong and Locked from the portal are final. Only Unavailable and NoPassword go on to
        // the local check, so a portal outage with a stored hash still allows a login.
        if (result != Result.Unavailable && result != Result.NoPassword) return result;
        // Without a local hash, NoPassword is kept and everything else becomes Unavailable, so
        // this path never yields Ok.
        if (string.IsNullOrWhiteSpace(sub._passwordHash))
            return result == Result.NoPassword ? Result.NoPassword : Result.Unavailable;
        return Subscriber.VerifyPassword(password, sub._passwordHash) ? Result.Ok : Result.Wrong;
    }

    /// Anmeldung prüfen und gleich das neue Passwort setzen.
    public static Task<Result> ChangeAsync(Subscriber sub, string currentPassword, string newPassword)
        => Post(sub, currentPassword, newPassword, "change");

    private static async Task<Result> Post(Subscriber sub, string password, string? newPassword, string action)
    {
        // Both checks run before any request is sent. A subscriber without a key, or a disabled
        // portal, gets Unavailable at once, and CheckAsync then uses the local hash.
        if (!CanUsePortal(sub)) return Result.Unavailable;
        if (!Internet.IsAvailable()) return Result.Unavailable;
        try
        {
            var body = new PasswordRequest
            {
                AccessKey = Settings.BrivoZaAccessKey,
                ContactKey = sub.BrivoZaKey,
                Password = password,
                NewPassword = newPassword,
                Action = action
            };
            var content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
            // The HTTP status is not checked here. The body is parsed either way, and the status
            // code only shows up in the log when the reply has no error text.
            var response = await Http.PostAsync(Url, content);
            var text = await response.Content.ReadAsStringAsync();
            var r = Json.Read<PasswordResponse>(text);
            if (r == null) return Result.Unavailable;
            // Locked is tested before Success, so a lock is reported even when success is false.
            if (r.Locked2) return Result.Locked;
            if (!r.Success)
            {
                Log.AddLine("Brivoza-Passwortprüfung fehlgeschlagen: " + (r.Error ?? "HTTP " + ((int)response.StatusCode).ToString()),
                    Log.Mode.most, "", null, null, default, null, "General", "Error");
                return Result.Unavailable;
            }
            // no_password only counts once success is true. After that, valid alone decides
            // between Ok and Wrong.
            if (r.NoPassword2) return Result.NoPassword;
            return r.Valid ? Result.Ok : Result.Wrong;
        }
        catch (Exception ex)
        {
            Log.AddLine("Brivoza-Passwortprüfung fehlgeschlagen: " + ex.Message,
                Log.Mode.most, "", null, null, default, null, "General", "Error");
            return Result.Unavailable;
        }
    }


    private sealed class PasswordRequest
    {
        [JsonPropertyName("access_key")]  public string? AccessKey  { get; set; }
        [JsonPropertyName("contact_key")] public string? ContactKey { get; set; }
        [JsonPropertyName("password")]     public string? Password   { get; set; }
        [JsonPropertyName("new_password")] public string? NewPassword { get; set; }
        /// <summary>
        /// The "verify" default never takes effect here, because Post always sets Action.
        /// </summary>
        [JsonPropertyName("action")]       public string? Action      { get; set; } = "verify";
    }

    private sealed class PasswordResponse
    {
        [JsonPropertyName("success")]       public bool Success { get; set; }
        [JsonPropertyName("valid")]         public bool Valid { get; set; }
        /// <summary>
        /// The suffixed property names are bound to the no_password and locked JSON fields.
        /// </summary>
        [JsonPropertyName("no_password")]   public bool NoPassword2 { get; set; }
        [JsonPropertyName("locked")]        public bool Locked2 { get; set; }
        [JsonPropertyName("changed")]       public bool Changed { get; set; }
        [JsonPropertyName("error")]         public string? Error { get; set; }
    }
}
