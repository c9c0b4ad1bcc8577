using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Fuenfton;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Telephony;
using Alarmmonitor.Form;
using Localization;

namespace AlarmJobs
{
    /// <summary>
    /// The shared core of the monitor server that the other parts use: the server itself, sending,
    /// the machine and permission lookups of the access rules, requester tracking and the lists
    /// pushed to the clients.
    /// Access rules: column 4 of the rules file lists the client permissions of a machine ("*" = all),
    /// column 5 the machine ids it may manage ("*" = all, ClientRoster.ServerMachineId = this server).
    /// </summary>
    internal partial class ClientRegistry
    {
        public static ResilientTcpServer? Server { get; private set; }

        private const string AllMarker = "*";

        /// <summary>False when there is no server or the remote is not connected.</summary>
        internal static async Task<bool> TrySendToRemoteAsync(string remote, string message)
        {
            ResilientTcpServer? server = Server;
            if (server == null || string.IsNullOrEmpty(remote)) return false;
            return await server.SendToAsync(remote, message);
        }

        /// <summary>Sends to one connected remote; the flag for realtime audio needs no queue on the server.</summary>
        public static void SendToEndpoint(string endpoint, string line, bool realtime) => _ = TrySendToRemoteAsync(endpoint, line);

        private static void BroadcastExcept(string clientKey, string message)
        {
            ResilientTcpServer? server = Server;
            if (server == null) return;
            foreach (string remote in server.ConnectedRemotes.ToList())
                if (!string.Equals(remote, clientKey, StringComparison.OrdinalIgnoreCase)) _ = server.SendToAsync(remote, message);
        }

        // ---------- machines and remotes ----------

        private static string? GetMachineId(string remote) => remote != null && MachineIdByRemote.TryGetValue(remote, out string? id) ? id : null;

        private static void AddRemoteToMachine(string machineId, string remote) =>
            RemotesByMachine.GetOrAdd(machineId, CallbackCache.NewSubscriptionSetFactory ??= CallbackCache.Instance.NewSubscriptionSet)[remote] = 0;

        private static bool IsRemoteConnected(string remote) =>
            remote != null && Server?.ConnectedRemotes.Contains(remote, StringComparer.OrdinalIgnoreCase) == true;

        /// <summary>The connected remotes of a machine id, or the group itself when it is a connected remote.</summary>
        private static List<string> GetOnlineRemotes(string group)
        {
            List<string> remotes = new List<string>();
            if (string.IsNullOrWhiteSpace(group)) return remotes;
            if (RemotesByMachine.TryGetValue(group, out ConcurrentDictionary<string, byte>? set)) remotes.AddRange(set.Keys.Where(IsRemoteConnected));
            else if (IsRemoteConnected(group)) remotes.Add(group);
            return remotes;
        }

        private static string? GetFirstRemote(string target) => GetOnlineRemotes(target).FirstOrDefault();

        public static bool IsMachineOnline(string machineId) => GetOnlineRemotes(machineId).Count > 0;

        /// <summary>A requester is kept under its machine id, so a reply still finds it after a reconnect.</summary>
        private static string ResolveLabel(string remote) => GetMachineId(remote) ?? remote;

        private static string ResolveMachineId(string label) => GetFirstRemote(label) ?? label;

        private static string GetDisplayName(string remote)
        {
            if (remote != null && ClientInfoByRemote.TryGetValue(remote, out (string, string, string) info) && !string.IsNullOrWhiteSpace(info.Item1)) return info.Item1;
            return remote != null && LabelsByRemote.TryGetValue(remote, out string? label) ? label : string.Empty;
        }

        public static List<(string MachineId, string Label)> GetRemoteMachinePairs() =>
            MachineIdByRemote.Select(CallbackCache.BuildCustomerPairSelector ??= CallbackCache.Instance.BuildCustomerPair)
                .Where(CallbackCache.HasCustomerNameFilter ??= CallbackCache.Instance.HasCustomerName)
                .DistinctBy(pair => pair.Item1, StringComparer.OrdinalIgnoreCase)
                .ToList();

        // ---------- access rules ----------

        private static bool IsExempt(string machineId) => machineId != null && ExemptMachineIds.Contains(machineId);

        private static bool IsAuthorized(string? machineId, string target) =>
            !string.IsNullOrWhiteSpace(machineId) && target != null
            && RolesByMachine.TryGetValue(machineId, out HashSet<string>? roles)
            && (roles.Contains(AllMarker) || roles.Contains(target));

        private static bool IsPrivileged(string? machineId) => IsAuthorized(machineId, ClientRoster.ServerMachineId);

        private static bool AuthorizeWithReason(string? machineId, string target, out string reason)
        {
            reason = string.IsNullOrWhiteSpace(machineId) ? "Absender ohne Lizenz"
                : IsAuthorized(machineId, target) ? string.Empty
                : "keine Berechtigung für " + target;
            return reason.Length == 0;
        }

