/*
 * Routes text commands from remote clients, identified by a client key, to radio connections and
 * to shared per-client registry state. RouteCommandAsync tests the command against a series of
 * case-insensitive prefixes and, for a radio command, resolves a ComToMotorola either through
 * FindComForPort when the id is prefixed as remote or as the first matching entry in
 * FormMonitor.ComToMotorolaList. It then sends AT text or asks MotorolaHandler to start, end or
 * hang up a call. HandleConfigCommandAsync and HandleLicenseCommandAsync update dictionaries keyed
 * by client key or machine id, such as labels, permissions, roles and client info, and push roster
 * or peer updates. Each method returns true once a branch has handled the command, even if no
 * radio was found, and false if no branch handled it.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AlarmJobs
{
    internal partial class ClientRegistry
    {
        /// <summary>
        /// Branches are tried top to bottom, so the first prefix that matches decides which branch
        /// handles the command.
        /// </summary>
        private static async Task<bool> RouteCommandAsync(string clientKey, string command)
        {
            // This check only gates: it stops routing when the command has this prefix and the
            // client lacks the permission, replying with a denial. With the permission, the
            // command falls through to the checks below and is not consumed here.
            if (command.StartsWith(StringTable.eI(), StringComparison.OrdinalIgnoreCase) && !CheckPermission(clientKey, StringTable.Bhf()))
            {
                await TrySendToRemoteAsync(clientKey, StringTable.BhG());
                return true;
            }

            // The payload after the prefix holds seven pipe-separated fields: com id, request id,
            // number, flag, optional index, timeout in milliseconds and the Base64 UTF-8 text.
            if (command.StartsWith(StringTable.Bhg(), StringComparison.OrdinalIgnoreCase))
            {
                CmgsRequest comFilter = new CmgsRequest();
                if (!CheckPermission(clientKey, StringTable.BHc()))
                {
                    await TrySendToRemoteAsync(clientKey, StringTable.BHD());
                    return true;
                }

                // A split count of 7 keeps any further '|' inside the last field, so the Base64
                // text is not cut. With fewer than seven fields the branch ends without replying
                // to the client.
                string[] parts = command.Substring(StringTable.Bhg().Length).Split('|', 7, StringSplitOptions.None);
                if (parts.Length < 7)
                {
                    return true;
                }

                comFilter.ComId = parts[0];
                string requestId = parts[1];
                string number = parts[2];
                // The flag is true only when the field equals the cached string exactly, with an
                // ordinal, case-sensitive comparison.
                bool flag = parts[3] == StringTable.GetCachedString310();
                int? optionalIndex = null;
                // A blank or non-numeric index field leaves optionalIndex null instead of failing
                // the command.
                if (!string.IsNullOrWhiteSpace(parts[4]) && int.TryParse(parts[4], out int index))
                {
                    optionalIndex = index;
                }
                // An unparsable timeout falls back to 30000 ms. For example, "abc" gives 30 s and
                // "5000" gives 5 s.
                int timeoutMs = int.TryParse(parts[5], out int parsedTimeout) ? parsedTimeout : 30000;
                // Convert.FromBase64String throws FormatException on invalid Base64, so such a
                // command fails here before any radio is contacted or reply is sent.
                string text = Encoding.UTF8.GetString(Convert.FromBase64String(parts[6]));

                // Ids for which IsPrefixedRemote is true are looked up by port. All other ids take
                // the first local connection whose com id matches, or null if none matches.
                ComToMotorola motor = IsPrefixedRemote(comFilter.ComId)
                    ? FindComForPort(comFilter.ComId)
                    : FormMonitor.ComToMotorolaList.FirstOrDefault(comFilter.MatchesComId);

                List<string> lines;
                if (motor == null)
                {
                    // Without a radio, a single-line result is still built, so the client gets a
                    // reply tagged with its request id.
                    lines = new List<string> { StringTable.ey() };
                }
                else
                {
                    lines = await motor.SendCmgsAsync(number, text, flag, TimeSpan.FromMilliseconds(timeoutMs), optionalIndex);
                }

                // The result lines are joined and then Base64-encoded, so the whole reply travels
                // as one token after the request id and separator.
                string joined = string.Join(StringTable.GetCachedString95(), lines);
                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(joined));
                // With an empty client key the command still counts as handled, but no reply is
                // sent.
                if (!string.IsNullOrEmpty(clientKey))
                {
                    await TrySendToRemoteAsync(clientKey, StringTable.BhH() + requestId + StringTable.GetCachedString159() + encoded);
                }
                return true;
            }

            // The first 9 characters are cut off as the prefix, and the rest splits into at most
            // three fields: lookup id, request id and the Base64 UTF-8 AT command.
            if (command.StartsWith(StringTable.aIU(), StringComparison.OrdinalIgnoreCase))
            {
                AtPassthroughRequest lookup = new AtPassthroughRequest();
                string[] parts = command.Substring(9).Split('|', 3, StringSplitOptions.None);
                lookup.LookupId = parts[0];
                string requestId = parts[1];
                string atCommand = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));

                ComToMotorola motor = null;
                if (IsPrefixedRemote(lookup.LookupId))
                {
                    motor = FindComForPort(lookup.LookupId);
                }
                else
                {
                    motor = FormMonitor.ComToMotorolaList.FirstOrDefault(lookup.MatchesComId);
                }

                if (motor != null && atCommand != null)
                {
                    // Forget and ApplyRadioCommand both run before SendAtAsync, so they see the
                    // command before any radio response arrives.
                    RadioBroadcastFilter.Forget(lookup.LookupId);
                    ApplyRadioCommand(motor, atCommand);
                    // Commands with this prefix get a 30000 ms timeout and all others get 6000 ms.
                    bool isLong = atCommand.StartsWith(StringTable.Bhh(), StringComparison.OrdinalIgnoreCase);
                    // When no radio is found this branch sends no reply at all, unlike the branch
                    // above, which replies with a fallback line.
                    List<string> lines = await motor.SendAtAsync(atCommand, CallbackCache.Instance.IsVisibleId, isLong ? 30000 : 6000);
                    string joined = string.Join(StringTable.GetCachedString95(), lines);
                    string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(joined));
                    if (!string.IsNullOrEmpty(clientKey))
                    {
                        await TrySendToRemoteAsync(clientKey, StringTable.aIx() + requestId + StringTable.GetCachedString159() + encoded);
                    }
                }
                return true;
            }

            // After the first 15 characters, field 0 is the radio id and field 1 the channel
            // number. int.Parse throws FormatException on a non-numeric channel.
            if (command.StartsWith(StringTable.BhI(), StringComparison.OrdinalIgnoreCase))
            {
                ChannelRequest channel = new ChannelRequest();
                string[] parts = command.Substring(15).Split('|');
                channel.SearchId = parts[0];
                int channelNumber = int.Parse(parts[1]);

                ComToMotorola motor = null;
                if (IsPrefixedRemote(channel.SearchId))
                {
                    motor = FindComForPort(channel.SearchId);
                }
                else
                {
                    motor = FormMonitor.ComToMotorolaList.FirstOrDefault(channel.MatchesComId);
                }

                if (motor != null)
                {
                    // The response lines are discarded, and the client gets no reply from this
                    // branch.
                    await motor.SendAtAsync($"{StringTable.ahn()}{channelNumber}", CallbackCache.Instance.IsPlaceholderId, 4000);
                }
                return true;
            }

            // After the first 17 characters, field 0 is the target id and field 1 is appended
            // unchanged to a fixed AT prefix. The response is not sent back.
            if (command.StartsWith(StringTable.Bbm(), StringComparison.OrdinalIgnoreCase))
            {
                AtRequest request = new AtRequest();
                string[] parts = command.Substring(17).Split('|');
                request.TargetId = parts[0];
                string value = parts[1];

                ComToMotorola motor = null;
                if (IsPrefixedRemote(request.TargetId))
                {
                    motor = FindComForPort(request.TargetId);
                }
                else
                {
                    motor = FormMonitor.ComToMotorolaList.FirstOrDefault(request.MatchesComId);
                }

                if (motor != null)
                {
                    await motor.SendAtAsync(StringTable.Bhi() + value, CallbackCache.Instance.IsPlaceholder, 4000);
                }
                return true;
            }

            // After the first 16 characters, field 0 is the radio id and field 1 is raw text that
            // is turned into an AT command.
            if (command.StartsWith(StringTable.BhJ(), StringComparison.OrdinalIgnoreCase))
            {
                GroupSwitchRequest reference = new GroupSwitchRequest();
                string[] parts = command.Substring(16).Split('|');
                reference.ReferenceId = parts[0];
                string raw = parts[1];

                ComToMotorola motor = null;
                if (IsPrefixedRemote(reference.ReferenceId))
                {
                    motor = FindComForPort(reference.ReferenceId);
                }
                else
                {
                    motor = FormMonitor.ComToMotorolaList.FirstOrDefault(reference.MatchesComId);
                }

                if (motor != null)
                {
                    // The prefix is chosen by an ordinal, case-sensitive test on raw with leading
                    // whitespace ignored, yet raw is appended untrimmed. For example, " X" is
                    // tested as "X" but sent as " X".
                    string atCommand = raw.TrimStart().StartsWith(StringTable.Bhj(), StringComparison.Ordinal)
                        ? StringTable.GetCachedString305() + raw
                        : StringTable.GetCachedString298() + raw;
                    await motor.SendAtAsync(atCommand, CallbackCache.Instance.IsVisibleOrPinned, 6000);
                }
                return true;
            }

            // This branch and the next three take the whole remainder after a fixed character
            // count as the radio id, with no splitting. They resolve the radio the same way and
            // call a MotorolaHandler method only when a radio was found.
            if (command.StartsWith(StringTable.GetCachedString356(), StringComparison.OrdinalIgnoreCase))
            {
                ComIdMatcher matcher = new ComIdMatcher();
                matcher.Label = command.Substring(16);
                ComToMotorola motor = null;
                if (IsPrefixedRemote(matcher.Label))
                {
                    motor = FindComForPort(matcher.Label);
                }
                else
                {
                    motor = FormMonitor.ComToMotorolaList.FirstOrDefault(matcher.Matches);
                }
                if (motor != null)
                {
                    FormMonitor.MotorolaHandler.StartGroupCall(motor);
                }
                return true;
            }

            // The remainder after the first 14 characters is the radio id whose group call is
            // ended.
            if (command.StartsWith(StringTable.GetCachedString357(), StringComparison.OrdinalIgnoreCase))
            {
                EndCallRequest endCall = new EndCallRequest();
                endCall.ExpectedId = command.Substring(14);
                ComToMotorola motor = null;
                if (IsPrefixedRemote(endCall.ExpectedId))
                {
                    motor = FindComForPort(endCall.ExpectedId);
                }
                else
                {
                    motor = FormMonitor.ComToMotorolaList.FirstOrDefault(endCall.Matches);
                }
                if (motor != null)
                {
                    FormMonitor.MotorolaHandler.EndGroupCall(motor);
                }
                return true;
            }

            // The remainder after the first 15 characters is the radio id for which a held PTT is
            // recorded.
            if (command.StartsWith(StringTable.GetCachedString403(), StringComparison.OrdinalIgnoreCase))
            {
                PttHeldRequest pttRequest = new PttHeldRequest();
                pttRequest.RadioId = command.Substring(15);
                ComToMotorola motor = null;
                if (IsPrefixedRemote(pttRequest.RadioId))
                {
                    motor = FindComForPort(pttRequest.RadioId);
                }
                else
                {
                    motor = FormMonitor.ComToMotorolaList.FirstOrDefault(pttRequest.Matches);
                }
                if (motor != null)
                {
                    FormMonitor.MotorolaHandler.NotePttHeld(motor);
                }
                return true;
            }

            // The remainder after the first 15 characters is the radio id whose call is hung up.
            if (command.StartsWith(StringTable.BbM(), StringComparison.OrdinalIgnoreCase))
            {
                HangUpRequest hangUpRequest = new HangUpRequest();
                hangUpRequest.SerialId = command.Substring(15);
                ComToMotorola motor = null;
                if (IsPrefixedRemote(hangUpRequest.SerialId))
                {
                    motor = FindComForPort(hangUpRequest.SerialId);
                }
                else
                {
                    motor = FormMonitor.ComToMotorolaList.FirstOrDefault(hangUpRequest.Matches);
                }
                if (motor != null)
                {
                    FormMonitor.MotorolaHandler.HangUpCall(motor);
                }
                return true;
            }

            // Returns false when none of this method's prefixes matched.
            return false;
        }

        /// <summary>
        /// Nothing here awaits, so the task completes synchronously with the branch result.
        /// </summary>
        private static async Task<bool> HandleConfigCommandAsync(string clientKey, string command)
        {
            if (command.StartsWith(StringTable.aFt(), StringComparison.OrdinalIgnoreCase))
            {
                HandleIntercomMessage(clientKey, command);
                return true;
            }

            if (command.StartsWith(StringTable.afi(), StringComparison.OrdinalIgnoreCase))
            {
                // Stores the trimmed remainder for this client, replacing any earlier value.
                SipUsersByRemote[clientKey] = command.Substring(StringTable.afi().Length).Trim();
                return true;
            }

            if (command.StartsWith(StringTable.afJ(), StringComparison.OrdinalIgnoreCase))
            {
                PushIntercomPeers();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validates a license sent by a client and records its machine id and permissions, or
        /// replies with a rejection when a check fails.
        /// </summary>
        private static async Task<bool> HandleLicenseCommandAsync(string clientKey, string command)
        {
            if (command.StartsWith(StringTable.ahY(), StringComparison.OrdinalIgnoreCase))
            {
                LicenseInfo license = new LicenseInfo();
                string licenseText = command.Substring(StringTable.ahY().Length).Trim();
                // The out parameter writes the license's machine id straight into
                // license.ExpectedId, which the checks below read.
                if (NetworkLicenseHelper.TryValidate(licenseText, out string errorText, out string label, out license.ExpectedId, out DateTime expiresAt, out HashSet<string> clientPermissions, out HashSet<string> serverPermissions))
                {
                    // For an exempt id, the awaiting flag and label are cleared, the event is
                    // logged and a reply is sent. The method then returns before any machine id or
                    // permission is stored.
                    if (IsExempt(license.ExpectedId))
                    {
                        AwaitingPermissionPush[clientKey] = false;
                        LabelsByRemote[clientKey] = StringTable.GetCachedString20();
                        Log.AddLine(StringTable.ahB() + license.ExpectedId + StringTable.BhK(), Log.Mode.minimal, StringTable.TextAt955(), null, null, default(TimeSpan), null, StringTable.Bhk(), StringTable.BHL());
                        if (!string.IsNullOrEmpty(clientKey))
                        {
                            await TrySendToRemoteAsync(clientKey, StringTable.aha());
                        }
                        return true;
                    }

                    // The client-count check runs only when a maximum is set and the license
                    // carries a machine id.
                    if (License.MaxClients is int maxClients && !string.IsNullOrWhiteSpace(license.ExpectedId))
                    {
                        // Counts distinct non-blank machine ids, case-insensitively, that
                        // license.MatchesId accepts across all registered remotes. For example,
                        // values "M1", "m1" and "M2" that all pass the filter count as 2, which
                        // blocks a new client when maxClients is 2.
                        int activeClients = MachineIdByRemote.Values
                            .Where(CallbackCache.Instance.IsNotBlank)
                            .Where(license.MatchesId)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Count();
                        if (activeClients >= maxClients)
                        {
                            AwaitingPermissionPush[clientKey] = false;
                            LabelsByRemote[clientKey] = StringTable.GetCachedString20();
                            Log.AddLine($"{StringTable.BhL()}{license.ExpectedId}{StringTable.Bhl()}{maxClients}{StringTable.GetCachedString94()}{StringTable.BhM()}{activeClients}{StringTable.Bhm()}", Log.Mode.minimal, StringTable.TextAt955(), null, null, default(TimeSpan), null, StringTable.Bhk(), StringTable.BHL());
                            if (!string.IsNullOrEmpty(clientKey))
                            {
                                await TrySendToRemoteAsync(clientKey, $"{StringTable.BhN()}{maxClients}{StringTable.Bhn()}" + StringTable.BhO());
                            }
                            return true;
                        }
                    }

                    // On success the client is marked as awaiting a permission push, and the label
                    // returned by validation replaces any earlier one.
                    AwaitingPermissionPush[clientKey] = true;
                    LabelsByRemote[clientKey] = label;
                    // Only a non-blank machine id is mapped to this client and added to the
                    // machine's remote list.
                    if (!string.IsNullOrWhiteSpace(license.ExpectedId))
                    {
                        MachineIdByRemote[clientKey] = license.ExpectedId;
                        AddRemoteToMachine(license.ExpectedId, clientKey);
                    }
                    // Licenses without a machine id store their permission and role sets under the
                    // fallback key, so all such clients share one entry.
                    PermissionsByMachine[license.ExpectedId ?? StringTable.GetCachedString20()] = clientPermissions;
                    RolesByMachine[license.ExpectedId ?? StringTable.GetCachedString20()] = serverPermissions;
                    if (!string.IsNullOrEmpty(clientKey))
                    {
                        // The client receives its expanded permission set before the roster is
                        // pushed to everyone.
                        await TrySendToRemoteAsync(clientKey, StringTable.ahL() + ClientPermissionSet.Expand(clientPermissions));
                    }
                    PushClientRoster();
                }
                else
                {
                    // On validation failure the client is cleared and sent the validator's error
                    // text.
                    AwaitingPermissionPush[clientKey] = false;
                    LabelsByRemote[clientKey] = StringTable.GetCachedString20();
                    if (!string.IsNullOrEmpty(clientKey))
                    {
                        await TrySendToRemoteAsync(clientKey, StringTable.Bho() + errorText);
                    }
                }
                return true;
            }

            // Stores a client's settings line as its label and splits it into fields.
            if (command.StartsWith(StringTable.ahU(), StringComparison.OrdinalIgnoreCase))
            {
                string rawSettings = command.Substring(StringTable.ahU().Length);
                LabelsByRemote[clientKey] = rawSettings;
                string[] settingParts = rawSettings.Split('|');
                // The first three fields fill the client info tuple, and any missing field falls
                // back to the cached string.
                ClientInfoByRemote[clientKey] = (
                    settingParts.Length != 0 ? settingParts[0] : StringTable.GetCachedString20(),
                    settingParts.Length > 1 ? settingParts[1] : StringTable.GetCachedString20(),
                    settingParts.Length > 2 ? settingParts[2] : StringTable.GetCachedString20());
                // An unparsable or missing fourth field leaves any earlier count for this client
                // unchanged.
                if (settingParts.Length > 3 && int.TryParse(settingParts[3], out int minutes))
                {
                    // Values are clamped to 0 through 1440. For example, 2000 becomes 1440 and -5
                    // becomes 0.
                    messageCounts[clientKey] = Math.Clamp(minutes, 0, 1440);
                }
                // Intercom is enabled only when a fifth field exists and, once trimmed, equals the
                // cached string exactly. Otherwise it is set to false.
                IntercomEnabledByRemote[clientKey] = settingParts.Length > 4 && settingParts[4].Trim() == StringTable.GetCachedString310();
                // A client without a known machine id notifies under the fallback key.
                NotifyRequesters(GetMachineId(clientKey) ?? StringTable.GetCachedString20());
                PushClientRoster();
                PushIntercomPeers();
                // The com port summary is sent last, after the roster and intercom peers have been
                // pushed.
                await TrySendToRemoteAsync(clientKey, BuildComPortSummary());
                return true;
            }

            return false;
        }
    }
}
