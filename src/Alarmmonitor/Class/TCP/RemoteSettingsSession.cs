/*
 * Runs two remote-control flows between this station and monitor machines, either directly when
 * this machine is the server or through the server connection when it is a client. In the first
 * flow, a monitor's settings archive is requested, answered or timed out by request id, edited in
 * a child run of this executable, and only the changed files are sent back. A result for that
 * transfer is then awaited by machine id. In the second flow, monitor commands are keyed by
 * machine id and command, tracked through acknowledgement and expiry timers, and published as
 * status texts and finish events. All state lives in static concurrent dictionaries, so callbacks
 * from background tasks and network handlers meet on the same entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AlarmJobs;
using Alarmmonitor.Form.Assistents;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Class.TCP
{
    public static class RemoteSettingsSession
    {
        /// <summary>
        /// Commands have the form VERB or VERB:payload. Only the part before the first colon is the
        /// verb.
        /// </summary>
        public static class MonitorCommand
        {
            public const string Shutdown = "SHUTDOWN";
            public const string Restart = "RESTART";
            public const string Update = "UPDATE";
            public const string Simulation = "SIMULATION";
            public const string Action = "ACTION";
            /// <summary>
            /// "ACTION:a:b" gives "ACTION"; null or "" gives "", which no case in IstBekannt
            /// matches.
            /// </summary>
            public static string Verb(string command) { command = command ?? string.Empty; int index = command.IndexOf(':'); return index < 0 ? command : command.Substring(0, index); }
            /// <summary>
            /// Everything after the first colon, further colons included: "ACTION:a:b" gives "a:b".
            /// Without a colon the payload is empty.
            /// </summary>
            public static string Nutzlast(string command) { command = command ?? string.Empty; int index = command.IndexOf(':'); return index < 0 ? string.Empty : command.Substring(index + 1); }
            /// <summary>Nur das Verb groß &mdash; die Nutzlast bleibt bytegenau.</summary>
            public static string Normiere(string command)
            {
                command = command ?? string.Empty;
                int index = command.IndexOf(':');
                // "action:Foo" becomes "ACTION:Foo", and the payload keeps its case.
                return index < 0 ? command.ToUpperInvariant() : command.Substring(0, index).ToUpperInvariant() + command.Substring(index);
            }
            /// <summary>Ob das Verb ein bekannter Monitorbefehl ist.</summary>
            public static bool IstBekannt(string command)
            {
                // The comparison is ordinal and case-sensitive, so callers normalise with Normiere
                // first, as HandleCommandAsync does.
                switch (Verb(command))
                {
                    case Shutdown: case Restart: case Update: case Simulation: case Action:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// State strings that ReportCommand switches on. Failed and any unknown string both take
        /// its default branch.
        /// </summary>
        public static class CommandState
        {
            public const string Sent = "SENT";
            public const string Done = "DONE";
            public const string Back = "BACK";
            public const string Denied = "DENIED";
            public const string Offline = "OFFLINE";
            public const string Failed = "FAILED";
        }

        /// <summary>
        /// Used both for an edit request, which carries a callback, and for a result wait created
        /// by ExpectResult, which carries none.
        /// </summary>
        private sealed class PendingRequest
        {
            public string MachineId = string.Empty;
            public string Label = string.Empty;
            public Action? Callback;
        }

        /// <summary>
        /// Raised on the UI dispatcher with the machine id and the command after a tracked command
        /// ends.
        /// </summary>
        public static event Action<string, string>? CommandFinished;

        /// <summary>
        /// Raised on the calling thread with a snapshot of every status text shown at that moment.
        /// </summary>
        public static event Action<IReadOnlyList<string>>? CommandStatusChanged;

        /// <summary>
        /// TrackCommand stores the display label in MachineId and the command in Label.
        /// ReportCommand reads MachineId back as the name it shows.
        /// </summary>
        private sealed class ActiveCommand
        {
            public string MachineId = string.Empty;
            public string Label = string.Empty;
            /// <summary>
            /// Set once a Sent or Done reply arrives, or when a server self-restart is assumed. The
            /// acknowledgement timer then leaves the entry alone.
            /// </summary>
            public bool Replied;
            /// <summary>
            /// Set by FinishCommand on removal, so a timer still holding the object stops.
            /// </summary>
            public bool Expired;
        }

        /// <summary>
        /// Exit codes of the child editing process: 10 means transfer the changes, 11 means discard
        /// them, and any other code counts as an unexpected end.
        /// </summary>
        public const int ExitTransfer = 10;
        public const int ExitDiscard = 11;
        /// <summary>
        /// Longest time a result for a transferred archive is awaited before the user is told none
        /// came.
        /// </summary>
        private static readonly TimeSpan ResultTimeout = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Keyed by the random request id with the default comparer. Whichever path removes an
        /// entry first completes the request, and the later paths do nothing.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PendingRequest> PendingRequests = new ConcurrentDictionary<string, PendingRequest>();
        /// <summary>targetMachineId -> Anzeigename, für den gerade auf einen Rückgabewert gewartet wird.</summary>
        private static readonly ConcurrentDictionary<string, string> AwaitedResults = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Wie lange auf die Antwort des Monitors auf eine Anfrage gewartet wird, bevor der Anfragende aufgibt.</summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

        /// <summary>Wie lange auf die Quittung eines gesendeten Befehls gewartet wird.</summary>
        private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(20);

        /// <summary>Wie lange der Sender auf die Beantwortung wartet, bevor der Befehl aufgegeben wird.</summary>
        private static readonly TimeSpan CommandExpiry = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Keyed by CommandKey as "machine|command", ignoring case. A repeated request with the
        /// same key replaces the entry, and timers started earlier then find the new entry by key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ActiveCommand> ActiveCommands = new ConcurrentDictionary<string, ActiveCommand>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Current status text per command key, published through CommandStatusChanged.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> CommandStatus = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// How long a final status stays before SetTemporaryStatus removes it.
        /// </summary>
        private static readonly TimeSpan StatusDisplayTime = TimeSpan.FromSeconds(12);

        /// <summary>Fordert beim Monitor dessen PC-Einstellungen zum Bearbeiten an.</summary>
        public static void RequestEdit(string targetMachineId, string targetLabel, Action? fertig = null)
        {
            // With no target, the callback still runs at once, on the calling thread, so the
            // caller is never left waiting.
            if (string.IsNullOrWhiteSpace(targetMachineId))
            {
                fertig?.Invoke();
                return;
            }
            // The request is registered before sending, so an answer that arrives quickly still
            // finds its entry.
            string requestId = Guid.NewGuid().ToString("N");
            PendingRequests[requestId] = new PendingRequest
            {
                MachineId = targetMachineId,
                Label = targetLabel,
                Callback = fertig
            };
            Log.AddLine("PC-Einstellungen " + targetLabel + ": angefordert", Log.Mode.most);
            // The server sends straight to the monitor. A client asks the server to pass on the
            // request along with the target id.
            if (Settings.Server)
            {
                ClientRegistry.MarkSeen(requestId);
                _ = BackgroundWork.Run("EinstellungenAnfordern", async () =>
                {
                    // A failed send completes the request at once, and the later timeout then
                    // finds nothing to do.
                    if (!await ClientRegistry.SendToMachineAsync(targetMachineId, "REMOTE_SETTINGS_EDIT:" + requestId))
                        FailRequest(requestId, "Monitor " + targetLabel + " ist nicht verbunden.");
                });
            }
            else
            {
                ResilientTcpClient? client = SessionManager.Client;
                if (client == null)
                {
                    // Returns before StartRequestTimeout, because FailRequest has already removed
                    // the entry.
                    FailRequest(requestId, "Keine Verbindung zum Server.");
                    return;
                }
                // The send task is not awaited. If it fails, the request ends only through the
                // 60-second timeout.
                _ = client.SendAsync("REMOTE_SETTINGS_REQUEST:" + requestId + "|" + targetMachineId);
            }
            StartRequestTimeout(requestId, targetLabel);
        }

        private static void FailRequest(string requestId, string message)
        {
            // TryRemove makes completion single-shot between the timeout, a failed send, a denial
            // and incoming data.
            if (!PendingRequests.TryRemove(requestId, out PendingRequest? pending)) return;
            OnUi(() => pending.Callback?.Invoke());
            Log.AddLine("PC-Einstellungen " + pending.Label + ": " + message, Log.Mode.minimal);
            ShowMessage(message, DarkMessageBoxIcon.Warning);
        }

        private static void StartRequestTimeout(string requestId, string label)
        {
            _ = BackgroundWork.Run("EinstellungenZeitlimit", async () =>
            {
                await Task.Delay(RequestTimeout);
                // If an answer has already removed the request, nothing is shown. FailRequest's
                // own TryRemove covers a race right after this check.
                if (!PendingRequests.ContainsKey(requestId)) return;
                FailRequest(requestId, $"Monitor {label} hat nicht innerhalb von {(int)RequestTimeout.TotalSeconds} Sekunden geantwortet." + " Die Einstellungen wurden nicht geöffnet.");
            });
        }

        private static void FinishCommand(string key)
        {
            // Marking the removed entry Expired stops pending acknowledgement and expiry timers
            // that still hold it.
            if (ActiveCommands.TryRemove(key, out ActiveCommand? entry)) entry.Expired = true;
            // Splitting at most twice keeps a "|" inside the command: "PC7|ACTION:x|y" gives "PC7"
            // and "ACTION:x|y".
            string[] parts = key.Split('|', 2);
            // The finish event fires even when no tracked entry existed, for example after an
            // Offline report for a command that was never tracked.
            if (parts.Length == 2) OnUi(() => CommandFinished?.Invoke(parts[0], parts[1]));
            string _; CommandStatus.TryRemove(key, out _);
            RaiseStatusChanged();
        }

        /// <summary>Der Server ist nach einem Ausfall wieder da: offene Befehle an ihn werden als zurück gemeldet.</summary>
        public static void NoteServerBack()
        {
            // Copies the keys first so that ReportCommand can remove entries while the loop runs.
            foreach (string key in ActiveCommands.Keys.ToList())
            {
                string[] parts = key.Split('|', 2);
                // Only commands whose target is this machine itself are reported as Back.
                if (parts.Length == 2 && string.Equals(parts[0], Settings.machine, StringComparison.OrdinalIgnoreCase))
                    ReportCommand(parts[0], parts[1], CommandState.Back, string.Empty);
            }
        }

        private static void WatchExpiry(string id, string label, string command)
        {
            // Polls once a second, so a reply that removes the key ends the watch within about a
            // second. After two minutes, a command still active is finished and shown as not
            // reported back.
            var description = DescribeCommand(command);
            _ = BackgroundWork.Run("OfflineUeberwachung", async () =>
            {
                var fristEnde = DateTime.UtcNow + CommandExpiry;
                while (DateTime.UtcNow < fristEnde && ActiveCommands.ContainsKey(id))
                    await Task.Delay(1000);
                if (ActiveCommands.ContainsKey(id))
                {
                    // FinishCommand is called before the temporary status is set, because it
                    // removes the key's status text.
                    FinishCommand(id);
                    Log.AddLine($"{description} auf {label} nach {(int)CommandExpiry.TotalMinutes} Min. ohne Antwort aufgegeben", Log.Mode.minimal);
                    string[] parts = id.Split(char.Parse("|"), 2);
                    if (parts.Length == 2) SetTemporaryStatus(parts[0], parts[1], $"{description} an {label}: nicht zurückgemeldet");
                }
            }, null);
        }

        /// <summary>Der Monitor hat die Anfrage abgelehnt.</summary>
        public static void OnDenied(string requestId)
        {
            // A late denial after a timeout finds no entry and is ignored.
            if (PendingRequests.TryRemove(requestId, out PendingRequest? pending))
            {
                OnUi(() => pending.Callback?.Invoke());
                ShowMessage($"Die Anwendung auf dem Monitor {pending.Label} wurde NICHT geöffnet.", DarkMessageBoxIcon.Warning);
            }
        }

        /// <summary>Antwort mit dem gepackten Einstell-Archiv des Monitors.</summary>
        public static void OnDataReceived(string requestId, string base64Zip)
        {
            // The callback runs at once. Editing and transferring then go on in the background,
            // keyed to the same pending object.
            if (PendingRequests.TryRemove(requestId, out PendingRequest? pending))
            {
                OnUi(() => pending.Callback?.Invoke());
                _ = BackgroundWork.Run("EinstellungenAnwenden", () => ApplySettingsAsync(pending, base64Zip));
            }
        }

        /// <summary>Ob gerade auf das Ergebnis eines Monitors gewartet wird.</summary>
        public static bool WartetAufErgebnis => !AwaitedResults.IsEmpty;

        /// <summary>Merkt vor, dass vom Monitor ein Ergebnis der übertragenen Einstellungen erwartet wird.</summary>
        public static void ExpectResult(string targetMachineId, string targetLabel)
        {
            // Marks the machine as awaited and starts a watcher. Without a later OnResult, the
            // user gets the "no result" notice after 90 seconds.
            if (string.IsNullOrWhiteSpace(targetMachineId)) return;
            Log.AddLine($"PC-Einstellungen {targetLabel}: warte auf das Ergebnis von {targetMachineId}", Log.Mode.most);
            AwaitedResults[targetMachineId] = targetLabel;
            var pending = new PendingRequest
            {
                MachineId = targetMachineId,
                Label = targetLabel
            };
            _ = BackgroundWork.Run("ErgebnisWartefrist", () => WatchResultAsync(pending));
        }

        private static async Task WatchResultAsync(PendingRequest pending)
        {
            // Polls every 250 ms and stops early once OnResult has removed the machine's entry.
            var deadline = DateTime.UtcNow + ResultTimeout;
            while (DateTime.UtcNow < deadline && AwaitedResults.ContainsKey(pending.MachineId))
                await Task.Delay(250);
            // Only the side that removes the entry reports, so a result arriving at the deadline
            // is shown once, either as the result or as the timeout notice.
            if (AwaitedResults.TryRemove(pending.MachineId, out _))
            {
                ShowInfo("PC-Einstellungen " + pending.Label + ": Der Monitor hat kein Ergebnis zurückgemeldet." + Environment.NewLine
                    + $"Es wurde {(int)ResultTimeout.TotalSeconds} Sekunden lang gewartet." + Environment.NewLine + Environment.NewLine
                    + "Meist ist auf dem Terminal ein Arbeitsschritt übrig geblieben, oder es gibt die Anwendung dort noch nicht.");
            }
        }

        public static void OnResult(string json)
        {
            RemoteSettingsApplyResult? result = null;
            try
            {
                // A parse error is only logged. A null result then ends processing.
                result = Json.Read<RemoteSettingsApplyResult>(json);
            }
            catch (Exception ex)
            {
                Log.AddLine("PC-Einstellungen: Ergebnis nicht lesbar: " + ex.Message, Log.Mode.minimal);
            }
            if (result == null) return;
            // With "" as the id and only "PC7" awaited, the result is matched to "PC7". With two
            // entries open, or with an id nobody awaits, it is only logged.
            string machineId = result.TargetMachineId;
            // A result without a usable machine id can still be matched when exactly one result is
            // awaited; otherwise it is only logged.
            if (string.IsNullOrWhiteSpace(machineId) || !AwaitedResults.ContainsKey(machineId))
            {
                if (string.IsNullOrWhiteSpace(machineId) && AwaitedResults.Count == 1)
                {
                    machineId = AwaitedResults.Keys.First();
                }
                else
                {
                    Log.AddLine($"PC-Einstellungen: Ergebnis von {result.TargetName} lässt sich keiner Anfrage zuordnen " + $"({AwaitedResults.Count} offen)", Log.Mode.minimal);
                    return;
                }
            }
            // TryRemove also ends WatchResultAsync's loop. If the stored label is empty, the
            // result's own name is shown.
            if (!string.IsNullOrWhiteSpace(machineId) && AwaitedResults.TryRemove(machineId, out string? label))
                ShowResult(result, machineId, string.IsNullOrWhiteSpace(label) ? result.TargetName : label);
            else
                Log.AddLine("PC-Einstellungen: Ergebnis von " + result.TargetName + " ohne offene Anfrage", Log.Mode.most);
        }

        private static void ShowResult(RemoteSettingsApplyResult result, string machineId, string name)
        {
            var text = new StringBuilder();
            // An empty Failed list means full success, a Question icon and the "applied" wording.
            // Otherwise the wording says "only partly" and a Warning icon is used.
            if (result.Failed.Count == 0)
                text.AppendLine($"Die PC-Einstellungen wurden auf {name} übernommen.");
            else
                text.AppendLine($"Die PC-Einstellungen wurden auf {name} nur teilweise übernommen.");
            text.AppendLine();
            text.AppendLine(result.Describe());
            text.AppendLine();
            if (result.RestartRecommended) text.AppendLine("Ein Neustart wird empfohlen."); else text.AppendLine("Ein Neustart ist nicht nötig.");
            text.AppendLine();
            text.Append($"Soll {name} jetzt neu gestartet werden?");
            // Newlines become " | " so the description fits on one log line.
            Log.AddLine("PC-Einstellungen " + name + ": " + result.Describe().Replace(Environment.NewLine, " | "), Log.Mode.most);
            OnUi(() =>
            {
                DarkMessageBoxResult answer = DarkMessageBox.Show(text.ToString(), "PC-Einstellungen", DarkMessageBoxButtons.YesNo, result.Failed.Count == 0 ? DarkMessageBoxIcon.Question : DarkMessageBoxIcon.Warning, null);
                // Answering Yes goes through the normal command tracking with the Restart verb.
                if (answer == DarkMessageBoxResult.Yes) RequestRestart(machineId, name);
            });
        }

        private static async Task ApplySettingsAsync(PendingRequest pending, string base64Zip)
        {
            // Each edit gets its own folder under the temporary path, which the finally block
            // deletes recursively.
            string workDir = Path.Combine(Path.GetTempPath(), "RemoteSettings", Guid.NewGuid().ToString("N"));
            string dataDir = Path.Combine(workDir, "Data");
            try
            {
                try
                {
                    RemoteSettingsBundle.Unpack(Convert.FromBase64String(base64Zip), dataDir);
                    // A snapshot taken before editing lets only the changed files be packed
                    // afterwards.
                    Dictionary<string, string> before = RemoteSettingsBundle.Snapshot(dataDir);
                    string? exe = Environment.ProcessPath;
                    // Without the process path or a started process, it returns quietly and only
                    // the temporary folder is cleaned up.
                    if (string.IsNullOrWhiteSpace(exe)) return;
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = exe,
                        UseShellExecute = false,
                        WorkingDirectory = workDir
                    };
                    // The same executable is started in parameter mode with the monitor's label as
                    // its configuration and the work folder as its working directory, where
                    // dataDir sits.
                    startInfo.ArgumentList.Add("--print-params");
                    startInfo.ArgumentList.Add("--config=" + pending.Label);
                    using Process? process = Process.Start(startInfo);
                    if (process == null) return;
                    using var cancel = new CancellationTokenSource();
                    // While the child runs, commands it places in the work folder are passed to
                    // HandleCommandAsync, and the text that comes back is that command's reply.
                    Task spool = RemoteCommandSpool.WatchAsync(workDir, command => HandleCommandAsync(pending, command), cancel.Token);
                    await process.WaitForExitAsync();
                    // The spool watcher is cancelled only after the child exits. Its exceptions,
                    // including cancellation, are dropped.
                    cancel.Cancel();
                    try
                    {
                        await spool;
                    }
                    catch
                    {
                    }
                    if (process.ExitCode == ExitDiscard)
                    {
                        Log.AddLine("PC-Einstellungen " + pending.Label + ": verworfen", Log.Mode.most);
                        return;
                    }
                    if (process.ExitCode != ExitTransfer)
                    {
                        ShowMessage("PC-Einstellungen " + pending.Label + ": Die Bearbeitung wurde unerwartet beendet." + Environment.NewLine + "Es wurde nichts übertragen.", DarkMessageBoxIcon.Warning);
                        return;
                    }
                    // If the child asked for a transfer but no file differs from the snapshot,
                    // nothing is sent.
                    List<string> changed = RemoteSettingsBundle.ChangedSince(dataDir, before);
                    if (changed.Count == 0)
                    {
                        ShowMessage("PC-Einstellungen " + pending.Label + ": Es wurde nichts geändert." + Environment.NewLine + "Es wurde nichts übertragen.", DarkMessageBoxIcon.Warning);
                        return;
                    }
                    byte[] packed = RemoteSettingsBundle.Pack(dataDir, changed);
                    string payload = Convert.ToBase64String(packed);
                    Log.AddLine($"PC-Einstellungen {pending.Label}: {changed.Count} Datei(en) geändert, " + $"{RemoteSettingsBundle.DescribeSize(packed.Length)}: {RemoteSettingsDataFiles.DescribeList(changed)}", Log.Mode.most);
                    // The machine is marked as awaited before sending, so a quick result can
                    // already be matched in OnResult.
                    AwaitedResults[pending.MachineId] = pending.Label;
                    if (Settings.Server)
                    {
                        ClientRegistry.RecordPendingRequest(pending.MachineId);
                        if (!await ClientRegistry.SendToMachineAsync(pending.MachineId, "REMOTE_SETTINGS_APPLY:" + pending.MachineId + "|" + payload))
                        {
                            // Each failed send path removes the awaited entry again, so
                            // WartetAufErgebnis does not stay true.
                            AwaitedResults.TryRemove(pending.MachineId, out _);
                            ShowMessage("Monitor " + pending.Label + " ist nicht verbunden." + Environment.NewLine + "Die Änderungen wurden nicht übertragen.", DarkMessageBoxIcon.Warning);
                            return;
                        }
                    }
                    else
                    {
                        ResilientTcpClient? client = SessionManager.Client;
                        if (client == null)
                        {
                            AwaitedResults.TryRemove(pending.MachineId, out _);
                            ShowMessage("Keine Verbindung zum Server." + Environment.NewLine + "Die Änderungen wurden nicht übertragen.", DarkMessageBoxIcon.Warning);
                            return;
                        }
                        await client.SendAsync("REMOTE_SETTINGS_APPLY:" + pending.MachineId + "|" + payload);
                    }
                    // The wait happens inside this method, so the temporary folder is deleted only
                    // after a result arrives or 90 seconds pass.
                    await WatchResultAsync(pending);
                }
                catch (Exception ex)
                {
                    // Any exception while unpacking, starting the child or sending clears the
                    // awaited entry and is shown to the user.
                    AwaitedResults.TryRemove(pending.MachineId, out _);
                    Log.AddLine("PC-Einstellungen: Fehler beim Bearbeiten: " + ex.Message, Log.Mode.minimal);
                    ShowMessage("PC-Einstellungen " + pending.Label + ": Die Bearbeitung ist fehlgeschlagen." + Environment.NewLine + ex.Message, DarkMessageBoxIcon.Warning);
                }
            }
            finally
            {
                try
                {
                    Directory.Delete(workDir, true);
                }
                catch
                {
                }
            }
        }

        private static async Task<string> HandleCommandAsync(PendingRequest pending, string data)
        {
            // " restart " becomes "RESTART" and is requested as "Neustart für <label>
            // angefordert". "foo" is refused with a fixed text.
            var command = MonitorCommand.Normiere(data.Trim());
            if (!MonitorCommand.IstBekannt(command)) return "kein bekannter Monitorbefehl";
            RequestCommand(pending.MachineId, pending.Label, command);
            return $"{DescribeCommand(command)} für {pending.Label} angefordert";
        }

        /// <summary>Anzeigename eines Befehlsverbs.</summary>
        public static string DescribeCommand(string command) => MonitorCommand.Verb(command) switch
        {
            MonitorCommand.Shutdown => "Herunterfahren",
            MonitorCommand.Update => "Update",
            MonitorCommand.Simulation => "Simulation",
            MonitorCommand.Action => "Aktion",
            _ => "Neustart"
        };

        /// <summary>Sendet einen Befehl an den benannten Monitor und verfolgt seinen Status.</summary>
        public static void RequestCommand(string targetMachineId, string targetLabel, string command)
        {
            // Commands without a target are dropped without any status.
            if (string.IsNullOrWhiteSpace(targetMachineId)) return;
            var description = DescribeCommand(command);
            try
            {
                if (Settings.Server)
                {
                    // On the server the command is tracked before the send starts, so an Offline
                    // report from a failed send finds the entry.
                    ClientRegistry.MarkRequested(targetMachineId, command);
                    TrackCommand(targetMachineId, targetLabel, command);
                    _ = BackgroundWork.Run("BefehlsBeobachtung", async () =>
                    {
                        // The trailing newline belongs to the message the monitor receives.
                        if (!await ClientRegistry.SendToMachineAsync(targetMachineId, "COMMAND:" + command + "\n"))
                            ReportCommand(targetMachineId, command, CommandState.Offline, "Monitor " + targetLabel + " ist nicht verbunden.");
                    });
                }
                else
                {
                    var client = SessionManager.Client;
                    // Without a connection, Offline is reported without tracking, so the name
                    // falls back to "Admin" or the machine id.
                    if (client == null) { ReportCommand(targetMachineId, command, CommandState.Offline, "Keine Verbindung zum Server."); return; }
                    TrackCommand(targetMachineId, targetLabel, command);
                    client.SendAsync("REMOTE_COMMAND:" + targetMachineId + "|" + command);
                }
            }
            catch (Exception ex)
            {
                // Only synchronous exceptions land here. They are reported as Failed and go
                // through the default branch.
                ReportCommand(targetMachineId, command, CommandState.Failed, ex.Message);
            }
        }

        private static string CommandKey(string targetMachineId, string command) => targetMachineId + "|" + command;

        private static void TrackCommand(string targetMachineId, string targetLabel, string command)
        {
            var description = DescribeCommand(command);
            var key = CommandKey(targetMachineId, command);
            // A new entry with Replied and Expired false overwrites any earlier one for the same
            // key.
            ActiveCommands[key] = new ActiveCommand { MachineId = targetLabel, Label = command };
            Log.AddLine($"{description} an {targetLabel} angefordert", Log.Mode.minimal);
            SetStatus(targetMachineId, command, description + " an " + targetLabel + ": wird gesendet");
            _ = BackgroundWork.Run("BefehlsQuittung", async () =>
            {
                // After 20 seconds with no Sent or Done reply, the command is either given up or,
                // for a self-restart, moved to expiry watching.
                await Task.Delay(AckTimeout);
                if (!ActiveCommands.TryGetValue(key, out ActiveCommand? entry) || entry.Expired) return;
                if (entry.Replied) return;
                bool isServerTarget = string.Equals(targetMachineId, Settings.machine, StringComparison.OrdinalIgnoreCase);
                // An update or restart sent to this machine itself may never be acknowledged
                // because the machine goes down. It is then treated as running and watched for two
                // minutes instead of failing.
                bool goesAway = MonitorCommand.Verb(command) == MonitorCommand.Update || MonitorCommand.Verb(command) == MonitorCommand.Restart;
                // Both values are plain booleans, so the non-short-circuit & gives the same result
                // as &&.
                if (isServerTarget & goesAway)
                {
                    entry.Replied = true;
                    Log.AddLine($"{description} an {targetLabel}: ohne Quittung" + ", der Rechner startet neu", Log.Mode.minimal);
                    SetStatus(targetMachineId, command, $"{description} {targetLabel} führt gerade aus");
                    WatchExpiry(key, targetLabel, command);
                    return;
                }
                Log.AddLine($"{description} an {targetLabel}: keine Quittung nach {(int)AckTimeout.TotalSeconds} s", Log.Mode.minimal);
                // FinishCommand marks the entry Expired and clears its status before the temporary
                // "no acknowledgement" text is set.
                FinishCommand(key);
                SetTemporaryStatus(targetMachineId, command, $"{description} an {targetLabel}: keine Quittung");
            }, null);
        }

        /// <summary>
        /// Shortcut used by the restart prompt in ShowResult.
        /// </summary>
        public static void RequestRestart(string targetMachineId, string targetLabel) => RequestCommand(targetMachineId, targetLabel, MonitorCommand.Restart);

        /// <summary>Verarbeitet die Rückmeldung zu einem gesendeten Befehl und zeigt den Status an.</summary>
        public static void ReportCommand(string targetMachineId, string command, string state, string detail)
        {
            var description = DescribeCommand(command);
            var key = CommandKey(targetMachineId, command);
            // An untracked key leaves stored null, and the report still updates status and logs.
            ActiveCommands.TryGetValue(key, out ActiveCommand? stored);
            var name = stored?.MachineId ?? string.Empty;
            // For an unknown label, the name is "Admin" when the target is this machine; otherwise
            // it is the raw machine id.
            if (string.IsNullOrWhiteSpace(name))
                name = string.Equals(targetMachineId, Settings.machine, StringComparison.OrdinalIgnoreCase) ? "Admin" : targetMachineId;
            var info = (detail ?? string.Empty).Trim();

            switch (state)
            {
                case CommandState.Sent:
                    // A Sent reply only stops the acknowledgement timeout. The command stays
                    // active until Done or another end state.
                    if (stored != null) stored.Replied = true;
                    Log.AddLine($"{description} an {name}", Log.Mode.minimal);
                    SetStatus(targetMachineId, command, $"{description} an {name}: gesendet");
                    break;

                case CommandState.Done:
                    if (stored != null) stored.Replied = true;
                    Log.AddLine($"{description} {name}: ausgeführt" + (info.Length == 0 ? string.Empty : " | " + info), Log.Mode.minimal);
                    // Shutdown, Simulation and Action end at Done. Restart, Update and unknown
                    // verbs stay active as running, and WatchExpiry finishes them if Back or
                    // another end report does not arrive within two minutes.
                    if (MonitorCommand.Verb(command) == MonitorCommand.Shutdown) { FinishCommand(key); SetTemporaryStatus(targetMachineId, command, $"{description} {name} ausgeführt: Bildschirm geht aus"); break; }
                    else if (MonitorCommand.Verb(command) == MonitorCommand.Simulation || MonitorCommand.Verb(command) == MonitorCommand.Action)
                    {
                        FinishCommand(key);
                        SetTemporaryStatus(targetMachineId, command, $"{description} {name} ausgeführt: {(info.Length == 0 ? "erledigt" : info)}");
                        break;
                    }
                    SetStatus(targetMachineId, command, $"{description} {name} führt gerade aus");
                    WatchExpiry(key, name, command);
                    break;

                // Back comes from NoteServerBack when the server itself is up again, and it ends
                // the command.
                case CommandState.Back:
                    FinishCommand(key);
                    Log.AddLine($"{description} an {name}: Monitor liest noch", Log.Mode.minimal);
                    SetTemporaryStatus(targetMachineId, command, $"{description} an {name}: der Monitor liest noch (zweiter Bildschirm am selben Pult)");
                    break;

                case CommandState.Denied:
                    FinishCommand(key);
                    Log.AddLine($"{description} an {name}: abgelehnt – {info}", Log.Mode.minimal);
                    SetTemporaryStatus(targetMachineId, command, $"{description} an {name}: abgelehnt – " + (info.Length == 0 ? "keine Berechtigung" : info));
                    break;

                case CommandState.Offline:
                    FinishCommand(key);
                    Log.AddLine($"{description} an {name}: nicht zurückgekehrt – {info}", Log.Mode.minimal);
                    SetTemporaryStatus(targetMachineId, command, $"{description} an {name}: nicht zurückgekehrt – " + (info.Length == 0 ? "Monitor nicht erreichbar" : info));
                    break;

                // Covers Failed and any state string not listed here.
                default:
                    FinishCommand(key);
                    Log.AddLine($"{description} an {name}: nicht angekommen – {info}", Log.Mode.minimal);
                    SetTemporaryStatus(targetMachineId, command, $"{description} an {name}: nicht angekommen – {info}");
                    break;
            }
        }

        private static void SetStatus(string id, string command, string text) { CommandStatus[CommandKey(id, command)] = text; RaiseStatusChanged(); }

        private static void SetTemporaryStatus(string id, string command, string text)
        {
            string key = CommandKey(id, command);
            CommandStatus[key] = text;
            RaiseStatusChanged();
            // After 12 seconds the text is removed only if it is still the one set here. If
            // ReportCommand has meanwhile set "running", that newer text stays.
            _ = BackgroundWork.Run("BefehlsStatus", async () =>
            {
                await Task.Delay(StatusDisplayTime);
                if (CommandStatus.TryGetValue(key, out string? shown) && shown == text)
                {
                    CommandStatus.TryRemove(key, out _);
                    RaiseStatusChanged();
                }
            }, null);
        }

        /// <summary>
        /// The values are copied into an array so that handlers get a fixed list while other
        /// threads change the dictionary.
        /// </summary>
        private static void RaiseStatusChanged() => CommandStatusChanged?.Invoke(CommandStatus.Values.ToArray());

        /// <summary>
        /// Every message box is shown through OnUi with the "PC-Einstellungen" title and an OK
        /// button.
        /// </summary>
        private static void ShowMessage(string message, DarkMessageBoxIcon icon = DarkMessageBoxIcon.Warning) { OnUi(() => DarkMessageBox.Show(message, "PC-Einstellungen", DarkMessageBoxButtons.OK, icon, null)); }

        private static void ShowInfo(string message) => ShowMessage(message, DarkMessageBoxIcon.Info);

        private static void OnUi(Action action)
        {
            // BeginInvoke queues the action on the WPF dispatcher without waiting for it. With no
            // current Application, the action is dropped, and errors during dispatch are
            // swallowed.
            try { var app = System.Windows.Application.Current; if (app == null) return; app.Dispatcher.BeginInvoke(action, Array.Empty<object>()); }
            catch { }
        }
    }
}
