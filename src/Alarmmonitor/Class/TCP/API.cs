/*
 * Runs a small local HTTP server that lets clients with a valid access key report phone calls,
 * trigger alarms, and enable, disable or run alarm actions, and lets anyone read weather data as
 * JSON. StartServer loads the client list and then starts Listen on a background task. Listen
 * builds the listener through CreateListener, which may ask for elevation once to reserve the URL,
 * and then serves requests one at a time. Each query is parsed into a case-insensitive dictionary
 * and routed by the lowercased path. Answers go through SendAnswer, which records the body in the
 * shared _lastAnswer so the finally block can log it with the status code.
 */
using AlarmJobs;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// API zur Einsatzübermittlung und AlarmActions.
    /// </summary>
    partial class API
    {
        /// <summary>Vom Client zu sendender Name.</summary>
        [JsonPropertyName("Ac_Name")]
        public string? Ac_Name;

        /// <summary>Geheimer Schlüssel des Clients.</summary>
        [JsonPropertyName("Ac_AccessKey")]
        public string? Ac_AccessKey;

        /// <summary>Dynamische Liste der zulässigen AlarmActions.</summary>
        [JsonPropertyName("ActionPermissions")]
        public HashSet<string> ActionPermissions { get; set; } = new();

        /// <summary>
        /// Client entries read from the API_JSON file by LoadApis and written back by SaveApis.
        /// GetClient scans the list in order and returns the first entry whose key matches, so with
        /// duplicate keys the earlier entry wins. LoadApis replaces the whole list instead of
        /// changing it.
        /// </summary>
        public static List<API> API_List = new List<API>();

        /// <summary>
        /// Readable listener status set by CreateListener after each start attempt; it keeps its
        /// initial placeholder until CreateListener has run.
        /// </summary>
        public static string Zustand { get; private set; } = "???";

        /// <summary>
        /// Body of the current request's answer. It is reset before each request and set by
        /// SendAnswer, so the finally block in Listen can log it. This shared static only works
        /// because Listen handles one request at a time; responses written by SendFile leave it
        /// empty.
        /// </summary>
        private static string _lastAnswer = string.Empty;

        /// <summary>
        /// Read from Settings on every access, so each prefix built in CreateListener uses the
        /// setting current at that moment.
        /// </summary>
        private static int Port => Settings.ApiPort;

        /// <summary>
        /// Replaces every angle-bracket span with one space, e.g. "x=&lt;b&gt;1" becomes "x= 1".
        /// ParseQuery applies it to the raw query string before any decoding.
        /// </summary>
        private static string HtmlText(string value)
        {
            return Regex.Replace(value, @"<[^>]+>", " ");
        }

        private static Dictionary<string, string> ParseQuery(HttpListenerRequest request)
        {
            // Names compare case-insensitively, so "Key" and "key" are the same parameter.
            Dictionary<string, string> query = new(StringComparer.OrdinalIgnoreCase);
            // A request without a URL is treated as having an empty query.
            string raw = request.Url?.Query ?? string.Empty;
            if (raw.StartsWith('?'))
                raw = raw.Substring(1);

            if (raw.Length == 0)
                return query;

            // Tags are stripped before splitting, and the empty pieces left by "&&" or a trailing
            // "&" are dropped.
            string[] pairs = HtmlText(raw).Split('&', StringSplitOptions.RemoveEmptyEntries);

            foreach (string pair in pairs)
            {
                // Only the first '=' separates, so "a=b=c" gives name "a" and value "b=c". A piece
                // without '=' becomes a name with an empty value.
                int separator = pair.IndexOf('=');

                string name = separator < 0 ? pair : pair.Substring(0, separator);
                string value = separator < 0 ? string.Empty : pair.Substring(separator + 1);

                name = Unescape(name);

                // Pieces such as "=5", whose name decodes to nothing, are skipped.
                if (name.Length == 0)
                    continue;

                // The first occurrence wins: "?a=1&A=2" stores a = "1" and ignores the second
                // pair.
                if (!query.ContainsKey(name))
                    query[name] = Unescape(value);
            }

            return query;
        }

        /// <summary>
        /// Decodes form-style text. '+' becomes a space before percent escapes are decoded, so
        /// "a+b%21" becomes "a b!" while "%2B" still yields a literal '+'.
        /// </summary>
        private static string Unescape(string value)
        {
            try
            {
                return Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            catch
            {
                // If decoding throws, the undecoded text is kept so the parameter is not lost.
                return value;
            }
        }

        /// <summary>
        /// Returns null for an absent parameter, which lets callers tell a missing parameter from
        /// an empty one. A parameter present without '=' gives an empty string.
        /// </summary>
        private static string? QueryValue(
            Dictionary<string, string> query,
            string name)
        {
            return query.TryGetValue(name, out string? value)
                ? value
                : null;
        }

        /// <summary>
        /// Finds the client whose Ac_AccessKey equals the access-key parameter, comparing UTF-8
        /// bytes. Returns null when the parameter is missing or empty, or when no entry matches;
        /// the handlers turn that into a 401.
        /// </summary>
        private static API? GetClient(
            Dictionary<string, string> query)
        {
            string key = QueryValue(query, Definitions.API_Query_AccessKey) ?? string.Empty;

            if (key.Length == 0)
                return null;

            byte[] keyBytes = Encoding.UTF8.GetBytes(key);

            foreach (API client in API_List)
            {
                // A client with a null key is compared as an empty key, which cannot match because
                // empty request keys were already rejected above.
                byte[] clientKey = Encoding.UTF8.GetBytes(client.Ac_AccessKey ?? string.Empty);

                // FixedTimeEquals does not stop at the first differing byte. The length check
                // first skips keys of another length.
                if (clientKey.Length == keyBytes.Length && CryptographicOperations.FixedTimeEquals(clientKey, keyBytes))
                {
                    return client;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes one log line per request: the path, the query pairs with the access key masked,
        /// the status code and the answer body. Status 200 logs at mode all, and any other status
        /// at mode most.
        /// </summary>
        private static void AddLine(
            string path,
            Dictionary<string, string> query,
            int statusCode,
            string answer)
        {
            List<string> safeQuery = new();

            foreach (KeyValuePair<string, string> pair in query)
            {
                // Only the access-key value is replaced by MaskKey; every other parameter is
                // logged as decoded.
                safeQuery.Add(pair.Key.Equals(Definitions.API_Query_AccessKey, StringComparison.OrdinalIgnoreCase) ? Definitions.API_Query_AccessKey + "=" + MaskKey(pair.Value) : pair.Key + "=" + pair.Value);
            }

            // With no parameters nothing follows the path; otherwise the suffix looks like " ? a=1
            // & b=2".
            string suffix = safeQuery.Count > 0 ? " ? " + string.Join(" & ", safeQuery) : string.Empty;

            Log.AddLine("Get " + path + suffix + " | Code: " + statusCode + " | Antwort: " + answer, statusCode == 200 ? Log.Mode.all : Log.Mode.most, null, "API", null, default, null, Log.LAYER.Webserver);
        }

        /// <summary>
        /// Keeps at most the first six characters plus the length. A ten-character key "abcdefghij"
        /// is logged as "abcdef***(10)", while keys of up to six characters show only "***".
        /// </summary>
        private static string MaskKey(string key)
        {
            if (key.Length == 0)
                return "(leer)";

            if (key.Length <= 6)
                return "***";

            return key.Substring(0, 6) + "***(" + key.Length.ToString() + ")";
        }

        /// <summary>
        /// Tries up to three listener setups in order and returns the first that starts, or null.
        /// First it tries the configured prefixes. A failure with network access on and error code
        /// 5 leads to a one-time elevated reservation and a listener with the wildcard prefix, then
        /// to a localhost-only fallback. Any other first failure returns null at once.
        /// </summary>
        private static HttpListener? CreateListener()
        {
            HttpListener localListener = new HttpListener();
            // Both loopback host names are registered, so clients using either name reach the
            // listener.
            localListener.Prefixes.Add("http://localhost:" + Port.ToString() + "/");
            localListener.Prefixes.Add("http://127.0.0.1:" + Port.ToString() + "/");

            // The + wildcard accepts requests for any host name on the port, which on Windows
            // normally needs a URL reservation when the process is not elevated.
            if (Settings.ApiNetworkAccess)
                localListener.Prefixes.Add("http://+:" + Port.ToString() + "/");

            try
            {
                localListener.Start();

                Zustand = Settings.ApiNetworkAccess ? "Webserver empfängt Anfragen Port " + Port + " (Netzwerkzugriff aktiv)" : "Webserver empfängt Anfragen Port " + Port + " (nur localhost).";

                Log.AddLine("API " + Zustand, Log.Mode.all, null, null, null, default, null, Log.LAYER.Intern, Log.SUB_LAYER.ALL);

                return localListener;
            }
            catch (HttpListenerException exception) when ( Settings.ApiNetworkAccess && exception.ErrorCode == 5)
            {
                // Reached only with network access on and error code 5. This catch does not
                // return, so control falls through to the elevation attempt below.
                Log.AddLine( "API Port " + Port + " benötigt URL-Reservierung. Verwende vorläufig die vorherige localhost-Konfiguration.", Log.Mode.minimal, null, null, null, default, null, Log.LAYER.Intern);
            }
            catch (Exception exception)
            {
                // Any other start failure, including every failure while network access is off,
                // ends here. Zustand holds the message and Listen receives null, so the server
                // does not run.
                Zustand = "API Port " + Port + " konnte mit Netzwerkzugriff nicht gestartet werden: " + exception.Message;

                Log.AddLine("API-Start Port " + Port + " mit Netzwerkzugriff fehlgeschlagen: " + exception.Message, Log.Mode.minimal, null, null, null, default, null, Log.LAYER.Intern);

                return null;
            }

            // True only on the first call per process, and only if the elevated commands exit with
            // code 0. A later CreateListener call goes straight to the fallback.
            if (EnsureUrlAccessElevated())
            {
                // A new listener with all three prefixes is started now that the reservation has
                // been added.
                HttpListener elevatedListener = new HttpListener();
                elevatedListener.Prefixes.Add("http://localhost:" + Port.ToString() + "/");
                elevatedListener.Prefixes.Add("http://127.0.0.1:" + Port.ToString() + "/");
                elevatedListener.Prefixes.Add("http://+:" + Port.ToString() + "/");

                try
                {
                    elevatedListener.Start();
                    Zustand = "Webserver empfängt Anfragen Port " + Port + " (netsh konfiguriert, Netzwerkzugriff aktiv)";
                    Log.AddLine("API " + Zustand, Log.Mode.minimal, null, null, null, default, null, Log.LAYER.Intern);
                    return elevatedListener;
                }
                catch (Exception exception)
                {
                    // On failure the method does not return here but continues to the
                    // localhost-only fallback.
                    Log.AddLine("API nach netsh-Registrierung nicht verfügbar: " + exception.Message,
                        Log.Mode.minimal, null, null, null, default, null, Log.LAYER.Intern);
                }
            }

            // This fallback has no wildcard prefix, so the API is reachable only from this
            // machine.
            HttpListener fallbackListener = new HttpListener();
            fallbackListener.Prefixes.Add("http://localhost:" + Port.ToString() + "/");
            fallbackListener.Prefixes.Add("http://127.0.0.1:" + Port.ToString() + "/");

            try
            {
                fallbackListener.Start();
                // The netsh command is only placed in Zustand as text for a manual reservation; it
                // is not run here.
                string reservationCommand = "netsh http add urlacl url=http://+:" + Port.ToString() + "/ user=" + Environment.UserDomainName + @"\" + Environment.UserName;
                Zustand = "Webserver empfängt Anfragen Port " + Port + " (Netzwerkzugriff nach UAC-Bestätigung verfügbar). Befehl: " + reservationCommand;
                Log.AddLine("API " + Zustand, Log.Mode.minimal, null, null, null, default, null, Log.LAYER.Intern);
                return fallbackListener;
            }
            catch (Exception exception)
            {
                // If even the loopback prefixes cannot start, the server stays down and Listen
                // returns.
                Zustand = "API Port " + Port + " konnte nicht gestartet werden: " + exception.Message;
                Log.AddLine("API-Start Port " + Port + " konnte nicht gestartet werden: " + exception.Message, Log.Mode.minimal, null, null, null, default, null, Log.LAYER.Intern);
                return null;
            }
        }

        /// <summary>
        /// Set before the elevated commands are launched, so elevation is requested at most once
        /// per process, even if it fails or is declined.
        /// </summary>
        private static bool _freigabeVersucht;

        /// <summary>
        /// Runs cmd elevated (the runas verb, which requires UseShellExecute) to add a URL
        /// reservation for the current user and an inbound firewall rule for Port. Returns false on
        /// any repeat call, when no process starts, when cmd is still running after 20 seconds, or
        /// when it exits with a non-zero code.
        /// </summary>
        private static bool EnsureUrlAccessElevated()
        {
            if (_freigabeVersucht)
                return false;
            _freigabeVersucht = true;
            try
            {
                string user = Environment.UserDomainName + @"\" + Environment.UserName;
                // Both commands go into one argument string, joined by "&". cmd runs them one
                // after the other, so the firewall rule is added as a separate step.
                string arguments = "/c netsh http add urlacl url=http://+:" + Port.ToString() + "/ user=" + user + " & netsh advfirewall firewall add rule name=BOStetraBC-API dir=in action=allow protocol=TCP localport=" + Port.ToString();
                ProcessStartInfo startInfo = new()
                {
                    FileName = "cmd.exe",
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using Process? process = Process.Start(startInfo);
                // Process.Start can return null when no new process is started; that counts as
                // failure.
                if (process == null)
                    return false;
                // The timeout keeps the listener thread from waiting without limit for the
                // elevated commands.
                process.WaitForExit(20000);
                // HasExited is checked first because reading ExitCode throws while the process is
                // still running.
                return process.HasExited && process.ExitCode == 0;
            }
            catch (Exception exception)
            {
                // Declining the elevation prompt makes Process.Start throw, so that case is logged
                // here and treated like any other failure.
                Log.AddLine("netsh-Anforderung fehlgeschlagen: " + exception.Message, Log.Mode.minimal, null, null, null, default, null, Log.LAYER.Berechtigung);
                return false;
            }
        }

        /// <summary>
        /// Startet den Webserver.
        /// </summary>
        public static void StartServer()
        {
            // The client list is loaded synchronously before Listen is started, because GetClient
            // reads API_List.
            LoadApis();

            // The task is discarded, so StartServer returns at once and does not learn when or why
            // Listen ends.
            _ = Task.Run(Listen);
        }

        /// <summary>Empfängt und verarbeitet eingehende Verbindungen.</summary>
        private static async Task Listen()
        {
            // When no listener could be started, Listen ends and no request is ever served;
            // Zustand then describes the failure.
            HttpListener? localListener = CreateListener();

            if (localListener == null)
                return;

            // Requests are handled one after another on this loop. A slow handler, including an
            // awaited alarm action, delays every later request.
            while (true)
            {
                HttpListenerContext context;

                try
                {
                    // GetContext blocks this thread-pool thread until a request arrives.
                    context = localListener.GetContext();
                }
                catch (Exception exception)
                {
                    Log.AddLine("HttpListener beendet: " + exception.Message,
                        Log.Mode.minimal,
                        null,
                        null,
                        null,
                        default,
                        null,
                        Log.LAYER.Webserver);

                    // Any failure to receive a request ends the loop for good; the listener is not
                    // restarted.
                    break;
                }
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                // Parsed once and used by both the handler and the log line in finally.
                Dictionary<string, string> query =
                    ParseQuery(request);

                // Lowercased, so the comparisons below match only route constants written in lower
                // case; "/Foo" arrives as "/foo".
                string path =
                    request.Url?.AbsolutePath.ToLower() ?? string.Empty;

                // Cleared so a request whose handler writes no JSON answer is not logged with the
                // previous request's body.
                _lastAnswer = string.Empty;

                try
                {
                    // Any other method, such as POST, falls through to the 404 branch regardless
                    // of path.
                    bool isGet = request.HttpMethod == "GET" && request.Url != null;

                    if (isGet && path == "/")
                    {
                        // sendet die Hilfedatei
                        SendFile(
                            response,
                            Paths.Resolve(API.HTML_helpfile),
                            "text/html; charset=utf-8");
                    }
                    else if (isGet && path == Definitions.API_Path_CallSend)
                    {
                        // API-Aufruf zum Melden von Anrufen

                        API_CallSend(
                            query,
                            response);
                    }
                    else if (isGet && path == Definitions.API_Path_AlarmSend)
                    {
                        // API-Aufruf zum Übermitteln von Einsätzen

                        API_AlarmSend(
                            query,
                            response);
                    }
                    else if (isGet && path == Definitions.API_Path_AlarmActionSend)
                    {
                        // API-Aufruf zum Ausführen von Alarmactions in der Liste

                        await SendAlarmAction(
                            query,
                            response);
                    }
                    else if (isGet && path == Definitions.API_Path_WeatherCurrent)
                    {
                        // The weather routes check no access key.
                        SendAnswer(
                            response,
                            200,
                            WeatherReports.SerializeCurrent());
                    }
                    else if (isGet && path == Definitions.API_Path_WeatherRain)
                    {
                        SendAnswer(
                            response,
                            200,
                            WeatherReports.SerializeRain());
                    }
                    else if (isGet && path == Definitions.API_Path_WeatherStats)
                    {
                        SendAnswer(
                            response,
                            200,
                            WeatherReports.SerializeStats());
                    }
                    else if (isGet && path == Definitions.API_Path_WeatherHistory)
                    {
                        // Missing or non-numeric hours fall back to 24 and are then limited to
                        // 1..744. "0" becomes 1, "1000" becomes 744, and "abc" becomes 24.
                        int hours = int.TryParse(QueryValue(query, Definitions.API_Query_Hours), out int parsedHours) ? parsedHours : 24;
                        hours = Math.Clamp(hours, 1, 744);

                        SendAnswer(
                            response,
                            200,
                            WeatherReports.SerializeHistory(hours));
                    }
                    else
                    {
                        // Unknown paths and all non-GET requests get a 404 whose body names the
                        // requested path and the help file.
                        SendAnswer(
                            response,
                            404,
                            Json_ToString(
                                Json_Result,
                                Json_Answer__PathDoesNotExist_2,
                                Definitions.API_Query_Path,
                                path,
                                Json_Answer__URLofAPIIN,
                                HTML_helpfile));
                    }
                }
                catch (Exception exception)
                {
                    // The full exception, including its stack trace, goes to the log; the client
                    // only gets a generic 500 body.
                    Log.AddLine(
                        "API-Fehler: " + exception,
                        Log.Mode.most,
                        null,
                        null,
                        null,
                        default,
                        null,
                        Log.LAYER.Webserver);

                    // If the handler already closed the output stream, setting the status or
                    // writing again throws. That exception is swallowed so the loop keeps running.
                    try
                    {
                        SendAnswer(
                            response,
                            500,
                            Json_ToString(
                                Json_Result,
                                Json_Answer__InternalServererror));
                    }
                    catch
                    {
                        // Antwort kann bereits gesendet worden sein.
                    }
                }
                finally
                {
                    try
                    {
                        // Logs whatever status the response carries at this point. For SendFile
                        // answers _lastAnswer is still empty.
                        AddLine(
                            path,
                            query,
                            response.StatusCode,
                            _lastAnswer);
                    }
                    catch
                    {
                        // Loggen darf Webserver nicht stoppen.
                    }

                    try
                    {
                        // The handlers normally closed the output stream already. This also closes
                        // responses whose handler threw before answering.
                        response.Close();
                    }
                    catch
                    {
                        // Connection könnte bereits geschlossen sein.
                    }
                }
            }
        }

        /// <summary>
        /// Sends the whole file in one write with the given content type, or an empty 404 if the
        /// file does not exist. The file is read completely into memory first.
        /// </summary>
        private static void SendFile(
            HttpListenerResponse response,
            string filePath,
            string contentType)
        {
            if (!File.Exists(filePath))
            {
                response.StatusCode = 404;
                // The response is closed here and again in the finally block of Listen, where the
                // second Close is wrapped in a try.
                response.Close();
                return;
            }

            byte[] data = File.ReadAllBytes(filePath);

            response.StatusCode = 200;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;

            response.OutputStream.Write(
                data,
                0,
                data.Length);

            // Closing the output stream ends the body; Listen still closes the response
            // afterwards.
            response.OutputStream.Close();
        }

        /// <summary>
        /// Reports a phone call for an authenticated client. It needs non-blank caller and
        /// call-state values. It answers 401 for a bad key and 400 for a missing value. Otherwise
        /// ReportCall runs and the answer is 200 with the same success flag the alarm actions use.
        /// </summary>
        private static void API_CallSend(
            Dictionary<string, string> query,
            HttpListenerResponse response)
        {
            // The key is checked before the parameters, so a request lacking both gets 401, not
            // 400.
            if (GetClient(query) == null)
            {
                SendAnswer(
                    response,
                    401,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__Unauthorized));

                return;
            }

            string? number =
                QueryValue(query, Definitions.API_Query_Caller);

            string? callState =
                QueryValue(query, Definitions.API_Query_CallState);

            if (string.IsNullOrWhiteSpace(number) ||
                string.IsNullOrWhiteSpace(callState))
            {
                SendAnswer(
                    response,
                    400,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__MissingParametersInURL));

                return;
            }

            ReportCall(number, callState);

            SendAnswer(
                response,
                200,
                Json_ToString(
                    Json_AlarmActionSend,
                    true));
        }

        /// <summary>
        /// Turns a raw caller string into a display name and posts a call message to the log and to
        /// the monitor list, which also sends it to the printer.
        /// </summary>
        private static void ReportCall(
            string phoneNumber,
            string callState)
        {
            phoneNumber = phoneNumber.Trim();

            // Everything from '@' on is cut off, so "0301234@host" becomes "0301234" before
            // normalization.
            int atIndex = phoneNumber.IndexOf('@');

            if (atIndex >= 0)
                phoneNumber = phoneNumber.Substring(0, atIndex);

            phoneNumber = Functions.NormalizePhoneNumber(phoneNumber);

            // Both sides go through the same normalization, so numbers match whenever their
            // normalized forms are equal; the first matching subscriber wins.
            Subscriber? subscriber =
                Subscriber.SubscriberList.FirstOrDefault(item =>
                    Functions.NormalizePhoneNumber(item._telephone) == phoneNumber);

            // Unknown callers are shown by their normalized number.
            string caller = subscriber != null ? subscriber.DisplayName : phoneNumber;

            // The call state is matched case-insensitively through ToLower. Any other value is
            // kept verbatim in the generic text, e.g. "ringing" gives "Anruf (ringing) von ...".
            string message = callState.ToLower() switch
            {
                "incoming" => "Eingehender Anruf von " + caller,
                "outgoing" => "Ausgehender Anruf an " + caller,
                "missed" => "Verpasster Anruf von " + caller,
                _ => "Anruf (" + callState + ") von " + caller
            };

            Log.AddLine(message, Log.Mode.all, null, null, null, default, null, Log.LAYER.API);

            // Call reports go to the printer (toPrinter: true); the enable and disable messages
            // below pass false.
            FormMonitor.AddMainListBoxStatic(message, FormMonitor.MessageType.Anruf, FormMonitor.MessageDirection.Receive, caller, toPrinter: true);
        }

        /// <summary>
        /// Triggers an alarm for an authenticated client. It sends a call-out for the keyword,
        /// raises a monitor alarm on the UI thread with a random alarm number, and answers 200 with
        /// the keyword. A missing keyword becomes an empty string and is not rejected.
        /// </summary>
        private static void API_AlarmSend(
            Dictionary<string, string> query,
            HttpListenerResponse response)
        {
            // Read before the key check but used only after it succeeds.
            string keyword =
                QueryValue(query, Definitions.API_Query_Keyword) ?? string.Empty;

            if (GetClient(query) == null)
            {
                SendAnswer(
                    response,
                    401,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__Unauthorized));

                return;
            }

            // The call-out is sent before the monitor alarm is created, with an empty subscriber
            // list.
            SendMessage.Send(
                keyword,
                SendMessage.SendType.CallOut,
                new List<Subscriber>(),
                null,
                true,
                true,
                0,
                null,
                false);

            // The upper bound of Next is exclusive, so the number lies in 0..999998. It is random
            // rather than unique and is only used as the Einsatznummer.
            int alarmNumber = Random.Shared.Next(0, 999999);
            // May be null. The alarm data is then still built and InternalALARM is still set, but
            // no monitor alarm is generated.
            FormMonitor? monitor = FormMonitor.GetThis();

            // Invoke runs synchronously on the WPF UI thread, so the HTTP answer below is sent
            // only after the alarm has been handed to the monitor.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Externer Einsatz wird über die AlarmSend-API ausgelöst.
                FullAlarmData alarmData =
                    new FullAlarmData()
                    {
                        Einsatznummer = alarmNumber.ToString(),
                        Sender = "API",
                        Stichwort = keyword,
                        DateTimeAlarm = DateTime.Now,
                        Severity = Severity.GetSeverity(Severity.P1.Short)
                    };

                // Set before GenerateMonitorAlarm, so it is already true during that call.
                FormMonitor.InternalALARM = true;
                monitor?.GenerateMonitorAlarm(alarmData);
            });

            // The answer echoes the keyword under the name of the keyword parameter.
            string answer =
                Json_ToString(
                    "Message",
                    Json_AlarmSend,
                    Definitions.API_Query_Keyword,
                    keyword);

            SendAnswer(
                response,
                200,
                answer);
        }

        /// <summary>
        /// Handles two kinds of alarm-action request. With the request parameter set, it enables or
        /// disables the named action; without it, it runs the action named by the target parameter
        /// through AlarmAction.Evaluate. Both paths check, in this order, the key (401), the name
        /// (400 when missing, 404 when unknown) and the client's permission (403).
        /// </summary>
        private static async Task SendAlarmAction(
            Dictionary<string, string> query,
            HttpListenerResponse response)
        {
            string? masterRequest = QueryValue(query, Definitions.API_Query_Request);
            string? actionName = QueryValue(query, Definitions.API_Query_Name);
            // disabledBy and operatorName read the same operator parameter. One stays nullable for
            // the disable check, and the other defaults to empty for Evaluate.
            string? disabledBy = QueryValue(query, Definitions.API_Query_Operator);
            string? temporaryUntil = QueryValue(query, Definitions.API_Query_DisableUntil);
            string? targetName =
                QueryValue(query, Definitions.API_Query_Target);
            string operatorName =
                QueryValue(query, Definitions.API_Query_Operator) ?? string.Empty;

            API? client =
                GetClient(query);

            if (client == null)
            {
                SendAnswer(
                    response,
                    401,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__Unauthorized));

                return;
            }

            // Any non-blank request value selects the management branch, even one that is neither
            // enable nor disable; such values end in the 400 at the end of the branch.
            if (!string.IsNullOrWhiteSpace(masterRequest))
            {
                if (string.IsNullOrWhiteSpace(actionName))
                {
                    SendAnswer(
                        response,
                        400,
                        Json_ToString(
                            Json_Result,
                            Json_Answer__MissingParametersInURL));
                    return;
                }

                // Action names match case-insensitively, and the first match in ActionList is
                // used.
                AlarmAction? action =
                    AlarmAction.ActionList.FirstOrDefault(item =>
                            string.Equals(
                                item._Name,
                                actionName,
                                StringComparison.OrdinalIgnoreCase));

                if (action == null)
                {
                    SendAnswer(
                        response,
                        404,
                        Json_ToString(
                            Json_Result,
                            Json_Answer__AlarmActionUnknown));
                    return;
                }

                if (!API_IsActionAllowed(client, action))
                {
                    SendAnswer(
                        response,
                        403,
                        Json_ToString(
                            Json_Result,
                            Json_Answer__ActionNotAllowed));
                    return;
                }

                // Disabling needs an operator name; the reactivation time is optional.
                if (masterRequest.Equals(Definitions.API_Query_Disable, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(disabledBy))
                    {
                        SendAnswer(
                            response,
                            400,
                            Json_ToString(
                                Json_Result,
                                Json_Answer__MissingParametersInURL));
                        return;
                    }

                    DateTime? reactivateAt = null;

                    // Parsed with the current culture. An unparseable value is ignored, which
                    // leaves the action disabled with no reactivation time.
                    if (!string.IsNullOrWhiteSpace(temporaryUntil) && DateTime.TryParse(temporaryUntil, out DateTime parsedReactivateAt))
                    {
                        reactivateAt = parsedReactivateAt;
                    }

                    // The three fields are set together and saved at once, so the stored state
                    // matches what the answer reports.
                    action.IsDisabled = true;
                    action.DisabledBy = disabledBy;
                    action.ReactivateAt = reactivateAt;
                    AlarmAction.SaveJson();

                    // The reactivation line is appended only when a time was parsed, and it is
                    // formatted with Definitions.DateTimeFormat.
                    string message = "Alarmaktion » " + action._Name + " « wurde deaktiviert." + Environment.NewLine + "Quelle: API" + Environment.NewLine + "Bediener: " + disabledBy + (reactivateAt.HasValue ? Environment.NewLine + "Wiederaktivierung: " + reactivateAt.Value.ToString(Definitions.DateTimeFormat) : string.Empty);

                    Log.AddLine(FormMonitor.BuildLogLine("Alarmaktion deaktiviert: " + action._Name + " | Bediener: " + disabledBy, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, string.Empty), Log.Mode.minimal, null, null, null, default, null, Log.LAYER.API);
                    // The same text goes to the two messaging clients and to the monitor list.
                    // Disabling uses message type Action, while enabling below uses Request.
                    SendMsgToTelegram.Send(
                        SendMsgToTelegram.MsgType.Action,
                        SendMsgToTelegram.TextPicture.Text,
                        message);
                    // The call is not awaited, so the answer below does not wait for it to finish.
                    BrivoZaClient.CheckStatusAsync("BOSTeTra BC Info", message);

                    FormMonitor.AddMainListBoxStatic(message, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, disabledBy, toPrinter: false);

                    // Reports the change under the name of the target parameter, with the text
                    // "Disable".
                    SendAnswer(
                        response,
                        200,
                        Json_ToString(
                            Json_AlarmActionSend,
                            true,
                            Definitions.API_Query_Target,
                            "Disable"));
                    return;
                }

                // Enabling needs no operator and also clears the disabler and the reactivation
                // time.
                if (masterRequest.Equals(Definitions.API_Query_Enable, StringComparison.OrdinalIgnoreCase))
                {
                    action.IsDisabled = false;
                    action.DisabledBy = null;
                    action.ReactivateAt = null;
                    AlarmAction.SaveJson();

                    string message = "Alarmaktion » " + action._Name + " « wurde wieder aktiviert." + Environment.NewLine + "Quelle: API";

                    Log.AddLine(FormMonitor.BuildLogLine("Alarmaktion aktiviert: " + action._Name, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, string.Empty), Log.Mode.minimal, null, null, null, default, null, Log.LAYER.API);
                    SendMsgToTelegram.Send( SendMsgToTelegram.MsgType.Request, SendMsgToTelegram.TextPicture.Text, message);
                    BrivoZaClient.CheckStatusAsync("BOSTeTra BC Info", message);

                    FormMonitor.AddMainListBoxStatic(message, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, string.Empty, toPrinter: false);

                    SendAnswer(
                        response,
                        200,
                        Json_ToString(
                            Json_AlarmActionSend,
                            true,
                            Definitions.API_Query_Target,
                            Json_Status_3));
                    return;
                }

                // A non-blank request that is neither enable nor disable gets a 400, reusing the
                // unknown-action text.
                SendAnswer(
                    response,
                    400,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__AlarmActionUnknown));
                return;
            }

            // Without a request parameter, the target parameter is required.
            if (string.IsNullOrWhiteSpace(targetName))
            {
                SendAnswer(
                    response,
                    400,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__MissingParametersInURL));

                return;
            }

            AlarmAction? targetAction =
                AlarmAction.ActionList.FirstOrDefault(item =>
                        string.Equals(
                            item._Name,
                            targetName,
                            StringComparison.OrdinalIgnoreCase));

            if (targetAction == null)
            {
                SendAnswer(
                    response,
                    404,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__AlarmActionUnknown));

                return;
            }

            if (!API_IsActionAllowed(client, targetAction))
            {
                SendAnswer(
                    response,
                    403,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__ActionNotAllowed));

                return;
            }

            // Runs the action under the client's Ac_Name with the operator name. The await holds
            // up the listener loop until the action finishes.
            ActionResult Result =
                await AlarmAction.Evaluate(
                    client.Ac_Name!,
                    false,
                    targetName,
                    -1,
                    emitSystemMessages: true,
                    operatorName: operatorName);

            // A revision block is answered with 423 and the message from Evaluate, before the
            // general failure check.
            if (Result.BlockedByRevision)
            {
                SendAnswer(
                    response,
                    423,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__RevisionBlocked,
                        "Message",
                        Result.Message));

                return;
            }

            // Any other result that was not executed becomes a 500.
            if (!Result.Executed)
            {
                SendAnswer(
                    response,
                    500,
                    Json_ToString(
                        Json_Result,
                        Json_Answer__ActionNotFoundOrExecuted));

                return;
            }

            string answer =
                Json_ToString(
                    Json_AlarmActionSend,
                    true);

            SendAnswer(
                response,
                200,
                answer);
        }

        /// <summary>
        /// Permission is granted by action Id, not by name: the client's ActionPermissions must
        /// contain the Id exactly, using the default case-sensitive string comparison. An action
        /// without an Id is never allowed, and an empty permission set allows nothing.
        /// </summary>
        private static bool API_IsActionAllowed(
            API client,
            AlarmAction action)
        {
            if (client == null ||
                action == null ||
                string.IsNullOrWhiteSpace(action.Id))
            {
                return false;
            }

            return client.ActionPermissions.Contains(action.Id);
        }

        /// <summary>
        /// Builds a flat JSON object from alternating names and values, e.g. ("a", 1, "b", true)
        /// gives {"a":1,"b":true}. A trailing name without a value is dropped, and a repeated name
        /// keeps its last value. If Json.Write throws, the hand-written serializer below writes the
        /// object instead.
        /// </summary>
        private static string Json_ToString(
            params object[] namenUndWerte)
        {
            Dictionary<string, object?> root = new();

            for (int i = 0; i + 1 < namenUndWerte.Length; i += 2)
            {
                root[Convert.ToString(namenUndWerte[i]) ?? string.Empty] = namenUndWerte[i + 1];
            }

            try
            {
                return Json.Write(root);
            }
            catch (Exception exception)
            {
                Log.AddLine("API-Antwort JSON-Serialisierung fehlgeschlagen: " + exception.Message, Log.Mode.minimal, null, null, null, default, null, Log.LAYER.API, Log.SUB_LAYER.ALL);
                // Overload resolution picks the Dictionary overload here rather than this params
                // method, so this is a fallback, not recursion.
                return Json_ToString(root);
            }
        }

        /// <summary>
        /// Fallback serializer. Null, bools and the listed number types are written bare, and
        /// everything else becomes an escaped string through Convert.ToString.
        /// </summary>
        private static string Json_ToString(Dictionary<string, object?> fields)
        {
            StringBuilder builder = new("{");
            bool first = true;
            foreach (KeyValuePair<string, object?> field in fields)
            {
                if (!first) builder.Append(',');
                first = false;
                builder.Append('"').Append(Json_Escape(field.Key)).Append("\":");
                switch (field.Value)
                {
                    case null:
                        builder.Append("null");
                        break;
                    case bool boolean:
                        builder.Append(boolean ? "true" : "false");
                        break;
                    case int or long or double or float or decimal:
                        // Invariant culture keeps the decimal point, so 2.5 is written as 2.5 and
                        // not 2,5 under a German culture.
                        builder.Append(Convert.ToString(field.Value, CultureInfo.InvariantCulture));
                        break;
                    default:
                        builder.Append('"').Append(Json_Escape(Convert.ToString(field.Value) ?? string.Empty)).Append('"');
                        break;
                }
            }
            return builder.Append('}').ToString();
        }

        private static string Json_Escape(string value)
        {
            // The capacity leaves a little room for the escapes.
            StringBuilder builder = new(value.Length + 8);
            foreach (char character in value)
            {
                switch (character)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (character < 32) builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(character);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes the JSON answer with the given status and closes the output stream, so it can be
        /// called only once per response. It also stores the text in _lastAnswer for the request
        /// log.
        /// </summary>
        private static void SendAnswer(
            HttpListenerResponse response,
            int statusCode,
            string answerString)
        {
            _lastAnswer =
                answerString ?? string.Empty;

            // The status is set before the body because writing the body sends the headers.
            response.StatusCode = statusCode;

            byte[] output =
                Encoding.UTF8.GetBytes(
                    answerString ?? string.Empty);

            response.ContentType =
                "application/json; charset=utf-8";

            // The length is the UTF-8 byte count, not the character count; "ä" counts as 2.
            response.ContentLength64 = output.Length;

            response.OutputStream.Write(
                output,
                0,
                output.Length);

            response.OutputStream.Close();
        }
        /// <summary>
        /// Replaces API_List from the API_JSON file. A missing file, a file that reads as null, or
        /// any read or parse error leaves an empty list, so no key is accepted; errors are logged.
        /// </summary>
        public static void LoadApis()
        {
            try
            {
                if (!File.Exists(API_JSON))
                {
                    API_List = new();
                    return;
                }
                API_List = Json.Read<List<API>>(File.ReadAllText(API_JSON, Encoding.UTF8)) ?? new List<API>();
            }
            catch (Exception exception)
            {
                Log.AddLine(Convert.ToString(exception),
                     Log.Mode.most, null, null, null, default, null, Log.LAYER.Intern);
                API_List = new();
            }
        }

        /// <summary>
        /// Writes API_List indented to API_JSON, overwriting the file. Failures are only logged, so
        /// callers do not learn whether the save worked.
        /// </summary>
        public static void SaveApis()
        {
            try
            {
                string json = Json.WriteIndented(API_List);
                File.WriteAllText(API_JSON, json, Encoding.UTF8);
            }
            catch (Exception exception)
            {
                Log.AddLine(Convert.ToString(exception),
                     Log.Mode.most, null, null, null, default, null, Log.LAYER.Intern);
            }
        }
    }
}
