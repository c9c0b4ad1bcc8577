/*
 * Keeps the server-side registry of connected TCP clients and attached serial radios. StartServer
 * creates the TCP server and hooks its connect, disconnect, count and message events through
 * delegates cached in CallbackCache. It then loads per-machine permissions and roles from a
 * semicolon-separated rules file with LoadRules, starts listening, and attaches every radio
 * already known. Connection state lives in static dictionaries keyed by remote string, host part
 * or machine id. OnClientConnected fills part of that state, and OnClientDisconnected removes a
 * remote's entries and pushes an updated roster. Small parsers split pipe-delimited messages, and
 * nested classes supply predicates and projections for LINQ queries over the state.
 */
namespace AlarmJobs
{
    internal partial class ClientRegistry
    {
        /// <summary>
        /// Rebuilds the permission and role sets for each machine listed in the rules file, then
        /// pushes the client roster and the permission sets. If the file is absent, the method
        /// returns before pushing anything. Machines that are not in the file keep whatever entries
        /// they already had, because the dictionaries are never cleared. Any exception is logged
        /// with its message only, and rows applied before the failure stay in effect.
        /// </summary>
        public static void LoadRules()
        {
            string path;
            string[] columns;
            string machineId;
            bool exempt = default;
            try
            {
                path = System.IO.Path.Combine(Localization.StringTable.GetCachedString232(), Localization.StringTable.TextAt948());
                if (!System.IO.File.Exists(path)) return;
                // Skip(1) drops the first line of the file as a header. ReadLines streams the
                // file, so it stays open until the loop ends or throws.
                foreach (string line in System.Linq.Enumerable.Skip<string>(System.IO.File.ReadLines(path), 1))
                {
                    columns = line.Split(';', System.StringSplitOptions.None);
                    // A row needs at least four columns and a non-blank machine id in column 1, or
                    // it is ignored. Columns 0, 2 and 3 are not read here.
                    if (columns.Length < 4 || string.IsNullOrWhiteSpace(columns[1]))
                    {
                        continue;
                    }
                    machineId = columns[1];
                    // The non-short-circuit & still reads exempt after the left side. A row whose
                    // column 6 parses as true adds the machine to ExemptMachineIds, and one that
                    // parses as false removes it.
                    if ((columns.Length > 6 && bool.TryParse(columns[6], out exempt)) & exempt)
                        ExemptMachineIds.Add(machineId);
                    else
                        ExemptMachineIds.Remove(machineId);
                    // Fresh sets are built for every accepted row, so a later row for the same
                    // machine id replaces the earlier row's permissions and roles instead of
                    // merging with them.
                    System.Collections.Generic.HashSet<string> permissions = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    System.Collections.Generic.HashSet<string> roles;
                    if (columns.Length > 4 && !string.IsNullOrWhiteSpace(columns[4]))
                    {
                        // Column 4 is a comma list. Entries are trimmed and empty ones dropped, so
                        // "read, ,write" gives {read, write}, and the sets ignore case on lookup.
                        foreach (string permission in columns[4].Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)) permissions.Add(permission);
                    }
                    roles = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    if (columns.Length > 5 && !string.IsNullOrWhiteSpace(columns[5]))
                    {
                        foreach (string role in columns[5].Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)) roles.Add(role);
                    }

                    // Example row "x;PC-7;a;b;read,write;admin;true" stores {read, write} and
                    // {admin} under PC-7 and marks PC-7 exempt.
                    PermissionsByMachine[machineId] = permissions;
                    RolesByMachine[machineId] = roles;
                }

