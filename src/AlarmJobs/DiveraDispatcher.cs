/*
 * Forwards alarms, messages, positions and status banner items from the alarm monitor to the
 * DIVERA web API and to a second banner endpoint over HTTP. Two shared static HttpClients, each
 * with a five-second timeout, carry every call. Alarm, message and banner-dismiss requests go
 * through diveraClient, while position, GSSI and news calls go through statusbannerClient. Most
 * senders first pass IsDiveraReady, then build a relative GET path with escaped query values and
 * hand it to SendGetRequestAsync, which turns an HTTP failure, an error-looking body, a timeout or
 * an exception into false. SendAlarmAsync is the entry for an incoming alarm: it matches the
 * alarm's sub-addresses against the configured units and calls SendMessageAsync for each hit, and
 * keys are masked by MaskKey and MaskUrl before they reach the log.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form;
using Localization;

namespace AlarmJobs;

/// <summary>
/// Klasse für die Kommunikation mit der DIVERA API und dem Statusbanner
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal class DiveraDispatcher
{
    //Für DIVERA API
    private static bool IsDiveraReady(string accessKey) => Internet.IsAvailable() && Settings.UseDIVERA && !string.IsNullOrWhiteSpace(accessKey) && accessKey != StringTable.GetCachedString14();
    /// <summary>
    /// Created once and shared by all DIVERA calls, so connections are reused and requests only
    /// pass relative paths that resolve against BaseAddress. The five-second timeout ends a hanging
    /// request with an OperationCanceledException, which SendGetRequestAsync logs and turns into
    /// false. IsDiveraReady above needs all four conditions at once: internet, the UseDIVERA
    /// setting, a non-blank key, and a key different from one fixed table string.
    /// </summary>
    private static readonly HttpClient diveraClient = new() { Timeout = TimeSpan.FromSeconds(5), BaseAddress = new Uri(StringTable.GetCachedString4250()) };

    //Für Statusbanner
    private static readonly HttpClient statusbannerClient = new() { Timeout = TimeSpan.FromSeconds(5), BaseAddress = new Uri(StringTable.GetCachedString4251()) };

    //Für Log-Ausgaben ohne vollständigen Access Key
    private static string? MaskKey(string? key) => string.IsNullOrEmpty(key) ? key : (key.Length > 4 ? key[..4] : string.Empty) + "****";
    /// <summary>
    /// MaskKey above keeps the first four characters and appends ****, so "abcdefgh" logs as
    /// "abcd****", a key of four or fewer characters logs as just "****", and null or empty come
    /// back unchanged. MaskUrl replaces whatever follows accesskey= up to the next &amp; in any
    /// casing, so "/api/v2/alarms?accesskey=abc123&amp;title=X" logs as
    /// "/api/v2/alarms?accesskey=****&amp;title=X". A key sent under another parameter name stays
    /// visible.
    /// </summary>
    private static string MaskUrl(object? url) => Regex.Replace(url?.ToString() ?? string.Empty, "(accesskey=)[^&]*", "$1****", RegexOptions.IgnoreCase);

    /// <summary>
    /// Struktur für die Kommunikation mit der Statusbanner-Pro-API
    /// </summary>
    private sealed class NewsRequest
    {
        //Variablen
        #region public string accesskey

        //Variablen
        #region private string accesskey

        private string _accesskey = string.Empty;
        /// <summary>
        /// NewsRequest is the JSON root that PostNewsAsync sends. System.Text.Json writes property
        /// names exactly as declared, so these lower-case and snake_case names are the field names
        /// on the wire, and renaming a property changes the request.
        /// </summary>
        public string accesskey
        {
            get => _accesskey;
            set => _accesskey = value;
        }

        #endregion

        #endregion
        #region public NewsBody News

        //Variablen
        #region private NewsBody News

        private NewsBody _news = new();
        /// <summary>
        /// Serialized as a nested object under the key "News" with this exact casing, because
        /// PostNewsAsync sets no naming policy.
        /// </summary>
        public NewsBody News
        {
            get => _news;
            set => _news = value;
        }

        #endregion

        #endregion
    }
    /// <summary>
    /// Detailierte Struktur für die Kommunikation mit der Statusbanner-Pro-API
    /// </summary>
    private sealed class NewsBody
    {
        //Variablen
        #region public string foreign_id

        //Variablen
        #region private string foreign_id

        private string _foreignId = string.Empty;
        /// <summary>
        /// Each NewsBody property maps one to one onto a field of the news object. PostNewsAsync
        /// assigns every one of them, so these initial values are always overwritten on that path.
        /// </summary>
        public string foreign_id
        {
            get => _foreignId;
            set => _foreignId = value;
        }

        #endregion

        #endregion
        #region public string title

        //Variablen
        #region private string title

        private string _title = string.Empty;
        public string title
        {
            get => _title;
            set => _title = value;
        }

        #endregion

        #endregion
        #region public string text

        //Variablen
        #region private string text

        private string _text = string.Empty;
        public string text
        {
            get => _text;
            set => _text = value;
        }

        #endregion

        #endregion
        #region public bool private_mode

        //Variablen
        #region private bool private_mode

        private bool _privateMode = false;
        public bool private_mode
        {
            get => _privateMode;
            set => _privateMode = value;
        }

        #endregion

        #endregion
        #region public bool send_push

        //Variablen
        #region private bool send_push

        private bool _sendPush = false;
        /// <summary>
        /// send_push is the only delivery flag PostNewsAsync sets to true; sms, call, mail and
        /// pager stay false.
        /// </summary>
        public bool send_push
        {
            get => _sendPush;
            set => _sendPush = value;
        }

        #endregion

        #endregion
        #region public bool send_sms

        //Variablen
        #region private bool send_sms

        private bool _sendSms = false;
        public bool send_sms
        {
            get => _sendSms;
            set => _sendSms = value;
        }

        #endregion

        #endregion
        #region public bool send_call

        //Variablen
        #region private bool send_call

        private bool _sendCall = false;
        public bool send_call
        {
            get => _sendCall;
            set => _sendCall = value;
        }

        #endregion

        #endregion
        #region public bool send_mail

        //Variablen
        #region private bool send_mail

        private bool _sendMail = false;
        public bool send_mail
        {
            get => _sendMail;
            set => _sendMail = value;
        }

        #endregion

        #endregion
        #region public bool send_pager

        //Variablen
        #region private bool send_pager

        private bool _sendPager = false;
        public bool send_pager
        {
            get => _sendPager;
            set => _sendPager = value;
        }
        #endregion

        #endregion
        #region public int ts_publish

        //Variablen
        #region private int ts_publish

        private int _tsPublish = 0;
        /// <summary>
        /// An int that PostNewsAsync fills with 0.
        /// </summary>
        public int ts_publish
        {
            get => _tsPublish;
            set => _tsPublish = value;
        }

        #endregion

        #endregion
        #region public bool archive

        //Variablen
        #region private bool archive

        private bool _archive = false;
        public bool archive
        {
            get => _archive;
            set => _archive = value;
        }

        #endregion

        #endregion
    }


    //#############################################################
    //Prüfungs-Funktionen
    //#############################################################

    //#############################################################
    //Funktion für eine Anfrage prüfen
    //#############################################################
    /// <summary>
    /// Sendet eine GET-Anfrage und prüft die Antwort
    /// </summary>
    /// <param name="httpClient">Verwendeter HttpClient</param>
    /// <param name="url">Relative Adresse der Anfrage</param>
    /// <param name="cancellationToken">Eventueller Token</param>
    /// <returns>bool</returns>
    private static async Task<bool> SendGetRequestAsync(HttpClient httpClient, string url, CancellationToken cancellationToken = default)
    {
        // SendGetRequestAsync never lets an exception out. A non-success status, an error marker
        // in the body, cancellation or timeout, and any other exception each write a log line and
        // return false, so callers only branch on the bool.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseContentRead buffers the whole body before SendAsync returns, so the client
            // timeout covers the full download and the read below does not wait on the network
            // again.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);

            // The body is read even for failed statuses so it can be logged next to the status
            // code.
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                Log.AddLine($"{"DIVERA-Prüfung fehlgeschlagen:"}{(int)response.StatusCode}, {response.ReasonPhrase}, {"Request-URI ist: "}{MaskUrl(request.RequestUri)}, {"Response: "}{content}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6812(), StringTable.GetCachedString6788());
                return false;
            }
            //Falls DIVERA im HTTP-Code 200 nur eine Fehlermeldung im JSON liefert.
            if (content.Contains(StringTable.GetCachedString6813(), StringComparison.OrdinalIgnoreCase) || content.Contains("error", StringComparison.OrdinalIgnoreCase))
            {
                // A 2xx reply still counts as failed when the body contains one fixed table string
                // or the word "error" anywhere, ignoring case. For example, a body with a field
                // "errors" matches because it contains "error".
                Log.AddLine($"{"DIVERA-Prüfung: API antwortet mit Fehler für"}{MaskUrl(request.RequestUri)}, {"Response: "}{content}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6812(), StringTable.GetCachedString6788());
                return false;
            }

            // Reached only with a success status and a body free of both markers.
            return true;
        }
        catch (OperationCanceledException)
        {
            // Catches both a cancelled token and the HttpClient timeout. Only the masked relative
            // url is logged, because the request variable is out of scope in this block.
            Log.AddLine($"{"DIVERA-Prüfung: Anfrage für "}{MaskUrl(url)}{" abgebrochen oder Timeout."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6812(), StringTable.GetCachedString6788());
            return false;
        }
        catch (Exception ex)
        {
            // Anything else lands here, such as a connection or name-resolution failure, or a path
            // that HttpRequestMessage cannot parse into a URI. Type, message and stack trace go
            // into one log line.
            string typeName = ex.GetType().Name;
            string Message = ex.Message;
            string StackTrace = ex.StackTrace ?? "";
            Log.AddLine($"{"DIVERA-Prüfung Exception:"}{typeName}{":"}{Message}{"StackTrace:"}{StackTrace}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6812(), StringTable.GetCachedString6788());
            return false;
        }
    }
    //Funktion für eine Anfrage prüfen
    //#############################################################

    //#############################################################
    //Funktion für Senden einer Nachricht an DIVERA
    //#############################################################
    /// <summary>
    /// Sendet eine Nachricht als Alarm-Titel an DIVERA
    /// </summary>
    /// <param name="accessKey">DIVERA accesskey</param>
    /// <param name="text">Text der Nachricht</param>
    /// <param name="cancellationToken">Eventueller Token</param>
    /// <returns>bool</returns>
    public static async Task<bool> SendMessageAsync(string accessKey, string text, CancellationToken cancellationToken = default)
    {
        // The not-ready line is written only while UseDIVERA is on, so a switched-off integration
        // returns false silently. With DIVERA on, a missing connection or blank key is logged at
        // Log.Mode.all.
        if (!IsDiveraReady(accessKey))
        {
            if (Settings.UseDIVERA)
                Log.AddLine(StringTable.GetCachedString6802() + MaskKey(accessKey) + ".", Log.Mode.all, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6803(), StringTable.GetCachedString6788());
            return false;
        }

        // Sends only a title to the alarms endpoint as a GET query. Key and text are
        // percent-escaped, so a text like "Brand & Rauch" arrives as "Brand%20%26%20Rauch", one
        // title value, instead of starting a new parameter at "&".
        string path = "/api/v2/alarms?accesskey=" + Uri.EscapeDataString(accessKey) + "&title=" + Uri.EscapeDataString(text);

        // The absolute form of the same path is built only for the log lines below, where it
        // passes through MaskUrl.
        var uri = new Uri(diveraClient.BaseAddress, path);

        // SendGetRequestAsync already logs the specific cause of a failure. The lines below add
        // one entry per message that records success or failure together with the text sent.
        bool success = await SendGetRequestAsync(diveraClient, path, cancellationToken);

        if (!success)
        {
            Log.AddLine($"{"DIVERA-Sendung-Ack für "}{MaskUrl(uri)}{" mit "}{text}{" gescheitert."}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6803(), StringTable.GetCachedString6788());
            return false;
        }

        Log.AddLine($"{"DIVERA-Sendung-Ack für "}{MaskUrl(uri)}{" mit "}{text}{" erfolgreich."}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6803(), StringTable.GetCachedString6788());
        return true;
    }
    //Funktion für Senden einer Nachricht an DIVERA
    //#############################################################

    //#############################################################
    //Funktion für Senden von Alarm an DIVERA https://www.divera247.com/api-doc/api-v2.html#poc-/alarms
    //#############################################################
    /// <summary>
    /// Sendet einen Alarm an DIVERA
    /// </summary>
    /// <param name="accessKey">DIVERA accesskey</param>
    /// <param name="alarm">FullAlarmData für die Weiterleitung</param>
    /// <param name="cancellationToken">Eventueller Token</param>
    /// <returns>bool</returns>
    public static async Task<bool> SendAlarmTextAsync(string accessKey, FullAlarmData alarm, CancellationToken cancellationToken = default)
    {
        // This uses the same readiness gate as SendMessageAsync and likewise returns false without
        // logging when UseDIVERA is off.
        if (!IsDiveraReady(accessKey))
        {
            if (Settings.UseDIVERA)
                Log.AddLine($"{"DIVERA-Senden-Request nicht gesendet (kein Access Key):"}{MaskKey(accessKey)}{"."}", Log.Mode.all, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6787(), StringTable.GetCachedString6788());
            return false;
        }

        // The alarm's resources are joined with a table separator into one string that goes into
        // customfield1. An empty resource list yields an empty value.
        var resources = string.Join(StringTable.GetCachedString59(), alarm.Resource.ToArray());

        // The invariant culture keeps the decimal point in coordinates, so 50.123 is written as
        // "50.123" and not as "50,123" on a German system.
        var culture = System.Globalization.CultureInfo.InvariantCulture;

        // Nullable fields fall back to one table string. The address is district, then street plus
        // house number, then location note, joined by the table separator; a null part leaves an
        // empty slot between separators. Every variable value is escaped. The fixed part sends
        // send_pager_alarm=true with the push, mail and sms alarm flags, everyone and groups set
        // to false.
        string path = $"{"/api/v2/alarms?accesskey="}{Uri.EscapeDataString(accessKey)}{"&closed=false&notification_type=1&send_pager_alarm=true&send_push_alarm=false&send_mail_alarm=false&send_sms_alarm=false"}{"&foreign_id="}{Uri.EscapeDataString(alarm.Einsatznummer ?? StringTable.GetCachedString20())}{"&title="}{Uri.EscapeDataString(alarm.Stichwort ?? StringTable.GetCachedString20())}{"&text="}{Uri.EscapeDataString(alarm.Meldebild ?? StringTable.GetCachedString20())}{"&address="}{Uri.EscapeDataString($"{alarm.Ortsteil}{StringTable.GetCachedString59()}{alarm.Strasse}{" "}{alarm.Hausnummer}{StringTable.GetCachedString59()}{alarm.Ortshinweiss}")}{"&lat="}{Uri.EscapeDataString(alarm.Latitude?.ToString(culture) ?? StringTable.GetCachedString20())}{"&lng="}{Uri.EscapeDataString(alarm.Longitude?.ToString(culture) ?? StringTable.GetCachedString20())}{"&foreign_id="}{Uri.EscapeDataString(alarm.Objekt ?? StringTable.GetCachedString20())}{"&priority=true&report=true&note="}{Uri.EscapeDataString(alarm.Bemerkung ?? StringTable.GetCachedString20())}{"&everyone=false&groups=false&wait=false&external=false&busy=false&miss=false&idle=false&pool=false&is_alarm=false&private=false&multi=false"}{"&vehicle_ids[]=0&user_clusters[]=0&ucr_default=0&ucr_self=false&status_change=false&send_mail=false&send_sms=false"}{"&customfield1="}{Uri.EscapeDataString(resources)}";

        // As in SendMessageAsync, this URI exists only for the masked log lines.
        var uri = new Uri(diveraClient.BaseAddress, path);

        var success = await SendGetRequestAsync(diveraClient, path, cancellationToken);
        if (!success)
        {
            Log.AddLine($"{"DIVERA-Senden-Request für "}{MaskUrl(uri)}{" mit Einsatznummer "}{alarm.Einsatznummer}{" gescheitert."}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6787(), StringTable.GetCachedString6788());
            return false;
        }
        Log.AddLine($"{"Sende Weiterleitungsbefehl."}{MaskUrl(uri)}{"  erfolgreich mit Einsatznummer "}{alarm.Einsatznummer}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6787(), StringTable.GetCachedString6788());
        return true;
    }
    //Funktion für Senden von Alarm an DIVERA https://www.divera247.com/api-doc/api-v2.html#poc-/alarms
    //#############################################################

    //#############################################################
    //Funktion Weiterleitung an DIVERA-Einheiten
    //#############################################################
    /// <summary>
    /// Leitet einen Alarm an die passenden DIVERA-Einheiten weiter
    /// </summary>
    /// <param name="alarm">FullAlarmData für die Weiterleitung</param>
    /// <returns>Task</returns>
    public static async Task SendAlarmAsync(FullAlarmData alarm)
    {
        // Only the UseDIVERA switch is checked here. Internet and key checks happen per send
        // inside SendMessageAsync.
        if (!Settings.UseDIVERA)
            return;

        // Every sub-address of the alarm is compared with every configured unit, so one unit gets
        // a separate message for each sub-address it matches.
        foreach (SubAddress subAddress in alarm.SubAdressList)
        {
            foreach (DIVERAAlarm diveraAlarm in DIVERAAlarm.alarm_list)
            {
                // Units without a key are skipped before the GSSI conversion and before any send.
                if (string.IsNullOrWhiteSpace(diveraAlarm._acceskey))
                    continue;
                // The unit's GSSI goes through Convert.ToInt32 on every comparison and must equal
                // the sub-address GSSI exactly.
                if (Convert.ToInt32(diveraAlarm._gssi) != subAddress.Gssi)
                    continue;

                // An entry matches only when it equals a fixed table prefix followed by the
                // sub-address value; with prefix P and Sub 3, only "P3" matches. The break after
                // the first match stops duplicate entries from sending a second message for the
                // same sub-address.
                foreach (string entry in diveraAlarm.subadress)
                {
                    if (entry != StringTable.GetCachedString801() + subAddress.Sub)
                        continue;
                    // The alarm's ToString text becomes the title. No cancellation token is
                    // passed, so each send is bounded only by the client timeout, and the awaited
                    // sends run one after another.
                    var success = await SendMessageAsync(diveraAlarm._acceskey!, alarm.ToString() ?? StringTable.GetCachedString20());
                    // Unit name and masked key form one text, which goes to the log and to the
                    // monitor list with a table word for success or failure appended.
                    var message = $"{StringTable.GetCachedString1970()}{diveraAlarm._name}{StringTable.GetCachedString6807()}{MaskKey(diveraAlarm._acceskey)}{StringTable.GetCachedString126()}";
                    var result = success ? StringTable.GetCachedString153() : StringTable.GetCachedString6672();

                    Log.AddLine(FormMonitor.BuildLogLine($"{message}{StringTable.GetCachedString211()}{result}", FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()), Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6808(), StringTable.GetCachedString6788());
                    // GetThis may return null; in that case only the log line above is written.
                    FormMonitor.GetThis()?.AddMainListBox(message, FormMonitor.MessageType.DIVERA, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20(), false, StringTable.GetCachedString20(), StringTable.GetCachedString1614(), result, StringTable.GetCachedString20());

                    // The alarm time and flag are set only after a successful send. A failed send
                    // leaves the unit's earlier state as it was.
                    if (success)
                    {
                        diveraAlarm._alarmedAt = DateTime.Now;
                        diveraAlarm.isAlarmed = true;
                    }
                    break;
                }
            }
        }
    }
    //Funktion Weiterleitung an DIVERA-Einheiten
    //#############################################################

    //#############################################################
    //Funktion für StatusBanner-Pro-Senden
    //#############################################################
    /// <summary>
    /// Sendet eine News an Statusbanner-Pro
    /// </summary>
    /// <param name="accessKey">Statusbanner-APIKey</param>
    /// <param name="foreignId">Erkenner</param>
    /// <param name="title">Titel</param>
    /// <param name="text">Text</param>
    /// <param name="cancellationToken">Eventueller Token</param>
    /// <returns>Task</returns>
    public static async Task<bool> PostNewsAsync(string accessKey, string foreignId, string title, string text, CancellationToken cancellationToken = default)
    {
        // This gate checks internet, UseDIVERA and a non-blank key but not IsDiveraReady, so the
        // table key that IsDiveraReady rejects passes here. Unlike the other senders, it logs even
        // when UseDIVERA is off.
        if (!Internet.IsAvailable() || !Settings.UseDIVERA || string.IsNullOrWhiteSpace(accessKey))
        {
            Log.AddLine($"{"Statusbanner-Pro-Senden-Request nicht verfügbar, Internet verfügbar:"}{Internet.IsAvailable()}{", Funktion aktiv:"}{Settings.UseDIVERA}{", Access Key:"}{MaskKey(accessKey) ?? StringTable.GetCachedString3456()}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6822(), StringTable.GetCachedString6788());
            return false;
        }

        // Builds the body with the key at the root and the news object under News. Push is the
        // only delivery channel switched on, and ts_publish and archive stay at 0 and false. The
        // ?? fallbacks keep title and text non-null.
        var request = new NewsRequest
        {
            accesskey = accessKey,
            News = new NewsBody
            {
                foreign_id = foreignId,
                title = title ?? StringTable.GetCachedString20(),
                text = text ?? StringTable.GetCachedString20(),
                private_mode = false,
                send_push = true,
                send_sms = false,
                send_call = false,
                send_mail = false,
                send_pager = false,
                ts_publish = 0,
                archive = false
            }
        };

        try
        {
            // Serialized without options, so the output has the shape
            // {"accesskey":"…","News":{"foreign_id":"…","title":"…",…}} with names exactly as
            // declared.
            string json = JsonSerializer.Serialize(request);
            // The content type comes from a table string, and UTF-8 keeps umlauts in titles and
            // texts intact.
            using var content = new StringContent(json, Encoding.UTF8, StringTable.GetCachedString3463());

            // The relative endpoint resolves against statusbannerClient.BaseAddress, and the
            // five-second timeout applies to the whole post.
            using var response = await statusbannerClient.PostAsync(StringTable.GetCachedString6823(), content, cancellationToken);

            var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

            // This absolute URI is used only for the log and carries no key, because the key
            // travels in the JSON body.
            var uri = new Uri(statusbannerClient.BaseAddress, StringTable.GetCachedString6823());

            if (!response.IsSuccessStatusCode)
            {
                // The key inside the logged JSON is masked by plain string replacement of every
                // occurrence.
                Log.AddLine($"{"Statusbanner-Pro-Senden-Request fehlgeschlagen:"}{(int)response.StatusCode}, {response.ReasonPhrase}, {"Request-URI ist: "}{uri}{": "}{foreignId}{". Response: "}{responseText}{". JSON: "}{json.Replace(accessKey, MaskKey(accessKey))}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6822(), StringTable.GetCachedString6788());
                return false;
            }

            Log.AddLine($"{"Senden-Request für "}{uri}{": "}{foreignId}{". erfolgreich mit Response: "}{responseText}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6822(), StringTable.GetCachedString6788());
            return true;
        }
        catch (OperationCanceledException)
        {
            // Catches token cancellation and the client timeout alike.
            Log.AddLine($"{"Statsubanner-Pro-Senden-Request abgebrochen:"}{foreignId}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6822(), StringTable.GetCachedString6788());
            return false;
        }
        catch (Exception ex)
        {
            string typeName = ex.GetType().Name;
            string Message = ex.Message;
            string StackTrace = ex.StackTrace ?? "";
            Log.AddLine($"{"Statsubanner-Pro-Senden-Request Exception:"}{typeName}{":"}{Message}{"StackTrace:"}{StackTrace}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6822(), StringTable.GetCachedString6788());
            return false;
        }
    }
    //Funktion für StatusBanner-Pro-Senden
    //#############################################################

    //#############################################################
    //Funktion für Status-Senden
    //#############################################################
    /// <summary>
    /// Sendet einen Status mit Namen
    /// </summary>
    /// <param name="accessKey">APIKey</param>
    /// <param name="name">Name</param>
    /// <param name="cancellationToken">Eventueller Token</param>
    /// <returns>Task</returns>
    public static async Task<bool> SendStatusAsync(string accessKey, string name, CancellationToken cancellationToken = default)
    {
        // Dismisses a status banner item, identified by its foreign id, through the DIVERA client.
        // The checks run in order (internet, key, name, readiness), and each one logs and returns
        // before any request is made.
        try
        {
            if (!Internet.IsAvailable())
            {
                Log.AddLine($"{"Statusbanner-Pro-Delete-Request nicht verfügbar, Internet verfügbar:"}{MaskKey(accessKey) ?? StringTable.GetCachedString3456()}{", Funktion aktiv:"}{name ?? StringTable.GetCachedString3456()}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString512(), StringTable.GetCachedString6788());
                return false;
            }
            if (string.IsNullOrWhiteSpace(accessKey))
            {
                Log.AddLine($"{"Statusbanner-Pro-Delete-Request nicht möglich, keine API vorhanden:"}{name ?? StringTable.GetCachedString3456()}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString512(), StringTable.GetCachedString6788());
                return false;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                Log.AddLine($"{"Statusbanner-Pro-Delete-Request nicht gesendet (kein Foreign id vorhanden):"}{MaskKey(accessKey)}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString512(), StringTable.GetCachedString6788());
                return false;
            }
            // Reached only with a non-blank key and name. If readiness still fails here, for
            // example because UseDIVERA is off or the key equals the table value, the method
            // returns true rather than false, and it logs only while UseDIVERA is on.
            if (!IsDiveraReady(accessKey))
            {
                if (Settings.UseDIVERA)
                    Log.AddLine($"{"Statsubanner-Pro-Delete-Request (keine DIVERA-Benutzung):"}{MaskKey(accessKey)}{"."}", Log.Mode.all, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString512(), StringTable.GetCachedString6788());
                return true;
            }

            // The "accesskey" parameter gets accessKey and "foreign_id" gets name, so MaskUrl
            // masks the key in the logged URI.
            string path = $"{"/api/v2/statusbanner/dismiss?accesskey="}{Uri.EscapeDataString(accessKey)}{"&foreign_id="}{Uri.EscapeDataString(name)}";

            var uri = new Uri(diveraClient.BaseAddress, path);
            // Because the whole method sits inside try, an exception raised while building the
            // path or the URI is also caught below.
            var success = await SendGetRequestAsync(diveraClient, path, cancellationToken);
            if (!success)
            {
                Log.AddLine($"{"Statsubanner-Pro-Delete-Request für "}{MaskUrl(uri)}{" mit "}{MaskKey(accessKey)}{" gescheitert."}{name}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString512(), StringTable.GetCachedString6788());
                return false;
            }

            Log.AddLine($"{"Statsubanner-Pro-Delete-Request für "}{MaskUrl(uri)}{" mit "}{MaskKey(accessKey)}{" erfolgreich."}{name}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString512(), StringTable.GetCachedString6788());
            return true;
        }
        catch (OperationCanceledException)
        {
            Log.AddLine($"{"Statsubanner-Pro-Delete-Request abgebrochen:"}{MaskKey(accessKey) ?? StringTable.GetCachedString3456()}{StringTable.GetCachedString6831()}{name ?? StringTable.GetCachedString3456()}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString512(), StringTable.GetCachedString6788());
            return false;
        }
        catch (Exception ex)
        {
            string typeName = ex.GetType().Name;
            string Message = ex.Message;
            string StackTrace = ex.StackTrace ?? "";
            Log.AddLine($"{"Statsubanner-Pro-Delete-Request Exception:"}{typeName}{":"}{Message}{"StackTrace:"}{StackTrace}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString512(), StringTable.GetCachedString6788());
            return false;
        }
    }
    //Funktion für Status-Senden
    //#############################################################

    //#############################################################
    //Funktion für Position-Senden
    //#############################################################
    /// <summary>
    /// Sendet eine Position
    /// </summary>
    /// <param name="accessKey">APIKey</param>
    /// <param name="latitude">LAT</param>
    /// <param name="longitude">LONG</param>
    /// <param name="text">Comment</param>
    /// <param name="cancellationToken">Eventueller Token</param>
    /// <returns>Task</returns>
    public static async Task<bool> SendLocationAsync(string accessKey, double latitude, double longitude, string text, CancellationToken cancellationToken = default)
    {
        // Readiness is judged by the DIVERA settings, although the position request itself goes
        // through statusbannerClient.
        if (!IsDiveraReady(accessKey))
        {
            if (Settings.UseDIVERA)
                Log.AddLine($"{"Senden-Position-Request nicht verfügbar:"}{MaskKey(accessKey)}{"."}", Log.Mode.all, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6843(), StringTable.GetCachedString6788());
            return false;
        }

        // The invariant culture writes coordinates with "." as the decimal separator, so 48.1371
        // stays "48.1371" whatever the system locale.
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // The path pieces come from table strings. Text and key are escaped, the coordinates are
        // inserted as formatted, and the key is appended last. MaskUrl hides the key in the log
        // only if that last piece names it accesskey=.
        string path = StringTable.GetCachedString6844() + latitude.ToString(culture) + StringTable.GetCachedString6795() + longitude.ToString(culture) + StringTable.GetCachedString6845() + Uri.EscapeDataString(text) + StringTable.GetCachedString6836() + Uri.EscapeDataString(accessKey);

        var uri = new Uri(statusbannerClient.BaseAddress, path);
        var success = await SendGetRequestAsync(statusbannerClient, path, cancellationToken);
        if (!success)
        {
            Log.AddLine($"{"Senden-Position-Request für "}{MaskUrl(uri)}{" mit LAT: "}{latitude}{" LONG: "}{longitude}{" COMMENT: "}{text}{" gescheitert."}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6843(), StringTable.GetCachedString6788());
            return false;
        }

        // Success is logged as one fixed table text, without the URI or the coordinates.
        Log.AddLine(StringTable.GetCachedString6850(), Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6843(), StringTable.GetCachedString6788());
        return true;
    }
    //Funktion für Position-Senden
    //#############################################################

    //#############################################################
    //Funktion für GSSI-Senden
    //#############################################################
    /// <summary>
    /// Sendet einen Namen mit GSSI
    /// </summary>
    /// <param name="accessKey">APIKey</param>
    /// <param name="name">Name</param>
    /// <param name="gssi">GSSI</param>
    /// <param name="cancellationToken">Eventueller Token</param>
    /// <returns>Task</returns>
    public static async Task<bool> SendGssiMessageAsync(string accessKey, string name, int gssi, CancellationToken cancellationToken = default)
    {
        // This is the same readiness gate as the other DIVERA senders, with a silent false when
        // UseDIVERA is off.
        if (!IsDiveraReady(accessKey))
        {
            if (Settings.UseDIVERA)
                Log.AddLine(StringTable.GetCachedString6851() + MaskKey(accessKey) + ".", Log.Mode.all, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6852(), StringTable.GetCachedString6788());
            return false;
        }

        // Name and GSSI are escaped and joined by table strings, with the key appended last,
        // matching the layout of the position path.
        string path = StringTable.GetCachedString6853() + Uri.EscapeDataString(name) + StringTable.GetCachedString6845() + Uri.EscapeDataString(gssi.ToString()) + StringTable.GetCachedString6836() + Uri.EscapeDataString(accessKey);

        var uri = new Uri(statusbannerClient.BaseAddress, path);
        // This call goes through statusbannerClient, like SendLocationAsync, and
        // SendGetRequestAsync logs the detailed cause of any failure.
        var success = await SendGetRequestAsync(statusbannerClient, path, cancellationToken);
        if (!success)
        {
            // Both result lines log the masked URI together with the name and the GSSI, so a
            // failed and a successful call can be told apart by the table text alone.
            Log.AddLine($"{StringTable.GetCachedString6854()}{MaskUrl(uri)}{StringTable.GetCachedString6855()}{name}{StringTable.GetCachedString6849()}{gssi}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6852(), StringTable.GetCachedString6788());
            return false;
        }

        Log.AddLine($"{StringTable.GetCachedString6856()}{MaskUrl(uri)}{StringTable.GetCachedString6855()}{name}{StringTable.GetCachedString6849()}{gssi}{"."}", Log.Mode.most, StringTable.GetCachedString77(), null, null, default, null, StringTable.GetCachedString6852(), StringTable.GetCachedString6788());
        return true;
    }
    //Funktion für GSSI-Senden
    //#############################################################
}
