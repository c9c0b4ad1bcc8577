/*
 * Connects monitor workstations into shared conference groups over intercom text lines. It tracks
 * ringing incoming calls and outstanding outgoing calls in two endpoint-keyed dictionaries guarded
 * by one lock, and turns accepted calls into monitor legs of the Conference. Received lines reach
 * Handle, which dispatches by verb to handlers that update the call dictionaries, the conference,
 * the log, message-list entries and triggers. Every outgoing line goes through SendIntercom. The
 * UI state is recomputed from the open calls and published through SetState. Whenever the
 * conference changes, each monitor is sent its group's other participants as a JSON round, and
 * mix-minus microphone audio is streamed to each monitor as Base64 A-law.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using AlarmJobs;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.Trigger;
using Alarmmonitor.Form;
using Alarmmonitor.Form.Call;
using Localization;
using NAudio.Codecs;

namespace Alarmmonitor.Class.Telephony
{
    /// <summary>
    /// Der Gegensprech-Dienst: schaltet Monitor-Arbeitsplätze und Telefon-Teilnehmer
    /// in Konferenzgruppen zusammen, verwaltet klingelnde und ausgehende Rufe und
    /// verteilt Ton und Teilnehmer-Runden an die verbundenen Monitore.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Intercom
    {
        /// <summary>Beinendpunkt des Servers.</summary>
        public const string ServerEndpoint = "SERVER";

        private const string IntercomPrefix = "INTERCOM:";
        private const string IntercomToPrefix = "INTERCOM:TO:";
        private const string IntercomFromPrefix = "INTERCOM:FROM:";

        /// <summary>Wie lange ein ausgehender Ruf unbeantwortet bleiben darf.</summary>
        private static readonly TimeSpan OutgoingRingTimeout = TimeSpan.FromSeconds(30);

        /// <summary>Wie lange ein eingehender Ruf klingeln darf.</summary>
        private static readonly TimeSpan IncomingRingTimeout = TimeSpan.FromSeconds(40);

        /// <summary>
        /// One lock for IncomingCalls, OutgoingCalls and LiveEntryKeys; AttachMic and DetachMic are
        /// also only called while holding it. Conference, UI and network calls are made outside the
        /// lock.
        /// </summary>
        private static readonly object Sync = new();

        /// <summary>Höchstzahl der Monitore in einer Runde.</summary>
        public const int MaxParticipantsPerRound = 8;

        /// <summary>Höchstzahl der Monitore über alle Gruppen.</summary>
        public const int MaxMonitorsTotal = 12;

        /// <summary>Klingelnde Rufe je Endpunkt.</summary>
        private static readonly Dictionary<string, PendingCall> IncomingCalls =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Offene Rufe zu Teilnehmern je Endpunkt.</summary>
        private static readonly Dictionary<string, PendingCall> OutgoingCalls =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Hängt der Mikrofon-Abgriff bereits am Mixer?</summary>
        private static bool micAttached;

        /// <summary>Schlüssel der Einträge in der Meldungsliste je Endpunkt.</summary>
        private static readonly Dictionary<string, string> LiveEntryKeys =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Zuletzt verteilte Zusammensetzung der Runden.</summary>
        private static string lastRoundsSignature = "";

        /// <summary>
        /// Starts as Aus and is changed only through SetState; ApplyPeers is what moves it from Aus
        /// to Bereit.
        /// </summary>
        public static IntercomState State { get; private set; } = IntercomState.Aus;

        /// <summary>Der eigene, vom Dienst bestimmte Endpunkt.</summary>
        public static string SelfEndpoint { get; private set; } = "";

        /// <summary>Derzeit erreichbare Gegenstellen.</summary>
        public static IReadOnlyList<IntercomPeer> Peers { get; private set; } = Array.Empty<IntercomPeer>();

        /// <summary>Änderungsmeldung an die Oberfläche.</summary>
        public static event Action? Changed;

        /// <summary>Klingelnde Rufe.</summary>
        public static IReadOnlyList<PendingCall> Incoming
        {
            // Returns a fresh list taken under the lock, so callers can enumerate it while other
            // threads add or remove calls.
            get { lock (Sync) return Snapshot(IncomingCalls); }
        }

        /// <summary>Offene Rufe zu Teilnehmern.</summary>
        public static IReadOnlyList<PendingCall> Outgoing
        {
            // Same snapshot rule as Incoming, applied to the outstanding outgoing calls.
            get { lock (Sync) return Snapshot(OutgoingCalls); }
        }

        /// <summary>
        /// Callers must hold Sync. Ordering by Since puts the longest-waiting call first, which
        /// IncomingFrom relies on when it takes the first entry.
        /// </summary>
        private static List<PendingCall> Snapshot(Dictionary<string, PendingCall> source)
            => source.Values.OrderBy(c => c.Since).ToList();

        /// <summary>Anzeigename des ersten klingelnden Anrufers (Name oder Endpunkt).</summary>
        public static string IncomingFrom =>
            Incoming.FirstOrDefault() is { } call
            ? call.Name.Length > 0 ? call.Name : call.Endpoint
            : "";

        /// <summary>Grund für „Wählen nicht möglich".</summary>
        private static string Blocked(string intercomSide)
        {
            // Chooses which limit to report. With 5 monitors in the round and 3 outgoing calls,
            // 5+3=8 is not below 8, so the per-round text with 8 is used. With 3+1=4, the
            // all-groups text with the current monitor count and 12 is used instead. The
            // conference counts are read outside the lock.
            var participants = Monitors.Count;
            var monitors = AllMonitors.Count;
            int outgoing;
            lock (Sync) outgoing = OutgoingCalls.Count;
            return participants + outgoing < MaxParticipantsPerRound
                ? $"{intercomSide}{StringTable.GetCachedString3211()}{monitors}{StringTable.GetCachedString3212()}{StringTable.GetCachedString3213()}{MaxMonitorsTotal}{StringTable.GetCachedString3214()}"
                : $"{intercomSide}{StringTable.GetCachedString3215()}{MaxParticipantsPerRound}{StringTable.GetCachedString3216()}";
        }

        /// <summary>Freie Plätze unter Berücksichtigung offener Rufe.</summary>
        public static int FreiePlaetze
        {
            get
            {
                // Outstanding outgoing calls count as seats already taken against both limits.
                // Example: 5 monitors in this round, 9 across all groups, 1 outgoing gives
                // min(8-5-1, 12-9-1) = min(2, 2) = 2. A negative result is clamped to 0.
                var monitors = Monitors.Count;
                var allMonitors = AllMonitors.Count;
                lock (Sync)
                {
                    var outgoing = OutgoingCalls.Count;
                    return Math.Max(0, Math.Min(
                        MaxParticipantsPerRound - monitors - outgoing,
                        MaxMonitorsTotal - allMonitors - outgoing));
                }
            }
        }

        /// <summary>Monitore in der laufenden Konferenz.</summary>
        private static List<Participant> Monitors =>
            Conference.Participants.Where(p => p.Kind == ParticipantKind.Monitor).ToList();

        /// <summary>Monitore über alle Gruppen.</summary>
        private static List<Participant> AllMonitors =>
            Conference.Everyone.Where(p => p.Kind == ParticipantKind.Monitor).ToList();

        /// <summary>Wer schon mithört.</summary>
        public static IReadOnlyList<string> PartnerNames =>
            Monitors.Select(p => p.Name).ToList();

        /// <summary>Gehört dieser Endpunkt zu einem Monitor-Arbeitsplatz?</summary>
        public static bool IsPartner(string endpoint)
        {
            // An unknown endpoint gives false, and only participants of kind Monitor count, so a
            // telephone participant with the same id is not a partner.
            var participant = Conference.Find(endpoint);
            return participant != null && participant.Kind == ParticipantKind.Monitor;
        }

        /// <summary>Beginn des aktuellen Gesprächs.</summary>
        public static DateTime? Started
            => Conference.Started;

        /// <summary>Soll diese Station am Gegensprech-Dienst teilnehmen?</summary>
        public static bool IsAvailable => Settings.UseServerClient && (Settings.Server || Settings.Client);

        /// <summary>Kann dieser Monitor Gegensprech-Teilnehmer sein?</summary>
        public static bool IsEnabledHere =>
            Settings.UseInternalSip && License.HasFeature(License.LicenseFeature.Telephone);

        /// <summary>Läuft diese Station als Server?</summary>
        private static bool IsServer => Settings.UseServerClient && Settings.Server;

        /// <summary>
        /// The subscription is made once, so every conference change re-publishes rounds. Passing
        /// false lets PublishRounds skip sending when nothing in the signature changed.
        /// </summary>
        static Intercom()
        {
            Conference.Changed += () => PublishRounds(false);
        }

        /// <summary>
        /// Ein Eintrag je Gespräch in der Meldungsliste: beim ersten Aufruf angelegt,
        /// danach nur im Status aktualisiert.
        /// </summary>
        private static void LiveEntry(
            string endpoint,
            string line,
            bool outgoing,
            string state,
            bool finished = false)
        {
            // One message-list key per endpoint. The first call for an endpoint creates a key and
            // adds a list entry, and later calls only update that entry's status.
            string? key;
            var created = false;
            lock (Sync)
            {
                if (!LiveEntryKeys.TryGetValue(endpoint, out key))
                {
                    // A fixed prefix plus a new GUID gives each conversation its own list key,
                    // even for repeated calls to the same endpoint.
                    key = StringTable.GetCachedString3220() + Guid.NewGuid().ToString(StringTable.GetCachedString630());
                    LiveEntryKeys[endpoint] = key;
                    created = true;
                }
                // The mapping is removed once the conversation is finished, but the key already
                // read above is still used for this final update. The next conversation with the
                // endpoint then gets a new entry.
                if (finished) LiveEntryKeys.Remove(endpoint);
            }
            try
            {
                // The direction chooses both the text prefix and the message direction; the
                // boolean passed after the line is the inverse of outgoing.
                if (created)
                    FormMonitor.AddMainListBoxStatic(
                        (outgoing ? StringTable.GetCachedString3222() : StringTable.GetCachedString3221()) + line,
                        FormMonitor.MessageType.Anruf,
                        outgoing ? FormMonitor.MessageDirection.Outgoing : FormMonitor.MessageDirection.Incoming,
                        line, !outgoing, key, StringTable.GetCachedString1612(), state,
                        "");
                else
                    FormMonitor.SetMainListBoxStateStatic(key, state, true);
            }
            catch (Exception ex)
            {
                // UI failures are only logged, so call handling continues even if the list cannot
                // be updated.
                Log.AddLine(StringTable.GetCachedString3219() + ex.Message,
                    Log.Mode.most, ServerEndpoint);
            }
        }

        /// <summary>Gesprächstrigger wie bei einem SIP-Ruf.</summary>
        private static void Trigger(TriggerEventType type, string endpoint,
            string name, bool outgoing, int seconds)
        {
            try
            {
                // Fills the trigger context the same way a SIP call would: the endpoint as the
                // number, the display name, a direction text and the duration in seconds.
                TriggerEngine.Process(type, new TriggerContext
                {
                    CallNumber = endpoint,
                    CallName = name,
                    CallDirection = outgoing ? StringTable.GetCachedString3224() : StringTable.GetCachedString468(),
                    CallSeconds = seconds
                });
            }
            catch (Exception ex)
            {
                // Trigger errors are logged and swallowed, so a failing trigger cannot abort the
                // call flow that reported it.
                Log.AddLine(StringTable.GetCachedString3225() + ex.Message,
                    Log.Mode.most, ServerEndpoint);
            }
        }

        /// <summary>Zustand setzen + Oberfläche informieren.</summary>
        private static void SetState(IntercomState state)
        {
            // The ringback is updated before the UI is notified, so handlers of Changed already
            // see the new tone state.
            State = state;
            UpdateRinger();
            // Exceptions thrown by Changed handlers are logged and do not propagate into the call
            // handlers.
            try { Changed?.Invoke(); }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.GetCachedString3227() + ex.Message,
                    Log.Mode.most, ServerEndpoint);
            }
        }

        /// <summary>Rufton folgt den offenen ausgehenden Rufen.</summary>
        private static void UpdateRinger()
        {
            // Ringback sounds only while at least one outgoing call is open and no conference is
            // running. As soon as a conference runs, it is off even if calls are still pending.
            bool calling;
            lock (Sync) calling = OutgoingCalls.Count > 0;
            Ringback.Set(StringTable.GetCachedString3229(), calling && !Conference.IsRunning);
        }

        /// <summary>Der Zustand ist aus den Rufen abgeleitet.</summary>
        private static IntercomState StateFromCalls()
        {
            // Precedence: any ringing call gives Klingelt, then any outgoing call gives Ruft. Only
            // after that does the presence of monitors in the current conference decide between
            // Bereit and ImGespraech. Example: one incoming and one outgoing call gives Klingelt.
            lock (Sync)
            {
                if (IncomingCalls.Count > 0) return IntercomState.Klingelt;
                if (OutgoingCalls.Count > 0) return IntercomState.Ruft;
            }
            // Monitors reflects only the current conference, so monitors in background groups
            // still give Bereit here.
            return Monitors.Count == 0 ? IntercomState.Bereit : IntercomState.ImGespraech;
        }

        /// <summary>
        /// Ruft einen Teilnehmer an. Läuft bereits eine Konferenz, wird sie beiseitegelegt
        /// und die Ursprungsgruppe für die Rückkehr gemerkt.
        /// </summary>
        public static void Call(string endpoint, string? name = null, bool joinCurrent = false)
        {
            // The checks run in this order: blank endpoint, service availability, own endpoint,
            // endpoint already in a call, duplicate outgoing call, free seats. Each refusal only
            // logs and returns, without changing state or sending anything.
            endpoint = (endpoint ?? "").Trim();
            if (endpoint.Length == 0)
            {
                Log.AddLine(StringTable.GetCachedString3230(), Log.Mode.most,
                    ServerEndpoint, "Out");
                return;
            }

            if (!IsAvailable)
            {
                Log.AddLine(StringTable.GetCachedString3231(), Log.Mode.minimal,
                    ServerEndpoint, "Out", DisplayName(endpoint, name));
                return;
            }

            if (string.Equals(endpoint, SelfEndpoint, StringComparison.OrdinalIgnoreCase))
            {
                Log.AddLine(StringTable.GetCachedString3232(), Log.Mode.most,
                    ServerEndpoint, "Out", DisplayName(endpoint, name));
                return;
            }

            // Also refuses endpoints that another station reported as its monitor participant in a
            // round.
            if (IsCompanionInCall(endpoint))
            {
                Log.AddLine(StringTable.GetCachedString3233(), Log.Mode.minimal,
                    ServerEndpoint, "Out", DisplayName(endpoint, name));
                return;
            }
            var name2 = DisplayName(endpoint, name);

            lock (Sync)
            {
                // Only one outstanding call per endpoint; the dictionary compares endpoints
                // case-insensitively.
                if (OutgoingCalls.ContainsKey(endpoint))
                {
                    Log.AddLine(StringTable.GetCachedString3234(), Log.Mode.most,
                        ServerEndpoint, "Out", name2);
                    return;
                }
            }

            // Pending calls consume seats. With 7 monitors in the round and one call already
            // ringing out, FreiePlaetze is 8-7-1=0, so a second call is refused.
            if (FreiePlaetze <= 0)
            {
                Log.AddLine(Blocked(StringTable.GetCachedString3235()), Log.Mode.minimal,
                    ServerEndpoint, "Out", name2);
                return;
            }

            // If a conference is running, its active group is remembered as ReturnGroup before
            // detaching. ReturnFromWaiting and the join-current merge in PeerAccepted later use
            // it.
            int? returnGroup = null;
            if (Conference.IsRunning)
            {
                returnGroup = AudioMixer.ActiveGroup;
                Conference.Detach();
            }

            PendingCall call;
            lock (Sync)
            {
                // Group is read after Detach, so it records the group active once the running
                // conference was set aside.
                call = new PendingCall
                {
                    Endpoint = endpoint,
                    Name = name2,
                    Since = DateTime.Now,
                    Group = AudioMixer.ActiveGroup,
                    ReturnGroup = returnGroup,
                    JoinCurrent = joinCurrent
                };
                // This exact object reference is what WatchOutgoingTimeoutAsync later compares
                // against, so a newer call to the same endpoint is not expired by an older
                // watcher.
                OutgoingCalls[endpoint] = call;
            }
            // The invite carries this machine's name as payload; the peer handles it in
            // IncomingInitial.
            SendIntercom(endpoint, StringTable.GetCachedString3236(), OwnName());
            // The log text distinguishes three cases: a call without a detached conference, a call
            // meant to join the detached group, and a plain call after detaching.
            Log.AddLine(
                returnGroup is null
                    ? StringTable.GetCachedString3239()
                    : joinCurrent
                        ? StringTable.GetCachedString3238()
                        : StringTable.GetCachedString3237(),
                Log.Mode.minimal, ServerEndpoint, "Out", name2);
            LiveEntry(endpoint, name2, true, StringTable.GetCachedString3240());
            SetState(IntercomState.Ruft);
            // The watcher runs unobserved; its task result is discarded.
            _ = WatchOutgoingTimeoutAsync(endpoint, call);
        }

        /// <summary>Holt den Ruf zu genau diesem Endpunkt ab.</summary>
        private static PendingCall? Take(Dictionary<string, PendingCall> source, string endpoint)
        {
            // Removes under the lock and returns null when absent, which lets callers chain
            // lookups with ?? as Hangup(string) does.
            lock (Sync)
            {
                if (!source.TryGetValue(endpoint, out var call)) return null;
                source.Remove(endpoint);
                return call;
            }
        }

        /// <summary>Nimmt einen klingelnden Ruf an (gezielt oder den am längsten wartenden).</summary>
        public static void Answer(string? endpoint = null)
        {
            // The call is removed first, so its timeout watcher later finds nothing to expire.
            var call = TakeOrOldest(IncomingCalls, endpoint);
            if (call == null)
            {
                Log.AddLine(StringTable.GetCachedString3241(), Log.Mode.most, ServerEndpoint, "In");
                return;
            }
            Ringer.Stop();

            // A running conference is set aside so the answered peer joins the group that is
            // active after detaching.
            if (Conference.IsRunning) Conference.Detach();

            // The accept verb is sent before the leg is created. PeerAccepted gets no PendingCall,
            // so it uses the active group and does no merge.
            SendIntercom(call.Endpoint, StringTable.GetCachedString3243(), OwnName());
            PeerAccepted(call.Endpoint, call.Name, false, null);
        }

        /// <summary>Offener Ruf zu endpoint oder, ohne Angabe, der älteste.</summary>
        private static PendingCall? TakeOrOldest(Dictionary<string, PendingCall> source, string? endpoint)
        {
            lock (Sync)
            {
                PendingCall? call;
                // A null or blank endpoint selects the oldest call by Since. Otherwise the trimmed
                // endpoint is looked up case-insensitively. The selected call is removed either
                // way.
                if (string.IsNullOrWhiteSpace(endpoint))
                    call = source.Values.OrderBy(c => c.Since).FirstOrDefault();
                else
                    call = source.TryGetValue(endpoint.Trim(), out var selected) ? selected : null;
                if (call != null) source.Remove(call.Endpoint);
                return call;
            }
        }

        /// <summary>Klingel aus, sobald kein Ruf mehr klingelt.</summary>
        private static void StopRingingIfIdle()
        {
            // The ringer stops only when no incoming call remains. With two calls ringing and one
            // rejected, it keeps ringing.
            bool idle;
            lock (Sync) idle = IncomingCalls.Count == 0;
            if (idle) Ringer.Stop();
        }

        /// <summary>Lehnt einen klingelnden Ruf ab.</summary>
        public static void Reject(string? endpoint = null)
        {
            // Does nothing when no matching call is ringing. Otherwise it sends the decline verb,
            // closes the list entry, fires CallEnded with zero seconds and recomputes the state.
            var call = TakeOrOldest(IncomingCalls, endpoint);
            if (call == null) return;
            var name = call.Name;
            StopRingingIfIdle();
            SendIntercom(call.Endpoint, StringTable.GetCachedString3244(), "");
            Log.AddLine(StringTable.GetCachedString3245(), Log.Mode.minimal, ServerEndpoint, "In", name);
            LiveEntry(call.Endpoint, name, false, StringTable.GetCachedString132(), true);
            Trigger(TriggerEventType.CallEnded, call.Endpoint, name, false, 0);
            SetState(StateFromCalls());
        }

        /// <summary>Legt alles auf: offene Rufe, klingelnde Rufe und verbundene Monitore.</summary>
        public static void Hangup()
        {
            // Both dictionaries are copied and cleared in one locked step, so timeout watchers and
            // peer replies arriving afterwards find no call to act on.
            List<PendingCall> outgoing, incoming;
            lock (Sync)
            {
                outgoing = OutgoingCalls.Values.ToList();
                incoming = IncomingCalls.Values.ToList();
                OutgoingCalls.Clear();
                IncomingCalls.Clear();
            }
            // Each cancelled outgoing call gets the hangup verb and a closing status in the
            // message list.
            foreach (var call in outgoing)
            {
                SendIntercom(call.Endpoint, StringTable.GetCachedString3247(), "");
                LiveEntry(call.Endpoint, call.Name, true, StringTable.GetCachedString134(), true);
            }
            // Each ringing call gets the decline verb, the same one Reject sends.
            foreach (var call in incoming)
            {
                SendIntercom(call.Endpoint, StringTable.GetCachedString3244(), "");
                LiveEntry(call.Endpoint, call.Name, false, StringTable.GetCachedString132(), true);
            }
            Ringer.Stop();
            // With both dictionaries now empty, each Hangup(string) falls through to LeaveLeg with
            // notification. AllMonitors is a materialized list, so leaving does not disturb this
            // loop.
            foreach (var monitor in AllMonitors) Hangup(monitor.Id);
            // Runs after all legs are gone, so ReturnFromWaiting can switch back to a remembered
            // group when its conditions hold.
            foreach (var call in outgoing) ReturnFromWaiting(call);
            // Sets Bereit directly instead of deriving the state, because every call and leg was
            // just ended.
            SetState(IntercomState.Bereit);
        }

        /// <summary>Legt bei einem Teilnehmer auf.</summary>
        public static void Hangup(string endpoint)
        {
            // The hangup verb is sent unconditionally. If the endpoint has a pending outgoing or
            // incoming call, that call is cancelled; otherwise the endpoint is treated as a
            // connected leg and leaves with notify set.
            SendIntercom(endpoint, StringTable.GetCachedString3247(), "");
            var call = Take(OutgoingCalls, endpoint) ?? Take(IncomingCalls, endpoint);
            if (call != null)
            {
                StopRingingIfIdle();
                Log.AddLine(StringTable.GetCachedString3248(), Log.Mode.minimal, ServerEndpoint, "Out", call.Name);
                LiveEntry(call.Endpoint, call.Name, true, StringTable.GetCachedString134(), true);
                Trigger(TriggerEventType.CallEnded, call.Endpoint, call.Name, true, 0);
                ReturnFromWaiting(call);
                SetState(StateFromCalls());
            }
            else LeaveLeg(endpoint, StringTable.GetCachedString3250(), true);
        }

        /// <summary>Gegenstelle ist verbunden — als Monitor-Bein in die Konferenz aufnehmen.</summary>
        private static void PeerAccepted(string endpoint, string name, bool outgoing,
            PendingCall? ruf = null)
        {
            // If the endpoint is already a monitor leg, the method returns, so a repeated accept
            // for the same peer adds nothing.
            name = DisplayName(endpoint, name);
            if (IsPartner(endpoint)) return;

            // A PendingCall with a positive Group joins that group; no call or a Group of 0 joins
            // the active group. Example: a call placed while group 2 was active joins group 2 even
            // if another group is active now.
            var group = ruf?.Group > 0 ? ruf.Group : AudioMixer.ActiveGroup;
            // Join gets two callbacks: one sends the hangup verb and one sends the hold verb. The
            // hold payload is one of two fixed texts, and OnHold on the peer compares against the
            // first of them.
            Conference.Join(endpoint, name, "", ParticipantKind.Monitor, outgoing,
                () => SendIntercom(endpoint, StringTable.GetCachedString3247(), ""),
                held => SendIntercom(endpoint, StringTable.GetCachedString3270(),
                    held ? StringTable.GetCachedString310() : StringTable.GetCachedString14()),
                "", group);
            // Subscribes the microphone handler at most once, however many legs join.
            lock (Sync) AttachMic();

            // Raumwechsel-Ruf: die beiseitegelegte Ursprungsgruppe wieder dazuholen.
            if (ruf != null && ruf.JoinCurrent && ruf.ReturnGroup is int returnGroup
                && group == AudioMixer.ActiveGroup)
                Conference.Merge(returnGroup);
            // The log and list texts differ for a two-party call and for a conference. In the
            // conference case the current participant count is embedded in the log text.
            var log = Conference.Count <= 1
                ? StringTable.GetCachedString3251()
                : $"{StringTable.GetCachedString3252()}{Conference.Count}{StringTable.GetCachedString3253()}";
            Log.AddLine(log, Log.Mode.minimal, ServerEndpoint, outgoing ? "Out" : "In", name);
            LiveEntry(endpoint, name, outgoing,
                Conference.Count > 1
                    ? StringTable.GetCachedString3255()
                    : StringTable.GetCachedString3254());
            Trigger(TriggerEventType.CallAnswered, endpoint, name, outgoing, 0);

            // Forced, so the new member's round is sent even if the signature did not change.
            PublishRounds(true);
            SetState(IntercomState.ImGespraech);
        }

        /// <summary>Nach einem Raumwechsel-Ruf zurück in die Ursprungsgruppe.</summary>
        private static void ReturnFromWaiting(PendingCall ruf)
        {
            // Applies only to calls placed while a conference was detached. It returns unless the
            // call's group is still active, no conference is running, no other outgoing call is
            // open and the background holds participants of the remembered group.
            if (ruf.ReturnGroup is not int returnGroup) return;

            if (AudioMixer.ActiveGroup != ruf.Group || Conference.IsRunning) return;
            lock (Sync) if (OutgoingCalls.Count > 0) return;

            if (!Conference.Background.Any(p => p.Group == returnGroup)) return;

            Conference.Switch(returnGroup);
        }

        /// <summary>Ein Monitor-Bein verlässt die Konferenz (mit Dauer im Log und in der Meldungsliste).</summary>
        private static void LeaveLeg(string endpoint, string reason, bool notify = false)
        {
            // Only monitor legs are handled here; other participants and unknown endpoints are
            // ignored.
            var participant = Conference.Find(endpoint);
            if (participant == null || participant.Kind != ParticipantKind.Monitor) return;
            // The duration and name are read before Leave, while the participant is still known.
            var seconds = (int)participant.Duration.TotalSeconds;
            var name = participant.Name;
            Conference.Leave(endpoint, notify);
            Log.AddLine(StringTable.GetCachedString3256() + reason + StringTable.GetCachedString126(),
                Log.Mode.minimal, ServerEndpoint, "Out", name);
            // Two display formats are chosen by length: 125 seconds uses the first format, 3700
            // seconds the second.
            var duration = seconds < 3600
                ? TimeSpan.FromSeconds(seconds).ToString(StringTable.GetCachedString1816())
                : TimeSpan.FromSeconds(seconds).ToString(StringTable.GetCachedString1852());
            LiveEntry(endpoint, name, false,
                StringTable.GetCachedString3258() + duration + StringTable.GetCachedString126(), true);
            // CallEnded receives the measured seconds, unlike the cancelled-call paths that pass
            // 0.
            Trigger(TriggerEventType.CallEnded, endpoint, name, false, seconds);
            // The microphone handler is removed only when no monitor remains in any group, not
            // just in the current one.
            if (AllMonitors.Count == 0)
            {
                lock (Sync) DetachMic();
            }
            SetState(StateFromCalls());
        }

        /// <summary>
        /// The flag keeps the event handler from being subscribed twice; callers hold Sync while
        /// changing it.
        /// </summary>
        private static void AttachMic()
        {
            if (micAttached) return;
            AudioMixer.MicSample += OnMicSample;
            micAttached = true;
        }

        /// <summary>
        /// The counterpart to AttachMic; it unsubscribes only when the flag shows the handler is
        /// attached.
        /// </summary>
        private static void DetachMic()
        {
            if (!micAttached) return;
            AudioMixer.MicSample -= OnMicSample;
            micAttached = false;
        }

        /// <summary>Mix-Minus je Monitor als A-Law an die Gegenstelle.</summary>
        private static void OnMicSample(short[] samples)
        {
            // For each monitor in any group, mixes everything except that monitor's own leg,
            // encodes each 16-bit sample to one A-law byte and sends it Base64-encoded. Example:
            // 160 samples become 160 bytes and 216 Base64 characters.
            var monitors = AllMonitors;
            if (monitors.Count == 0) return;
            try
            {
                foreach (var monitor in monitors)
                {
                    var mix = AudioMixer.MixMinus(monitor.Leg);
                    var encoded = new byte[mix.Length];
                    for (var i = 0; i < mix.Length; i++) encoded[i] = ALawEncoder.LinearToALawSample(mix[i]);
                    SendIntercom(monitor.Id, StringTable.GetCachedString3259(), Convert.ToBase64String(encoded));
                }
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.GetCachedString3260() + ex.Message, Log.Mode.most, ServerEndpoint);
            }
        }

        /// <summary>Ausgehender Ruf ohne Antwort: nach der Frist abbrechen.</summary>
        private static async Task WatchOutgoingTimeoutAsync(string endpoint, PendingCall call)
        {
            // After 30 seconds the call is removed only if the same object is still registered. An
            // answered, declined or replaced call leaves the watcher with nothing to do.
            await Task.Delay(OutgoingRingTimeout).ConfigureAwait(false);
            PendingCall? expired;
            lock (Sync)
            {
                expired = OutgoingCalls.TryGetValue(endpoint, out var current) && ReferenceEquals(current, call)
                    ? current : null;
                if (expired != null) OutgoingCalls.Remove(endpoint);
            }
            // Only an expired call reaches the teardown below: the hangup verb, a closing list
            // status, CallEnded and a possible return to the remembered group.
            if (expired == null) return;
            SendIntercom(endpoint, StringTable.GetCachedString3247(), "");
            Log.AddLine(StringTable.GetCachedString6050(), Log.Mode.minimal, ServerEndpoint, "Out", expired.Name);
            LiveEntry(endpoint, expired.Name, true, StringTable.GetCachedString136(), true);
            Trigger(TriggerEventType.CallEnded, endpoint, expired.Name, true, 0);
            ReturnFromWaiting(expired);
            SetState(StateFromCalls());
        }

        /// <summary>Eingehender Ruf nicht angenommen: nach der Frist als verpasst beenden.</summary>
        private static async Task WatchIncomingTimeoutAsync(string endpoint, PendingCall call)
        {
            // Same identity check as the outgoing watcher, with 40 seconds. A missed call sends
            // nothing to the peer; it only updates the ringer, log, list and state.
            await Task.Delay(IncomingRingTimeout).ConfigureAwait(false);
            PendingCall? expired;
            lock (Sync)
            {
                expired = IncomingCalls.TryGetValue(endpoint, out var current) && ReferenceEquals(current, call)
                    ? current : null;
                if (expired != null) IncomingCalls.Remove(endpoint);
            }
            if (expired == null) return;
            StopRingingIfIdle();
            Log.AddLine(StringTable.GetCachedString6052(), Log.Mode.minimal, ServerEndpoint, "In", expired.Name);
            LiveEntry(endpoint, expired.Name, false, StringTable.GetCachedString6054(), true);
            SetState(StateFromCalls());
        }

        /// <summary>Sendet eine Gegensprech-Zeile: als Server direkt an den Client, sonst über die Server-Verbindung.</summary>
        private static void SendIntercom(string endpoint, string verb, string payload)
        {
            // A blank endpoint sends nothing. As server, the line goes straight to the client
            // registered for the endpoint, and the third argument marks audio lines. As client,
            // the target endpoint is written into the line for the server to route.
            if (string.IsNullOrWhiteSpace(endpoint)) return;
            try
            {
                if (IsServer)
                {
                    ClientRegistry.SendToEndpoint(endpoint,
                        $"{StringTable.GetCachedString3262()}{StringTable.GetCachedString749()}{StringTable.GetCachedString159()}{verb}{StringTable.GetCachedString159()}{payload}",
                        verb == StringTable.GetCachedString3259());
                    return;
                }
                var client = SessionManager.Client;
                if (client == null) return;
                var line = $"{StringTable.GetCachedString3263()}{endpoint}{StringTable.GetCachedString159()}{verb}{StringTable.GetCachedString159()}{payload}";
                // Audio goes through SendRealtime; all other verbs use SendAsync without waiting
                // for completion.
                if (verb == StringTable.GetCachedString3259()) client.SendRealtime(line);
                else _ = client.SendAsync(line, default);
            }
            catch (Exception ex)
            {
                // Send failures are logged only; callers continue as if the line had been sent.
                Log.AddLine(StringTable.GetCachedString3264() + ex.Message, Log.Mode.most, ServerEndpoint);
            }
        }

        /// <summary>Ist die Zeile eine Ton-Zeile?</summary>
        public static bool IsAudioLine(string line)
            => line != null
               && line.StartsWith(StringTable.GetCachedString3266(), StringComparison.OrdinalIgnoreCase)
               && line.Contains(StringTable.GetCachedString3267(), StringComparison.Ordinal);

        /// <summary>Verteilt eine empfangene Gegensprech-Zeile nach ihrem Verb.</summary>
        public static void Handle(string source, string verb, string payload)
        {
            // The verb is upper-cased with the invariant culture and compared with the same
            // string-table values the sending side uses. An unknown verb is ignored without any
            // log entry.
            try
            {
                var upper = verb.ToUpperInvariant();
                if (upper == StringTable.GetCachedString3236()) IncomingInitial(source, payload);
                else if (upper == StringTable.GetCachedString3243()) OnPeerAccepted(source, payload);
                else if (upper == StringTable.GetCachedString3244()) OnPeerDeclined(source);
                else if (upper == StringTable.GetCachedString3268()) OnPeerBusy(source);
                else if (upper == StringTable.GetCachedString3247()) OnPeerHangup(source);
                else if (upper == StringTable.GetCachedString3259()) OnAudio(source, payload);
                else if (upper == StringTable.GetCachedString3269()) OnJoinRequest(source, payload);
                else if (upper == StringTable.GetCachedString3270()) OnHold(source, payload);
                else if (upper == StringTable.GetCachedString3271()) OnRound(source, payload);
            }
            catch (Exception ex)
            {
                // Any handler exception is logged with the source endpoint, so one bad line does
                // not stop later ones.
                Log.AddLine(StringTable.GetCachedString3272() + ex.Message, Log.Mode.most, ServerEndpoint, null, source);
            }
        }

        /// <summary>Steckt dieser Endpunkt schon in einem Gespräch (direkt oder über eine andere Station)?</summary>
        private static bool IsCompanionInCall(string endpoint)
        {
            // Besides a direct monitor leg, a remote monitor whose id ends with a separator plus
            // this endpoint counts as well. OnRound builds remote ids as a prefix, the reporting
            // station, a separator and the participant id, so this matches the endpoint however it
            // was reported.
            if (IsPartner(endpoint)) return true;
            return Conference.RemoteParticipants.Any(r =>
                r.Kind == ParticipantKind.Monitor
                && r.Id.EndsWith(StringTable.GetCachedString90() + endpoint, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Neuer Anruf einer Gegenstelle.</summary>
        private static void IncomingInitial(string source, string name)
        {
            // An invite from a peer that is already connected is ignored without reply.
            if (IsPartner(source)) return;
            if (IsCompanionInCall(source))
            {
                SendIntercom(source, StringTable.GetCachedString3268(), "");
                Log.AddLine(StringTable.GetCachedString3273(), Log.Mode.minimal,
                    ServerEndpoint, "In", DisplayName(source, name));
                return;
            }

            // Wir rufen diese Gegenstelle gerade selbst an: beide Rufe sind dasselbe Gespräch.
            var prepared = Take(OutgoingCalls, source);
            // Our own call to this peer is taken out, so the peer's later accept finds no outgoing
            // call and OnPeerAccepted ignores it. The leg joins as outgoing in the call's group.
            if (prepared != null)
            {
                SendIntercom(source, StringTable.GetCachedString3243(), OwnName());
                PeerAccepted(source, name, true, prepared);
                return;
            }

            var disp = DisplayName(source, name);
            // Uses the same seat calculation as Call; when full, the peer gets the busy verb and
            // no ringing starts.
            if (FreiePlaetze <= 0)
            {
                SendIntercom(source, StringTable.GetCachedString3268(), "");
                Log.AddLine(Blocked(StringTable.GetCachedString3245()), Log.Mode.minimal, ServerEndpoint, "In", disp);
                return;
            }

            PendingCall call;
            lock (Sync)
            {
                // A repeated invite from a source that is already ringing is dropped, keeping the
                // original Since and watcher.
                if (IncomingCalls.ContainsKey(source)) return;
                call = new PendingCall { Endpoint = source, Name = disp, Since = DateTime.Now };
                IncomingCalls[source] = call;
            }
            // The watcher starts only after the call is registered, so its reference check can
            // find it.
            _ = WatchIncomingTimeoutAsync(source, call);
            Log.AddLine(StringTable.GetCachedString3275(), Log.Mode.minimal, ServerEndpoint, "In", disp);
            LiveEntry(source, disp, false, StringTable.GetCachedString1808());
            Trigger(TriggerEventType.CallIncoming, source, disp, false, 0);
            Ringer.Start();
            SetState(IntercomState.Klingelt);
            try
            {
                // The phone window is opened on the UI thread. Without a WPF application nothing
                // is shown, and the call still rings.
                Application.Current?.Dispatcher.BeginInvoke((Action)(() =>
                    PhoneWindowManager.Show(true)));
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.GetCachedString2097() + ex.Message,
                    Log.Mode.most, ServerEndpoint);
            }
        }

        /// <summary>Die Gegenstelle hat unseren Ruf angenommen.</summary>
        private static void OnPeerAccepted(string source, string name)
        {
            // Ignored unless we have an outgoing call to this source. A non-empty name from the
            // peer is preferred over the stored one.
            var call = Take(OutgoingCalls, source);
            if (call == null) return;
            PeerAccepted(source, name.Length > 0 ? name : call.Name, true, call);
        }

        /// <summary>Die Gegenstelle hat unseren Ruf abgelehnt.</summary>
        private static void OnPeerDeclined(string source)
        {
            // A decline ends our pending call to this peer; the remembered group may then be
            // restored.
            var call = Take(OutgoingCalls, source);
            if (call == null) return;
            Log.AddLine(StringTable.GetCachedString3276(), Log.Mode.minimal, ServerEndpoint, "In", call.Name);
            LiveEntry(source, call.Name, true, StringTable.GetCachedString135(), true);
            Trigger(TriggerEventType.CallEnded, source, call.Name, true, 0);
            ReturnFromWaiting(call);
            SetState(StateFromCalls());
        }

        /// <summary>Die Gegenstelle ist besetzt.</summary>
        private static void OnPeerBusy(string source)
        {
            // Same teardown as a decline, with a different status text for the list entry.
            var call = Take(OutgoingCalls, source);
            if (call == null) return;
            Log.AddLine(StringTable.GetCachedString3278(), Log.Mode.minimal, ServerEndpoint, "In", call.Name);
            LiveEntry(source, call.Name, true, StringTable.GetCachedString133(), true);
            Trigger(TriggerEventType.CallEnded, source, call.Name, true, 0);
            ReturnFromWaiting(call);
            SetState(StateFromCalls());
        }

        /// <summary>Die Gegenstelle hat aufgelegt (auch während es noch klingelte).</summary>
        private static void OnPeerHangup(string source)
        {
            // Checks a ringing call, an outgoing call and a connected leg in turn. A hangup during
            // ringing fires both CallMissed and CallAborted.
            var incoming = Take(IncomingCalls, source);
            if (incoming != null)
            {
                StopRingingIfIdle();
                Log.AddLine(StringTable.GetCachedString3126(), Log.Mode.minimal, ServerEndpoint, "In", incoming.Name);
                LiveEntry(source, incoming.Name, false, StringTable.GetCachedString3126(), true);
                Trigger(TriggerEventType.CallMissed, source, incoming.Name, false, 0);
                Trigger(TriggerEventType.CallAborted, source, incoming.Name, false, 0);
            }
            var outgoing = Take(OutgoingCalls, source);
            if (outgoing != null)
            {
                LiveEntry(source, outgoing.Name, true, StringTable.GetCachedString134(), true);
                Trigger(TriggerEventType.CallEnded, source, outgoing.Name, true, 0);
                ReturnFromWaiting(outgoing);
            }
            // The leg leaves without notify, since the peer already hung up; LeaveLeg sets the
            // state itself, so only the other branch recomputes it here.
            if (IsPartner(source))
                LeaveLeg(source, StringTable.GetCachedString3281(), false);
            else SetState(StateFromCalls());
        }

        /// <summary>A-Law-Ton der Gegenstelle in ihr Bein spielen.</summary>
        private static void OnAudio(string source, string payload)
        {
            // Audio from a source without a leg is dropped, and so is an invalid Base64 payload,
            // without a log entry. Each byte decodes to one 16-bit sample.
            var participant = Conference.Find(source);
            if (participant?.Leg == null) return;
            byte[] encoded;
            try
            {
                encoded = Convert.FromBase64String(payload);
            }
            catch (FormatException)
            {
                return;
            }
            var samples = new short[encoded.Length];
            for (var i = 0; i < encoded.Length; i++) samples[i] = ALawDecoder.ALawToLinearSample(encoded[i]);
            participant.Leg.Play(samples);
        }

        /// <summary>Eine Gegenstelle bittet, einen weiteren Endpunkt in das laufende Gespräch zu holen.</summary>
        private static void OnJoinRequest(string source, string payload)
        {
            // The payload names the endpoint to add. A blank target or an already connected
            // partner is ignored. joinCurrent is true, so the group set aside by Call is merged
            // back once the target accepts.
            var target = payload.Trim();
            if (target.Length == 0 || IsPartner(target)) return;
            Log.AddLine(StringTable.GetCachedString3282(), Log.Mode.minimal, ServerEndpoint, "In", DisplayName(source, null));
            Call(target, null, true);
        }

        /// <summary>Verteilt an jeden Monitor die übrigen Teilnehmer seiner Gruppe.</summary>
        public static void PublishRounds(bool force = false)
        {
            // With no monitors the signature is cleared, so the first monitor to join later
            // receives a round.
            var monitors = AllMonitors;
            if (monitors.Count == 0)
            {
                lastRoundsSignature = "";
                return;
            }

            var everyone = Conference.Everyone;
            // The signature covers group, id, name and join time of every participant in every
            // group, in a fixed order. Membership or name changes resend rounds; the passage of
            // time alone does not.
            var signature = string.Join(StringTable.GetCachedString159(),
                everyone.OrderBy(p => p.Group)
                    .ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(p => $"{p.Group}{StringTable.GetCachedString90()}{p.Id}{StringTable.GetCachedString90()}{p.Name}{StringTable.GetCachedString90()}{p.Joined.Ticks}"));
            // Without force, an unchanged signature sends nothing.
            if (!force && signature == lastRoundsSignature) return;
            lastRoundsSignature = signature;
            var now = DateTime.Now;
            foreach (var monitor in monitors)
            {
                // Round time counts from the group's start, or from the monitor's own join time
                // when the group has none, and is clamped at 0.
                var started = Conference.StartedOf(monitor.Group);
                var round = new RoundPayload
                {
                    Seconds = (int)Math.Max(0, (now - (started ?? monitor.Joined)).TotalSeconds)
                };
                foreach (var other in everyone)
                {
                    // Others are the participants in the same group, excluding this monitor itself
                    // by reference.
                    if (other.Group != monitor.Group || ReferenceEquals(other, monitor)) continue;
                    round.Others.Add(new RoundParticipant
                    {
                        Id = other.Id,
                        Name2 = other.Name,
                        Number = other.Number,
                        IsPhone = other.Kind == ParticipantKind.Telefon,
                        Outgoing2 = other.Outgoing,
                        Seconds = (int)Math.Max(0, (now - other.Joined).TotalSeconds)
                    });
                }
                // Adds the remote participants reported through the other members of the group.
                // The monitor's own remote list is left out, so it is not told about participants
                // behind itself.
                var remotes = everyone
                    .Where(p => p.Group == monitor.Group && !ReferenceEquals(p, monitor))
                    .SelectMany(p => p.GetRemotes());
                foreach (var remote in remotes)
                {
                    round.Others.Add(new RoundParticipant
                    {
                        Id = remote.Id,
                        Name2 = remote.Name,
                        Number = remote.Number,
                        IsPhone = remote.Kind == ParticipantKind.Telefon,
                        Outgoing2 = remote.Outgoing,
                        Seconds = (int)Math.Max(0, (now - remote.Joined).TotalSeconds)
                    });
                }
                try
                {
                    // Each monitor gets its own serialized round; a failure for one is logged and
                    // the loop continues.
                    SendIntercom(monitor.Id, StringTable.GetCachedString3271(), JsonSerializer.Serialize(round));
                }
                catch (Exception ex)
                {
                    Log.AddLine(StringTable.GetCachedString3284() + ex.Message,
                        Log.Mode.most, ServerEndpoint, null, monitor.Name);
                }
            }
        }

        /// <summary>Runde einer Gegenstelle übernehmen: ihre übrigen Teilnehmer als entfernte Teilnehmer anzeigen.</summary>
        private static void OnRound(string source, string payload)
        {
            // Invalid JSON is logged and ignored; a literal null payload is ignored silently.
            RoundPayload? round;
            try
            {
                round = JsonSerializer.Deserialize<RoundPayload>(payload);
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.GetCachedString3286() + ex.Message,
                    Log.Mode.most, ServerEndpoint, null, source);
                return;
            }
            if (round == null) return;
            var via = DisplayName(source, null);
            // Entries describing this station are dropped. Ids are prefixed with the reporting
            // source, so equal ids from different stations stay distinct. Joined is rebuilt from
            // Seconds: a value of 90 gives now minus 90 seconds, and a negative value counts as 0.
            var remotes = round.Others
                .Where(o => !string.Equals(o.Id, SelfEndpoint, StringComparison.OrdinalIgnoreCase))
                .Select(o => new RemoteParticipant
                {
                    Id = StringTable.GetCachedString6049() + source + StringTable.GetCachedString90() + o.Id,
                    Name = o.Name2,
                    Number = o.Number,
                    Kind = o.IsPhone ? ParticipantKind.Telefon : ParticipantKind.Monitor,
                    Outgoing = o.Outgoing2,
                    Joined = DateTime.Now - TimeSpan.FromSeconds(Math.Max(0, o.Seconds)),
                    Via = via
                })
                .ToList();
            // The round's duration and remote list are handed over per source; the conference
            // keeps them apart by that source.
            Conference.ApplyRemoteRound(source, TimeSpan.FromSeconds(Math.Max(0, round.Seconds)), remotes);
        }

        /// <summary>Die Gegenstelle hat uns gehalten bzw. wieder übernommen.</summary>
        private static void OnHold(string source, string payload)
        {
            // Only monitor legs can be held. The payload is compared with the same text the hold
            // callback in PeerAccepted sends for held, and any other value means resumed.
            var participant = Conference.Find(source);
            if (participant == null || participant.Kind != ParticipantKind.Monitor) return;
            var held = payload.Trim() == StringTable.GetCachedString310();
            // A report that matches the current hold state is ignored, so nothing is logged twice.
            if (participant.HeldByPeer == held) return;
            Conference.MarkHeldByPeer(source, held);
            Log.AddLine(held ? StringTable.GetCachedString3289() : StringTable.GetCachedString3288(),
                Log.Mode.minimal, ServerEndpoint, "In", participant.Name);
            LiveEntry(source, participant.Name, false,
                held ? StringTable.GetCachedString1798() : StringTable.GetCachedString3254());
        }

        /// <summary>Übernimmt den vom Dienst bestimmten eigenen Endpunkt.</summary>
        public static void ApplySelf(string endpoint)
        {
            // A null endpoint becomes an empty string. ApplyPeers filters out the own endpoint
            // using this value, so it only works once ApplySelf has run.
            SelfEndpoint = (endpoint ?? "").Trim();
            SetState(StateFromCalls());
        }

        /// <summary>Übernimmt die Liste der erreichbaren Gegenstellen; nicht mehr erreichbare Monitore verlassen die Konferenz.</summary>
        public static void ApplyPeers(string json)
        {
            // Blank endpoints and this station's own endpoint are removed, and a null result
            // becomes an empty list.
            try
            {
                var peers = JsonSerializer.Deserialize<List<IntercomPeer>>(json)?
                    .Where(p => !string.IsNullOrWhiteSpace(p.Endpoint))
                    .Where(p => !string.Equals(p.Endpoint, SelfEndpoint, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                Peers = peers ?? new List<IntercomPeer>();
                // Each monitor leg whose endpoint is no longer listed leaves without notifying the
                // peer.
                foreach (var monitor in AllMonitors)
                {
                    if (!Peers.Any(p => string.Equals(p.Endpoint, monitor.Id, StringComparison.OrdinalIgnoreCase)))
                        LeaveLeg(monitor.Id, StringTable.GetCachedString3291(), false);
                }
                // The first peer list moves the state from Aus to Bereit; after that the current
                // state is kept.
                SetState(State == IntercomState.Aus ? IntercomState.Bereit : State);
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.GetCachedString1791() + ex.Message,
                    Log.Mode.most, StringTable.TextAt955());
            }
        }

        /// <summary>Fordert die Liste der Gegenstellen neu an.</summary>
        public static void RefreshPeers()
        {
            // As server, the registry pushes the list itself; no request goes out.
            if (IsServer)
            {
                ClientRegistry.PushIntercomPeers();
                return;
            }
            // As client, two requests are sent without waiting: one with the trimmed configured
            // SIP user, and one asking for the list.
            var client = SessionManager.Client;
            if (client == null) return;
            _ = client.SendAsync(StringTable.GetCachedString3293() + (Settings.SipUser ?? "").Trim(), default);
            _ = client.SendAsync(StringTable.GetCachedString3294(), default);
        }

        /// <summary>Alles beenden und den Dienst abschalten.</summary>
        public static void Reset()
        {
            // Legs leave without notifying their peers. Pending calls are cleared without sending
            // anything, so their timeout watchers later find nothing.
            foreach (var monitor in AllMonitors) LeaveLeg(monitor.Id, StringTable.GetCachedString3291(), false);
            lock (Sync)
            {
                IncomingCalls.Clear();
                OutgoingCalls.Clear();
            }
            Ringer.Stop();
            // The empty peer list and the Aus state together mean the next ApplyPeers moves the
            // state back to Bereit.
            Peers = Array.Empty<IntercomPeer>();
            SetState(IntercomState.Aus);
        }

        /// <summary>Eigener Stationsname.</summary>
        public static string OwnName()
        {
            // The machine name is the payload of invites and accepts, and the peer uses it as the
            // display name.
            return Environment.MachineName;
        }

        /// <summary>Anzeigename: übergebener Name, sonst Name aus der Gegenstellen-Liste, sonst Endpunkt.</summary>
        private static string DisplayName(string endpoint, string? name)
        {
            // Order: a non-blank given name, then the peer list's name for the endpoint, then the
            // endpoint itself. The same string-table value that server-sent lines carry as their
            // source is shown with a fixed text instead.
            name = (name ?? "").Trim();
            if (name.Length > 0) return name;
            var peer = Peers.FirstOrDefault(p => string.Equals(p.Endpoint, endpoint, StringComparison.OrdinalIgnoreCase));
            if (peer != null && peer.Name.Length > 0) return peer.Name;
            return string.Equals(endpoint, StringTable.GetCachedString749(), StringComparison.OrdinalIgnoreCase)
                ? StringTable.GetCachedString99()
                : endpoint;
        }

        /// <summary>Runde für einen Monitor: Gesprächsdauer und die übrigen Teilnehmer.</summary>
        private sealed class RoundPayload
        {
            /// <summary>
            /// The JSON names are the wire format shared with peers; both sides must use the same
            /// names.
            /// </summary>
            [JsonPropertyName("seconds")]
            public int Seconds { get; set; }

            /// <summary>
            /// A payload without "others" keeps this empty list, so OnRound can enumerate it.
            /// </summary>
            [JsonPropertyName("others")]
            public List<RoundParticipant> Others { get; set; } = new();
        }

        /// <summary>
        /// One entry of a round. The C# property names differ from the JSON names, and only the
        /// attributes decide the wire format.
        /// </summary>
        private sealed class RoundParticipant
        {
            [JsonPropertyName("id")]
            public string Id { get; set; } = "";

            [JsonPropertyName("name")]
            public string Name2 { get; set; } = "";

            [JsonPropertyName("number")]
            public string Number { get; set; } = "";

            [JsonPropertyName("phone")]
            public bool IsPhone { get; set; }

            [JsonPropertyName("outgoing")]
            public bool Outgoing2 { get; set; }

            [JsonPropertyName("seconds")]
            public int Seconds { get; set; }
        }

        /// <summary>Ein klingelnder oder offener Ruf.</summary>
        public sealed class PendingCall
        {
            /// <summary>
            /// Also the dictionary key, compared case-insensitively.
            /// </summary>
            public string Endpoint { get; init; } = "";

            public string Name { get; init; } = "";

            /// <summary>
            /// Orders calls, so the oldest one is answered or rejected first when no endpoint is
            /// given.
            /// </summary>
            public DateTime Since { get; init; }

            /// <summary>
            /// The group to join on accept; a value of 0 or less means the group active at that
            /// time.
            /// </summary>
            public int Group { get; init; }

            /// <summary>
            /// Set only when Call detached a running conference; ReturnFromWaiting and the
            /// join-current merge use it.
            /// </summary>
            public int? ReturnGroup { get; init; }

            /// <summary>
            /// Set by join requests, so that the group set aside is merged back after the peer
            /// accepts.
            /// </summary>
            public bool JoinCurrent { get; init; }
        }
    }
}