        public static bool CheckPermission(string remote, string permission)
        {
            string? machineId = GetMachineId(remote);
            return machineId != null && PermissionsByMachine.TryGetValue(machineId, out HashSet<string>? permissions)
                && (permissions.Contains(AllMarker) || permissions.Contains(permission));
        }

        /// <summary>The permission and manage sets the rules file holds for a machine (copies, empty when unknown).</summary>
        internal static (HashSet<string> Permissions, HashSet<string> Roles) RulesFor(string machineId) =>
            (new HashSet<string>(machineId != null && PermissionsByMachine.TryGetValue(machineId, out HashSet<string>? p) ? p : Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase),
             new HashSet<string>(machineId != null && RolesByMachine.TryGetValue(machineId, out HashSet<string>? r) ? r : Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase));

        // ---------- requesters ----------

        private static string BuildRequestKey(string target, string command) => target + StringTable.GetCachedString159() + command;

        private static void RecordRequest(ConcurrentDictionary<string, ConcurrentDictionary<string, DateTime>> map, string key, string requester) =>
            map.GetOrAdd(key, CallbackCache.NewTimestampMapFactory ??= CallbackCache.Instance.NewTimestampMap)[requester] = DateTime.UtcNow;

        /// <summary>Removes the key and returns the requesters recorded within the retention period.</summary>
        private static List<string> TakeRequesters(ConcurrentDictionary<string, ConcurrentDictionary<string, DateTime>> map, string key) =>
            map.TryRemove(key, out ConcurrentDictionary<string, DateTime>? requesters)
                ? requesters.Where(entry => DateTime.UtcNow - entry.Value < RetentionPeriod).Select(entry => entry.Key).ToList()
                : new List<string>();

        private static bool HasRequesters(ConcurrentDictionary<string, ConcurrentDictionary<string, DateTime>> map, string key) =>
            map.TryGetValue(key, out ConcurrentDictionary<string, DateTime>? requesters) && requesters.Values.Any(at => DateTime.UtcNow - at < RetentionPeriod);

        /// <summary>A machine that reports in again: commands still waiting for it are reported back to their requesters.</summary>
        private static void NotifyRequesters(string machineId)
        {
            if (string.IsNullOrWhiteSpace(machineId)) return;
            string prefix = BuildRequestKey(machineId, string.Empty);
            foreach (string key in RequestersByTargetKey.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                foreach (string requester in TakeRequesters(RequestersByTargetKey, key))
                    _ = SendRequestAsync(requester, machineId, key.Substring(prefix.Length), RemoteSettingsSession.CommandState.Back, string.Empty);
        }

        /// <summary>The local settings session waits for the data of this request.</summary>
        public static void MarkSeen(string requestId) => LastSeenByRemote[requestId] = (StringTable.GetCachedString3489(), DateTime.UtcNow);

        /// <summary>The local settings session waits for the apply result of this machine.</summary>
        public static void RecordPendingRequest(string machineId) => RecordRequest(RequestersByTarget, machineId, StringTable.GetCachedString3489());

        /// <summary>The local command status waits for the replies of this machine to the command.</summary>
        public static void MarkRequested(string machineId, string command) => RecordRequest(RequestersByTargetKey, BuildRequestKey(machineId, command), StringTable.ahc());

        /// <summary>Runs a queued monitor command on the server itself.</summary>
        private static void ExecuteMonitorCommand(string command)
        {
            switch (RemoteSettingsSession.MonitorCommand.Verb(command))
            {
                case RemoteSettingsSession.MonitorCommand.Shutdown:
                    CommandState state = new CommandState { Form = FormMonitor.GetThis() };
                    if (state.Form != null) System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(state.CloseForm));
                    break;
                case RemoteSettingsSession.MonitorCommand.Restart:
                    AppRestart.Restart(RemoteSettingsSession.DescribeCommand(command));
                    break;
                case RemoteSettingsSession.MonitorCommand.Update:
                    if (UpdateHelper.UpdaterAvailable()) UpdateHelper.StartUpdaterAndExit();
                    break;
                default:
                    RemoteCommandRunner.Fuehre(command, string.Empty, out _);
                    break;
            }
        }

        // ---------- lists pushed to the clients ----------