                // Both pushes run only after the whole file has been read, so clients see a single
                // consistent update rather than one per row.
                PushClientRoster();
                PushPermissionSets();
            }
            catch (System.Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine(Localization.StringTable.RulesLoadFailedText() + ex.Message, Alarmmonitor.Class.Log.Mode.minimal, Localization.StringTable.TextAt955(), null, null, default(System.TimeSpan), null, Localization.StringTable.LoadRulesTag(), Localization.StringTable.ClientRegistryTag());
            }
        }
        /// <summary>
        /// Builds and starts the TCP server on the configured port. Any failure before StartAsync
        /// returns is logged in full with the exception.
        /// </summary>
        public static void StartServer()
        {
            try
            {
                Server = new Alarmmonitor.Class.TCP.ResilientTcpServer(Alarmmonitor.Class.Settings.Port);
                // Each ??= stores the delegate the first time and reuses that same instance on
                // later calls.
                Server.ClientConnected += (CallbackCache.ClientConnectedHandler ??= CallbackCache.Instance.ForwardClientConnected);
                Server.ClientDisconnected += (CallbackCache.ClientDisconnectedHandler ??= CallbackCache.Instance.ForwardClientDisconnected);
                Server.ClientCountChanged += (CallbackCache.ClientCountChangedHandler ??= CallbackCache.Instance.UpdateClientCount);
                Server.MessageReceived += (CallbackCache.MessageReceivedHandler ??= CallbackCache.Instance.ForwardMessageAsync);
                // Rules are loaded before StartAsync, so permission and role data is in place
                // before any client message is handled.
                LoadRules();
                // The task returned by StartAsync is not awaited. This method therefore carries on
                // while the server starts, and only exceptions thrown synchronously reach the
                // catch below.
                Server.StartAsync(default(System.Threading.CancellationToken));

                Alarmmonitor.Form.FormMonitor.FrmClients?.BindToServer(Server);
                // ToList takes a snapshot of the radio list, so changes made to it during the loop
                // cannot break the enumeration. AttachCom skips radios that are already attached.
                PagerDispatcher.Start();

                // attach every radio that was added before the server existed
                foreach (Alarmmonitor.Class.SerialCom.ComToMotorola radio in System.Linq.Enumerable.ToList(Alarmmonitor.Form.FormMonitor.ComToMotorolaList))
                    AttachCom(radio);
            }
            catch (System.Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine(Localization.StringTable.ServerStartFailedText() + ex, Alarmmonitor.Class.Log.Mode.most, Localization.StringTable.TextAt955(), null, null, default(System.TimeSpan), null, Localization.StringTable.StartServerTag(), Localization.StringTable.ClientRegistryTag());
            }
        }

        /// <summary>
        /// Keyed by full remote string. These entries are removed when that remote disconnects.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> AwaitingPermissionPush = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> LabelsByRemote = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        /// <summary>
        /// Maps the host part of a remote (the text before the first ':') to the full remote
        /// string. It uses the default comparer, so keys are compared case-sensitively.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> clientIds = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (System.DateTime, int)> connectInfo = new System.Collections.Concurrent.ConcurrentDictionary<string, (System.DateTime, int)>();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime> connectedAt = new System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> MachineIdByRemote = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the set of remotes for each machine id; the byte values are unused, so the inner
        /// dictionary acts as a concurrent set. A machine's entry is removed once its last remote
        /// disconnects.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, byte>> RemotesByMachine = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, byte>>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.HashSet<string>> PermissionsByMachine = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.HashSet<string>> RolesByMachine = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The tuple holds customer name, host and version, in that order, as read by
        /// BuildRosterEntry and ResolveHost.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string, string, string)> ClientInfoByRemote = new System.Collections.Concurrent.ConcurrentDictionary<string, (string, string, string)>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> IntercomEnabledByRemote = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> SipUsersByRemote = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string, System.DateTime)> LastSeenByRemote = new System.Collections.Concurrent.ConcurrentDictionary<string, (string, System.DateTime)>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>> RequestersByTarget = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> messageCounts = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
        private static System.DateTime lastRefreshed = System.DateTime.MinValue;
        /// <summary>
        /// Unlike the fields around it, this is a plain Dictionary.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.DateTime> RecentLogTimes = new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.HashSet<string> ExemptMachineIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>> RequestersByTargetKey = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Thirty-minute span.
        /// </summary>
        private static readonly System.TimeSpan RetentionPeriod = System.TimeSpan.FromMinutes(30);
        /// <summary>
        /// Also serves as the lock object for its own updates in AttachCom.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Alarmmonitor.Class.SerialCom.ComToMotorola> attachedComs = new System.Collections.Generic.HashSet<Alarmmonitor.Class.SerialCom.ComToMotorola>();
        /// <summary>
        /// Allows one connection per host. If the host part is already registered under a different
        /// remote, that older connection is logged and disconnected before the new remote is
        /// recorded.
        /// </summary>
        private static void OnClientConnected(object sender, string remote)
        {
            IncomingMessage session = new IncomingMessage();
            session.RecipientId = remote;
            string machineKey = session.RecipientId.Split(':', System.StringSplitOptions.None)[0];
            string previous;
            if (clientIds.TryGetValue(machineKey, out previous))
            {
                if (previous != session.RecipientId)
                {
                    Alarmmonitor.Class.Log.AddLine(Localization.StringTable.DuplicateClientTextStart() + machineKey + Localization.StringTable.DuplicateClientTextEnd(), Alarmmonitor.Class.Log.Mode.all, Localization.StringTable.TextAt955(), null, null, default(System.TimeSpan), null, Localization.StringTable.ClientConnectedTag(), Localization.StringTable.ClientRegistryTag());
                    Server?.DisconnectClient(previous);
                }
            }
            clientIds[machineKey] = session.RecipientId;
            Alarmmonitor.Class.Log.AddLine(Localization.StringTable.ClientConnectedText() + session.RecipientId, Alarmmonitor.Class.Log.Mode.all, Localization.StringTable.TextAt955(), null, null, default(System.TimeSpan), null, Localization.StringTable.ClientConnectedTag(), Localization.StringTable.ClientRegistryTag());
            // Tells listeners that the client roster changed before the connection time and
            // background tasks are set up.
            Alarmmonitor.Form.FormMonitor.TryBroadcast(Localization.StringTable.ClientRosterChangedMessage());
            connectedAt[session.RecipientId] = System.DateTime.UtcNow;
            // Keep-alive and resync run as fire-and-forget tasks on the session object. Their
            // exceptions are not observed here.
            System.Threading.Tasks.Task.Run(() => session.RunKeepAliveAsync());
            System.Threading.Tasks.Task.Run(() => session.RunResyncAsync());
        }
        /// <summary>
        /// Sends each stored alarm from the last minutes minutes to one remote. Zero or negative
        /// minutes sends nothing.
        /// </summary>
        private static void SendRecentAlarms(string remote, int minutes)
        {
            try
            {
                AlarmTimeFilter filter = new AlarmTimeFilter();
                if (minutes <= 0) return;
                // Uses local time. With minutes = 15 at 10:00, MinAlarmTime is 09:45, and
                // IsAtOrAfter selects the alarms the filter accepts against that bound.
                filter.MinAlarmTime = System.DateTime.Now - System.TimeSpan.FromMinutes(minutes);
                // ToList takes a snapshot of the repository, so alarms added while sending do not
                // affect this loop.
                System.Collections.Generic.List<Alarmmonitor.Class.Alarm.FullAlarmData> alarms = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Alarmmonitor.Class.Alarm.AlarmRepository.Alarms, filter.IsAtOrAfter));
                foreach (Alarmmonitor.Class.Alarm.FullAlarmData fa in alarms)
                {
                    string json = System.Text.Json.JsonSerializer.Serialize(fa);
                    // The JSON is Base64-encoded from UTF-8 bytes. Base64 output contains no
                    // separator characters, so the payload cannot break the prefix + id +
                    // separator framing.
                    string data = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
                    // The send is not awaited, so messages are queued back to back and send
                    // failures do not reach the catch.
                    Server?.SendToAsync(remote, Localization.StringTable.AlarmDataPrefix() + fa.AlarmId + Localization.StringTable.GetCachedString159() + data);
                }
            }
            catch (System.Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine(Localization.StringTable.RecentAlarmsFailedText() + ex, Alarmmonitor.Class.Log.Mode.minimal, Localization.StringTable.TextAt955(), null, null, default(System.TimeSpan), null, Localization.StringTable.RecentAlarmsTag(), Localization.StringTable.ClientRegistryTag());
            }
        }
        /// <summary>
        /// Removes every per-remote entry this class keeps for the departing remote. It then logs
        /// the disconnect and pushes a new roster and intercom peer list.
        /// </summary>
        private static void OnClientDisconnected(object sender, string remote)
        {
            string machineKey = remote.Split(':', System.StringSplitOptions.None)[0];
            // Removes the host key whatever remote it currently points to.
            clientIds.TryRemove(machineKey, out string _);
            AwaitingPermissionPush.TryRemove(remote, out bool _);
            LabelsByRemote.TryRemove(remote, out string _);
            connectedAt.TryRemove(remote, out System.DateTime _);
            connectInfo.TryRemove(remote, out (System.DateTime, int) _);
            // The machine's remote set is only touched when a machine id had been recorded for
            // this remote. The machine entry itself is dropped once its set becomes empty.
            if (MachineIdByRemote.TryRemove(remote, out string machineId) && !string.IsNullOrWhiteSpace(machineId))
            {
                if (RemotesByMachine.TryGetValue(machineId, out System.Collections.Concurrent.ConcurrentDictionary<string, byte> remotes))
                {
                    remotes.TryRemove(remote, out byte _);
                    if (remotes.IsEmpty) RemotesByMachine.TryRemove(machineId, out _);
                }
            }
            ClientInfoByRemote.TryRemove(remote, out (string, string, string) _);
            messageCounts.TryRemove(remote, out int _);
            IntercomEnabledByRemote.TryRemove(remote, out bool _);
            Alarmmonitor.Class.Log.AddLine(Localization.StringTable.ClientDisconnectedText() + remote, Alarmmonitor.Class.Log.Mode.all, Localization.StringTable.TextAt955(), null, null, default(System.TimeSpan), null, Localization.StringTable.ClientDisconnectedTag(), Localization.StringTable.ClientRegistryTag());
            PushClientRoster();
            PushIntercomPeers();
        }
        /// <summary>
        /// Splits a message of the form prefix|type|direction|receiver|display|id|time|place|text.
        /// The limit of 9 parts keeps any further '|' inside the text, so "…|hello|world" yields
        /// text "hello|world".
        /// </summary>
        private static bool TryParseMessage(string message, out string receiver, out Alarmmonitor.Form.FormMonitor.MessageType type, out Alarmmonitor.Form.FormMonitor.MessageDirection direction, out string txt, out string display, out string id, out string time, out string place)
        {
            receiver = null;
            type = Alarmmonitor.Form.FormMonitor.MessageType.System;
            direction = Alarmmonitor.Form.FormMonitor.MessageDirection.Send;
            txt = null;
            // Fallback values for the out parameters. On a false return, type may already have
            // been overwritten by a failed Enum.TryParse.
            display = id = time = place = Localization.StringTable.GetCachedString20();
            if (!message.StartsWith(Localization.StringTable.GetCachedString158(), System.StringComparison.OrdinalIgnoreCase)) return false;
            string[] parts = message.Split('|', 9, System.StringSplitOptions.None);
            if (parts.Length != 9) return false;
            // Type and direction must name enum members. Case is ignored because of the true
            // argument.
            if (!System.Enum.TryParse(parts[1], true, out type)) return false;
            if (!System.Enum.TryParse(parts[2], true, out direction)) return false;
            receiver = parts[3];
            display = parts[4];
            id = parts[5];
            time = parts[6];
            place = parts[7];
            txt = parts[8];
            return true;
        }
        /// <summary>
        /// Broadcasts text tagged with the radio's client key. A null radio is ignored.
        /// </summary>
        public static void BroadcastUserMessage(Alarmmonitor.Class.SerialCom.ComToMotorola radio, string text)
        {
            if (radio == null) return;
            Alarmmonitor.Form.FormMonitor.TryBroadcast(Localization.StringTable.UserMessagePrefix() + ClientKeyOf(radio) + Localization.StringTable.GetCachedString159() + text);
        }
        /// <summary>
        /// Subscribes a new ComSession to the radio's events and to the shared switch-state event.
        /// The attachedComs check makes a second call for the same radio return early, so handlers
        /// are never subscribed twice.
        /// </summary>
        public static void AttachCom(Alarmmonitor.Class.SerialCom.ComToMotorola radio)
        {
            ComSession session = new ComSession();
            session.SwitchedPager = radio;
            if (session.SwitchedPager == null) return;
            lock (attachedComs) if (!attachedComs.Add(session.SwitchedPager)) return;
            // The key is computed once at attach time. In server-client mode it is index-based, so
            // it does not follow later reordering of the radio list.
            session.PagerId = ClientKeyOf(session.SwitchedPager);
            session.SwitchedPager.OnUserInfo += session.BroadcastStatus;
            session.SwitchedPager.OnConnectionChanged += session.BroadcastState;
            session.SwitchedPager.OnAtResponseLine += session.BroadcastRaw;
            session.SwitchedPager.OnAtBlock += session.BroadcastBlock;
            Alarmmonitor.Class.SerialCom.RadioSwitchState.Changed += session.BroadcastSwitchChange;
        }
        /// <summary>
        /// Takes the value after the first '=' and starts a switch on the radio. Commands without
        /// '=' or matching neither prefix do nothing.
        /// </summary>
        private static void ApplyRadioCommand(Alarmmonitor.Class.SerialCom.ComToMotorola radio, string command)
        {
            string s = (command ?? Localization.StringTable.GetCachedString20()).Trim();
            int h = s.IndexOf('=');
            if (h < 0) return;
            string p = s.Substring(h + 1).Trim();
            // For the mode prefix only the first comma field is used, so a value of "3,1" starts a
            // Mode switch to "3".
            if (s.StartsWith(Localization.StringTable.ModeCommandPrefix(), System.StringComparison.OrdinalIgnoreCase)) Alarmmonitor.Class.SerialCom.RadioSwitchState.Begin(radio, Alarmmonitor.Class.SerialCom.RadioSwitchKind.Mode, p.Split(',', System.StringSplitOptions.None)[0].Trim());
            else if (s.StartsWith(Localization.StringTable.GetCachedString305(), System.StringComparison.OrdinalIgnoreCase)) { string[] q = p.Split(',', System.StringSplitOptions.None); Alarmmonitor.Class.SerialCom.RadioSwitchState.Begin(radio, Alarmmonitor.Class.SerialCom.RadioSwitchKind.Group, Alarmmonitor.Class.SerialCom.RadioSwitchState.ShortId(q.Length > 1 ? q[1] : q[0])); }
        }
        /// <summary>
        /// In server-client mode the key is the prefix plus the radio's position in
        /// ComToMotorolaList. A radio not found in the list falls back to index 0, the same as the
        /// first radio. Otherwise the radio's own Id is used.
        /// </summary>
        private static string ClientKeyOf(Alarmmonitor.Class.SerialCom.ComToMotorola radio) => Alarmmonitor.Class.Settings.UseServerClient ? Localization.StringTable.ServerClientKeyPrefix() + ((Alarmmonitor.Form.FormMonitor.ComToMotorolaList.IndexOf(radio) is int index && index >= 0) ? index : 0) : radio.Id;
        /// <summary>
        /// Removes every control character except CR and LF. "a\tb\r\n" becomes "ab\r\n". Null or
        /// empty input is returned as it is.
        /// </summary>
        private static string StripControlChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            System.Text.StringBuilder builder = new System.Text.StringBuilder(text.Length);
            foreach (char c in text) if (!char.IsControl(c) || c == '\r' || c == '\n') builder.Append(c); // allow line breaks
            return builder.ToString();
        }
        /// <summary>
        /// Parses prefix|machineId|name. The limit of 3 parts lets the name contain '|'. Returns
        /// true only when the trimmed machine id is non-empty, and the name may be empty.
        /// </summary>
        private static bool TryParseIdentity(string message, out string machineId, out string name)
        {
            machineId = name = Localization.StringTable.GetCachedString20();
            if (!message.StartsWith(Localization.StringTable.GetCachedString161(), System.StringComparison.OrdinalIgnoreCase))
                return false;
            string[] p = message.Split('|', 3, System.StringSplitOptions.None);
            if (p.Length != 3)
                return false;
            machineId = p[1].Trim();
            name = p[2].Trim();
            return machineId.Length > 0;
        }

        /// <summary>
        /// Singleton holder for delegates and event handlers. Callers fill the static fields with
        /// ??= from Instance's methods, so each delegate is created once and reused across queries
        /// and subscriptions.
        /// </summary>
        private sealed class CallbackCache
        {
            public static System.Func<string, bool> NotBlankFilter;
            public static System.Func<string, bool> VisibleIdFilter;
            public static System.Func<string, bool> VisibleOrPinnedFilter;
            public static System.Func<string, bool> PlaceholderFilter;
            public static System.Func<string, bool> PlaceholderIdFilter;
            public static System.Func<string, System.Collections.Concurrent.ConcurrentDictionary<string, byte>> NewSubscriptionSetFactory;
            public static System.Func<System.Collections.Generic.KeyValuePair<string, string>, (string, string)> BuildCustomerPairSelector;
            public static System.Func<(string, string), bool> HasCustomerNameFilter;
            public static System.Func<string, System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>> NewTimestampMapFactory;
            public static System.Func<System.Collections.Generic.KeyValuePair<string, string>, string> SelectValueSelector;
            public static System.Func<System.Linq.IGrouping<string, System.Collections.Generic.KeyValuePair<string, string>>, bool> HasMachineIdFilter;
            public static System.Func<System.Collections.Generic.KeyValuePair<string, string>, string> SelectKeySelector;
            public static System.Func<string, string> ResolveHostSelector;
            public static System.Func<string, bool> HasValueFilter;
            public static System.Func<System.Linq.IGrouping<string, System.Collections.Generic.KeyValuePair<string, string>>, Alarmmonitor.Class.TCP.ClientRoster.Entry> BuildRosterEntrySelector;
            public static System.Func<Alarmmonitor.Class.TCP.ClientRoster.Entry, Alarmmonitor.Class.TCP.ClientRoster.Entry> CloneWithManageSelector;
            public static System.EventHandler<string> ClientConnectedHandler;
            public static System.EventHandler<string> ClientDisconnectedHandler;
            public static System.EventHandler<int> ClientCountChangedHandler;
            public static System.EventHandler<(string, string)> MessageReceivedHandler;
            public static readonly CallbackCache Instance = new CallbackCache();

            internal bool IsNotBlank(string value) => !string.IsNullOrWhiteSpace(value);
            /// <summary>
            /// Accepts the trimmed placeholder text or a value starting with either prefix,
            /// ignoring case. IsVisibleOrPinned performs the same test.
            /// </summary>
            internal bool IsVisibleId(string value) => value.Trim() == Localization.StringTable.PlaceholderText() || value.StartsWith(Localization.StringTable.VisiblePrefix(), System.StringComparison.OrdinalIgnoreCase) || value.StartsWith(Localization.StringTable.PinnedPrefix(), System.StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// An exact, untrimmed comparison, unlike the trimmed check in IsVisibleId.
            /// IsPlaceholder performs the same test.
            /// </summary>
            internal bool IsPlaceholderId(string value) => value == Localization.StringTable.PlaceholderText();
            internal bool IsPlaceholder(string value) => value == Localization.StringTable.PlaceholderText();
            internal bool IsVisibleOrPinned(string value) => value.Trim() == Localization.StringTable.PlaceholderText() || value.StartsWith(Localization.StringTable.VisiblePrefix(), System.StringComparison.OrdinalIgnoreCase) || value.StartsWith(Localization.StringTable.PinnedPrefix(), System.StringComparison.OrdinalIgnoreCase);
            internal System.Collections.Concurrent.ConcurrentDictionary<string, byte> NewSubscriptionSet(string key) => new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(System.StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Takes a remote-to-value pair and returns the value with a display name. The name
            /// comes from ClientInfoByRemote, then from LabelsByRemote, then from the fallback
            /// string.
            /// </summary>
            internal (string, string) BuildCustomerPair(System.Collections.Generic.KeyValuePair<string, string> pair)
            {
                ClientInfoByRemote.TryGetValue(pair.Key, out (string, string, string) info);
                string name = string.IsNullOrWhiteSpace(info.Item1) ? (LabelsByRemote.TryGetValue(pair.Key, out string label) ? label : Localization.StringTable.GetCachedString20()) : info.Item1;
                return (pair.Value, name);
            }
            internal bool HasCustomerName((string, string) e) => !string.IsNullOrWhiteSpace(e.Item1);
            internal System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime> NewTimestampMap(string key) => new System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
            internal string SelectValue(System.Collections.Generic.KeyValuePair<string, string> pair) => pair.Value;
            internal bool HasMachineId(System.Linq.IGrouping<string, System.Collections.Generic.KeyValuePair<string, string>> group) => !string.IsNullOrWhiteSpace(group.Key);
            /// <summary>
            /// Builds one roster entry from a group of remote pairs sharing a machine id. Name and
            /// version come from the group's first remote, and the host text combines the hosts of
            /// all its remotes. GroupBy never yields an empty group, so remotes[0] exists.
            /// </summary>
            internal Alarmmonitor.Class.TCP.ClientRoster.Entry BuildRosterEntry(System.Linq.IGrouping<string, System.Collections.Generic.KeyValuePair<string, string>> group)
            {
                System.Collections.Generic.List<string> remotes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(group, SelectKeySelector ??= Instance.SelectKey));
                ClientInfoByRemote.TryGetValue(remotes[0], out (string, string, string) info);
                // Resolves each remote's host, drops blank hosts and removes case-insensitive
                // duplicates, so two remotes on "PC-1" and "pc-1" count as one host.
                System.Collections.Generic.List<string> hosts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(remotes, ResolveHostSelector ??= Instance.ResolveHost), HasValueFilter ??= Instance.HasValue), System.StringComparer.OrdinalIgnoreCase));
                Alarmmonitor.Class.TCP.ClientRoster.Entry entry = new Alarmmonitor.Class.TCP.ClientRoster.Entry();
                entry.MachineId = group.Key;
                entry.CustomerName = string.IsNullOrWhiteSpace(info.Item1) ? (LabelsByRemote.TryGetValue(remotes[0], out string label) ? label : Localization.StringTable.GetCachedString20()) : info.Item1;
                string host;
                switch (hosts.Count)
                {
                    case 0:
                        host = Localization.StringTable.GetCachedString20();
                        break;
                    case 1:
                        host = hosts[0];
                        break;
                    default:
                        // With two or more hosts the text is the joined list followed by a
                        // separator, the count and a suffix. Hosts [a, b] give the two names
                        // joined, then 2, then the suffix.
                        host = string.Join(Localization.StringTable.GetCachedString59(), hosts) + Localization.StringTable.GetCachedString284() + hosts.Count + Localization.StringTable.MoreHostsSuffix();
                        break;
                }
                entry.Host = host;
                // The version falls back only when it is null; a blank version is kept as it is.
                entry.Version = info.Item3 ?? Localization.StringTable.GetCachedString20();
                return entry;
            }
            internal string SelectKey(System.Collections.Generic.KeyValuePair<string, string> pair) => pair.Key;
            /// <summary>
            /// Returns the fallback string for an unknown remote or a null host, so HasValue can
            /// filter it out.
            /// </summary>
            internal string ResolveHost(string remote)
            {
                if (!ClientInfoByRemote.TryGetValue(remote, out (string, string, string) info)) return Localization.StringTable.GetCachedString20();
                return info.Item2 ?? Localization.StringTable.GetCachedString20();
            }
            internal bool HasValue(string value) => !string.IsNullOrWhiteSpace(value);
            /// <summary>
            /// Copies the four roster fields into a new Entry with CanManage set, leaving the
            /// source entry unchanged.
            /// </summary>
            internal Alarmmonitor.Class.TCP.ClientRoster.Entry CloneWithManage(Alarmmonitor.Class.TCP.ClientRoster.Entry entry) => new Alarmmonitor.Class.TCP.ClientRoster.Entry() { MachineId = entry.MachineId, CustomerName = entry.CustomerName, Host = entry.Host, Version = entry.Version, CanManage = true };
            internal void ForwardClientConnected(object sender, string remote)
            {
                OnClientConnected(sender, remote);
            }
            internal void ForwardClientDisconnected(object sender, string remote)
            {
                // The registry cleanup runs before CallNetwork is told the client is gone.
                OnClientDisconnected(sender, remote);
                Alarmmonitor.Class.CallNet.CallNetwork.OnClientGone(remote);
            }
            internal void UpdateClientCount(object sender, int count)
            {
                // Ignores the count argument and reads ConnectedClients from Server at call time.
                Alarmmonitor.Form.FormMonitor.FrmOverview?.SetCountClients(Server.ConnectedClients);
            }
            /// <summary>
            /// Declared async void to fit the event signature. The server does not wait for
            /// ProcessIncomingAsync, so messages can be processed concurrently.
            /// </summary>
            internal async void ForwardMessageAsync(object sender, (string, string) message)
            {
                await ProcessIncomingAsync(message.Item1, message.Item2);
            }
        }
        private sealed class LicenseInfo
        {
            public string ExpectedId;
            /// <summary>
            /// Returns true when id does not equal ExpectedId, ignoring case.
            /// </summary>
            internal bool MatchesId(string id) => !string.Equals(id, ExpectedId, System.StringComparison.OrdinalIgnoreCase);
        }
        private sealed class CommandState
        {
            public Alarmmonitor.Form.FormMonitor Form;
            /// <summary>
            /// Form must be set before this is called.
            /// </summary>
            internal void CloseForm() => Form.Close();
        }
        private sealed class CmgsRequest
        {
            public string ComId;
            /// <summary>
            /// Matches a radio whose Id equals ComId, ignoring case. It is used as a predicate over
            /// radio lists, and the request classes below do the same with their own field.
            /// </summary>
            internal bool MatchesComId(Alarmmonitor.Class.SerialCom.ComToMotorola radio) => radio.Id.Equals(ComId, System.StringComparison.OrdinalIgnoreCase);
        }
        private sealed class AtPassthroughRequest
        {
            public string LookupId;
            internal bool MatchesComId(Alarmmonitor.Class.SerialCom.ComToMotorola radio) => radio.Id.Equals(LookupId, System.StringComparison.OrdinalIgnoreCase);
        }
        private sealed class ChannelRequest
        {
            public string SearchId;
            internal bool MatchesComId(Alarmmonitor.Class.SerialCom.ComToMotorola radio) => radio.Id.Equals(SearchId, System.StringComparison.OrdinalIgnoreCase);
        }
        private sealed class AtRequest
        {
            public string TargetId;
            internal bool MatchesComId(Alarmmonitor.Class.SerialCom.ComToMotorola radio) => radio.Id.Equals(TargetId, System.StringComparison.OrdinalIgnoreCase);
        }
        private sealed class GroupSwitchRequest
        {
            public string ReferenceId;
            internal bool MatchesComId(Alarmmonitor.Class.SerialCom.ComToMotorola radio) => radio.Id.Equals(ReferenceId, System.StringComparison.OrdinalIgnoreCase);
        }
        private sealed partial class ComIdMatcher
        {
            public string Label;
        }
    }
}
