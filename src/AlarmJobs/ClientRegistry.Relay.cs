/*
 * Routes one text message from a connected endpoint by its leading prefix, relaying settings
 * requests, replies, denials, packages and results between remote clients and machines. Requests
 * and packages are served locally when their target equals the string from GetCachedString749 and
 * the sender is privileged; otherwise they are forwarded to the named machine after an
 * IsAuthorized check. Pending relays are tracked by target in LastSeenByRemote and
 * RequestersByTarget. The later reply, denial or result is then routed back to the requester's
 * label, or to RemoteSettingsSession when that label is the local marker from GetCachedString3489.
 * Prefixes are tested in order, and the first one that handles the message returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Alarmmonitor.Class;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.CallNet;

namespace AlarmJobs
{
    internal partial class ClientRegistry
    {
        /// <summary>
        /// Returns true when a prefix matched and the message was consumed, even if it was
        /// malformed or produced no reply; false means no prefix here claimed it.
        /// </summary>
        private static async Task<bool> RelayAsync(string Endpoint, string Message)
        {
            if (Message.StartsWith(Localization.StringTable.GetCachedString3674(), StringComparison.OrdinalIgnoreCase))
            {
                // Split with count 2 keeps any further '|' in the second part, so "A|B|C" gives
                // Target "A" and Token "B|C"; the target itself can never contain '|'.
                string[] CommandParts = Message.Substring(Localization.StringTable.GetCachedString3674().Length).Split(separator: '|', count: 2);
                if (CommandParts.Length == 2)
                {
                    string Target = CommandParts[0];
                    string Token = CommandParts[1];
                    // The sending endpoint's machine id feeds both the privilege check and the
                    // authorization check below.
                    string ProfileKey = GetMachineId(Endpoint);
                    // A token equal to the local marker asks this process itself for its settings
                    // instead of a machine.
                    if (string.Equals(Token, Localization.StringTable.GetCachedString749(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (!IsPrivileged(ProfileKey))
                        {
                            await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6186() + Target);
                        }
                        else
                        {
                            try
                            {
                                // Any failure while packing or encoding is caught below and
                                // answered as a denial, so the requester still receives a reply.
                                byte[] PackedBytes = RemoteSettingsBundle.Pack(Localization.StringTable.GetCachedString232());
                                string EncodedPayload = Convert.ToBase64String(PackedBytes);
                                // The reply joins the target and the Base64 bundle with the
                                // separator string, matching the Target|payload split that the
                                // reply branch performs.
                                await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString3557() + Target + Localization.StringTable.GetCachedString159() + EncodedPayload);
                            }
                            catch (Exception)
                            {
                                await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6186() + Target);
                            }
                        }
                    }
                    else if (!IsAuthorized(ProfileKey, Token))
                    {
                        await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6186() + Target);
                    }
                    else
                    {
                        // The pending entry is stored before forwarding so that a fast reply
                        // already finds it; a second request for the same target overwrites the
                        // first, and only the latest requester is answered.
                        LastSeenByRemote[Target] = (ResolveLabel(Endpoint), DateTime.UtcNow);
                        if (!await SendToMachineAsync(Token, Localization.StringTable.GetCachedString6187() + Target))
                        {
                            // Removing the entry after a failed send keeps a stale requester from
                            // catching a later reply for this target.
                            LastSeenByRemote.TryRemove(Target, out _);
                            await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6186() + Target);
                        }
                    }
                }
                return true;
            }
            if (Message.StartsWith(Localization.StringTable.GetCachedString3557(), StringComparison.OrdinalIgnoreCase))
            {
                string[] ReplyParts = Message.Substring(Localization.StringTable.GetCachedString3557().Length).Split(separator: '|', count: 2);
                // The entry is removed as it is consumed, so only the first reply for a target is
                // routed; malformed replies, or ones with no pending entry, are dropped but still
                // count as handled.
                if (!(ReplyParts.Length != 2 || !LastSeenByRemote.TryRemove(ReplyParts[0], out var RemovedEntry)))
                {
                    // The stored label decides the destination: the local marker goes to the
                    // settings session, and any other label is resolved back to a machine id that
                    // receives the original message unchanged.
                    if (RemovedEntry.Item1 == Localization.StringTable.GetCachedString3489()) RemoteSettingsSession.OnDataReceived(ReplyParts[0], ReplyParts[1]);
                    else await TrySendToRemoteAsync(ResolveMachineId(RemovedEntry.Item1), Message);
                }
                return true;
            }
            if (Message.StartsWith(Localization.StringTable.GetCachedString6186(), StringComparison.OrdinalIgnoreCase))
            {
                // Denials carry only the target name, trimmed so trailing whitespace or line
                // endings do not break the lookup.
                string Name = Message.Substring(Localization.StringTable.GetCachedString6186().Length).Trim();
                if (LastSeenByRemote.TryRemove(Name, out var DeniedEntry))
                {
                    // Routed like a reply: the local session is told of the denial, otherwise the
                    // message is forwarded to the requester.
                    if (DeniedEntry.Item1 == Localization.StringTable.GetCachedString3489()) RemoteSettingsSession.OnDenied(Name);
                    else await TrySendToRemoteAsync(ResolveMachineId(DeniedEntry.Item1), Message);
                }
                return true;
            }
            if (Message.StartsWith(Localization.StringTable.GetCachedString6188(), StringComparison.OrdinalIgnoreCase))
            {
                string[] PackageParts = Message.Substring(Localization.StringTable.GetCachedString6188().Length).Split(separator: '|', count: 2);
                if (PackageParts.Length == 2)
                {
                    string Sender = PackageParts[0];
                    string SenderKey = GetMachineId(Endpoint);
                    // A package addressed to the local marker is applied here; a sender lacking
                    // privilege gets no reply at all.
                    if (string.Equals(Sender, Localization.StringTable.GetCachedString749(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsPrivileged(SenderKey))
                        {
                            try
                            {
                                RemoteSettingsApplyResult ApplyResult = RemoteSettingsReload.ApplyIncomingPackage(PackageParts[1]);
                                // The apply result is serialized to JSON, then to UTF-8 bytes,
                                // then to Base64, so the reply stays one prefix-led text line.
                                string ResultPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(ApplyResult)));
                                await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6189() + ResultPayload);
                            }
                            catch (Exception ApplyError)
                            {
                                // A failed local apply is logged and answered with a failure
                                // result so the privileged client's wait ends.
                                Log.AddLine(Localization.StringTable.GetCachedString6190() + ApplyError.Message, Log.Mode.minimal, Localization.StringTable.TextAt955());
                                await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6189() + Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(RemoteSettingsReload.Fehlschlag(Localization.StringTable.GetCachedString6194())))));
                            }
                        }
                    }
                    else
                    {
                        // For forwarded packages the requester is recorded before sending and
                        // taken back off if the send fails, so the result branch never routes to a
                        // requester whose package was not delivered.
                        bool Matched = IsAuthorized(SenderKey, Sender);
                        bool Applied = false;
                        if (Matched)
                        {
                            RecordRequest(RequestersByTarget, Sender, ResolveLabel(Endpoint));
                            Applied = await SendToMachineAsync(Sender, Message);
                            if (!Applied) TakeRequesters(RequestersByTarget, Sender);
                        }
                        // Both failure cases end in a logged failure reply; the code from
                        // GetCachedString6194 marks an authorized but undeliverable package, and
                        // GetCachedString6193 an unauthorized one.
                        if (!Matched || !Applied)
                        {
                            Log.AddLine(Localization.StringTable.GetCachedString6192() + Sender + Localization.StringTable.GetCachedString3737() + (Matched ? Localization.StringTable.GetCachedString3741() : Localization.StringTable.GetCachedString3738()), Log.Mode.minimal, Localization.StringTable.TextAt955());
                            string ReplyCode = Matched ? Localization.StringTable.GetCachedString6194() : Localization.StringTable.GetCachedString6193();
                            string ReplyPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(RemoteSettingsReload.Fehlschlag(ReplyCode))));
                            await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6189() + ReplyPayload);
                        }
                    }
                }
                return true;
            }
            if (Message.StartsWith(Localization.StringTable.GetCachedString6189(), StringComparison.OrdinalIgnoreCase))
            {
                // Requesters are looked up by the machine id of the endpoint that sent the result,
                // or by the fallback from GetCachedString20 when that id is null.
                string Group = GetMachineId(Endpoint) ?? Localization.StringTable.GetCachedString20();
                // TakeRequesters hands over the waiting requesters, and copying them into a list
                // lets the local marker be added below.
                List<string> GroupMembers = TakeRequesters(RequestersByTarget, Group).ToList();
                if (GroupMembers.Count == 0)
                {
                    Log.AddLine(Localization.StringTable.GetCachedString3691() + Group + Localization.StringTable.GetCachedString6195(), Log.Mode.most, Localization.StringTable.TextAt955());
                    // With no recorded requester, a result still reaches the local session if it
                    // is waiting, even though no relayed entry exists for it.
                    if (RemoteSettingsSession.WartetAufErgebnis) GroupMembers.Add(Localization.StringTable.GetCachedString3489());
                }
                foreach (string Member in GroupMembers)
                {
                    if (Member == Localization.StringTable.GetCachedString3489())
                    {
                        // The local session gets the decoded JSON text; a bad Base64 payload is
                        // logged rather than stopping delivery to the remaining members.
                        try { RemoteSettingsSession.OnResult(Encoding.UTF8.GetString(Convert.FromBase64String(Message.Substring(Localization.StringTable.GetCachedString6189().Length).Trim()))); }
                        catch (Exception ResultError) { Log.AddLine(Localization.StringTable.GetCachedString6196() + ResultError.Message, Log.Mode.minimal, Localization.StringTable.TextAt955()); }
                    }
                    else await TrySendToRemoteAsync(ResolveMachineId(Member), Message);
                }
                return true;
            }
            if (Message.StartsWith(Localization.StringTable.GetCachedString6197(), StringComparison.OrdinalIgnoreCase))
            {
                // If the call network does not claim the message, control falls through to the
                // next prefix test instead of returning.
                if (CallNetwork.HandleClientMessage(Endpoint, Message)) return true;
            }
            if (Message.StartsWith(Localization.StringTable.GetCachedString3835(), StringComparison.OrdinalIgnoreCase))
            {
                string[] ResultParts = Message.Substring(Localization.StringTable.GetCachedString3835().Length).Split(separator: '|', count: 2);
                if (ResultParts.Length == 2)
                {
                    string Subject = ResultParts[0];
                    string SubjectKey = GetMachineId(Endpoint);
                    // Same local-or-forward split as the package branch, but here the payload is
                    // raw package bytes in Base64 rather than a package string.
                    if (string.Equals(Subject, Localization.StringTable.GetCachedString749(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsPrivileged(SubjectKey))
                        {
                            try
                            {
                                // Package bytes travel Base64-encoded; a bad encoding throws into
                                // the catch below and is logged and answered with a failure result.
                                RemoteSettingsApplyResult PackageResult = SettingsTemplatePackage.ApplyPackageBytes(Convert.FromBase64String(ResultParts[1]));
                                string PackageReply = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(PackageResult)));
                                await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6189() + PackageReply);
                            }
                            catch (Exception PackageError)
                            {
                                Log.AddLine(Localization.StringTable.GetCachedString6198() + PackageError.Message, Log.Mode.minimal, Localization.StringTable.TextAt955());
                                await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6189() + Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(RemoteSettingsReload.Fehlschlag(Localization.StringTable.GetCachedString6194())))));
                            }
                        }
                    }
                    else if (IsAuthorized(SubjectKey, Subject))
                    {
                        RecordRequest(RequestersByTarget, Subject, ResolveLabel(Endpoint));
                        // The forwarded message is re-prefixed with the string from
                        // GetCachedString3834 and carries only the payload, without the subject; a
                        // failed send takes the requester back off and answers with the
                        // undeliverable code.
                        if (!await SendToMachineAsync(Subject, Localization.StringTable.GetCachedString3834() + ResultParts[1]))
                        {
                            TakeRequesters(RequestersByTarget, Subject);
                            await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6189() + Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(RemoteSettingsReload.Fehlschlag(Localization.StringTable.GetCachedString6194())))));
                        }
                    }
                    else await TrySendToRemoteAsync(Endpoint, Localization.StringTable.GetCachedString6189() + Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(RemoteSettingsReload.Fehlschlag(Localization.StringTable.GetCachedString6193())))));
                }
                // Malformed messages with this prefix are still consumed.
                return true;
            }
            // Reached when no prefix matched, or when the call network declined its message.
            return false;
        }
    }
}