        /// <summary>Each licensed client gets the other machines; those it may manage are marked.</summary>
        internal static void PushClientRoster()
        {
            if (Server == null) return;
            List<ClientRoster.Entry> entries = MachineIdByRemote
                .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
                .Where(CallbackCache.HasMachineIdFilter ??= CallbackCache.Instance.HasMachineId)
                .Select(CallbackCache.BuildRosterEntrySelector ??= CallbackCache.Instance.BuildRosterEntry)
                .ToList();
            // The server keeps the roster of its licensed clients too: the clients window follows it, the status report counts it.
            ClientRoster.ApplyFromServer(JsonSerializer.Serialize(entries));
            Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            entries.Add(new ClientRoster.Entry { MachineId = ClientRoster.ServerMachineId, CustomerName = NetworkLicenseHelper.GetCustomerName(), Host = Environment.MachineName, Version = version?.ToString(3) ?? string.Empty });
            foreach (KeyValuePair<string, string> client in MachineIdByRemote)
            {
                MachineIdMatcher matcher = new MachineIdMatcher { TargetMachineId = client.Value };
                List<ClientRoster.Entry> own = entries.Where(matcher.IsOtherMachine)
                    .Select(entry => matcher.IsSameMachine(entry) ? (CallbackCache.CloneWithManageSelector ??= CallbackCache.Instance.CloneWithManage)(entry) : entry)
                    .ToList();
                _ = TrySendToRemoteAsync(client.Key, StringTable.ContactRosterPrefix() + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(own))));
            }
        }

        /// <summary>After the rules were read again, every licensed client gets its permissions anew.</summary>
        private static void PushPermissionSets()
        {
            foreach (KeyValuePair<string, string> client in MachineIdByRemote)
                if (!IsExempt(client.Value))
                    _ = TrySendToRemoteAsync(client.Key, StringTable.ahL() + ClientPermissionSet.Expand(RulesFor(client.Value).Permissions));
        }

        /// <summary>Every intercom client learns its own endpoint and the reachable peers; the server takes the list too.</summary>
        public static void PushIntercomPeers()
        {
            if (Server == null) return;
            List<IntercomPeer> peers = new List<IntercomPeer>();
            if (Intercom.IsEnabledHere)
                peers.Add(new IntercomPeer { Endpoint = StringTable.GetCachedString749(), Name = NetworkLicenseHelper.GetCustomerName(), Host = Environment.MachineName, SipUser = Settings.SipUser ?? string.Empty });
            List<string> enabled = IntercomEnabledByRemote.Where(pair => pair.Value && IsRemoteConnected(pair.Key)).Select(pair => pair.Key).ToList();
            foreach (string remote in enabled)
            {
                ClientInfoByRemote.TryGetValue(remote, out (string, string, string) info);
                peers.Add(new IntercomPeer { Endpoint = remote, Name = GetDisplayName(remote), Host = info.Item2 ?? string.Empty, SipUser = SipUsersByRemote.TryGetValue(remote, out string? sip) ? sip : string.Empty });
            }
            string json = JsonSerializer.Serialize(peers);
            string payload = StringTable.IntercomPeersPrefix() + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            foreach (string remote in enabled)
                _ = TrySendToRemoteAsync(remote, StringTable.IntercomSelfPrefix() + remote + "\n" + payload);
            if (Intercom.IsEnabledHere)
            {
                Intercom.ApplySelf(StringTable.GetCachedString749());
                Intercom.ApplyPeers(json);
            }
        }

        /// <summary>"TO" line of a client: to the server's own intercom or on to the addressed client.</summary>
        private static void HandleIntercomMessage(string clientKey, string command)
        {
            string[] parts = command.Substring(StringTable.aFt().Length).Split('|', 3);
            if (parts.Length < 2) return;
            string target = parts[0].Trim(), verb = parts[1].Trim(), payload = parts.Length > 2 ? parts[2] : string.Empty;
            if (string.Equals(target, StringTable.GetCachedString749(), StringComparison.OrdinalIgnoreCase))
                Intercom.Handle(clientKey, verb, payload);
            else
                SendToEndpoint(target, StringTable.GetCachedString3262() + clientKey + StringTable.GetCachedString159() + verb + StringTable.GetCachedString159() + payload, verb == StringTable.GetCachedString3259());
        }

        // ---------- radios and state ----------

        private static bool IsPrefixedRemote(string id) => id != null && id.StartsWith(StringTable.ServerClientKeyPrefix(), StringComparison.OrdinalIgnoreCase);

        private static ComToMotorola? FindComForPort(string id) =>
            FormMonitor.ComToMotorolaList.FirstOrDefault(radio => string.Equals(ClientKeyOf(radio), id, StringComparison.OrdinalIgnoreCase));

        /// <summary>The names of the server's radios in the order of their keys.</summary>
        private static string BuildComPortSummary() =>
            StringTable.RadioNamesPrefix() + string.Join(StringTable.GetCachedString159(),
                FormMonitor.ComToMotorolaList.Select(radio => string.IsNullOrWhiteSpace(radio.DisplayName) ? radio.Id : radio.DisplayName));

        /// <summary>One connection state line per radio.</summary>
        private static List<string> ListComPorts() =>
            FormMonitor.ComToMotorolaList.Select(radio => StringTable.ahH() + ClientKeyOf(radio) + StringTable.GetCachedString159() + (radio.IsOpen ? StringTable.GetCachedString310() : StringTable.GetCachedString14())).ToList();

        /// <summary>The Fünfton list the clients take over.</summary>
        private static string BuildStatePayload() =>
            StringTable.FuenftonPrefix() + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(FuenftonStore.Eintraege)));

        public static void BroadcastState() => FormMonitor.TryBroadcast(BuildStatePayload());

        public static void BroadcastComSummary() => FormMonitor.TryBroadcast(BuildComPortSummary());
    }
}
