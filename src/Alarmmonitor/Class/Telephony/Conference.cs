using System.Runtime.Versioning;
using Alarmmonitor.Class.Audio;
using Localization;

namespace Alarmmonitor.Class.Telephony;

/// <summary>
/// The conference model: which callers are on which switchboard group,
/// which of them are held, the calls that just ended, and each group's
/// call record and recording.
///
/// It holds the roster and answers what the dispatcher would ask about it.
/// It opens no socket and draws no window; legs are opened and closed
/// through the mixer, and the window redraws on <see cref="Changed"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Conference {
    /// <summary>
    /// Raised after anything the window should redraw — a joiner, a merge,
    /// a leaver. Subscribers marshal themselves; this fires on whichever
    /// thread made the change.
    /// </summary>
    public static event Action? Changed;

    static readonly object Gate = new();
    static readonly List<Participant> Roster = [];
    static readonly HashSet<int> AbandonedGroups = [];
    static readonly Dictionary<int, CallSession> Sessions = [];
    static readonly Dictionary<string, System.Threading.CancellationTokenSource> HoldAnnouncers = new(StringComparer.OrdinalIgnoreCase);
    static readonly object AnnounceGate = new();

    /// <summary>The people on the active switchboard group — one talk path, all of whom hear each other.</summary>
    public static IReadOnlyList<Participant> Participants {
        get { lock (Gate) return Roster.Where(p => p.Group == AudioMixer.ActiveGroup).ToList(); }
    }

    /// <summary>Callers parked on other switchboard groups, each still on a live leg.</summary>
    public static IReadOnlyList<Participant> Background {
        get { lock (Gate) return Roster.Where(p => p.Group != AudioMixer.ActiveGroup).ToList(); }
    }

    /// <summary>Every caller the phone is carrying, active or parked.</summary>
    public static IReadOnlyList<Participant> Everyone {
        get { lock (Gate) return [.. Roster]; }
    }

    private static List<Participant> Snapshot() => [.. Everyone];

    /// <summary>How long a hangup stays in the tray before it goes.</summary>
    public static readonly TimeSpan EndedLinger = TimeSpan.FromSeconds(5);

    static readonly List<EndedCall> EndedCalls = [];

    /// <summary>
    /// The calls that just ended, for the window to put in its tray for a
    /// moment, newest first. Expired entries are filtered on read, so callers
    /// never see one past its linger no matter when they look.
    /// </summary>
    public static IReadOnlyList<EndedCall> RecentlyEnded {
        get {
            DateTime now;
            now = DateTime.Now;
            // The time is read once before the lock, so every entry is measured against the same
            // instant; an entry exactly EndedLinger old still shows.
            lock (Gate) return [.. EndedCalls.Where(c => now - c.Ended <= EndedLinger).OrderByDescending(c => c.Ended)];
        }
    }

    /// <summary>
    /// The purge runs half a second past the linger so every entry added with this delay is already
    /// expired when it runs; an entry that is not yet expired stays, and RecentlyEnded filters it
    /// out on read anyway.
    /// </summary>
    static void SchedulePurge() => Task.Delay(EndedLinger + TimeSpan.FromMilliseconds(500)).ContinueWith(_ => {
        var purgeTime = DateTime.Now;
        bool pruned;
        // RemoveAll runs under Gate, but RaiseChanged runs outside it so a subscriber that reads a
        // property taking Gate never runs while the lock is held.
        lock (Gate) pruned = EndedCalls.RemoveAll(c => purgeTime - c.Ended > EndedLinger) > 0;
        if (pruned) RaiseChanged();
    });

    /// <summary>A call has ended.</summary>
    /// <param name="Id">The peer id.</param>
    /// <param name="Name">The caller display name.</param>
    /// <param name="Number">The caller number.</param>
    /// <param name="Outgoing">Whether the call was outgoing.</param>
    /// <param name="Kind">The kind of leg the call was on.</param>
    /// <param name="Duration">How long the line had been up.</param>
    /// <param name="Ended">When it ended.</param>
    public sealed class EndedCall {
        public string Id { get; init; } = StringTable.GetCachedString20();
        public string Name { get; init; } = StringTable.GetCachedString20();
        public string Number { get; init; } = StringTable.GetCachedString20();
        public bool Outgoing { get; init; }
        public ParticipantKind Kind { get; init; }
        public TimeSpan Duration { get; init; }
        public DateTime Ended { get; init; }
    }

    /// <summary>One group's round: when it began, its call record and its recording.</summary>
    private sealed class CallSession {
        public DateTime StartedAt { get; } = DateTime.Now;
        public CallRecord Record { get; init; } = null!;
        public CallRecorder? Recorder { get; set; }
    }

    /// <summary>People on the active group.</summary>
    public static int Count => Participants.Count;

    /// <summary>Whether the active group is carrying a call.</summary>
    public static bool IsRunning => Count > 0;

    /// <summary>
    /// When the active group's current call round began. Null when the group
    /// is carrying nothing.
    /// </summary>
    public static DateTime? Started => StartedOf(AudioMixer.ActiveGroup);

    /// <summary>
    /// The <see cref="Started"/> reading for <paramref name="group"/>: the
    /// earlier of its round's own start and any start its participants carry.
    /// </summary>
    public static DateTime? StartedOf(int group) {
        lock (Gate) return StartedUnlocked(group);
    }

    /// <summary>The roster's common base, under the roster lock.</summary>
    private static DateTime? StartedUnlocked(int group) {
        // A group without a session, such as one whose round has ended, still reports the earliest
        // start among its participants, or null when none carries one.
        DateTime? started = Sessions.TryGetValue(group, out var session) ? session.StartedAt : null;
        foreach (var participant in Roster) {
            if (participant.Group != group || participant.GetRemoteStarted() is not { } candidate)
                continue;
            // The earliest start wins, so a remote round that began before this computer joined
            // pulls the reading back to the remote start.
            if (started is not { } current || candidate < current)
                started = candidate;
        }
        return started;
    }

    /// <summary>
    /// The people on other computers that the callers on the active group
    /// carried in.
    /// </summary>
    public static IReadOnlyList<RemoteParticipant> RemoteParticipants {
        get {
            var targetGroup = AudioMixer.ActiveGroup;
            lock (Gate) return [.. Roster.Where(p => p.Group == targetGroup).SelectMany(p => p.GetRemotes())];
        }
    }

    /// <summary>
    /// Takes over what a remote computer reports for one caller: how long its
    /// round has been running, and who else is in it.
    /// </summary>
    public static void ApplyRemoteRound(string id, TimeSpan running, IEnumerable<RemoteParticipant> others) {
        var participant = Find(id);
        // Only Muster legs take over a remote round; an unknown id or any other kind is ignored
        // without raising Changed.
        if (participant == null || participant.Kind != ParticipantKind.Muster)
            return;
        // The remote report gives elapsed time rather than a start instant, so the start is
        // rebuilt on this computer's clock; a round running 90 seconds seen at 10:00:00 starts at
        // 09:58:30.
        participant.SetRemoteStarted(DateTime.Now - running);
        participant.SetRemotes([.. others]);
        RaiseChanged();
    }

    /// <summary>One switchboard group, as the window reads it: its own caller count and round of the clock.</summary>
    public sealed class RoundView {
        public int Group { get; init; }
        public bool Active { get; init; }
        public int Count { get; init; }
        public DateTime Started { get; init; }
        public string Names { get; init; } = StringTable.GetCachedString20();
        public bool Recording { get; init; }

        /// <summary>This round's length as of now, on this computer's own clock.</summary>
        public TimeSpan Duration => DateTime.Now - Started;
    }

    /// <summary>
    /// Every group that is carrying a call and was not abandoned, active
    /// first and then oldest first — each group one round, named by who is
    /// on it.
    /// </summary>
    public static IReadOnlyList<RoundView> Rounds {
        get {
            var activeGroup = AudioMixer.ActiveGroup;
            lock (Gate)
                return [..Roster.GroupBy(p => p.Group).Where(g => !AbandonedGroups.Contains(g.Key)).Select(g => {
                    Sessions.TryGetValue(g.Key, out var session);
                    var remote = g.SelectMany(p => p.GetRemotes()).ToList();
                    return new RoundView {
                        Group = g.Key,
                        Active = g.Key == activeGroup,
                        Count = g.Count() + remote.Count,
                        Started = StartedUnlocked(g.Key) ?? g.Min(p => p.Joined),
                        Names = string.Join(StringTable.GetCachedString59(), g.Select(p => p.Name).Concat(remote.Select(r => r.Name))),
                        Recording = session?.Recorder != null,
                    };
                }).OrderByDescending(r => r.Active).ThenBy(r => r.Started)];
        }
    }

    /// <summary>Whether there is more than one person on the active group.</summary>
    public static bool IsConference => Count > 1;

    /// <summary>Finds a participant by id.</summary>
    /// <param name="id">The peer id.</param>
    /// <returns>The participant, or null.</returns>
    public static Participant? Find(string id) {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        lock (Gate) return Roster.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    static void RaiseChanged() {
        // A throwing subscriber is logged and swallowed so it cannot abort the change that raised
        // the event; later subscribers in the chain are skipped for that raise.
        try { Changed?.Invoke(); } catch (Exception ex) { Log.AddLine(StringTable.aEv() + ex.Message, Log.Mode.most, StringTable.GetCachedString45()); }
    }

    /// <summary>
    /// A leg comes up on the switchboard and joins the roster.
    /// </summary>
    /// <param name="id">The peer id.</param>
    /// <param name="name">The caller display name.</param>
    /// <param name="number">The caller number.</param>
    /// <param name="kind">The kind of leg.</param>
    /// <param name="outgoing">Whether the call was outgoing.</param>
    /// <param name="hangup">How to end the line.</param>
    /// <param name="hold">How to put the line on and off hold.</param>
    /// <param name="incident">The call's operation number (<c>Einsatz</c>), empty for none. Written onto the round's record.</param>
    /// <param name="targetGroup">The group the line goes on; the active group when null.</param>
    public static Participant Join(string id, string name, string number, ParticipantKind kind,
        bool outgoing, Action hangup, Action<bool>? hold = null, string incident = "", int? targetGroup = null) {
        var group = targetGroup ?? AudioMixer.ActiveGroup;
        Participant participant;
        CallSession session;
        participant = new() { Id = id, Name = name, Number = number, Kind = kind, Outgoing = outgoing, Group = group, Hangup = hangup, Hold = hold };
        lock (Gate) {
            // The round's record is built from the first leg's number, name and direction; later
            // legs only add names to its participant list.
            if (!Sessions.TryGetValue(group, out session)) {
                // The first leg on a group opens its round: a call record and
                // its recording.
                var record = new CallRecord(number, name, outgoing) { Einsatz = incident ?? StringTable.GetCachedString20() };
                record.MarkAnswered();
                var created = new CallSession { Record = record };
                created.Recorder = CallRecorder.Start(record);
                session = created;
                Sessions[group] = session;
            } else if (!string.IsNullOrWhiteSpace(incident) && session.Record.Einsatz.Length == 0) session.Record.Einsatz = incident;
            Roster.Add(participant);
            UpdateRecordParticipants(group, session);
        }
        // A record is written to the call history only once it carries an incident number, and
        // again on every later join while it does.
        if (session.Record.Einsatz.Length > 0)
            CallHistory.Add(session.Record);
        // When opening the leg fails, the participant still joins the roster with no leg, and
        // later steps must cope with Leg being null.
        try { participant.Leg = AudioMixer.OpenLeg(id, name, group); } catch (Exception ex) { Log.AddLine(StringTable.aEw() + ex.Message, Log.Mode.minimal, StringTable.GetCachedString45(), null, name); }
        // The leg is added to the recorder after it is opened outside the lock, since only then
        // does the participant have a leg to add.
        lock (Gate) session.Recorder?.AddLeg(participant.Leg);
        // The active group is read again here, so a switch made while the leg was opening decides
        // whether it starts held.
        if (group != AudioMixer.ActiveGroup) {
            // A leg opened off the active group starts on hold, and so does
            // its group's recording.
            SetHeld(participant, true);
            PauseRecording(group, true);
        }
        RaiseChanged();
        return participant;
    }

    /// <summary>
    /// Moves every call on one switchboard group onto the active one.
    /// </summary>
    /// <param name="group">The group whose calls move.</param>
    public static void Merge(int group) {
        List<Participant> moving;
        bool activeEmpty;
        var activeGroup = AudioMixer.ActiveGroup;
        if (group == activeGroup)
            return;
        lock (Gate) {
            moving = Roster.Where(p => p.Group == group).ToList();
            // With nobody on the active group there is nothing to merge into;
            // the other group simply becomes the active one.
            activeEmpty = !Roster.Any(p => p.Group == activeGroup);
        }
        if (moving.Count == 0)
            return;
        if (activeEmpty) {
            // Switching instead of moving keeps the other group's session and recording, rather
            // than ending its round into an empty one.
            Switch(group);
            return;
        }
        foreach (var participant in moving) {
            participant.Group = activeGroup;
            if (participant.Leg != null) {
                participant.Leg.Group = activeGroup;
                participant.Leg.ApplyVolume();
            }
        }
        // The merged group's round ends here: once its callers are moved, nobody is left on it, so
        // its recording stops and its record goes to the history.
        EndRound(group);
        lock (Gate) {
            // The moved legs join the active round's recording.
            if (Sessions.TryGetValue(activeGroup, out var session)) {
                foreach (var participant in moving) session.Recorder?.AddLeg(participant.Leg);
                UpdateRecordParticipants(activeGroup, session);
            }
        }
        // Moved callers are released only after their legs are on the active group and in its
        // recording, so their voice is not mixed while still routed to the old group.
        foreach (var participant in moving) SetHeld(participant, false);
        Log.AddLine(StringTable.aEx(), Log.Mode.minimal, StringTable.GetCachedString45(), null, string.Join(StringTable.GetCachedString59(), moving.Select(p => p.Name)));
        RaiseChanged();
    }

    static void UpdateRecordParticipants(int group, CallSession session) {
        List<string> names;
        names = [.. Roster.Where(p => p.Group == group).Select(p => p.Name)];
        // A one-person round lists no participants; names appear only from two callers up.
        session.Record.Participants = names.Count > 1 ? string.Join(StringTable.GetCachedString59(), names) : StringTable.GetCachedString20();
    }

    /// <summary>
    /// A leg goes down. The line is released and the mix follows.
    /// </summary>
    /// <param name="id">The peer id.</param>
    /// <param name="selfEnded">True when this side ended the leg itself; such a leg plays no hangup tone and goes to no tray.</param>
    public static void Leave(string id, bool selfEnded = false) {
        bool roundOver;
        Participant? leaving;
        Participant? abandonedSurvivor = null, backgroundSurvivor = null;
        bool ended = false, playTone = false;
        lock (Gate) {
            leaving = Roster.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            if (leaving == null) return;
            Roster.Remove(leaving);
            // Hold music is cancelled under Gate because HoldAnnouncers is only touched under that
            // lock.
            CancelHoldMusic(leaving.Id);
            var rest = Roster.Where(p => p.Group == leaving.Group).ToList();
            // The round ends only when nobody is left on the leaving caller's group, checked in
            // the same lock as the removal.
            roundOver = rest.Count == 0;
            // A single caller left behind on an abandoned group is let go; one
            // left alone on a background group is held.
            if (rest.Count == 1 && AbandonedGroups.Contains(leaving.Group)) abandonedSurvivor = rest[0];
            else if (rest.Count == 1 && leaving.Group != AudioMixer.ActiveGroup) backgroundSurvivor = rest[0];
            // A caller hanging up on the active group gets the hangup tone.
            playTone = !selfEnded && leaving.Group == AudioMixer.ActiveGroup;
            if (!selfEnded) {
                EndedCalls.Add(new EndedCall {
                    Id = leaving.Id,
                    Name = leaving.Name,
                    Number = leaving.Number,
                    Outgoing = leaving.Outgoing,
                    Kind = leaving.Kind,
                    Duration = leaving.Duration,
                    Ended = DateTime.Now,
                });
                ended = true;
            }
        }
        // Each ended call schedules its own purge, so entries added at different times each get
        // cleared after their own linger.
        if (ended) SchedulePurge();
        if (playTone) HangupTone.Play();
        AudioMixer.CloseLeg(leaving.Leg);
        if (backgroundSurvivor != null) SetHeld(backgroundSurvivor, true);
        if (abandonedSurvivor != null) {
            Log.AddLine(StringTable.aEy(), Log.Mode.minimal, StringTable.GetCachedString45(), StringTable.GetCachedString80(), abandonedSurvivor.Name);
            // Kick calls Leave with selfEnded, so the let-go survivor plays no tone and goes to no
            // tray; with nobody left, that inner Leave ends the round, and the EndRound below
            // finds no session and returns.
            Kick(abandonedSurvivor.Id);
        }
        if (roundOver)
            EndRound(leaving.Group);
        RaiseChanged();
    }

    /// <summary>
    /// Removes one caller from the line, leaving the rest talking.
    /// </summary>
    /// <param name="id">The caller to remove.</param>
    public static void Kick(string id) {
        // The line is hung up first, then the caller leaves the roster.
        var participant = Find(id);
        if (participant == null)
            return;
        Log.AddLine(StringTable.aEz(), Log.Mode.minimal, StringTable.GetCachedString45(), StringTable.GetCachedString80(), participant.Name);
        try { participant.Hangup?.Invoke(); } catch (Exception ex) { Log.AddLine(StringTable.aea() + ex.Message, Log.Mode.most, StringTable.GetCachedString45(), null, participant.Name); }
        // Leave runs even when the hangup action throws, so the roster never keeps a caller whose
        // line was told to end.
        Leave(id, selfEnded: true);
    }

    /// <summary>Removes every caller from the line.</summary>
    public static void EndAll() {
        // Kicking works from a copy, because each Kick removes from the roster while the loop
        // walks it.
        foreach (var participant in Snapshot())
            Kick(participant.Id);
    }

    /// <summary>
    /// Ends a group's round once nobody is left on it: its recording stops and
    /// its record goes into the call history.
    /// </summary>
    /// <param name="group">The switchboard group to retire.</param>
    static void EndRound(int group) {
        CallSession? session;
        lock (Gate) {
            AbandonedGroups.Remove(group);
            // An abandoned mark is cleared even when the group has no session, so a reused group
            // number does not start out abandoned.
            if (!Sessions.Remove(group, out session)) return;
        }
        session.Recorder?.Stop();
        session.Record.MarkEnded();
        CallHistory.Add(session.Record);
    }

    /// <summary>Whether any caller is parked on a group other than the active one.</summary>
    public static bool Detached => Background.Count > 0;

    /// <summary>
    /// Sets the active group's callers down to talk among themselves, and
    /// switches to a fresh, empty group.
    /// </summary>
    public static void Detach() {
        if (!IsRunning) return;
        Switch(AudioMixer.NewGroup());
    }

    /// <summary>
    /// Sets the whole conference aside: the active group's callers are left
    /// on their group, the operator switches to a fresh, empty group, and the
    /// old group is marked abandoned, so it drops out of <see cref="Rounds"/>
    /// and a single caller left on it is let go.
    /// </summary>
    public static void Abandon() {
        if (!IsRunning) return;
        var group = AudioMixer.ActiveGroup;
        // The group is read before Detach, since Detach moves the active group to a new one.
        Detach();
        // The mark goes on after the switch, so the survivor rule in Leave applies only to callers
        // set aside this way.
        Participant? lone;
        lock (Gate) {
            AbandonedGroups.Add(group);
            var rest = Roster.Where(p => p.Group == group).ToList();
            lone = rest.Count == 1 ? rest[0] : null;
        }
        // A single caller set aside on the abandoned group is let go at once.
        if (lone != null) Kick(lone.Id);
        Log.AddLine(StringTable.aeB(), Log.Mode.minimal, StringTable.GetCachedString45());
        RaiseChanged();
    }

    /// <summary>
    /// Brings one switchboard group to the front, moving the others back.
    /// </summary>
    /// <param name="group">The group to switch to.</param>
    public static void Switch(int group) {
        List<Participant> leaving, arriving;
        var fromGroup = AudioMixer.ActiveGroup;
        if (group == fromGroup)
            return;
        leaving = [.. Snapshot().Where(p => p.Group == fromGroup)];
        arriving = [.. Snapshot().Where(p => p.Group == group)];
        // A single caller left behind is put on hold.
        if (leaving.Count == 1)
            SetHeld(leaving[0], true);
        // The group we leave stops recording, the one we go to resumes.
        PauseRecording(fromGroup, true);
        // Recordings pause and resume on either side of the switch, so neither group records while
        // the other is on the talk path.
        AudioMixer.SetActiveGroup(group, false);
        PauseRecording(group, false);
        foreach (var participant in arriving) SetHeld(participant, false);
        if (leaving.Count > 0) Log.AddLine(arriving.Count > 0 ? StringTable.aec() : StringTable.aeC(), Log.Mode.minimal, StringTable.GetCachedString45(), null, string.Join(StringTable.GetCachedString59(), leaving.Select(p => p.Name)));
        else if (arriving.Count > 0) Log.AddLine(StringTable.aed(), Log.Mode.minimal, StringTable.GetCachedString45(), null, string.Join(StringTable.GetCachedString59(), arriving.Select(p => p.Name)));
        RaiseChanged();
    }

    /// <summary>
    /// Puts one caller on hold or lifts it back, without disturbing the others.
    /// </summary>
    /// <param name="participant">The participant.</param>
    /// <param name="held">True to hold, false to resume.</param>
    static void SetHeld(Participant participant, bool held) {
        // Calling with the current state does nothing, so hold music, the leg flag and the hold
        // action fire once per real change.
        if (participant.Held == held)
            return;
        participant.Held = held;
        if (participant.Leg != null)
            participant.Leg.OnHold = held;
        if (held) StartHoldMusic(participant); else StopHoldMusic(participant);
        try { participant.Hold?.Invoke(held); } catch (Exception ex) { Log.AddLine(StringTable.aeE() + ex.Message, Log.Mode.most, StringTable.GetCachedString45(), null, participant.Name); }
    }

    /// <summary>
    /// Starts the hold music the leg repeats until the hold is lifted.
    /// </summary>
    /// <param name="participant">The held participant.</param>
    static void StartHoldMusic(Participant participant) {
        var leg = participant.Leg;
        if (leg == null)
            return;
        System.Threading.CancellationTokenSource cancellation;
        cancellation = new();
        lock (Gate) {
            // Any earlier announcer for the same id is cancelled first, so one caller never has
            // two loops repeating hold music.
            CancelHoldMusic(participant.Id);
            HoldAnnouncers[participant.Id] = cancellation;
        }
        Task.Run(async () => {
            try {
                var pcm = Announcement.HoldMusicPcm();
                // With no hold music the loop ends at once and the caller hears silence, though
                // the announcer entry stays until it is cancelled.
                if (pcm.Length == 0)
                    return;
                while (!cancellation.Token.IsCancellationRequested) {
                    // The cancellation check is repeated under AnnounceGate, so once StopHoldMusic
                    // clears the announcement under that lock, no loop can start it again.
                    lock (AnnounceGate)
                        if (!cancellation.Token.IsCancellationRequested && !leg.IsAnnouncing)
                            leg.Announce(pcm);
                    // The loop checks every 200 milliseconds and starts the music again when the
                    // leg has stopped announcing, so the music repeats until cancelled.
                    await Task.Delay(200, cancellation.Token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) { }
        });
    }

    static void StopHoldMusic(Participant participant) {
        lock (Gate) CancelHoldMusic(participant.Id);
        lock (AnnounceGate) participant.Leg?.ClearAnnounce();
    }

    static void CancelHoldMusic(string id) {
        // Callers must hold Gate, because HoldAnnouncers is only read and changed under that lock.
        if (!HoldAnnouncers.Remove(id, out var cancellation)) return;
        try {
            // Cancel runs under AnnounceGate, so it cannot fall between a loop's check and its
            // Announce call.
            lock (AnnounceGate)
                cancellation.Cancel();
            cancellation.Dispose();
        } catch {
        }
    }

    /// <summary>Puts everyone on hold, or lets everyone talk.</summary>
    public static void ToggleHoldAll() {
        var participants = Participants;
        if (participants.Count == 0)
            return;
        // Hold everyone if anyone is still talking, otherwise release everyone.
        var hold = participants.Any(p => !p.Held);
        foreach (var participant in participants)
            SetHeld(participant, hold);
        Log.AddLine(hold ? StringTable.aef() : StringTable.aeF(), Log.Mode.minimal, StringTable.GetCachedString45());
        RaiseChanged();
    }

    /// <summary>Whether the active group is on hold entirely.</summary>
    public static bool AllHeld => Participants is { Count: > 0 } participants && participants.All(p => p.Held);

    /// <summary>
    /// Puts one caller on hold, or lifts it, named for the log.
    /// </summary>
    /// <param name="id">The peer id.</param>
    public static void ToggleHeld(string id) {
        var participant = Find(id);
        if (participant == null)
            return;
        SetHeld(participant, !participant.Held);
        Log.AddLine(participant.Held ? StringTable.aeH() : StringTable.aeg(), Log.Mode.minimal, StringTable.GetCachedString45(), StringTable.GetCachedString80(), participant.Name);
        RaiseChanged();
    }

    /// <summary>
    /// Marks a caller held or not, silently — no hold music, no log line.
    /// </summary>
    /// <param name="id">The peer id.</param>
    /// <param name="held">Whether the caller is held.</param>
    public static void MarkHeld(string id, bool held) {
        var participant = Find(id);
        if (participant == null || participant.Held == held) return;
        // Only the Held flag changes; the leg, hold music and hold action are left alone, so
        // SetHeld later sees this state and skips them.
        participant.Held = held;
        RaiseChanged();
    }

    /// <summary>
    /// Sets whether the peer has put the caller on hold.
    /// </summary>
    /// <param name="id">The peer id.</param>
    /// <param name="held">Whether the caller is held by the peer.</param>
    public static void MarkHeldByPeer(string id, bool held) {
        var participant = Find(id);
        if (participant == null || participant.HeldByPeer == held) return;
        participant.HeldByPeer = held;
        RaiseChanged();
    }

    /// <summary>
    /// Names the active round's call for <c>Einsatz</c>, the operation number;
    /// empty clears it. A named record is written to the call history.
    /// </summary>
    /// <param name="incident">The operation number, or empty to clear.</param>
    public static void SetIncident(string incident) {
        CallRecord? record;
        lock (Gate) {
            if (!Sessions.TryGetValue(AudioMixer.ActiveGroup, out var session)) return;
            // An incident given as null clears it like an empty one, and surrounding spaces are
            // dropped before the length test below.
            session.Record.Einsatz = (incident ?? StringTable.GetCachedString20()).Trim();
            record = session.Record;
        }
        if (record.Einsatz.Length > 0) CallHistory.Add(record);
        RaiseChanged();
    }

    /// <summary>The active group's current <c>Einsatz</c>.</summary>
    public static string Einsatz {
        get { lock (Gate) return Sessions.TryGetValue(AudioMixer.ActiveGroup, out var session) ? session.Record.Einsatz : StringTable.GetCachedString20(); }
    }

    /// <summary>Pauses or resumes a group's recording — a group that is not on the talk path carries no voice.</summary>
    static void PauseRecording(int group, bool paused) {
        // A group without a session or recorder is left alone.
        lock (Gate) if (Sessions.TryGetValue(group, out var session) && session.Recorder != null) session.Recorder.Paused = paused;
    }

    /// <summary>Turns the active group's recording on or off.</summary>
    /// <param name="on">Whether recording is on.</param>
    public static void SetRecording(bool on) {
        lock (Gate) {
            if (!Sessions.TryGetValue(AudioMixer.ActiveGroup, out var session)) return;
            if (session.Recorder != null) {
                // Turning on an already recording round, or off one already muted, does nothing
                // and logs nothing.
                if (session.Recorder.Muted == !on) return;
                // Recording is turned off by muting the recorder rather than stopping it, so the
                // same recorder resumes later.
                session.Recorder.Muted = !on;
                Log.AddLine(on ? StringTable.aei() : StringTable.aeI(), Log.Mode.minimal, StringTable.GetCachedString45());
            } else if (on) {
                // No recorder yet: start one and add every leg already on the group.
                session.Record.StartRecording();
                session.Recorder = CallRecorder.Start(session.Record);
                // Legs that failed to open are passed as null here, as in Join.
                foreach (var participant in Roster.Where(p => p.Group == AudioMixer.ActiveGroup)) session.Recorder?.AddLeg(participant.Leg);
                Log.AddLine(StringTable.aei(), Log.Mode.minimal, StringTable.GetCachedString45());
            } else return;
        }
        RaiseChanged();
    }

    /// <summary>Whether the active group's call is being recorded.</summary>
    public static bool IsRecording {
        // A recorder that is present but muted does not count as recording.
        get { lock (Gate) return Sessions.TryGetValue(AudioMixer.ActiveGroup, out var session) && session.Recorder is { Muted: false }; }
    }

    /// <summary>
    /// A short line naming the callers on the active group, each marked when
    /// muted or held.
    /// </summary>
    /// <returns>The caller names.</returns>
    public static string Describe() {
        var labels = Participants.Select(p => p.Muted ? p.Name + StringTable.BGI() : p.Held ? p.Name + StringTable.BGh() : p.Name).ToList();
        return labels.Count == 0 ? StringTable.GetCachedString20() : string.Join(StringTable.GetCachedString59(), labels);
    }
}
