/*
 * Starts an EmergencyEye session for a radio subscriber and then follows that session's log until
 * it ends. StartEmergencyEyeSession resolves a phone number and POSTs the session request. It
 * stores the parsed reply in LastSession, adds a main-list entry, opens the web page and launches
 * PollEmergencyEyeLogsAsync without awaiting it. The polling loop fetches the session log every
 * five seconds and passes each entry not seen before to OnEmergencyEyeLogReceived and the log,
 * mapping certain event ids to main-list state changes and OnMessage notifications. The static
 * fields _mainListEntryId and _pollingCts tie the two together: the first names the list entry the
 * loop updates, the second lets StopEmergencyEyeLogs cancel the loop.
 */
namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Provides EmergencyEye functionality. Starts an emergency session and
    /// polls EmergencyEye for new logs, forwarding them into the Alarmmonitor UI.
    /// </summary>
    public class EmergencyEye
    {
        /// <summary>
        /// Holds the id of the main-list entry for the current session. A successful start replaces
        /// it with a fresh GUID, and the polling loop reads this field each time it changes an
        /// entry's state rather than keeping its own copy.
        /// </summary>
        private static string _mainListEntryId = Localization.StringTable.GetCachedString20();

        /// <summary>
        /// Result of the last EmergencyEye session start.
        /// </summary>
        public class EmergencyEyeResult
        {
            /// <summary>
            /// Filled from the start response by System.Text.Json with case-insensitive names, so
            /// properties absent from the JSON keep their defaults: null for strings, 0 for
            /// numbers, false for consumed.
            /// </summary>
            public int id { get; set; }
            public string instantiatingUser { get; set; } = null;
            public int instantiatingUserOrganizationId { get; set; }
            public string targetUser { get; set; } = null;
            public string phone { get; set; } = null;
            public bool consumed { get; set; }
            public System.DateTime createdDate { get; set; }
            public System.DateTime? consumedDate { get; set; }
            /// <summary>
            /// The only property of this result the class reads; without it no polling loop is
            /// started.
            /// </summary>
            public string logSessionId { get; set; } = null;
        }

        /// <summary>
        /// Parsed representation of a single log entry returned by EmergencyEye.
        /// </summary>
        public class EmergencyEyeLog
        {
            /// <summary>
            /// Used as the de-duplication key in the polling loop. Entries whose id was already
            /// seen are ignored, and because a HashSet accepts null once, only the first entry with
            /// a null id is processed.
            /// </summary>
            public string id { get; set; } = null;
            public System.DateTime time { get; set; }
            public string category { get; set; } = null;
            public string sessionId { get; set; } = null;
            public string message { get; set; } = null;
            public string additionalInformation { get; set; } = null;
            /// <summary>
            /// Compared against fixed values in the polling loop to decide which UI update an entry
            /// triggers; entries with any other value are only raised as events and logged.
            /// </summary>
            public string eventId { get; set; } = null;
            public string user { get; set; } = null;
            public int organizationId { get; set; }
        }

        /// <summary>Set after a successful session start.</summary>
        public static EmergencyEyeResult LastSession { get; private set; } = null;

        /// <summary>
        /// Cancellation source for the loop started by the most recent session that had a log
        /// session id; null before any loop starts and after StopEmergencyEyeLogs.
        /// </summary>
        private static System.Threading.CancellationTokenSource _pollingCts = null;

        // Events to notify the main application
        public static event System.Action<string, string> OnMessage;
        /// <summary>
        /// Raised once per new log entry, before the entry is logged or classified, so subscribers
        /// see every new entry whatever its event id.
        /// </summary>
        public static event System.Action<EmergencyEyeLog> OnEmergencyEyeLogReceived;
        /// <summary>
        /// Raised only from the termination branch of the polling loop, not when
        /// StopEmergencyEyeLogs cancels it.
        /// </summary>
        public static event System.Action OnEmergencyEyeSessionEnded;

        /// <summary>
        /// POSTs a session request to EmergencyEye for the subscriber's phone number.
        /// On success, opens the EmergencyEye page and starts the background polling loop.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> StartEmergencyEyeSession(string sub)
        {
            string apiToken   = Alarmmonitor.Class.Settings.EmergencyEyeApiToken;
            string phone      = null;

            // If sub matches the pattern it is treated as a number: its normalized form becomes
            // the phone, and the first subscriber whose normalized telephone equals it supplies a
            // display name for sub; with no match, sub stays the raw input.
            if (System.Text.RegularExpressions.Regex.IsMatch(sub, Localization.StringTable.BLq()))
            {
                phone = Functions.NormalizePhoneNumber(sub);
                foreach (Alarmmonitor.Class.Tetra.Subscriber subscriber in Alarmmonitor.Class.Tetra.Subscriber.SubscriberList)
                {
                    if (Functions.NormalizePhoneNumber(subscriber._telephone) == phone)
                    {
                        sub = subscriber.DisplayName;
                        break;
                    }
                }
            }
            else
            {
                // Otherwise sub is taken as a subscriber name; an unknown name gives null through
                // the null-conditional access and falls into the missing-phone check below.
                phone = Alarmmonitor.Class.Tetra.Subscriber.ByAnyName(sub)?._telephone;
            }

            // Phone is checked before the token, so with both missing only the phone error
            // appears. Each of these failure paths shows a dialog, adds a main-list entry and
            // returns false before any request is made.
            if (string.IsNullOrWhiteSpace(phone))
            {
                Alarmmonitor.Form.Styles.DarkMessageBox.Show(Localization.StringTable.TY(), Localization.StringTable.GetCachedString26(), Alarmmonitor.Form.Styles.DarkMessageBoxButtons.OK, Alarmmonitor.Form.Styles.DarkMessageBoxIcon.Error, null);
                Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(Localization.StringTable.BLR(), Alarmmonitor.Form.FormMonitor.MessageType.Anruf, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, sub, true, Localization.StringTable.GetCachedString20(), Localization.StringTable.us(), Localization.StringTable.BLr(), Localization.StringTable.GetCachedString20()); return false;
            }

            if (string.IsNullOrWhiteSpace(apiToken))
            {
                Alarmmonitor.Form.Styles.DarkMessageBox.Show(Localization.StringTable.BLS(), Localization.StringTable.GetCachedString26(), Alarmmonitor.Form.Styles.DarkMessageBoxButtons.OK, Alarmmonitor.Form.Styles.DarkMessageBoxIcon.Error, null);
                Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(Localization.StringTable.BLs(), Alarmmonitor.Form.FormMonitor.MessageType.Anruf, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, sub, true, Localization.StringTable.GetCachedString20(), Localization.StringTable.us(), Localization.StringTable.BLr(), Localization.StringTable.GetCachedString20()); return false;
            }

            string user = Alarmmonitor.Class.Settings.EmergencyEyeApiUser;
            // Phone and user are inserted into the URL as they are, without escaping.
            string url  = $"{Alarmmonitor.Class.Settings.EmergencyEyeBase()}{Localization.StringTable.BLT()}{phone}{Localization.StringTable.BLt()}{user}";

            try
            {
                // A new client per call with a 20-second limit; a timeout surfaces as an exception
                // and lands in the catch block below.
                using (System.Net.Http.HttpClient hclient = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(20) })
                {
                    hclient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(Localization.StringTable.BLg(), apiToken);
                    hclient.DefaultRequestHeaders.Accept.ParseAdd(Localization.StringTable.aHp());

                    var content = new System.Net.Http.StringContent(Localization.StringTable.BLU(), System.Text.Encoding.UTF8, Localization.StringTable.aHp());
                    using (System.Net.Http.HttpResponseMessage response = await hclient.PostAsync(url, content))
                    {
                        // The body is read before the status check so it can be included in the
                        // error text.
                        string body = await response.Content.ReadAsStringAsync();

                        // A rejected request is logged and listed but, unlike the checks above,
                        // shows no dialog.
                        if (!response.IsSuccessStatusCode)
                        {
                            string error = $"{Localization.StringTable.BLu()}{response.StatusCode}{Localization.StringTable.pk()}{body}";
                            Alarmmonitor.Class.Log.AddLine(error, Alarmmonitor.Class.Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.BLV(), Localization.StringTable.BLJ());
                            Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(error, Alarmmonitor.Form.FormMonitor.MessageType.Anruf, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, sub, true, Localization.StringTable.GetCachedString20(), Localization.StringTable.us(), Localization.StringTable.BLr(), Localization.StringTable.GetCachedString20()); return false;
                        }

                        // A JSON body of null yields a null LastSession, hence the
                        // null-conditional reads below; malformed JSON throws and is handled by
                        // the catch block.
                        LastSession = System.Text.Json.JsonSerializer.Deserialize<EmergencyEyeResult>(body, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        Alarmmonitor.Class.Log.AddLine($"{Localization.StringTable.BLv()}{LastSession?.logSessionId}", Alarmmonitor.Class.Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.BLV(), Localization.StringTable.BLJ());

                        // The polling loop later passes this id to SetMainListBoxStateStatic to
                        // change the state of the entry added on the next line.
                        _mainListEntryId = System.Guid.NewGuid().ToString(Localization.StringTable.GD());
                        Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic($"{Localization.StringTable.BLW()}{LastSession?.logSessionId}", Alarmmonitor.Form.FormMonitor.MessageType.Anruf, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, sub, true, _mainListEntryId, Localization.StringTable.us(), Localization.StringTable.GetCachedString154(), Localization.StringTable.GetCachedString20());

                        // UseShellExecute lets the operating system open the address with its
                        // registered handler. If this throws, LastSession and the list entry are
                        // already set, yet the method still returns false through the catch.
                        var psi = new System.Diagnostics.ProcessStartInfo { FileName = $"{Alarmmonitor.Class.Settings.EmergencyEyeBase()}{Localization.StringTable.GetCachedString160()}", UseShellExecute = true };
                        System.Diagnostics.Process.Start(psi);

                        // Without a log session id there is nothing to poll, but the method still
                        // returns true.
                        if (LastSession?.logSessionId != null)
                        {
                            _pollingCts = new System.Threading.CancellationTokenSource();
                            // The task is discarded, not awaited, so this method returns while
                            // polling continues; the loop handles its own errors, and _pollingCts
                            // is the only handle for stopping it.
                            _ = PollEmergencyEyeLogsAsync(sub, LastSession.logSessionId ?? Localization.StringTable.GetCachedString20(), apiToken, _pollingCts.Token);
                        }

                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Reached for network errors, timeouts, JSON errors and failures to open the page;
                // ex.Message is shown to the user.
                Alarmmonitor.Form.Styles.DarkMessageBox.Show($"{Localization.StringTable.BLw()}{ex.Message}", Localization.StringTable.GetCachedString26(), Alarmmonitor.Form.Styles.DarkMessageBoxButtons.OK, Alarmmonitor.Form.Styles.DarkMessageBoxIcon.Error, null);
                Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(Localization.StringTable.BLX(), Alarmmonitor.Form.FormMonitor.MessageType.Anruf, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, sub, true, Localization.StringTable.GetCachedString20(), Localization.StringTable.us(), Localization.StringTable.BLr(), Localization.StringTable.GetCachedString20()); return false;
            }
        }

        /// <summary>Stops the background EmergencyEye log polling loop.</summary>
        public static void StopEmergencyEyeLogs()
        {
            // Cancel signals the token the loop observes in its while check, its HTTP calls and
            // its delays; clearing the field afterwards makes a repeated call do nothing.
            _pollingCts?.Cancel();
            _pollingCts = null;
        }

        /// <summary>
        /// Polls the log endpoint for new log entries until the termination entry is received.
        /// Forwards each new entry into the Alarmmonitor monitoring UI.
        /// On termination, raises the session-ended event and stops polling.
        /// </summary>
        private static async System.Threading.Tasks.Task PollEmergencyEyeLogsAsync(string sub, string logSessionId, string apiToken, System.Threading.CancellationToken cancellationToken)
        {
            using (System.Net.Http.HttpClient hclient = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(20) })
            {
                hclient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(Localization.StringTable.BLg(), apiToken);
                hclient.DefaultRequestHeaders.Accept.ParseAdd(Localization.StringTable.aHp());

                // Lives for one loop only, so entries are de-duplicated across polls of the same
                // session. Example: if one poll returns ids a and b and the next returns a, b and
                // c, the second poll handles only c.
                var seenLogIds          = new System.Collections.Generic.HashSet<string>();
                // Ensures the call-ended list entry and message appear once, even if several
                // entries carrying any of the three matching event ids arrive.
                bool callEndedMessageTriggered = false;

                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Built fresh on each pass from the current base setting, with sub
                        // inserted as it stands.
                        string url = $"{Alarmmonitor.Class.Settings.EmergencyEyeBase()}{Localization.StringTable.BLH()}{sub}{Localization.StringTable.BLh()}{logSessionId}";

                        using (System.Net.Http.HttpResponseMessage resp = await hclient.GetAsync(url, cancellationToken))
                        {
                            string body = await resp.Content.ReadAsStringAsync(cancellationToken);

                            // A failed status waits five seconds here and skips the delay at the
                            // loop's end, so retries stay five seconds apart.
                            if (!resp.IsSuccessStatusCode)
                            {
                                Alarmmonitor.Class.Log.AddLine($"{Localization.StringTable.BLI()}{resp.StatusCode}", Alarmmonitor.Class.Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.BLi(), Localization.StringTable.BLJ());
                                await System.Threading.Tasks.Task.Delay(5000, cancellationToken); continue;
                            }

                            // A body of JSON null gives null and is skipped; the usual delay then
                            // applies before the next poll.
                            var logs = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<EmergencyEyeLog>>(body, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                            if (logs != null)
                            {
                                foreach (EmergencyEyeLog log in logs)
                                {
                                    if (!seenLogIds.Add(log.id)) continue;

                                    OnEmergencyEyeLogReceived?.Invoke(log);

                                    string displayText = $"{log.time.ToString(Localization.StringTable.GetCachedString320())}{Localization.StringTable.GetCachedString94()}{log.message}{Localization.StringTable.GetCachedString94()}{log.additionalInformation}";
                                    Alarmmonitor.Class.Log.AddLine(displayText, Alarmmonitor.Class.Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.BLi(), Localization.StringTable.BLJ());

                                    string eventId = log.eventId;
                                    // The first two branches only change the state of the
                                    // session's list entry and send a message; they fire again for
                                    // every further entry with a new id and the same event id.
                                    if (eventId == Localization.StringTable.BLj())
                                    {
                                        Alarmmonitor.Form.FormMonitor.SetMainListBoxStateStatic(_mainListEntryId, Localization.StringTable.BLm(), true);
                                        OnMessage?.Invoke(Localization.StringTable.BLN(), logSessionId);
                                    }
                                    else if (eventId == Localization.StringTable.BLK())
                                    {
                                        Alarmmonitor.Form.FormMonitor.SetMainListBoxStateStatic(_mainListEntryId, Localization.StringTable.GetCachedString155(), true);
                                        OnMessage?.Invoke(Localization.StringTable.BLn(), logSessionId);
                                    }
                                    else if (eventId == Localization.StringTable.BLk() || eventId == Localization.StringTable.BLL() || eventId == Localization.StringTable.BLl())
                                    {
                                        if (!callEndedMessageTriggered)
                                        {
                                            Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic($"{Localization.StringTable.BLO()}{log.additionalInformation}", Alarmmonitor.Form.FormMonitor.MessageType.Anruf, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, sub, true, Localization.StringTable.GetCachedString20(), Localization.StringTable.us(), Localization.StringTable.GetCachedString96(), Localization.StringTable.GetCachedString20());
                                            OnMessage?.Invoke($"{Localization.StringTable.BLO()}{log.additionalInformation}", logSessionId);

                                            callEndedMessageTriggered = true;
                                        }
                                    }
                                    else if (eventId == Localization.StringTable.BLM())
                                    {
                                        // The ended event fires before the entry state and final
                                        // message are set, and the return below skips any later
                                        // entries in the same batch.
                                        OnEmergencyEyeSessionEnded?.Invoke();
                                        Alarmmonitor.Form.FormMonitor.SetMainListBoxStateStatic(_mainListEntryId, Localization.StringTable.PL(), true);
                                        OnMessage?.Invoke(Localization.StringTable.BLo(), logSessionId);
                                        Alarmmonitor.Class.Log.AddLine($"{Localization.StringTable.BLP()}{logSessionId}{Localization.StringTable.BLp()}", Alarmmonitor.Class.Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.BLi(), Localization.StringTable.BLJ());
                                        // Clears _pollingCts only while it is this loop's, so a
                                        // newer session keeps polling.
                                        if (_pollingCts?.Token == cancellationToken) StopEmergencyEyeLogs();
                                        return; // Session is over
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Threading.Tasks.TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // This covers cancellation through StopEmergencyEyeLogs. An HttpClient
                        // timeout is not a cancellation and is logged below like other failures.
                        return;
                    }
                    catch (System.Exception ex)
                    {
                        // Any other failure, including an HttpClient timeout or invalid JSON, is
                        // logged and the loop retries after the delay.
                        Alarmmonitor.Class.Log.AddLine($"{Localization.StringTable.BLQ()}{ex.Message}", Alarmmonitor.Class.Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, default, null, Localization.StringTable.BLi(), Localization.StringTable.BLJ());
                    }

                    // This delay is outside the try, so cancellation during it ends the method
                    // with an exception on the discarded task rather than through the catch filter
                    // above.
                    await System.Threading.Tasks.Task.Delay(5000, cancellationToken);
                }
            }
        }
    }
}
