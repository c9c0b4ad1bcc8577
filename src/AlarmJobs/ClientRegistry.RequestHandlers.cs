/*
 * Three message handlers that each check a message's prefix, return false when it is not theirs,
 * and otherwise consume it and return true, even when it is malformed or ignored. Settings sync
 * parses a target, key and Base64 value, picks destinations through privilege and authorization
 * checks, then applies the value locally or forwards it. Status queries answer the source
 * directly. Remote commands run locally or are forwarded, and each requester is recorded in
 * RequestersByTargetKey under a target-and-command key so that a later reply from the target
 * machine can be sent back to every recorded requester.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Alarmmonitor.Class;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using Localization;

namespace AlarmJobs
{
    internal partial class ClientRegistry
    {
        /// <summary>
        /// Übernimmt eine Einstellungsänderung lokal oder reicht sie an alle
        /// berechtigten Maschinen weiter.
        /// </summary>
        private static async Task<bool> HandleSettingsSyncAsync(string sender, string message)
        {
            // Only a message without this prefix returns false; any message carrying it counts as
            // handled from here on.
            if (!message.StartsWith(StringTable.SettingsSyncPrefix(), StringComparison.OrdinalIgnoreCase))
                return false;

            // The split is capped at three parts, so any further '|' stays in the value; for
            // example "A|k|x|y" gives target "A", key "k" and value "x|y".
            string[] parts = message.Substring(StringTable.SettingsSyncPrefix().Length).Split('|', 3, StringSplitOptions.None);
            // A message with fewer than three parts is dropped silently but still reported as
            // handled.
            if (parts.Length != 3)
                return true;

            string target = parts[0];
            string itemKey = parts[1];
            string encodedValue = parts[2];
            string machineId = GetMachineId(sender);

            List<string> destinations = new();
            // The broadcast target is matched case-sensitively, while the local server id below is
            // matched ignoring case.
            if (target == StringTable.AllTargetsId())
            {
                // In a broadcast, the local server is included only for a privileged sender, and
                // each known remote is checked on its own against the sender's authorization.
                if (IsPrivileged(machineId))
                    destinations.Add(StringTable.LocalServerId());
                foreach (string remoteMachine in RemotesByMachine.Keys)
                {
                    if (IsAuthorized(machineId, remoteMachine))
                        destinations.Add(remoteMachine);
                }
            }
            else if (string.Equals(target, StringTable.LocalServerId(), StringComparison.OrdinalIgnoreCase))
            {
                if (IsPrivileged(machineId))
                    destinations.Add(target);
            }
            else if (IsAuthorized(machineId, target))
            {
                // Any other target is added only when the sender is authorized for it; otherwise
                // the list stays empty, nothing is applied or sent, and the method still returns
                // true.
                destinations.Add(target);
            }

            foreach (string destination in destinations)
            {
                // A local destination decodes the Base64 text as UTF-8 and applies it. A bad
                // Base64 string or a failing apply is only logged, so the remaining destinations
                // are still handled.
                if (string.Equals(destination, StringTable.LocalServerId(), StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        string value = Encoding.UTF8.GetString(Convert.FromBase64String(encodedValue));
                        SettingsItemSync.Apply(itemKey, value);
                    }
                    catch (Exception ex)
                    {
                        Log.AddLine(string.Concat(StringTable.SettingsApplyFailedText(), ex.Message),
                            Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.SettingsLogCategory(), StringTable.LogSourceKey());
                    }
                    // Skips the network send, so the local server never receives its own change
                    // over the wire.
                    continue;
                }

                // Remote machines get the value still Base64-encoded, with the key and value
                // joined by a separator. Sends run one after another.
                bool sent = await SendToMachineAsync(destination,
                    string.Concat(StringTable.SettingsForwardPrefix(), itemKey, StringTable.GetCachedString159(), encodedValue));
                // A failed send is logged with the key and destination, and the loop goes on with
                // the other destinations.
                if (!sent)
                {
                    Log.AddLine($"{StringTable.SettingsForwardFailedStart()}{itemKey}{StringTable.SettingsForwardFailedMiddle()}{destination}{StringTable.SettingsForwardFailedEnd()}",
                        Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.SettingsLogCategory(), StringTable.LogSourceKey());
                }
            }
            return true;
        }

        /// <summary>
        /// Beantwortet Abfragen zu COM-Ports und Zustand, nimmt Sprachanforderungen
        /// zurück und reicht Netzwerkstatus weiter.
        /// </summary>
        private static async Task<bool> HandleStatusQueryAsync(string source, string message)
        {
            // Prefixes are tested in this order and the first match wins, so a prefix that begins
            // with another prefix must be checked before it.
            if (message.StartsWith(StringTable.ComSummaryRequestPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                // The summary goes out first, then one separate message for each listed port, all
                // to the requesting source.
                await TrySendToRemoteAsync(source, BuildComPortSummary());
                foreach (string portEntry in ListComPorts())
                    await TrySendToRemoteAsync(source, portEntry);
                return true;
            }

            if (message.StartsWith(StringTable.StateRequestPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                await TrySendToRemoteAsync(source, BuildStatePayload());
                return true;
            }

            if (message.StartsWith(StringTable.TextAt1149(), StringComparison.OrdinalIgnoreCase))
            {
                // The text after the prefix, trimmed, is the key of the speech request that is
                // removed.
                SpeechRequest.RemoveSpeakRequest(message.Substring(StringTable.TextAt1149().Length).Trim());
                return true;
            }

            // The only branch whose result is not fixed: whatever StatusNetwork.Process returns is
            // passed on.
            if (message.StartsWith(StringTable.StatusNetworkPrefix(), StringComparison.OrdinalIgnoreCase))
                return StatusNetwork.Process(message, source);

            return false;
        }

        /// <summary>
        /// Fernbefehle von Clients: lokal ausführen oder an die Zielmaschine
        /// weiterleiten; Rückmeldungen gehen an alle Anfragenden zurück.
        /// </summary>
        private static async Task<bool> HandleRemoteCommandAsync(string source, string message)
        {
            if (message.StartsWith(StringTable.RemoteCommandPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                // At most two parts: the target, then the command, which may itself contain '|'.
                string[] parts = message.Substring(StringTable.RemoteCommandPrefix().Length).Split('|', 2, StringSplitOptions.None);
                if (parts.Length != 2)
                    return true;

                string target = parts[0].Trim();
                // The command is normalized before the known-command check, so logs, replies and
                // request keys all use the normalized form.
                string command = RemoteSettingsSession.MonitorCommand.Normiere(parts[1].Trim());
                string machineId = GetMachineId(source);

                // An unknown command is logged and answered to the source with a failed status,
                // echoing the target and command.
                if (!RemoteSettingsSession.MonitorCommand.IstBekannt(command))
                {
                    Log.AddLine(string.Concat(StringTable.UnknownCommandLogStart(), command, StringTable.UnknownCommandLogEnd()),
                        Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.RemoteLogCategory(), StringTable.LogSourceKey());
                    await SendRequestAsync(source, target, command, StringTable.StatusFailed(), StringTable.UnknownCommandDetail());
                    return true;
                }

                // Used only in logs and UI entries, so a sender without a machine id still gets a
                // readable label.
                string senderLabel = machineId ?? StringTable.UnknownSenderLabel();

                // Commands for the local server need a privileged sender; others are refused with
                // a denied status.
                if (string.Equals(target, StringTable.LocalServerId(), StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsPrivileged(machineId))
                    {
                        Log.AddLine($"{StringTable.RemoteLogPrefix()}{command}{StringTable.DeniedBySenderText()}{senderLabel}{StringTable.DeniedLogEnd()}",
                            Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.RemoteLogCategory(), StringTable.LogSourceKey());
                        await SendRequestAsync(source, target, command, StringTable.StatusDenied(),
                            string.Concat(StringTable.DeniedDetailStart(), senderLabel, StringTable.DeniedDetailEnd()));
                        return true;
                    }

                    Log.AddLine($"{StringTable.RemoteLogPrefix()}{command}{StringTable.LocalExecutionText()}{senderLabel}{StringTable.LocalExecutionEnd()}",
                        Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.RemoteLogCategory(), StringTable.LogSourceKey());

                    // Commands with either direct prefix (case-sensitive) run at once, and their
                    // success and output go straight back to the source. They are never recorded
                    // as pending requests.
                    if (command.StartsWith(StringTable.DirectCommandPrefix(), StringComparison.Ordinal)
                        || command.StartsWith(StringTable.DirectCommandAltPrefix(), StringComparison.Ordinal))
                    {
                        bool succeeded = RemoteCommandRunner.Fuehre(command, senderLabel, out string commandOutput);
                        FormMonitor.AddMainListBoxStatic(string.Concat(RemoteSettingsSession.DescribeCommand(command), StringTable.ListBoxCommandSuffix()),
                            FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, senderLabel, false,
                            StringTable.GetCachedString20(), StringTable.ListBoxSourceTag(),
                            succeeded ? StringTable.ListBoxSuccessState() : StringTable.ListBoxFailureState(), StringTable.GetCachedString20());
                        await SendRequestAsync(source, target, command, succeeded ? StringTable.StatusOk() : StringTable.StatusFailed(), commandOutput);
                        return true;
                    }

                    // Other local commands register the requester, confirm the queued status and
                    // add a list entry before the 250 ms pause and the actual execution.
                    RecordRequest(RequestersByTargetKey, BuildRequestKey(target, command), ResolveLabel(source));
                    await SendRequestAsync(source, target, command, StringTable.StatusOk(), StringTable.QueuedDetail());
                    FormMonitor.AddMainListBoxStatic(string.Concat(RemoteSettingsSession.DescribeCommand(command), StringTable.ListBoxCommandSuffix()),
                        FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, senderLabel, false,
                        StringTable.GetCachedString20(), StringTable.ListBoxSourceTag(), StringTable.ListBoxQueuedState(), StringTable.GetCachedString20());
                    await Task.Delay(250);
                    ExecuteMonitorCommand(command);
                    return true;
                }

                // The remote is looked up here but used only after the authorization check passes.
                string remote = GetFirstRemote(target);
                // On denial the client roster is pushed again and the source gets a denied status
                // with the reason text.
                if (!AuthorizeWithReason(machineId, target, out string reason))
                {
                    Log.AddLine($"{StringTable.RemoteLogPrefix()}{command}{StringTable.TargetSeparator()}{target}{StringTable.FromSeparator()}{senderLabel}{StringTable.ReasonSeparator()}{reason}",
                        Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.RemoteLogCategory(), StringTable.LogSourceKey());
                    PushClientRoster();
                    await SendRequestAsync(source, target, command, StringTable.StatusDenied(), reason);
                    return true;
                }

                // A target with no known remote, or one that is not connected, is answered with an
                // offline status and is not recorded.
                if (remote == null || !IsRemoteConnected(remote))
                {
                    Log.AddLine($"{StringTable.RemoteLogPrefix()}{command}{StringTable.TargetOfflineText()}{target}{StringTable.TargetOfflineEnd()}",
                        Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.RemoteLogCategory(), StringTable.LogSourceKey());
                    PushClientRoster();
                    await SendRequestAsync(source, target, command, StringTable.StatusOffline(), StringTable.GetCachedString20());
                    return true;
                }

                Log.AddLine($"{StringTable.RemoteLogPrefix()}{command}{StringTable.FromSeparator()}{senderLabel}{StringTable.TargetSeparator()}{target}{StringTable.ForwardedLogEnd()}",
                    Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.RemoteLogCategory(), StringTable.LogSourceKey());
                // The requester is registered before the forwarded status and the actual send, so
                // a reply from the target can be routed back; if delivery fails, the entry is
                // removed below.
                RecordRequest(RequestersByTargetKey, BuildRequestKey(target, command), ResolveLabel(source));
                await SendRequestAsync(source, target, command, StringTable.StatusForwarded(), StringTable.GetCachedString20());

                // The list entry shows the remote's display name, or the raw target id when that
                // name is empty.
                string remoteName = GetDisplayName(remote);
                FormMonitor.AddMainListBoxStatic(
                    string.Concat(RemoteSettingsSession.DescribeCommand(command), StringTable.ListBoxTargetSeparator(),
                        remoteName.Length > 0 ? remoteName : target, StringTable.GetCachedString205()),
                    FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, senderLabel, false,
                    StringTable.GetCachedString20(), StringTable.ListBoxSourceTag(), StringTable.ListBoxForwardedState(), StringTable.GetCachedString20());

                // Stays at its initial value unless delivery returns false, which sets a fixed
                // failure text, or throws, which stores the exception message.
                string errorText = StringTable.GetCachedString20();
                try
                {
                    string senderName = GetDisplayName(source);
                    // The sender's display name is appended after a separator only when it is not
                    // empty.
                    bool delivered = await TrySendToRemoteAsync(remote,
                        string.Concat(StringTable.ForwardCommandPrefix(), command,
                            senderName.Length == 0 ? StringTable.GetCachedString20() : string.Concat(StringTable.GetCachedString159(), senderName)));
                    if (!delivered)
                        errorText = StringTable.ForwardFailedText();
                }
                catch (Exception ex)
                {
                    errorText = ex.Message;
                }

                if (errorText.Length > 0)
                {
                    Log.AddLine($"{StringTable.RemoteLogPrefix()}{command}{StringTable.TargetSeparator()}{target}{StringTable.ErrorSeparator()}{errorText}",
                        Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.RemoteLogCategory(), StringTable.LogSourceKey());
                    // Removes only this requester's registration for the key; other requesters
                    // waiting on the same target and command stay registered.
                    if (RequestersByTargetKey.TryGetValue(BuildRequestKey(target, command), out var timestampsByKey))
                        timestampsByKey.TryRemove(ResolveLabel(source), out _);
                    await SendRequestAsync(ResolveLabel(source), target, command, StringTable.StatusFailed(), errorText);
                }
                return true;
            }

            if (message.StartsWith(StringTable.RemoteReplyPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                // Reply layout is action|status|detail; the detail is optional and keeps any
                // further '|'.
                string[] tailParts = message.Substring(StringTable.RemoteReplyPrefix().Length).Split('|', 3, StringSplitOptions.None);
                if (tailParts.Length < 2)
                    return true;

                // The action is trimmed and upper-cased, and the lookup key uses the replying
                // machine's id, so only requesters recorded under that same pair receive the
                // reply.
                string actionKey = tailParts[0].Trim().ToUpperInvariant();
                // Accepted only when the trimmed status equals one fixed token exactly; any other
                // status counts as rejected.
                bool isAccepted = tailParts[1].Trim() == StringTable.GetCachedString310();
                string detailText = tailParts.Length > 2 ? tailParts[2].Trim() : StringTable.GetCachedString20();
                string hostKey = GetMachineId(source) ?? StringTable.GetCachedString20();
                string lookupKey = BuildRequestKey(hostKey, actionKey);
                // A reply that nobody is waiting for is dropped without logging.
                if (!HasRequesters(RequestersByTargetKey, lookupKey))
                    return true;

                // Requesters are removed on a rejection or on an accepted reply-broadcast command.
                // For any other accepted command the list is only copied, so those requesters stay
                // registered and also get later replies for the same key.
                List<string> requesters = !(isAccepted && actionKey != StringTable.ReplyBroadcastCommand())
                    ? TakeRequesters(RequestersByTargetKey, lookupKey)
                    : RequestersByTargetKey.TryGetValue(lookupKey, out var keyTimestamps)
                        ? keyTimestamps.Keys.ToList()
                        : new List<string>();

                Log.AddLine(string.Concat($"{StringTable.RemoteLogPrefix()}{actionKey}{StringTable.FromSeparator()}{hostKey}{StringTable.ReplyLogMiddle()}",
                        isAccepted ? StringTable.ReplyAcceptedText() : string.Concat(StringTable.ReplyRejectedPrefix(), detailText)),
                    Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.RemoteLogCategory(), StringTable.LogSourceKey());

                // Each requester gets the outcome with the replying machine's id as the target;
                // sends are awaited one by one.
                foreach (string requester in requesters)
                    await SendRequestAsync(requester, hostKey, actionKey, isAccepted ? StringTable.StatusOk() : StringTable.StatusFailed(), detailText);
                return true;
            }

            // Neither the command prefix nor the reply prefix matched, so the message is left for
            // other handling.
            return false;
        }
    }
}
