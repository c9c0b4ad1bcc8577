/*
 * Runs a SIP phone inside the application on top of SIPSorcery. StartAsync builds a transport, a
 * shared user agent that receives incoming INVITEs, a registration agent and a watchdog timer.
 * Every call, whether dialed or received, becomes a CallLeg in the shared Legs list, which is
 * guarded by Lock. The first dialed leg reuses the shared agent; further dialed legs get their own
 * transport and agent. Agent events reach OnAnswered and RemoveLeg through handlers set in
 * WireLeg; these bind audio to the mixer or the conference, log, mirror the call into the monitor
 * list, fire triggers and recompute State through RefreshState, which raises Changed. StartAsync
 * calls StopAsync first, so a restart always begins from an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.Trigger;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace Alarmmonitor.Class.Telephony
{
    /// <summary>
    /// Interner SIP-Endpunkt: Registrierung am Server, ein- und ausgehende Anrufe als parallele Legs,
    /// Halten, Uebergabe und Einbindung in Konferenz und <see cref="AudioMixer"/>.
    ///
    /// Zwei Betriebsarten, je nach Einstellung "SipUseMixer":
    ///  • Mixer:  jedes Gespraech spricht ueber einen eigenen <see cref="MixerAudioEndPoint"/>.
    ///  • Direkt: das Gespraech laeuft ueber das Windows-Audiogeraet.
    /// Hintergrundanrufe laufen immer ueber den Mixer.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class SipPhone
    {
        /// <summary>
        /// Eine Gegenstelle: ausgehend oder eingehend, mit eigenem Agent und eigener Media-Session.
        /// </summary>
        private sealed class CallLeg
        {
            /// <summary>Kurzer Schluessel fuer Anzeige, Auflegen und die Oberflaeche.</summary>
            public string Id2 = Guid.NewGuid().ToString(Strings.GuidFormat).Substring(0, 8);
            /// <summary>
            /// Set only for a leg dialed while another leg already exists; a null value means the
            /// leg runs on the shared transport. ReleaseLeg shuts it down after the call ends.
            /// </summary>
            public SIPTransport? Transport;
            /// <summary>
            /// Assigned in CallInternalAsync or OnIncomingCall before the leg goes into Legs, so
            /// every listed leg has an agent.
            /// </summary>
            public SIPUserAgent UserAgent = null!;
            /// <summary>
            /// Set by CreateMediaSession only in mixer mode or for background legs, and null for
            /// direct Windows audio. CheckLegProgress reads its block counters, and OnAnswered
            /// binds it to a mixer leg.
            /// </summary>
            public MixerAudioEndPoint? MediaEndpoint;
            /// <summary>
            /// Created by CreateMediaSession; ApplyNegotiatedDestination and ApplyHold later adjust
            /// its RTP target and stream direction.
            /// </summary>
            public VoIPMediaSession? MediaSession;
            /// <summary>
            /// Non-null exactly while a received call is still ringing. HasIncoming, Incoming,
            /// AnswerAsync, Reject and the Eingehend branch of RefreshState all key on it. It is
            /// cleared on answer, reject, cancel or release.
            /// </summary>
            public SIPServerUserAgent? ServerAgent;
            /// <summary>
            /// True for legs created by CallInternalAsync, which dials out, and false for legs
            /// created by OnIncomingCall. Dialing, UpdateRingback, the log direction, list entries,
            /// trigger CallDirection and the choice between Hangup and Cancel in ReleaseLeg all
            /// read it this way.
            /// </summary>
            public bool IsIncoming;
            /// <summary>
            /// Background legs get their own mixer group, never join the conference and fire no
            /// triggers.
            /// </summary>
            public bool IsBackground;
            /// <summary>Anruf in der Liste der Funkleitstelle zeigen.</summary>
            public bool ShowInMonitor = true;
            /// <summary>
            /// Used only by background legs: OnAnswered opens it in a new group, ReleaseLeg closes
            /// it, and IsolatedLegOf exposes it.
            /// </summary>
            public AudioMixer.Leg? AudioLeg;
            /// <summary>
            /// Set in OnAnswered; most queries, the watchdog and hold handling only look at
            /// answered legs.
            /// </summary>
            public bool IsAnswered;
            /// <summary>
            /// Set by the ringing handler and cleared on answer; it drives the Klingelt state and
            /// the Ringing flag in Dialing.
            /// </summary>
            public bool IsRinging;
            /// <summary>
            /// A flag only. TrySetHold flips it, and OnHold and ToggleHold read it.
            /// </summary>
            public bool IsOnHold;
            /// <summary>
            /// Set at answer time; FormatDuration returns empty while it is null.
            /// </summary>
            public DateTime? StartedAt;
            /// <summary>
            /// Tells Gesprochen whether the monitor list entry already exists, so that it updates
            /// the entry instead of adding another.
            /// </summary>
            public bool IsListed;
            /// <summary>
            /// Set after Reject or a successful transfer, so that ReleaseLeg sends neither BYE nor
            /// CANCEL for a dialog that is already closed.
            /// </summary>
            public bool IsFinished;
            /// <summary>
            /// Block counters seen at the previous watchdog tick. The two stall flags that follow
            /// make CheckLegProgress log a stall once, and log it again only after the counter has
            /// moved.
            /// </summary>
            public long LastSentBlocks;
            public long LastReceivedBlocks;
            public bool IsSendStalled;
            public bool IsReceiveStalled;
            /// <summary>Mixer-Gruppe, in die der Leg beim Annehmen einlaeuft.</summary>
            public int ConferenceGroup;
            /// <summary>Gruppe einer beim Waehlen zurueckgelassenen Konferenz.</summary>
            public int? PendingGroup;
            /// <summary>Beim Annehmen die zurueckgelassene Konferenz dazuholen.</summary>
            public bool MergeOnAnswer;
            /// <summary>
            /// The four delegates are stored so that UnwireLeg can detach exactly the same
            /// instances that WireLeg attached.
            /// </summary>
            public Action<SIPDialogue>? HangupHandler;
            public SIPCallFailedDelegate? FailedHandler;
            public SIPCallResponseDelegate? AnsweredHandler;
            public SIPCallResponseDelegate? RingingHandler;
            /// <summary>
            /// Display name: the name the caller passed in, else a contact from the directory, else
            /// the number itself.
            /// </summary>
            public string Party2 = string.Empty;
            /// <summary>
            /// For dialed legs this is the cleaned number or SIP address; for received calls it is
            /// the user part of the From URI.
            /// </summary>
            public string Number2 = string.Empty;
            /// <summary>
            /// Trimmed incident text. A non-empty value puts the record into CallHistory at dial
            /// time, and OnAnswered removes it again.
            /// </summary>
            public string Deployment = string.Empty;
            /// <summary>
            /// Set right after construction in both creation paths; the history, triggers and list
            /// entries all use it.
            /// </summary>
            public CallRecord Record = null!;
        }

        /// <summary>Eingehender Anruf, der noch klingelt — zwei Parteien koennen gleichzeitig klingeln.</summary>
        public sealed class IncomingCall
        {
            /// <summary>
            /// Id equals the leg's Id2 and can be passed to AnswerAsync or Reject.
            /// </summary>
            public string Id { get; init; } = string.Empty;
            public string Party { get; init; } = string.Empty;
            public string Number { get; init; } = string.Empty;
            public DateTime Since { get; init; }
        }

        /// <summary>Ausgehender Anruf, der noch nicht angenommen ist.</summary>
        public sealed class OutgoingCall
        {
            /// <summary>
            /// Snapshot built by the Dialing property; Id equals the leg's Id2.
            /// </summary>
            public string Id { get; init; } = string.Empty;
            public string Party { get; init; } = string.Empty;
            public string Number { get; init; } = string.Empty;
            /// <summary>Der Angerufene klingelt schon — vorher baut sich die Verbindung gerade auf.</summary>
            public bool Ringing { get; init; }
            /// <summary>
            /// Taken from the call record's start time, not from the answer time.
            /// </summary>
            public DateTime Since { get; init; }
        }

        /// <summary>
        /// A non-null value marks the phone as started: CallInternalAsync refuses to dial without
        /// it, and RefreshState reports Aus.
        /// </summary>
        private static SIPTransport? _sipTransport;
        /// <summary>
        /// Kept so that StopAsync can unregister before the transport shuts down.
        /// </summary>
        private static SIPRegistrationUserAgent? _registrationUserAgent;
        /// <summary>
        /// Written by the registration callbacks. It lets a success be logged only after a failure
        /// or a fresh start, and it chooses Registriert over Bereit when idle.
        /// </summary>
        private static bool Registered;
        /// <summary>
        /// Fires SweepLostCalls every two seconds while the phone runs.
        /// </summary>
        private static System.Threading.Timer? _watchdog;
        /// <summary>
        /// The only agent wired to OnIncomingCall. The first dialed leg and every received leg
        /// reuse it, and ReleaseLeg never closes it.
        /// </summary>
        private static SIPUserAgent? _sipUserAgent;

        /// <summary>
        /// Guards only the Legs list. Methods copy what they need under the lock and then call
        /// Conference, Log, the UI or SIP outside it, so none of those calls runs while the lock is
        /// held.
        /// </summary>
        private static readonly object Lock = new();
        private static readonly List<CallLeg> Legs = new();

        /// <summary>Aktueller Zustand.</summary>
        public static SipState State { get; private set; } = SipState.Aus;

        /// <summary>Letzter Fehler-Text für die Statusanzeige.</summary>
        public static string LastError { get; private set; } = string.Empty;

        /// <summary>Meldung bei jeder Zustandsänderung — die Funkleitstelle baut daraus ihre Kacheln neu auf.</summary>
        public static event Action? Changed;

        /// <summary>Intern einsetzbar (Modus Intern + Anmeldedaten)?</summary>
        public static bool IsConfigured =>
            Settings.UseInternalSip
            && !Settings.SipIntercomOnly
            && !string.IsNullOrWhiteSpace(Settings.SipServer)
            && !string.IsNullOrWhiteSpace(Settings.SipUser);

        /// <summary>Gegenstelle des ersten angenommenen Gespraechs, sonst des ersten Legs.</summary>
        public static string RemoteParty
        {
            // Prefers an answered leg, so a second call that is ringing or dialing does not
            // replace the party on display; returns empty with no legs.
            get
            {
                lock (Lock)
                {
                    CallLeg? leg = Legs.FirstOrDefault(m => m.IsAnswered) ?? Legs.FirstOrDefault();
                    return leg?.Party2 ?? string.Empty;
                }
            }
        }

        /// <summary>Beginn des ersten angenommenen Gespraechs.</summary>
        public static DateTime? CallStarted
        {
            // Null while nothing is answered; counts from the first answered leg in list order.
            get
            {
                lock (Lock)
                    return Legs.FirstOrDefault(m => m.IsAnswered)?.StartedAt;
            }
        }

        /// <summary>Parteien, die noch klingeln.</summary>
        public static bool HasIncoming
        {
            // True as long as any leg still holds a server agent, meaning it is ringing in.
            get
            {
                lock (Lock)
                    return Legs.Any(m => m.ServerAgent != null);
            }
        }

        /// <summary>Ausgehende Parteien, die noch nicht angenommen sind.</summary>
        public static IReadOnlyList<OutgoingCall> Dialing
        {
            // Lists dialed foreground legs that are not yet answered, both while still connecting
            // and once ringing; the Ringing flag tells the two apart.
            get
            {
                lock (Lock)
                    return Legs
                        .Where(m => m.IsIncoming && !m.IsAnswered && m.ServerAgent == null && !m.IsBackground)
                        .Select(m => new OutgoingCall { Id = m.Id2, Party = m.Party2, Number = m.Number2, Ringing = m.IsRinging, Since = m.Record.Started })
                        .ToList();
            }
        }

        /// <summary>Alle eingehenden Parteien, die noch klingeln — zwei Anrufe koennen zugleich hochkommen.</summary>
        public static IReadOnlyList<IncomingCall> Incoming
        {
            // Every leg still holding a server agent, in list order, which is also the order
            // AnswerAsync and Reject pick from when given no id.
            get
            {
                lock (Lock)
                    return Legs
                        .Where(m => m.ServerAgent != null)
                        .Select(m => new IncomingCall { Id = m.Id2, Party = m.Party2, Number = m.Number2, Since = m.Record.Started })
                        .ToList();
            }
        }

        /// <summary>Mindestens eine Partei der aktiven Gruppe liegt auf Halten.</summary>
        public static bool OnHold
        {
            get
            {
                List<CallLeg> held;
                // The answered, held legs are copied under the lock; the group check runs outside
                // it because IsInActiveGroup calls into Conference.
                lock (Lock) held = Legs.Where(m => m.IsAnswered && m.IsOnHold).ToList();
                return held.Any(IsInActiveGroup);
            }
        }

        /// <summary>Anzahl angenommener Parteien.</summary>
        public static int ActiveCalls
        {
            // Counts background and held legs as well, since only IsAnswered is tested.
            get
            {
                lock (Lock)
                    return Legs.Count(m => m.IsAnswered);
            }
        }

        /// <summary>
        /// Compares the conference participant's group for this leg with the mixer's active group.
        /// A leg without a participant, such as a background leg, yields null and therefore never
        /// counts as active.
        /// </summary>
        private static bool IsInActiveGroup(CallLeg m) =>
            Conference.Find(m.Id2)?.Group == AudioMixer.ActiveGroup;

        /// <summary>Startet Transport, Agent und Registrierung neu.</summary>
        public static async Task StartAsync()
        {
            // Tearing down first means repeated calls never leave an old transport, timer or leg
            // behind.
            await StopAsync().ConfigureAwait(false);
            // Without the internal mode or credentials the phone stays off and no SIP objects are
            // created.
            if (!IsConfigured)
            {
                SetState(SipState.Aus);
                return;
            }

            try
            {
                SetState(SipState.Anmelden);

                // Both the shared agent and the registration run on this transport, and it is
                // traced like each per-leg transport.
                _sipTransport = new SIPTransport();
                ConfigureTrace(_sipTransport);

                // OnIncomingCall is attached only here, so incoming INVITEs are handled by this
                // agent alone and not by the per-leg agents.
                var ua = new SIPUserAgent(_sipTransport, null);
                ua.OnIncomingCall += OnIncomingCall;

                _sipUserAgent = ua;

                // Relaxed parsing accepts the bare user@server form without a scheme.
                var toUri = SIPURI.ParseSIPURIRelaxed($"{Settings.SipUser}@{Settings.SipServer}");
                // The server is passed as both realm and registrar host, and registration uses an
                // expiry of 120 seconds.
                _registrationUserAgent = new SIPRegistrationUserAgent(
                    _sipTransport, null, toUri,
                    Settings.SipAuthName(), Settings.SipPassword,
                    Settings.SipServer, Settings.SipServer,
                    new SIPURI(toUri.Scheme, IPAddress.Any, 0),
                    120);
                // Raised on every refresh. The melden flag logs only the transition from
                // unregistered, while RefreshState still runs each time and replaces any earlier
                // Fehler state.
                _registrationUserAgent.RegistrationSuccessful += (_, _) =>
                {
                    bool melden = !Registered;
                    Registered = true;

                    if (melden)
                        Log.AddLine(Strings.Register0, Log.Mode.minimal, Strings.LogSip, null, Settings.SipServer);

                    RefreshState();
                };
                // Clears Registered and shows the server's message as the error until the next
                // successful registration recomputes the state.
                _registrationUserAgent.RegistrationFailed += (_, _, msg) =>
                {
                    Registered = false;

                    Log.AddLine(Strings.Register1 + msg, Log.Mode.minimal, Strings.LogSip, null, Settings.SipServer);
                    SetState(SipState.Fehler, msg);
                };
                // Temporary failures are only logged at the most verbose level and leave the state
                // unchanged.
                _registrationUserAgent.RegistrationTemporaryFailure += (_, _, msg) =>
                    Log.AddLine(Strings.Register2 + msg, Log.Mode.most, Strings.LogSip, null, Settings.SipServer);

                _registrationUserAgent.Start();

                // The watchdog starts only after registration has been started successfully; on an
                // exception it is never created.
                StartWatchdog();
            }
            catch (Exception excp)
            {
                // Any exception while building the stack leaves the phone in Fehler with the
                // exception text.
                Log.AddLine(Strings.Crash + excp.Message, Log.Mode.minimal, Strings.LogSip);
                SetState(SipState.Fehler, excp.Message);
            }
        }

        /// <summary>
        /// Disposes any earlier timer, then schedules SweepLostCalls on the thread pool with a
        /// first run after two seconds and a period of two seconds.
        /// </summary>
        private static void StartWatchdog()
        {
            _watchdog?.Dispose();
            _watchdog = new System.Threading.Timer(
                SweepLostCalls, null,
                TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }

        /// <summary>Schreibt den SIP-Verkehr des Transports ins Log.</summary>
        private static void ConfigureTrace(SIPTransport transport)
        {
            // Outgoing requests, incoming requests and incoming responses are logged; outgoing
            // responses are not hooked.
            transport.SIPRequestOutTraceEvent += LogRequestOut;
            transport.SIPResponseInTraceEvent += LogResponseIn;
            transport.SIPRequestInTraceEvent += LogRequestIn;
        }

        private static void LogRequestOut(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
        {
            // REGISTER requests are skipped, so the periodic registration refreshes never reach
            // the log.
            if (request.Method == SIPMethodsEnum.REGISTER) return;
            // An INVITE is logged in full with its SDP; other methods are logged as a single line
            // with method, URI, From and To.
            if (request.Method == SIPMethodsEnum.INVITE)
            {
                Log.AddLine(Strings.TraceInviteOut + request.ToString().Trim(), Log.Mode.all, Strings.LogSip,
                    Strings.Abgang, remote?.ToString());
            }
            else
            {
                Log.AddLine($"{request.Method}{Strings.TraceSeparator}{request.URI}{Strings.TraceFrom}{request.Header.From}{Strings.TraceTo}{request.Header.To}",
                    Log.Mode.all, Strings.LogSip, Strings.Abgang, remote?.ToString());
            }
        }

        private static void LogResponseIn(SIPEndPoint local, SIPEndPoint remote, SIPResponse response)
        {
            // Responses to REGISTER are skipped for the same reason as the requests.
            if (response.Header.CSeqMethod == SIPMethodsEnum.REGISTER) return;

            string body = string.Empty;
            // Only INVITE responses carry a body excerpt: each line is trimmed, filtered by
            // IsSipBodyLine and joined with the trace separator.
            if (!string.IsNullOrEmpty(response.Body) && response.Header.CSeqMethod == SIPMethodsEnum.INVITE)
            {
                var lines = response.Body.Split('\n').Select(line => line.Trim()).Where(IsSipBodyLine);
                body = Strings.TraceBodyPrefix + string.Join(Strings.TraceSeparator, lines);
            }

            // The status is written as its numeric SIP code followed by the reason phrase.
            Log.AddLine($"{(int)response.Status}{Strings.TraceSeparator}{response.ReasonPhrase}{body}",
                Log.Mode.all, Strings.LogSip, Strings.Eingang, remote?.ToString());
        }

        /// <summary>
        /// Keeps a body line only if it starts with one of the six prefixes from Strings, compared
        /// ordinally and case-sensitively.
        /// </summary>
        private static bool IsSipBodyLine(string line) =>
            line.StartsWith(Strings.SdpLine1, StringComparison.Ordinal)
            || line.StartsWith(Strings.SdpLine2, StringComparison.Ordinal)
            || line.StartsWith(Strings.SdpLine3, StringComparison.Ordinal)
            || line.StartsWith(Strings.SdpLine4, StringComparison.Ordinal)
            || line.StartsWith(Strings.SdpLine5, StringComparison.Ordinal)
            || line.StartsWith(Strings.SdpLine6, StringComparison.Ordinal);

        /// <summary>
        /// Unlike the outgoing side, incoming requests have no REGISTER filter.
        /// </summary>
        private static void LogRequestIn(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
        {
            if (request.Method == SIPMethodsEnum.INVITE)
            {
                Log.AddLine(Strings.TraceInviteIn + request.ToString().Trim(), Log.Mode.all, Strings.LogSip,
                    Strings.Eingang, remote?.ToString());
            }
            else
            {
                Log.AddLine($"{request.Method}{Strings.TraceSeparator}{request.URI}{Strings.TraceFrom}{request.Header.From}",
                    Log.Mode.all, Strings.LogSip, Strings.Eingang, remote?.ToString());
            }
        }

        /// <summary>Beendet angenommene Anrufe, deren Dialog nicht mehr aktiv ist, und prueft den Audiofluss.</summary>
        private static void SweepLostCalls(object? state)
        {
            try
            {
                List<CallLeg> lost;
                // Catches answered legs whose agent reports that the call is no longer active even
                // though no hangup event removed them. Unanswered legs are left to the failure and
                // cancel handlers.
                lock (Lock) lost = Legs.Where(m => m.IsAnswered && !m.UserAgent.IsCallActive).ToList();

                foreach (var leg in lost)
                {
                    Log.AddLine(Strings.CallLost + FormatDuration(leg), Log.Mode.minimal, Strings.LogSip, Strings.Eingang, leg.Party2);
                    Gesprochen(leg, Strings.StatusEnded + FormatDuration(leg));
                    leg.Record.MarkEnded();
                    FireCallTrigger(TriggerEventType.CallEnded, leg);
                    // remoteEnded is true, so Conference.Leave receives false, just as it does for
                    // a hangup from the other side.
                    RemoveLeg(leg, true);
                }

                // Runs on every tick after lost legs are removed, so it never checks a leg that
                // has just been dropped.
                CheckLegProgress();
            }
            catch (Exception excp)
            {
                // All exceptions are caught here, so a failure in one tick does not surface from
                // the timer callback.
                Log.AddLine(Strings.WatchdogError + excp.Message, Log.Mode.most, Strings.LogSip);
            }
        }

        /// <summary>Beendet den Agenten sauber — Stack bleibt für einen Neustart nutzbar.</summary>
        public static async Task StopAsync()
        {
            SIPTransport? sp;
            SIPRegistrationUserAgent? reg;

            List<CallLeg> all;
            // Statics and the list are cleared under the lock. A dial running in parallel then
            // sees no transport, and late handlers from old legs find the list empty, so their
            // RemoveLeg returns early.
            lock (Lock)
            {
                sp = _sipTransport; reg = _registrationUserAgent;
                all = Legs.ToList();
                _sipTransport = null; _registrationUserAgent = null; _sipUserAgent = null;
                Legs.Clear();
            }

            try
            {
                _watchdog?.Dispose();
                _watchdog = null;
                reg?.Stop(true);                   // meldet die Registrierung mit Expires: 0 ab

                // ReleaseLeg queues each BYE, CANCEL or decline on the thread pool; these still
                // use the old transports captured above.
                foreach (var m in all) ReleaseLeg(m);

                // The short delay gives the queued teardown and the unregister a window to go out
                // before the shared transport shuts down.
                await Task.Delay(200).ConfigureAwait(false);
                sp?.Shutdown();
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.Error2 + excp.Message, Log.Mode.most, Strings.LogSip);
            }
            finally
            {
                // Runs even after an exception, so State always ends as Aus and Registered as
                // false.
                Registered = false;
                SetState(SipState.Aus);
            }
        }

        /// <summary>Setzt den Zustand und informiert die Oberfläche.</summary>
        private static void SetState(SipState state, string detail = "")
        {
            // LastError is overwritten on every call. RefreshState passes an empty detail, so any
            // recomputed state clears the old error text.
            State = state;
            LastError = detail;
            // Changed runs on whatever thread called, often a SIP or timer thread. Subscriber
            // exceptions are logged so that they never break the SIP callback.
            try { Changed?.Invoke(); }
            catch (Exception excp)
            {
                Log.AddLine("SIP-Phone: Aenderung: " + excp.Message, Log.Mode.most, Strings.LogSip);
            }
        }

        /// <summary>Freiton, solange ein ausgehender Anruf im Vordergrund noch nicht angenommen ist.</summary>
        private static void UpdateRingback()
        {
            // The ringback plays while any dialed foreground leg is unanswered, including before
            // the far end rings, and stays off while a conference is running.
            bool ring;
            lock (Lock) ring = Legs.Any(m => m.IsIncoming && !m.IsBackground && !m.IsAnswered);
            Ringback.Set(Strings.RingbackTone, ring && !Conference.IsRunning);
        }

        /// <summary>
        /// Priority from top down: stopped, a party ringing in, any answered call, far end ringing,
        /// dialing, then idle. For example, one answered leg plus one incoming ringing leg gives
        /// Eingehend; background legs count too.
        /// </summary>
        private static void RefreshState()
        {
            UpdateRingback();
            SipState state;
            lock (Lock)
            {
                if (_sipTransport == null)
                    state = SipState.Aus;
                else if (Legs.Any(m => m.ServerAgent != null))
                    state = SipState.Eingehend;
                else if (Legs.Any(m => m.IsAnswered))
                    state = SipState.ImGespraech;
                else if (Legs.Any(m => m.IsRinging))
                    state = SipState.Klingelt;
                else if (Legs.Count > 0)
                    state = SipState.Waehlt;
                else
                    state = Registered ? SipState.Registriert : SipState.Bereit;
            }
            SetState(state, string.Empty);
        }

        /// <summary>
        /// Waehlt eine Partei im Hintergrund: eigene Mixer-Gruppe, nicht in der Konferenz.
        /// </summary>
        /// <param name="notify">Anruf in der Liste der Funkleitstelle zeigen.</param>
        public static async Task<string?> CallBackgroundAsync(
            string number, string displayName, bool notify)
            => await CallInternalAsync(number, displayName, true, notify, string.Empty, false).ConfigureAwait(false);

        /// <summary>Ist der Leg mit dieser Id angenommen?</summary>
        public static bool IsLegAnswered(string id)
        {
            // The id is the leg's Id2, as returned by CallBackgroundAsync.
            lock (Lock)
                return Legs.Any(m => m.Id2 == id && m.IsAnswered);
        }

        /// <summary>
        /// True for a leg in any state, ringing or answered.
        /// </summary>
        public static bool HasLeg(string id)
        {
            lock (Lock)
                return Legs.Any(m => m.Id2 == id);
        }

        /// <summary>
        /// Returns a mixer leg only for an answered background leg; other legs and unknown ids give
        /// null.
        /// </summary>
        public static AudioMixer.Leg? IsolatedLegOf(string id)
        {
            lock (Lock)
                return Legs.FirstOrDefault(m => m.Id2 == id)?.AudioLeg;
        }

        /// <summary>
        /// Waehlt eine neue, ausgehende Partei. Eine laufende Konferenz wird dafuer in den Hintergrund gelegt.
        /// </summary>
        /// <param name="joinCurrent">Beim Annehmen die zurueckgelassene Konferenz dazuholen.</param>
        public static async Task<bool> CallAsync(
            string number, string displayName = "", string incident = "", bool joinCurrent = false)
            => await CallInternalAsync(number, displayName, false, true, incident, joinCurrent).ConfigureAwait(false) != null;

        /// <summary>
        /// Ruft eine Gegenstelle ueber SIP an und liefert die Id des neuen Legs, bei Fehler null.
        /// </summary>
        private static async Task<string?> CallInternalAsync(
            string number, string displayName, bool isBackground, bool showInMonitor,
            string incident = "", bool joinCurrent = false)
        {
            // In intercom-only mode nothing is dialed; the attempt is only logged.
            if (Settings.SipIntercomOnly)
            {
                Log.AddLine(Strings.CallIntercomOnly, Log.Mode.minimal, Strings.LogSip, null, number); return null;
            }
            // Dialing before StartAsync, or after StopAsync, sets Fehler instead of throwing.
            if (_sipTransport == null) { SetState(SipState.Fehler, Strings.CallPhoneNotStarted); return null; }
            string clean = CleanNumber(number);
            // A number with no usable characters returns null without changing the state.
            if (clean.Length == 0) return null;

            List<string>? extraHeaders = null;
            // Only calls routed through the own server, meaning no @ in the target, get Privacy:
            // id together with a P-Asserted-Identity of the own account.
            if (Settings.SipAnonymous && !clean.Contains('@'))
            {
                extraHeaders = new List<string>
                {
                    "Privacy: id",
                    $"P-Asserted-Identity: <sip:{Settings.SipUser}@{Settings.SipServer}>"
                };
            }

            // Any existing leg, of any kind, sends this call over a fresh transport and agent;
            // only a dial into an empty list reuses the shared agent.
            bool wasRunning;
            lock (Lock)
                wasRunning = Legs.Count > 0;

            int? conferenceToTake = null;
            // A foreground dial takes a running conference out of the foreground. Its group is
            // kept as PendingGroup, so OnAnswered can merge it back in or RemovePendingConference
            // can restore it when the call ends unanswered.
            if (!isBackground && Conference.IsRunning)
            {
                conferenceToTake = AudioMixer.ActiveGroup;
                Conference.Detach();
            }

            // The name falls back from the caller's value, to the directory, to the cleaned
            // number.
            string name = displayName;
            if (string.IsNullOrWhiteSpace(name)) name = LookupContact(clean);
            if (string.IsNullOrWhiteSpace(name)) name = clean;

            // ConferenceGroup records the mixer's active group as it stands after any detach.
            // Background legs keep 0 because they never join the conference.
            CallLeg leg = new()
            {
                Party2 = name,
                Number2 = clean,
                IsIncoming = true,
                IsBackground = isBackground,
                ShowInMonitor = showInMonitor,
                ConferenceGroup = isBackground ? 0 : AudioMixer.ActiveGroup,
                PendingGroup = conferenceToTake,
                MergeOnAnswer = joinCurrent,
                Deployment = (incident ?? string.Empty).Trim()
            };
            // The true flag matches dialed legs. With an incident the record is listed in history
            // at once and removed again in OnAnswered; FailedHandler adds it to history otherwise.
            leg.Record = new CallRecord(clean, leg.Party2, true) { Einsatz = leg.Deployment };
            if (leg.Deployment.Length > 0) CallHistory.Add(leg.Record);

            try
            {
                if (wasRunning)
                {
                    // Weitere Gespraeche bekommen einen eigenen Transport und eigenen Agent.
                    leg.Transport = new SIPTransport();
                    ConfigureTrace(leg.Transport);
                    leg.UserAgent = new SIPUserAgent(leg.Transport, null);
                }
                else
                    leg.UserAgent = _sipUserAgent ?? new SIPUserAgent(_sipTransport, null);

                // Handlers are attached before the leg is listed and before Call, so no ringing or
                // answer event can arrive unhandled.
                WireLeg(leg);

                lock (Lock)
                    Legs.Add(leg);

                // The leg is already in the list, so this reports Waehlt and starts the ringback.
                RefreshState();
                Log.AddLine(Strings.CallSettingUp, Log.Mode.minimal, Strings.LogSip, Strings.Abgang, leg.Party2);
                Gesprochen(leg, Strings.Dialing);

                var mediaSession = CreateMediaSession(leg);
                // A SIP address is used as it stands; a number is routed through the own server,
                // so 0301234 becomes sip:0301234@ followed by the server.
                string targetUri = clean.Contains('@') ? $"sip:{clean}" : $"sip:{clean}@{Settings.SipServer}";
                string fromHeader = $"sip:{Settings.SipUser}@{Settings.SipServer}";

                // The SDP offer comes from the media session just created for this leg, with no
                // fixed connection address.
                var offer = mediaSession.CreateOffer(null);
                // The target is used as both the URI and To. There is no route set; the extra
                // privacy headers and the auth name go in, and the offer is sent as the body.
                var descriptor = new SIPCallDescriptor(
                    Settings.SipUser, Settings.SipPassword, targetUri, fromHeader, targetUri, null,
                    extraHeaders, Settings.SipAuthName(), SIPCallDirection.Out, Strings.SdpContentType,
                    offer?.ToString(), null);

                // The await lasts through the setup, during which the ringing, answered or failed
                // handlers set in WireLeg run.
                bool ok = await leg.UserAgent.Call(descriptor, mediaSession, 0).ConfigureAwait(false);
                // When FailedHandler has already removed the leg, this RemoveLeg is a no-op
                // because Legs.Remove finds nothing.
                if (!ok)
                {
                    Log.AddLine(Strings.CallSetupFailed, Log.Mode.minimal, Strings.LogSip, Strings.Abgang, leg.Party2);
                    Gesprochen(leg, Strings.NotReached);
                    RemoveLeg(leg, false);
                }
                // The caller gets the leg's Id2 only on success; CallAsync turns this into a bool.
                return ok ? leg.Id2 : null;
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.CallFailed + excp.Message, Log.Mode.minimal, Strings.LogSip, Strings.Abgang, leg.Party2);
                Gesprochen(leg, Strings.TriggerConnectFailed);
                RemoveLeg(leg, false);
                // This is set after RemoveLeg, whose RefreshState would otherwise have cleared the
                // error state.
                SetState(SipState.Fehler, excp.Message);
                return null;
            }
        }

        /// <summary>Haengt die Ereignisse des Agenten an den Leg.</summary>
        private static void WireLeg(CallLeg leg)
        {
            // Each lambda captures this leg, so events from a shared agent are handled for the leg
            // that wired them until UnwireLeg detaches them.
            leg.RingingHandler = (_, _) =>
            {
                leg.IsRinging = true;
                Log.AddLine(Strings.Ringing, Log.Mode.minimal, Strings.LogSip, Strings.Abgang, leg.Party2);
                Gesprochen(leg, Strings.StatusRinging);
                RefreshState();
            };
            // A failed setup is written to history and removed with remoteEnded false.
            leg.FailedHandler = (_, error, _) =>
            {
                Log.AddLine(Strings.CallFailed + error, Log.Mode.minimal, Strings.LogSip, Strings.Abgang, leg.Party2);
                Gesprochen(leg, Strings.StatusFailed);
                leg.Record.MarkEnded();
                CallHistory.Add(leg.Record);
                RemoveLeg(leg, false);
            };
            leg.AnsweredHandler = (_, _) => OnAnswered(leg);
            // A BYE from the far end removes the leg with remoteEnded true.
            leg.HangupHandler = _ =>
            {
                Log.AddLine(Strings.HungUp + FormatDuration(leg), Log.Mode.minimal, Strings.LogSip, Strings.Eingang, leg.Party2);
                Gesprochen(leg, Strings.StatusEnded + FormatDuration(leg));
                leg.Record.MarkEnded();
                FireCallTrigger(TriggerEventType.CallEnded, leg);
                RemoveLeg(leg, true);
            };

            // The stored delegate instances are attached so that UnwireLeg can detach them again.
            leg.UserAgent.ClientCallRinging += leg.RingingHandler;
            leg.UserAgent.ClientCallFailed += leg.FailedHandler;
            leg.UserAgent.ClientCallAnswered += leg.AnsweredHandler;
            leg.UserAgent.OnCallHungup += leg.HangupHandler;
        }

        /// <summary>Loest die Ereignisse des Agenten wieder vom Leg.</summary>
        private static void UnwireLeg(CallLeg leg)
        {
            // The shared agent outlives its legs. Without detaching, a finished leg's handlers
            // would keep running for later calls on the same agent.
            try
            {
                if (leg.RingingHandler != null) leg.UserAgent.ClientCallRinging -= leg.RingingHandler;
                if (leg.FailedHandler != null) leg.UserAgent.ClientCallFailed -= leg.FailedHandler;
                if (leg.AnsweredHandler != null) leg.UserAgent.ClientCallAnswered -= leg.AnsweredHandler;
                if (leg.HangupHandler != null) leg.UserAgent.OnCallHungup -= leg.HangupHandler;
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.UnwireError + excp.Message, Log.Mode.all, Strings.LogSip);
            }
            finally
            {
                // The fields are nulled even if detaching threw, so a second call has nothing to
                // remove.
                leg.RingingHandler = null;
                leg.FailedHandler = null;
                leg.AnsweredHandler = null;
                leg.HangupHandler = null;
            }
        }

        /// <summary>Gespraechsdauer seit dem Annehmen, leer solange nicht angenommen.</summary>
        private static string FormatDuration(CallLeg leg)
        {
            // Empty for legs never answered, so log texts for cancelled calls carry no duration.
            if (!leg.StartedAt.HasValue) return string.Empty;

            TimeSpan duration = DateTime.Now - leg.StartedAt.Value;
            // For example, 1 h 5 min uses the hours format, while 3 min 20 s uses the minutes
            // format; both formats come from Strings.
            if (duration.TotalHours >= 1)
                return Strings.Open + duration.ToString(Strings.DurationFormatHours) + Strings.Close;
            return Strings.Open + duration.ToString(Strings.DurationFormatMinutes) + Strings.Close;
        }

        /// <summary>Der Leg ist verbunden: Audio anbinden, in die Konferenz aufnehmen und melden.</summary>
        private static void OnAnswered(CallLeg leg)
        {
            // Runs both for dialed legs, through ClientCallAnswered, and for received legs, called
            // directly from AnswerAsync.
            leg.IsAnswered = true;
            leg.IsRinging = false;
            leg.StartedAt = DateTime.Now;

            if (leg.IsBackground)
            {
                // Each background leg gets a fresh mixer group, so its audio stays apart from the
                // active conference.
                leg.AudioLeg = AudioMixer.OpenLeg(Strings.BackgroundLegPrefix + leg.Id2, leg.Party2, AudioMixer.NewGroup());
                leg.MediaEndpoint?.Bind(leg.AudioLeg);
            }
            else
            {
                // An incident record put into history at dial time is taken out again once the
                // call is answered.
                leg.Record.MarkAnswered();
                if (leg.Deployment.Length > 0 && leg.Record != null) CallHistory.Entferne(leg.Record.Id);

                // The conference gets callbacks for hanging up and holding this leg by id. A group
                // of 0 or less is passed as null.
                Participant participant = Conference.Join(
                    leg.Id2, leg.Party2, leg.Number2, ParticipantKind.Sip, leg.IsIncoming,
                    () => HangupLeg(leg.Id2),
                    hold => SetHold(leg.Id2, hold),
                    leg.Deployment,
                    leg.ConferenceGroup <= 0 ? null : leg.ConferenceGroup);
                // In direct Windows audio mode MediaEndpoint is null and nothing is bound; the
                // audio then runs over the device.
                leg.MediaEndpoint?.Bind(participant.Leg);

                // PendingGroup is cleared here, so RestorePendingConference will not later bring
                // back a conference that was merged or deliberately left.
                int? pending = leg.PendingGroup;
                leg.PendingGroup = null;
                // The merge happens only when joinCurrent was asked for and the leg's group is
                // still the active one. For example, with PendingGroup 3 and the leg in the active
                // group, Merge(3) is called.
                if (leg.MergeOnAnswer && pending.HasValue && leg.ConferenceGroup == AudioMixer.ActiveGroup)
                    Conference.Merge(pending.Value);
            }

            // The SDP answer of the far end fixes the RTP target and the stream direction before
            // the success is logged.
            ApplyNegotiatedDestination(leg);
            // IsIncoming true, meaning dialed, is logged as Abgang.
            Log.AddLine(Strings.LegAnswered + DescribeDestination(leg), Log.Mode.minimal, Strings.LogSip,
                leg.IsIncoming ? Strings.Abgang : Strings.Eingang, leg.Party2);
            Gesprochen(leg, Strings.StatusConnected);
            FireCallTrigger(TriggerEventType.CallAnswered, leg);
            RefreshState();
        }

        /// <summary>Nimmt den Leg aus der Liste, gibt ihn frei und verlaesst die Konferenz.</summary>
        private static void RemoveLeg(CallLeg leg, bool remoteEnded = false)
        {
            // Legs.Remove returning false makes the method a no-op on a repeat. This lets the
            // hangup handler, the watchdog, the failure handler and the Call result all call it
            // for the same leg.
            lock (Lock)
            {
                if (!Legs.Remove(leg)) return;
            }

            ReleaseLeg(leg);
            // The second argument is true when the end came from this side.
            Conference.Leave(leg.Id2, !remoteEnded);
            // Runs after the leg has left the list, so the busy check in RestorePendingConference
            // no longer sees it.
            RestorePendingConference(leg);
            RefreshState();
        }

        /// <summary>Holt eine beim Waehlen zurueckgelassene Konferenz wieder nach vorn.</summary>
        private static void RestorePendingConference(CallLeg leg)
        {
            // Only a leg that detached a conference at dial time, and whose PendingGroup was not
            // used up on answer, continues.
            if (leg.PendingGroup is not int group) return;

            leg.PendingGroup = null;
            // Restores only when the leg's group is still active and no conference is running
            // there.
            if (leg.ConferenceGroup != AudioMixer.ActiveGroup || Conference.IsRunning) return;

            lock (Lock)
            {
                // Another dialed foreground leg still unanswered in the same group keeps the
                // conference in the background.
                if (Legs.Any(m => m != leg && !m.IsBackground && !m.IsAnswered && m.ConferenceGroup == leg.ConferenceGroup))
                    return;
            }

            // The detached group must still exist among the background participants before
            // switching to it.
            if (!Conference.Background.Any(p => p.Group == group)) return;
            Conference.Switch(group);
        }

        /// <summary>Gibt Audio und Agent des Legs frei; der SIP-Abbau laeuft im Hintergrund.</summary>
        private static void ReleaseLeg(CallLeg leg)
        {
            // Handlers are detached first, so the BYE or CANCEL sent below cannot fire this leg's
            // hangup or failure handlers again.
            UnwireLeg(leg);
            leg.MediaEndpoint?.Unbind();
            leg.MediaEndpoint = null;
            if (leg.AudioLeg != null)
            {
                AudioMixer.CloseLeg(leg.AudioLeg);
                leg.AudioLeg = null;
            }

            // What the background task needs is copied and the leg's fields cleared, so a second
            // release finds no server agent or transport to act on.
            SIPServerUserAgent? serverAgent = leg.ServerAgent;
            leg.ServerAgent = null;
            SIPUserAgent userAgent = leg.UserAgent;
            SIPTransport? transport = leg.Transport;
            leg.Transport = null;
            bool isIncoming = leg.IsIncoming;
            bool isFinished = leg.IsFinished;

            // The SIP teardown runs on the thread pool, so the caller, which is often the UI or a
            // SIP callback, does not wait for network I/O.
            Task.Run(() =>
            {
                try
                {
                    // A call still ringing in is declined. Otherwise a leg that is not finished
                    // gets a BYE when active, or a CANCEL of its pending INVITE when dialed.
                    // Finished legs, meaning rejected or transferred, send nothing more.
                    if (serverAgent != null)
                        serverAgent.Reject(SIPResponseStatusCodesEnum.Decline, null, null);
                    else if (!isFinished)
                    {
                        if (userAgent.IsCallActive)
                            userAgent.Hangup();
                        else if (isIncoming)
                            userAgent.Cancel();
                    }

                    // The shared agent is never closed because it keeps receiving calls; per-leg
                    // transports are shut down.
                    if (userAgent != _sipUserAgent) userAgent.Close();
                    transport?.Shutdown();
                }
                catch (Exception excp)
                {
                    Log.AddLine(Strings.ReleaseError + excp.Message, Log.Mode.most, Strings.LogSip, null, leg.Party2);
                }
            });
        }

        /// <summary>
        /// Raised only by the shared agent. The leg reuses that agent, and AcceptCall yields the
        /// server agent that keeps the leg in the ringing state.
        /// </summary>
        private static void OnIncomingCall(SIPUserAgent ua, SIPRequest request)
        {
            try
            {
                var leg = new CallLeg
                {
                    UserAgent = ua,
                    ServerAgent = ua.AcceptCall(request),
                    IsIncoming = false
                };

                // The user part of the From URI serves as the number and is empty when missing;
                // the party falls back to it when the directory has no match.
                string number = request.Header.From?.FromURI?.User ?? string.Empty;
                string name = LookupContact(number);
                leg.Number2 = number;
                leg.Party2 = name.Length > 0 ? name : number;
                leg.Record = new CallRecord(number, leg.Party2, false);

                // Handlers are wired for the later answer and hangup, and the cancel event of the
                // server transaction is routed to OnCallCancelled.
                WireLeg(leg);
                if (leg.ServerAgent != null)
                    leg.ServerAgent.CallCancelled += (_, _) => OnCallCancelled(leg);

                lock (Lock)
                    Legs.Add(leg);

                Log.AddLine(Strings.IncomingCall, Log.Mode.minimal, Strings.LogSip, Strings.Eingang, leg.Party2);
                Gesprochen(leg, Strings.StatusRinging);
                FireCallTrigger(TriggerEventType.CallIncoming, leg);
                // The ringer starts for every new incoming call; it is stopped in AnswerAsync,
                // Reject, Hangup, or in OnCallCancelled once no call is ringing.
                Ringer.Start();
                RefreshState();
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.IncomingError + excp.Message, Log.Mode.minimal, Strings.LogSip, Strings.Eingang);
            }
        }

        /// <summary>Der Anrufer hat aufgelegt, bevor angenommen wurde.</summary>
        private static void OnCallCancelled(CallLeg leg)
        {
            // A leg already answered or rejected has no server agent left, so a late cancel is
            // ignored.
            if (leg.ServerAgent == null) return;

            // Cleared before RemoveLeg, so ReleaseLeg does not send a decline for a transaction
            // the caller has already cancelled.
            leg.ServerAgent = null;
            Log.AddLine(Strings.CallCancelled, Log.Mode.minimal, Strings.LogSip, Strings.Eingang, leg.Party2);
            Gesprochen(leg, Strings.CallCancelled);
            leg.Record.MarkEnded();
            CallHistory.Add(leg.Record);
            // A cancelled call fires both the missed and the aborted trigger, in that order.
            FireCallTrigger(TriggerEventType.CallMissed, leg);
            FireCallTrigger(TriggerEventType.CallAborted, leg);
            RemoveLeg(leg, false);
            // The ringer stops only when no other party is still ringing in.
            if (!HasIncoming) Ringer.Stop();
            RefreshState();
        }

        /// <summary>Nimmt einen klingelnden Anruf an — ohne Id den ersten.</summary>
        public static async Task<bool> AnswerAsync(string? id = null)
        {
            // Without an id the first ringing leg in list order is taken.
            CallLeg? leg;
            lock (Lock)
            {
                leg = id == null
                    ? Legs.FirstOrDefault(m => m.ServerAgent != null)
                    : Legs.FirstOrDefault(m => m.ServerAgent != null && m.Id2 == id);
            }

            if (leg?.ServerAgent == null) return false;

            // The ringer stops even if a second call is still ringing in.
            Ringer.Stop();
            SIPServerUserAgent serverAgent = leg.ServerAgent;
            // The server agent is taken before the await, so Incoming no longer lists the leg and
            // a concurrent cancel or reject finds nothing to act on.
            leg.ServerAgent = null;

            try
            {
                var mediaSession = CreateMediaSession(leg);
                bool ok = await leg.UserAgent.Answer(serverAgent, mediaSession, null).ConfigureAwait(false);
                if (!ok)
                {
                    // The failure is logged and mirrored as a separate list entry, not as a status
                    // of the call's own entry.
                    Gesprochen(Strings.AnswerFailed, Strings.Eingang, leg.Party2, false, true);
                    RemoveLeg(leg, false);
                    return false;
                }

                // A running conference goes to the background and the answered call takes over the
                // mixer's active group.
                if (Conference.IsRunning) Conference.Detach();
                leg.ConferenceGroup = AudioMixer.ActiveGroup;
                OnAnswered(leg);
                return true;
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.AnswerError + excp.Message, Log.Mode.minimal, Strings.LogSip, Strings.Eingang, leg.Party2);
                RemoveLeg(leg, false);
                return false;
            }
        }

        /// <summary>Weist einen klingelnden Anruf ab — ohne Id den ersten.</summary>
        public static void Reject(string? id = null)
        {
            // The choice of leg works as in AnswerAsync.
            CallLeg? leg;
            lock (Lock)
            {
                leg = id == null
                    ? Legs.FirstOrDefault(m => m.ServerAgent != null)
                    : Legs.FirstOrDefault(m => m.ServerAgent != null && m.Id2 == id);
            }

            if (leg?.ServerAgent == null) return;

            Ringer.Stop();
            try
            {
                // The call is declined; an exception here is only logged, and the leg is removed
                // anyway.
                leg.ServerAgent.Reject(SIPResponseStatusCodesEnum.Decline, null, null);
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.RejectError + excp.Message, Log.Mode.most, Strings.LogSip);
            }

            leg.ServerAgent = null;
            // ServerAgent is null and IsFinished is true, so ReleaseLeg sends nothing further for
            // this call.
            leg.IsFinished = true;
            Log.AddLine(Strings.Rejected, Log.Mode.minimal, Strings.LogSip, Strings.Eingang, leg.Party2);
            Gesprochen(leg, Strings.StatusRejected);
            leg.Record.MarkEnded();
            CallHistory.Add(leg.Record);
            // A rejected call fires CallEnded, not CallMissed.
            FireCallTrigger(TriggerEventType.CallEnded, leg);
            RemoveLeg(leg, false);
        }

        /// <summary>Legt alle Parteien auf.</summary>
        public static void Hangup()
        {
            // Every leg is ended, including background legs and parties still ringing in; the
            // latter are declined by ReleaseLeg through their server agent.
            Ringer.Stop();
            List<CallLeg> all;
            lock (Lock) all = Legs.ToList();

            foreach (var leg in all)
            {
                leg.Record.MarkEnded();
                // Only unanswered legs are added to history here.
                if (!leg.IsAnswered) CallHistory.Add(leg.Record);
                Gesprochen(leg.IsAnswered ? Strings.HungUp + FormatDuration(leg) : Strings.Cancelled,
                    Strings.Abgang, leg.Party2, false, true);
                FireCallTrigger(TriggerEventType.CallEnded, leg);
                RemoveLeg(leg, false);
            }
        }

        /// <summary>Legt eine einzelne Partei auf, die anderen bleiben verbunden.</summary>
        public static void HangupLeg(string id)
        {
            // Also invoked by the conference through the hangup callback passed in OnAnswered.
            CallLeg? leg;
            lock (Lock) leg = Legs.FirstOrDefault(m => m.Id2 == id);
            if (leg == null) return;

            Log.AddLine(Strings.HungUp + FormatDuration(leg), Log.Mode.minimal, Strings.LogSip, Strings.Abgang, leg.Party2);
            Gesprochen(leg, leg.IsAnswered ? Strings.StatusEnded + FormatDuration(leg) : Strings.StatusCancelled);
            leg.Record.MarkEnded();
            FireCallTrigger(TriggerEventType.CallEnded, leg);
            RemoveLeg(leg, false);
        }

        /// <summary>Meldet einmalig, wenn der Blockzaehler eines verbundenen Legs stockt, und wenn er
        ///  wieder laeuft. Der Leg wird <b>nicht</b> abgebaut.</summary>
        private static void CheckLegProgress()
        {
            // Only answered legs with a mixer endpoint carry block counters; direct-audio legs are
            // never checked.
            List<CallLeg> connected;
            lock (Lock) connected = Legs.Where(m => m.IsAnswered && m.MediaEndpoint != null).ToList();

            foreach (var leg in connected)
            {
                long sent = leg.MediaEndpoint!.SentBlocks;
                long recv = leg.MediaEndpoint.ReceivedBlocks;

                // The current counters are compared with the previous tick. For example, sent
                // stays at 500 over one tick: the stall is logged once; at 550 on the next tick it
                // is reported as resumed. The first tick after answering compares with 0.
                if (sent == leg.LastSentBlocks)
                {
                    if (!leg.IsSendStalled)
                    {
                        leg.IsSendStalled = true;
                        Log.AddLine($"{Strings.SendStalled}{sent}{Strings.Close}", Log.Mode.minimal,
                            Strings.LogSip, Strings.Abgang, leg.Party2);
                    }
                }
                else if (leg.IsSendStalled)
                {
                    leg.IsSendStalled = false;
                    Log.AddLine(Strings.SendResumed, Log.Mode.minimal,
                        Strings.LogSip, Strings.Abgang, leg.Party2);
                }

                if (recv == leg.LastReceivedBlocks)
                {
                    if (!leg.IsReceiveStalled)
                    {
                        leg.IsReceiveStalled = true;
                        Log.AddLine($"{Strings.ReceiveStalled}{recv}{Strings.ReceiveStalledDestination}{DescribeDestination(leg)}{Strings.Separator}{DescribeStreamState(leg)}{Strings.Close}",
                            Log.Mode.minimal, Strings.LogSip, Strings.Eingang, leg.Party2);
                    }
                }
                else if (leg.IsReceiveStalled)
                {
                    leg.IsReceiveStalled = false;
                    Log.AddLine(Strings.ReceiveResumed, Log.Mode.minimal,
                        Strings.LogSip, Strings.Eingang, leg.Party2);
                }

                // The counters are stored after both checks, so the next tick compares against
                // this one.
                leg.LastSentBlocks = sent;
                leg.LastReceivedBlocks = recv;
            }
        }

        /// <summary>Haelt alle angenommenen Parteien der aktiven Gruppe oder setzt sie fort.</summary>
        public static void ToggleHold()
        {
            // Only answered legs of the active group are affected; held legs in background groups
            // stay as they are.
            List<CallLeg> legs;
            lock (Lock) legs = Legs.Where(m => m.IsAnswered).ToList();

            legs = legs.Where(IsInActiveGroup).ToList();
            if (legs.Count == 0) return;

            // Holds when none is held, otherwise resumes all. For example, with three legs and one
            // of them held, hold is false and that one is resumed.
            bool hold = !legs.Any(m => m.IsOnHold);
            foreach (var leg in legs)
            {
                // Only legs whose flag actually changed are reported to the conference.
                if (TrySetHold(leg, hold))
                    Conference.MarkHeld(leg.Id2, hold);
            }

            // The message names the first leg's party and is mirrored into the list.
            Gesprochen(hold ? Strings.Held : Strings.Resumed, Strings.Abgang, legs[0].Party2, false, true);
            RefreshState();
        }

        /// <summary>Haelt eine einzelne angenommene Partei oder setzt sie fort.</summary>
        public static void SetHold(string id, bool hold)
        {
            // Also the hold callback the conference receives in OnAnswered; here the message is
            // only logged, not mirrored.
            CallLeg? leg;
            lock (Lock) leg = Legs.FirstOrDefault(m => m.Id2 == id && m.IsAnswered);
            if (leg == null || !TrySetHold(leg, hold)) return;

            Gesprochen(hold ? Strings.Held : Strings.Resumed, Strings.Abgang, leg.Party2, false, false);
            RefreshState();
        }

        /// <summary>
        /// Returns false when the leg is already in the wanted state, so callers skip the report
        /// and the message.
        /// </summary>
        private static bool TrySetHold(CallLeg leg, bool hold)
        {
            if (leg.IsOnHold == hold) return false;
            leg.IsOnHold = hold;
            return true;
        }

        /// <summary>Uebergibt die erste angenommene Partei an eine andere Nummer.</summary>
        public static Task<bool> TransferAsync(string number)
        {
            // Chooses the first answered leg in list order, background legs included.
            CallLeg? leg;
            lock (Lock) leg = Legs.FirstOrDefault(m => m.IsAnswered);
            return leg == null ? Task.FromResult(false) : TransferLegAsync(leg.Id2, number);
        }

        /// <summary>Blinde Uebergabe einer Partei an eine andere Nummer.</summary>
        public static async Task<bool> TransferLegAsync(string id, string number)
        {
            CallLeg? leg;
            lock (Lock) leg = Legs.FirstOrDefault(m => m.Id2 == id);
            // Only a leg whose agent has an active call can be transferred; unknown ids and
            // ringing legs give false.
            if (leg == null || !leg.UserAgent.IsCallActive) return false;

            string clean = CleanNumber(number);
            if (clean.Length == 0) return false;

            string targetUri = clean.Contains('@') ? $"sip:{clean}" : $"sip:{clean}@{Settings.SipServer}";

            try
            {
                // Blind transfer waits up to ten seconds for the outcome and cannot be cancelled
                // from here.
                bool ok = await leg.UserAgent.BlindTransfer(SIPURI.ParseSIPURI(targetUri), TimeSpan.FromSeconds(10), CancellationToken.None)
                    .ConfigureAwait(false);
                Gesprochen(ok ? Strings.Transferred + clean : Strings.TransferFailed + clean + Strings.TransferFailedSuffix,
                    Strings.Abgang, leg.Party2, false, true);
                // On success the leg is marked finished, so its removal sends no BYE; on failure
                // the leg stays connected.
                if (ok)
                {
                    leg.IsFinished = true;
                    RemoveLeg(leg, false);
                }
                return ok;
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.TransferError + excp.Message, Log.Mode.minimal, Strings.LogSip);
                return false;
            }
        }

        /// <summary>
        /// The tone comes from AudioMixer, not from the SIP agent.
        /// </summary>
        public static void StartDtmf(char digit) => AudioMixer.StartTone(digit);

        public static void StopDtmf() => AudioMixer.StopTone();

        /// <summary>Legt den Audio-Pfad des Anrufs an: Mixer-Endpunkt oder Windows-Audiogeraet.</summary>
        private static VoIPMediaSession CreateMediaSession(CallLeg leg)
        {
            VoIPMediaSession session;
            // Background legs always use the mixer, whatever the setting.
            if (Settings.SipUseMixer || leg.IsBackground)
            {
                var eap = new MixerAudioEndPoint(leg.Party2);
                leg.MediaEndpoint = eap;
                session = new VoIPMediaSession(eap.ToMediaEndPoints());
            }
            else
            {
                var wae = new WindowsAudioEndPoint(new AudioEncoder());
                // The Windows device only offers these codecs; G722 only when HD audio is on.
                wae.RestrictFormats(IsSupportedAudioFormat);
                session = new VoIPMediaSession(wae.ToMediaEndPoints());
            }
            session.AcceptRtpFromAny = true;     // Gateway-/NAT-Quelle darf abweichen
            // Stored so that ApplyNegotiatedDestination and the diagnostics can reach the audio
            // stream later.
            leg.MediaSession = session;
            return session;
        }

        /// <summary>
        /// PCMU and PCMA are always allowed; G722 is allowed only with HD audio turned on.
        /// </summary>
        private static bool IsSupportedAudioFormat(AudioFormat format) =>
            (Settings.SipHdAudio && format.Codec == AudioCodecsEnum.G722)
            || format.Codec == AudioCodecsEnum.PCMU
            || format.Codec == AudioCodecsEnum.PCMA;

        /// <summary>
        /// Uebernimmt das von der Gegenstelle im SDP genannte Audio-Ziel als RTP-Ziel der Session.
        /// </summary>
        private static void ApplyNegotiatedDestination(CallLeg leg)
        {
            try
            {
                // The remote SDP of the established dialog is read; without it, or without a
                // session, nothing changes.
                string? body = leg.UserAgent?.Dialogue?.RemoteSDP;
                if (string.IsNullOrWhiteSpace(body) || leg.MediaSession == null) return;

                var sdp = SDP.ParseSDPDescription(body);
                // A connection address on the first audio media line takes precedence over the
                // session-level one.
                var announcement = sdp.Media?.FirstOrDefault(x => x.Media == SDPMediaTypesEnum.audio);
                string? ip = announcement?.Connection?.ConnectionAddress ?? sdp.Connection?.ConnectionAddress;
                // A missing audio line, a port of 0 or less, or no address leaves the destination
                // as it is.
                if (announcement == null || announcement.Port <= 0 || string.IsNullOrWhiteSpace(ip)) return;

                // IPAddress.Parse throws on a host name; the catch below logs it as an SDP error.
                var dst = new IPEndPoint(IPAddress.Parse(ip), announcement.Port);
                var cur = leg.MediaSession.AudioStream?.DestinationEndPoint;
                if (cur == null || !cur.Equals(dst))
                {
                    leg.MediaSession.SetDestination(SDPMediaTypesEnum.audio, dst,
                        new IPEndPoint(dst.Address, dst.Port + 1));
                    Log.AddLine(Strings.Was + (cur?.ToString() ?? Strings.LegDestUnset) + Strings.Nach + dst, Log.Mode.minimal,
                        Strings.LogSip, null, leg.Party2);
                }

                // The direction is checked even when the destination did not change.
                ApplyHold(leg, announcement);
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.ErrorSdp + excp.Message, Log.Mode.most, Strings.LogSip, null, leg.Party2);
            }
        }

        /// <summary>
        /// Uebernimmt das SDP-Richtungsattribut der Gegenstelle gespiegelt als eigene Richtung
        /// (RFC 3264): <c>sendonly</c> wird <c>recvonly</c>, <c>recvonly</c> wird <c>sendonly</c>.
        /// </summary>
        private static void ApplyHold(CallLeg leg, SDPMediaAnnouncement announcement)
        {
            var audio = leg.MediaSession?.AudioStream;
            if (audio == null) return;

            // An announcement without a direction attribute gives the enum's default value.
            var remote = announcement.MediaStreamStatus.GetValueOrDefault();
            var wanted = remote switch
            {
                MediaStreamStatusEnum.SendOnly => MediaStreamStatusEnum.RecvOnly,
                MediaStreamStatusEnum.RecvOnly => MediaStreamStatusEnum.SendOnly,
                MediaStreamStatusEnum.Inactive => MediaStreamStatusEnum.Inactive,
                _ => MediaStreamStatusEnum.SendRecv
            };

            var local = audio.LocalTrack;
            if (local == null) return;
            // A direction that already matches is only logged at the most verbose level.
            if (local.StreamStatus == wanted)
                Log.AddLine(Strings.Hold0 + local.StreamStatus + ", Gegenstelle " + remote + Strings.Close,
                    Log.Mode.all, Strings.LogSip, null, leg.Party2);
            else
            {
                var alt = local.StreamStatus;
                leg.MediaSession!.SetMediaStreamStatus(SDPMediaTypesEnum.audio, wanted);
                Log.AddLine(Strings.HoldWas + alt + Strings.Nach + wanted
                          + ", Gegenstelle " + remote + Strings.Close,
                    Log.Mode.minimal, Strings.LogSip, null, leg.Party2);
            }
        }

        /// <summary>Aktuelle Ziel-Adresse der Leitung — Diagnose im Log.</summary>
        private static string DescribeDestination(CallLeg leg)
        {
            // Exceptions fall back to a fixed text, so diagnostics never throw into the watchdog.
            try { return leg.MediaSession?.AudioStream?.DestinationEndPoint?.ToString() ?? Strings.LegDestNone; }
            catch { return Strings.LegDestNone; }
        }

        /// <summary>Zustand der Audio-Spuren des Anrufs — Diagnose im Log.</summary>
        private static string DescribeStreamState(CallLeg leg)
        {
            // Collects the local and remote stream status, HasAudio and IsClosed into one log
            // fragment.
            try
            {
                var stream = leg.MediaSession?.AudioStream;
                if (stream == null) return Strings.LegStreamNone;
                return Strings.LegStreamState + (stream.LocalTrack?.StreamStatus.ToString() ?? Strings.LegStreamUnknown)
                       + Strings.Separator + Strings.LegStreamRemote + (stream.RemoteTrack?.StreamStatus.ToString() ?? Strings.LegStreamUnknown)
                       + Strings.Separator + Strings.LegStreamHasAudio + stream.HasAudio + Strings.LegStreamClosed + stream.IsClosed;
            }
            catch { return Strings.LegDestNone; }
        }

        /// <summary>Meldet ein Anruf-Ereignis an die Trigger; Hintergrundanrufe nicht.</summary>
        private static void FireCallTrigger(TriggerEventType type, CallLeg leg)
        {
            // Background legs never reach the trigger engine.
            if (leg.IsBackground) return;
            try
            {
                // IsIncoming true, meaning a dialed leg, is reported as outgoing, and the seconds
                // are the record's duration truncated to whole seconds.
                TriggerEngine.Process(type, new TriggerContext
                {
                    CallNumber = leg.Record.Number,
                    CallName = leg.Record.DisplayName,
                    CallDirection = leg.IsIncoming ? Strings.CallOutgoing : Strings.CallIncoming,
                    CallSeconds = (int)leg.Record.Duration.TotalSeconds
                });
            }
            catch (Exception excp)
            {
                // A failing trigger is logged and never interrupts call handling.
                Log.AddLine(Strings.Trigger0 + excp.Message, Log.Mode.minimal, Strings.LogSip);
            }
        }

        /// <summary>Spiegelt einen Anruf in die Liste der Funkleitstelle: beim ersten Mal als neuer
        ///  Eintrag, danach nur noch als Statuswechsel.</summary>
        private static void Gesprochen(CallLeg leg, string status)
        {
            // Legs dialed with notify false are never mirrored into the list.
            if (!leg.ShowInMonitor) return;

            try
            {
                // The first call adds an entry keyed by the record id; later calls only change
                // that entry's status.
                if (!leg.IsListed)
                {
                    leg.IsListed = true;
                    // The number is appended in brackets only when it differs from the shown
                    // party.
                    string suffix = leg.Number2.Length > 0 && leg.Number2 != leg.Party2
                        ? Strings.Open + leg.Number2 + Strings.Close
                        : string.Empty;
                    Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(
                        (leg.IsIncoming ? Strings.ListOutgoing : Strings.ListIncoming) + leg.Party2 + suffix,
                        Alarmmonitor.Form.FormMonitor.MessageType.Anruf,
                        leg.IsIncoming ? Alarmmonitor.Form.FormMonitor.MessageDirection.Out : Alarmmonitor.Form.FormMonitor.MessageDirection.In,
                        leg.Party2, !leg.IsIncoming, leg.Record.Id, Strings.MonitorDial, status, string.Empty);
                }
                else
                {
                    Alarmmonitor.Form.FormMonitor.SetMainListBoxStateStatic(leg.Record.Id, status, true);
                }
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.Error3 + excp.Message, Log.Mode.most, Strings.LogSip);
            }
        }

        /// <summary>Schreibt eine Meldung ins Log und, wenn gewuenscht, in die Liste der Funkleitstelle.</summary>
        private static void Gesprochen(string status, string richtung, string nummer,
            bool abholbild = false, bool spiegel = true)
        {
            // Always logs; the list entry is optional and carries no record id, so later status
            // changes cannot reach it.
            Log.AddLine(status, Log.Mode.minimal, Strings.LogSip, richtung, nummer);
            if (!spiegel) return;

            try
            {
                Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(status,
                    Alarmmonitor.Form.FormMonitor.MessageType.Anruf,
                    richtung == Strings.Eingang
                        ? Alarmmonitor.Form.FormMonitor.MessageDirection.In
                        : Alarmmonitor.Form.FormMonitor.MessageDirection.Out,
                    nummer, abholbild, string.Empty, string.Empty, string.Empty, string.Empty);
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.Error3 + excp.Message, Log.Mode.most, Strings.LogSip);
            }
        }

        /// <summary>
        /// Sucht den Namen zu einer Rufnummer in der Teilnehmerliste; leer, wenn nichts passt.
        /// </summary>
        public static string LookupContact(string number)
        {
            // Fewer than four normalized characters never match, so short numbers are not looked
            // up at all.
            string wanted = Functions.NormalizePhoneNumber(number ?? string.Empty);
            if (wanted.Length < 4) return string.Empty;

            try
            {
                foreach (var contact in Alarmmonitor.Class.Tetra.Subscriber.SubscriberList)
                {
                    string saved = Functions.NormalizePhoneNumber(contact._telephone ?? string.Empty);
                    // Matches when either normalized number ends with the other, and the first
                    // match in list order wins. For example, a wanted value of 1234567 matches a
                    // saved value of 0301234567.
                    if (saved.Length >= 4 && (saved.EndsWith(wanted, StringComparison.Ordinal) || wanted.EndsWith(saved, StringComparison.Ordinal)))
                        return contact.DisplayName;
                }
            }
            catch (Exception excp)
            {
                Log.AddLine(Strings.DirectoryLookup + excp.Message, Log.Mode.most, Strings.LogSip);
            }

            return string.Empty;
        }

        /// <summary>Rufnummer aus dem Adressbuch in die fuer SIP gewaehlte Form bringen.</summary>
        public static string CleanNumber(string number)
        {
            // An empty or whitespace-only input gives an empty result.
            string raw = (number ?? string.Empty).Trim();
            if (raw.Length == 0) return string.Empty;
            // The sip: prefix is removed regardless of case before the @ check.
            if (raw.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) raw = raw.Substring(4);
            if (raw.Contains('@')) return raw;       // SIP-Adresse unveraendert lassen

            // Keeps digits, including any Unicode digits, along with * and #, and keeps + only as
            // the first kept character. For example, "+49 (30) 123-45" becomes +493012345.
            var sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
                if (char.IsDigit(c) || c == '*' || c == '#') sb.Append(c);
                else if (c == '+' && sb.Length == 0) sb.Append(c);
            return sb.ToString();
        }
    }
}
