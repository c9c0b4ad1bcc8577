/*
 * Keeps one server and several client stations in step on a shared list of incidents ("Einsätze")
 * over a line-based text protocol. Each message is a fixed prefix followed by '|'-separated fields
 * or a Base64-encoded JSON payload. Client edits travel as patches: they are buffered in an outbox
 * that is saved to disk, and an entry is removed only when the server acknowledges its Id. The
 * server applies each Id once, saves the result and broadcasts the whole incident. It also owns
 * presence, first-wins query locks and last-writer-wins field locks, and after each change
 * broadcasts a name-only view that clients mirror. A two-second timer measures offline time, which
 * limits editing to a grace period, and retries the outbox and presence reports.
 */
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form.Call;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Path = System.IO.Path;

namespace Alarmmonitor.Class.CallNet;

public static class CallNetwork
{
    // Client -> Server
    public const string MsgSync = "CALLNET_SYNC";
    /// <summary>
    /// Every prefix that carries a payload ends in ':', so none is the leading part of another; for
    /// example "CALLNET_PATCH_ACK:..." does not start with "CALLNET_PATCH:". The StartsWith chains
    /// in both handlers therefore do not depend on their order. Messages without a payload (SYNC,
    /// NUMBER_REQUEST, DENIED) are compared as whole lines.
    /// </summary>
    public const string MsgList = "CALLNET_LIST:";          // -> Clients (nach SYNC)
    public const string MsgUpdate = "CALLNET_UPDATE:";

    /// <summary>
    /// A patch broadcast carries the complete incident after the change, not the patch that caused
    /// it, so receivers replace their copy as a whole.
    /// </summary>
    public const string MsgPatch = "CALLNET_PATCH:";        // Server -> alle: b64 Einsatz
    public const string MsgPresence = "CALLNET_PRESENCE:";   // -> Clients (b64 Dict Einsatznr -> Teilnehmer)
    public const string MsgOpen = "CALLNET_OPEN:";          // <Nr>|<Name>  (Client -> Server)
    public const string MsgClose = "CALLNET_CLOSE:";
    public const string MsgNumberRequest = "CALLNET_NUMBER_REQUEST";
    public const string MsgNumber = "CALLNET_NUMBER:";      // reservierte Einsatznummer
    public const string MsgJob = "CALLNET_JOB:";            // Client -> Server
    public const string MsgData = "CALLNET_DATA:";          // Stammdaten + Vorschlags-Konfiguration (Server -> Clients)
    public const string MsgQueryOpen = "CALLNET_QOPEN:";    // <Nr>|<Abfrage>|<Name>  (Client -> Server)
    public const string MsgQueryClose = "CALLNET_QCLOSE:";  // <Nr>|<Abfrage>  (Client -> Server)
    public const string MsgQueryLocks = "CALLNET_QLOCKS:";  // <b64 Dict<"Nr|Abfrage","Name">> (Server -> alle)
    public const string MsgQueryDenied = "CALLNET_QDENIED:"; // <Nr>|<Abfrage>|<Besitzer> (Server -> Anforderer) - Abfrage wird bereits bearbeitet
    public const string MsgDenied = "CALLNET_DENIED";       // Server -> nicht zugelassener Client
    public const string MsgPatchAck = "CALLNET_PATCH_ACK:"; // Server -> Client: <PatchId>
    public const string MsgFieldOpen = "CALLNET_FOPEN:";    // <Nr>|<Feld>|<Name>  (Client -> Server: Eingabe-Feld betreten)
    public const string MsgFieldClose = "CALLNET_FCLOSE:";  // <Nr>|<Feld>         (Client -> Server: Eingabe-Feld verlassen)
    public const string MsgFieldLocks = "CALLNET_FLOCKS:";  // <b64 Dict<"Nr|Feld","Name">> (Server -> alle)

    // Abfragen, die je Einsatz nur ein Teilnehmer gleichzeitig bearbeiten darf
    public const string QueryFeuerwehr = "Feuerwehr";
    public const string QueryRettungsdienst = "Rettungsdienst";

    /// <summary>
    /// IsServer and IsClient both build on Enabled, so turning off either setting makes both false,
    /// and the role-guarded methods below then return without doing anything.
    /// </summary>
    public static bool Enabled => Settings.UseServerClient && Settings.CallNetworkEnabled;
    public static bool IsServer => Enabled && Settings.Server;
    public static bool IsClient => Enabled && Settings.Client;

    // Ob ein Vorschlags-Client die am Server hinterlegte Domain-Konfiguration
    // (Adressen/Zuordnungen, Status, Fahrzeug-Admin) statt der eigenen nutzt.
    public static bool UseServerSuggestions => IsClient && Settings.CallServerSuggestions;

    /// <summary>Name im Call-Netzwerk: der Kundenname; beim Server gekennzeichnet.</summary>
    public static string OwnName
    {
        get
        {
            // OwnName is also the holder name for presence and locks. Lock ownership is decided by
            // comparing it case-insensitively, so two stations with the same customer name count
            // as the same holder.
            string customer = NetworkLicenseHelper.GetCustomerName();
            return Settings.Server ? "Server (" + customer + ")" : customer;
        }
    }

    /// <summary>
    /// Only a client can be offline; the server and a stand-alone station always count as online.
    /// </summary>
    public static bool Online => !IsClient || global::AlarmJobs.SessionManager.IsConnected;
    /// <summary>
    /// Set by MsgDenied in HandleServerMessage and cleared only in OnConnected.
    /// </summary>
    public static bool NotAllowed { get; private set; } = false;

    /// <summary>
    /// DateTime.MinValue means "not offline". The timer sets the real value on the first tick that
    /// sees the client offline, so the grace period starts up to 2 s after the connection is
    /// actually lost.
    /// </summary>
    private static DateTime offlineSince = DateTime.MinValue;

    /// <summary>Darf der Client gerade Stammdaten einsehen/bearbeiten? Kein Client: ja.
    /// Nicht zugelassen: nein. Verbunden: ja. Offline: nur innerhalb der Schonfrist.</summary>
    public static bool CanEdit
    {
        get
        {
            if (!IsClient) return true;
            if (NotAllowed) return false;
            if (Online) return true;
            // Until that first tick has run, an offline client may still edit.
            if (offlineSince == DateTime.MinValue) return true;   // Offline-Zeitpunkt noch nicht erfasst
            // A negative setting is clamped to 0, which ends editing as soon as the timer has
            // recorded the offline time.
            int graceSec = Math.Max(0, Settings.CallNetworkGraceSeconds);
            // Example: with 60 s of grace, 59.5 s offline gives 59.5 < 60, so editing is allowed;
            // at 60.0 s it is refused.
            return (DateTime.UtcNow - offlineSince).TotalSeconds < graceSec;
        }
    }

    public static string StateText
    {
        get
        {
            if (!Enabled) return "Call-Netzwerk inaktiv";
            if (IsServer) return "Call-Netzwerk Server";
            if (NotAllowed) return "Call-Netzwerk nicht zugelassen";
            if (Online) return "Call-Netzwerk verbunden";
            if (CanEdit)
            {
                // The remaining time is truncated. Example: 60 s of grace and 20.7 s offline give
                // 60 - (int)20.7 = 40, so "Schonfrist 40 s" is shown.
                int graceSec = Math.Max(0, Settings.CallNetworkGraceSeconds - (int)(DateTime.UtcNow - offlineSince).TotalSeconds);
                return "Call-Netzwerk offline | Schonfrist " + graceSec + " s";
            }
            return "Call-Netzwerk offline";
        }
    }

    /// <summary>
    /// StateChanged can be raised from the timer's thread-pool thread (see Init), so handlers that
    /// touch WPF controls have to dispatch to the UI thread themselves.
    /// </summary>
    public static event Action? StateChanged;
    public static event Action<CallAlarmData>? IncidentUpdated;
    public static event Action? ListChanged;
    public static event Action? PresenceChanged;

    public static void Init()
    {
        // The outbox is loaded before the timer starts, so patches left from an earlier session
        // count in PendingCount and are sent on the first online tick.
        LoadOutbox();
        // The 2 s period drives offline detection, the grace countdown and both retries below.
        netTimer = new System.Timers.Timer(2000) { AutoReset = true };
        netTimer.Elapsed += (_, _) =>
        {
            try
            {
                // Records when offline time began only once per outage; the next line resets it as
                // soon as the client is online again.
                if (IsClient && !Online && offlineSince == DateTime.MinValue) offlineSince = DateTime.UtcNow;
                if (Online) offlineSince = DateTime.MinValue;
                // Raises StateChanged only when CanEdit flips, except while a client is offline.
                // In that case it fires on every tick so the countdown in StateText keeps moving.
                if (CanEdit != wasCanEdit)
                {
                    wasCanEdit = CanEdit;
                    StateChanged?.Invoke();
                }
                else if (IsClient && !Online)
                    StateChanged?.Invoke();     // Restzeit der Schonfrist soll sichtbar laufen

                // Verbunden: gepufferte Aenderungen nachsenden und die eigene Sitzung erneut melden.
                if (IsClient && Online)
                {
                    // Resends at most every 15 s. Every entry that has not been acknowledged goes
                    // out again in full, and the server drops repeats by patch Id.
                    if (PendingCount > 0 && DateTime.UtcNow - lastOutboxFlush > TimeSpan.FromSeconds(15))
                    {
                        lastOutboxFlush = DateTime.UtcNow;
                        FlushOutbox();
                    }
                    // Re-reports the open incident every 30 s. ServerSetPresence returns without a
                    // broadcast when nothing changed, so these repeats cause no traffic to the
                    // other clients.
                    if (!string.IsNullOrWhiteSpace(ownSessionNumber)
                        && DateTime.UtcNow - ownSessionSent > TimeSpan.FromSeconds(30))
                    {
                        ownSessionSent = DateTime.UtcNow;
                        Send(MsgOpen + ownSessionNumber + "|" + OwnName);
                    }
                }
            }
            catch { }
        };
        netTimer.Start();
    }

    /// <summary>Eine neue TCP-Verbindung zum Server wurde hergestellt.</summary>
    public static void OnConnected()
    {
        if (!IsClient) return;
        offlineSince = DateTime.MinValue;
        // NotAllowed must be cleared before the sends below, because Send drops every message
        // except SYNC while it is set.
        NotAllowed = false;
        // SYNC goes first. The server answers it with the full list, server data, a reserved
        // number, presence and both lock views.
        Send(MsgSync);
        // Sends all buffered patches at once, without waiting for the timer's 15 s throttle.
        FlushOutbox();
        if (!string.IsNullOrWhiteSpace(ownSessionNumber))
        {
            ownSessionSent = DateTime.UtcNow;
            Send(MsgOpen + ownSessionNumber + "|" + OwnName);
        }
        StateChanged?.Invoke();
    }

    // === Client-Zustand ===
    public static List<CallAlarmData> Incidents { get; private set; } = new();
    /// <summary>
    /// Mirror of the server's presence, keyed by incident number with the display names of the
    /// stations that have it open. Each MsgPresence replaces it as a whole.
    /// </summary>
    public static Dictionary<string, List<string>> Presence { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The four Server* members stay empty or null until the first MsgData arrives, and each
    /// MsgData replaces all four together.
    /// </summary>
    public static List<Subscriber> ServerSubscribers { get; private set; } = new();
    public static List<Gssi> ServerGssis { get; private set; } = new();
    /// <summary>
    /// Null when the server has no readable domain settings file (see BuildServerDataBundle).
    /// </summary>
    public static SuggestionSettings? ServerSuggestions { get; private set; }
    public static List<ServerActionInfo> ServerActions { get; private set; } = new();
    public static event Action? ServerDataChanged;

    /// <summary>Vom Server reservierte Einsatznummer (null = keine vorhanden).</summary>
    public static string? ReservedNumber { get; private set; }

    // === Zeitgleiche Abfragen (Server haelt das Besitzer-Memo, Clients spiegeln es) ===
    public static Dictionary<string, string> QueryLocks { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public static event Action? QueryLocksChanged;
    /// <summary>
    /// The arguments are, in order: incident number, query name and the name of the current owner.
    /// </summary>
    public static event Action<string, string, string>? QueryDenied;   // Einsatznr, Abfrage, Besitzer

    /// <summary>
    /// Example: ("4711", "Feuerwehr") gives "4711|Feuerwehr". Server and clients build keys the
    /// same way, so the mirrored dictionaries can be looked up directly.
    /// </summary>
    private static string LockKey(string incidentNumber, string query) => incidentNumber + "|" + query;

    // === Gesperrte Eingabe-Felder ===
    public static Dictionary<string, string> FieldLocks { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public static event Action? FieldLocksChanged;

    /// <summary>
    /// Uses the same format as LockKey but a separate dictionary, so a field and a query with the
    /// same name never collide.
    /// </summary>
    private static string FieldKey(string incidentNumber, string field) => incidentNumber + "|" + field;

    /// <summary>Der fremde Teilnehmer, der das Feld gerade belegt, oder null.</summary>
    public static string? ForeignFieldHolder(string incidentNumber, string field)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(incidentNumber)) return null;
        if (!FieldLocks.TryGetValue(FieldKey(incidentNumber, field), out string? holder)) return null;
        // A lock held under this station's own name counts as free here, so the station may keep
        // typing in a field it entered itself.
        return string.Equals(holder, OwnName, StringComparison.OrdinalIgnoreCase) ? null : holder;
    }

    /// <summary>Der Teilnehmer, der die Abfrage gerade bearbeitet, oder null wenn frei.</summary>
    public static string? QueryHolder(string incidentNumber, string query)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(incidentNumber)) return null;
        // Unlike ForeignQueryHolder, this also returns this station's own name.
        return QueryLocks.TryGetValue(LockKey(incidentNumber, query), out string? holder) ? holder : null;
    }

    /// <summary>Der Teilnehmer, der die Abfrage gerade bearbeitet, oder null wenn frei/eigene Sperre.</summary>
    public static string? ForeignQueryHolder(string incidentNumber, string query)
    {
        string? holder = QueryHolder(incidentNumber, query);
        return (holder is not null && !string.Equals(holder, OwnName, StringComparison.OrdinalIgnoreCase)) ? holder : null;
    }

    /// <summary>Eingabe-Feld wird ausgewaehlt.</summary>
    public static void NoteFieldFocus(string incidentNumber, string field)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(incidentNumber) || string.IsNullOrWhiteSpace(field)) return;
        // The server station acts as participant "local" and writes straight into the server
        // tables. Clients send their own name as the last field, so that name may contain '|'.
        if (IsServer) ServerSetFieldLock("local", OwnName, incidentNumber, field);
        else Send(MsgFieldOpen + incidentNumber + "|" + field + "|" + OwnName);
    }

    /// <summary>Eingabe-Feld wird verlassen.</summary>
    public static void NoteFieldBlur(string incidentNumber, string field)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(incidentNumber) || string.IsNullOrWhiteSpace(field)) return;
        // Releases only when this participant still holds the field. Because field locks are
        // last-writer-wins on the server, a field taken over by someone else is not freed by the
        // earlier holder's blur.
        if (IsServer) ServerClearFieldLock("local", incidentNumber, field);
        else Send(MsgFieldClose + incidentNumber + "|" + field);
    }

    public static void LockQuery(string incidentNumber, string query)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(incidentNumber)) return;
        // The server station ignores the owner returned by ServerSetQueryLock. A client learns the
        // outcome later, through the MsgQueryLocks broadcast or a MsgQueryDenied sent to it alone.
        // Callers should check ForeignQueryHolder.
        if (IsServer) ServerSetQueryLock("local", OwnName, incidentNumber, query);
        else Send(MsgQueryOpen + incidentNumber + "|" + query + "|" + OwnName);
    }

    public static void UnlockQuery(string incidentNumber, string query)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(incidentNumber)) return;
        // As with fields, only the participant that holds the query can release it.
        if (IsServer) ServerClearQueryLock("local", incidentNumber, query);
        else Send(MsgQueryClose + incidentNumber + "|" + query);
    }

    /// <summary>Wer hat den Einsatz geoeffnet?</summary>
    public static List<string> WhoHasOpen(string incidentNumber)
    {
        // Returns a copy, so callers can change it freely. A blank or unknown number gives an
        // empty list.
        return string.IsNullOrWhiteSpace(incidentNumber)
               || !Presence.TryGetValue(incidentNumber, out var names) ? new List<string>() : names.ToList();
    }

    // === Vorschlags-Quellen (beim Vorschlags-Client ggf. die des Servers) ===
    public static List<Subscriber> EffectiveSubscribers =>
        UseServerSuggestions && ServerSubscribers.Count > 0 ? ServerSubscribers : Subscriber.SubscriberList;

    /// <summary>
    /// The server's list is used only when server suggestions are enabled and the server sent a
    /// non-empty list; an empty server list falls back to the local one.
    /// </summary>
    public static List<Gssi> EffectiveGssis =>
        UseServerSuggestions && ServerGssis.Count > 0 ? ServerGssis : Gssi.GssiList;

    /// <summary>
    /// The outbox is touched by the timer thread, by message receipt and by callers, so every
    /// access goes through this lock.
    /// </summary>
    public static int PendingCount { get { lock (outbox) { return outbox.Count; } } }

    /// <summary>Client: Job zur Ausfuehrung an den Server senden.</summary>
    public static void RequestJob(string incidentNumber, AlarmJobData job)
    {
        if (!IsClient) return;
        // The incident number must not contain '|', because the server splits at the first one.
        // The Base64 job payload cannot contain '|'.
        Send(MsgJob + incidentNumber + "|" + Encode(job));
    }

    // === Outbox: Aenderungen offline puffern und bei (Re-)Verbindung zustellen ===
    private static readonly List<CallAlarmPatch> outbox = new();
    /// <summary>
    /// This file exists only while the outbox is non-empty; SaveOutbox deletes it when the outbox
    /// is emptied.
    /// </summary>
    private static readonly string outboxPath = Path.Combine(Params.data, "callnetwork_outbox.json");
    private static DateTime lastOutboxFlush = DateTime.MinValue;
    private static System.Timers.Timer? netTimer;
    /// <summary>
    /// Starts as true to match CanEdit while online, so the timer raises StateChanged only on a
    /// real change.
    /// </summary>
    private static bool wasCanEdit = true;

    // Vom eigenen Geraet geoeffneter Einsatz (wird periodisch erneut gemeldet).
    private static string? ownSessionNumber;   // dieses Geraet hat <Nr> geoeffnet
    /// <summary>
    /// Time of the last MsgOpen report, used for the 30 s repeat in Init.
    /// </summary>
    private static DateTime ownSessionSent = DateTime.MinValue;

    /// <summary>Sendet einen Patch; ist der Client offline, puffert er ihn (persistent).</summary>
    public static void SendPatch(CallAlarmPatch patch)
    {
        // Only clients buffer patches, and empty patches are dropped.
        if (!IsClient || patch.IstLeer) return;
        // Every patch is buffered and written to disk before it is sent, even while online. It
        // stays buffered until MsgPatchAck removes it, so a send that is lost is covered by the
        // timer's resend.
        lock (outbox) { outbox.Add(patch); }
        SaveOutbox();
        if (!Online)
        {
            // The '\n' breaks the log entry into two lines.
            Log.AddLine("Call-Netzwerk: Einsatz " + patch.Einsatznummer
                        + " wird\nnach (Re-)Verbindung erneut gesendet",
                        mode: Log.Mode.most);
            return;
        }
        Send(MsgUpdate + Encode(patch));
    }

    private static void FlushOutbox()
    {
        List<CallAlarmPatch> copy;
        lock (outbox)
        {
            if (outbox.Count == 0) return;
            // Copies under the lock and sends outside it, so acks that arrive while sending can
            // remove entries without waiting.
            copy = outbox.ToList();
        }
        foreach (var pingPatch in copy)
            Send(MsgUpdate + Encode(pingPatch));
        // The logged count is the number of patches sent, not the number acknowledged.
        Log.AddLine("Call-Netzwerk: " + copy.Count
                    + " gepufferte Aenderung(en) an den Server gesendet",
                    mode: Log.Mode.most, highlight: Log.red, timeout: TimeSpan.FromMinutes(2));
    }

    private static void RemoveFromOutbox(string id)
    {
        bool changed;
        // Removes every entry with this Id. An ack for a patch that is already gone changes
        // nothing and leads to no save and no event.
        lock (outbox) { changed = outbox.RemoveAll(e => e.Id == id) > 0; }
        if (!changed) return;
        SaveOutbox();
        StateChanged?.Invoke();     // Anzeige der ausstehenden Aenderungen aktualisieren
    }

    private static void SaveOutbox()
    {
        try
        {
            lock (outbox)
            {
                // The lock is held during file I/O so that a concurrent Add cannot be written half
                // way; the whole list is rewritten each time.
                Directory.CreateDirectory(Params.data);
                // An empty outbox deletes the file, so the next start does not reload patches that
                // were already delivered.
                if (outbox.Count == 0) { if (File.Exists(outboxPath)) File.Delete(outboxPath); return; }
                File.WriteAllText(outboxPath, Json.Write(outbox));
            }
        }
        catch (Exception ex)
        {
            Log.AddLine("Call-Netzwerk: Puffer nicht schreibbar: " + ex.Message,
                        mode: Log.Mode.most);
        }
    }

    private static void LoadOutbox()
    {
        // Only clients load the outbox; the server never fills it.
        if (!IsClient) return;
        try
        {
            if (!File.Exists(outboxPath)) return;
            var loaded = Json.Read<List<CallAlarmPatch>>(File.ReadAllText(outboxPath));
            if (loaded is null || loaded.Count == 0) return;
            lock (outbox)
                foreach (var pingPatch in loaded)
                    if (!outbox.Any(e => e.Id == pingPatch.Id)) outbox.Add(pingPatch);
            // The logged count is the number of entries read from the file, including any that
            // were skipped.
            Log.AddLine("Call-Netzwerk: " + loaded.Count
                        + " gepufferte Aenderung(en) aus einer frueheren Sitzung geladen",
                        mode: Log.Mode.minimal);
        }
        catch (Exception ex)
        {
            // An unreadable file stays on disk until the next SaveOutbox overwrites or deletes it.
            Log.AddLine("Call-Netzwerk: Puffer nicht lesbar: " + ex.Message,
                        mode: Log.Mode.minimal);
        }
    }

    /// <summary>Meldet, dass dieses Geraet den Einsatz geoeffnet hat.</summary>
    public static void NotifyOpen(string incidentNumber)
    {
        if (string.IsNullOrWhiteSpace(incidentNumber)) return;
        // Only one incident per station is tracked. Opening another replaces it, and the server
        // then drops the old number, because ServerSetPresence clears a participant's previous
        // numbers.
        ownSessionNumber = incidentNumber;
        ownSessionSent = DateTime.UtcNow;
        // The server station registers itself under the participant key "local".
        if (IsClient) Send(MsgOpen + incidentNumber + "|" + OwnName);
        else if (IsServer) ServerSetPresence("local", OwnName, incidentNumber);
    }

    public static void NotifyClosed(string incidentNumber)
    {
        if (string.IsNullOrWhiteSpace(incidentNumber)) return;
        // The tracked number is cleared only when that same incident is closed, so closing an
        // older window does not stop the reports for the current one.
        if (string.Equals(ownSessionNumber, incidentNumber, StringComparison.OrdinalIgnoreCase)) ownSessionNumber = null;
        if (IsClient) Send(MsgClose + incidentNumber + "|" + OwnName);
        else if (IsServer) ServerClearPresence("local", incidentNumber);
    }

    // === senden ===
    public static void RequestNumber()
    {
        // Does nothing on the server; the server station calls ReserveNumber directly.
        if (IsClient) Send(MsgNumberRequest);
    }

    /// <summary>Verbraucht die reservierte Nummer und fordert sofort die naechste an.</summary>
    public static string? TakeReservedNumber()
    {
        // Returns null if no number has arrived yet. The next number comes back later through
        // MsgNumber, so a second call right after this one can still return null.
        string? number = ReservedNumber;
        ReservedNumber = null;
        RequestNumber();
        return number;
    }

    private static void Send(string text)
    {
        // Nicht zugelassen: ausser SYNC nichts senden.
        if (NotAllowed && !text.Equals(MsgSync, StringComparison.OrdinalIgnoreCase)) return;
        // With no client session (Client is null) the message is dropped without a log entry.
        // Patches survive this because they stay in the outbox.
        try { global::AlarmJobs.SessionManager.Client?.SendAsync(text); }
        catch (Exception ex)
        {
            Log.AddLine("Call-Netzwerk: Senden fehlgeschlagen: " + ex.Message,
                        mode: Log.Mode.most);
        }
    }

    // === empfangen: Client-Seite (vom Server kommende Nachrichten) ===
    public static bool HandleServerMessage(string line)
    {
        // Returns true for a recognized call-network line, including one that fails to decode, and
        // false otherwise, so the caller can pass the line to other handlers.
        try
        {
            if (line.Equals(MsgDenied, StringComparison.OrdinalIgnoreCase))
            {
                // Logs only the first denial, but clears the data and raises the events on every
                // denial.
                if (!NotAllowed)
                {
                    NotAllowed = true;
                    Log.AddLine("Call-Netzwerk: Einsatz-Uebertragung am Server nicht zugelassen",
                                mode: Log.Mode.minimal);
                }
                Incidents = new();
                ReservedNumber = null;
                ListChanged?.Invoke();
                StateChanged?.Invoke();
                return true;
            }
            if (line.StartsWith(MsgList, StringComparison.OrdinalIgnoreCase))
            {
                // The whole local list is replaced. Jobs get Ids here, because the server's data
                // may contain jobs without one.
                Incidents = Decode<List<CallAlarmData>>(line.Substring(MsgList.Length)) ?? new();
                NormalizeJobIds(Incidents);
                ListChanged?.Invoke();
                return true;
            }
            if (line.StartsWith(MsgPatch, StringComparison.OrdinalIgnoreCase))
            {
                var alarm = Decode<CallAlarmData>(line.Substring(MsgPatch.Length));
                if (alarm is null) return true;
                NormalizeJobIds(alarm);
                // Matches by exact, case-sensitive incident number.
                var existing = Incidents.FirstOrDefault(e => e.Einsatznummer == alarm.Einsatznummer);
                // An archived incident is removed, a new incident is inserted at the top, and a
                // known one is replaced in place, keeping its position in the list.
                if (alarm.Zustand == "Archiviert")
                {
                    if (existing is not null) Incidents.Remove(existing);
                }
                else if (existing is null) Incidents.Insert(0, alarm);
                else Incidents[Incidents.IndexOf(existing)] = alarm;
                // Fires for archived incidents too, so an open editor can see that its incident
                // has left the list.
                IncidentUpdated?.Invoke(alarm);
                ListChanged?.Invoke();
                return true;
            }
            if (line.StartsWith(MsgPresence, StringComparison.OrdinalIgnoreCase))
            {
                Presence = Decode<Dictionary<string, List<string>>>(line.Substring(MsgPresence.Length))
                           ?? new(StringComparer.OrdinalIgnoreCase);
                PresenceChanged?.Invoke();
                return true;
            }
            if (line.StartsWith(MsgNumber, StringComparison.OrdinalIgnoreCase))
            {
                // Replaces any unused earlier reservation.
                ReservedNumber = line.Substring(MsgNumber.Length).Trim();
                return true;
            }
            if (line.StartsWith(MsgPatchAck, StringComparison.OrdinalIgnoreCase))
            {
                RemoveFromOutbox(line.Substring(MsgPatchAck.Length).Trim());
                return true;
            }
            if (line.StartsWith(MsgQueryLocks, StringComparison.OrdinalIgnoreCase))
            {
                QueryLocks = Decode<Dictionary<string, string>>(line.Substring(MsgQueryLocks.Length))
                             ?? new(StringComparer.OrdinalIgnoreCase);
                QueryLocksChanged?.Invoke();
                return true;
            }
            if (line.StartsWith(MsgFieldLocks, StringComparison.OrdinalIgnoreCase))
            {
                FieldLocks = Decode<Dictionary<string, string>>(line.Substring(MsgFieldLocks.Length))
                             ?? new(StringComparer.OrdinalIgnoreCase);
                FieldLocksChanged?.Invoke();
                return true;
            }
            if (line.StartsWith(MsgQueryDenied, StringComparison.OrdinalIgnoreCase))
            {
                // The limit of 3 keeps any '|' in the owner name inside parts[2]. Example:
                // "4711|Feuerwehr|Server (X)" gives "4711", "Feuerwehr", "Server (X)".
                var parts = line.Substring(MsgQueryDenied.Length).Split('|', 3);
                if (parts.Length == 3) QueryDenied?.Invoke(parts[0], parts[1], parts[2]);
                return true;
            }
            if (line.StartsWith(MsgData, StringComparison.OrdinalIgnoreCase))
            {
                var bundle = Decode<ServerDataBundle>(line.Substring(MsgData.Length));
                if (bundle is not null)
                {
                    // Missing lists become empty lists, so EffectiveSubscribers and EffectiveGssis
                    // fall back to the local data.
                    ServerSubscribers = bundle.Subscribers ?? new();
                    ServerGssis = bundle.Gssis ?? new();
                    ServerSuggestions = bundle.Suggestions;
                    ServerActions = bundle.Actions ?? new();
                    ServerDataChanged?.Invoke();
                }
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.AddLine("Call-Netzwerk: Nachricht nicht verarbeitbar: " + ex.Message,
                        mode: Log.Mode.minimal);
            // Bad Base64 or JSON still counts as handled, so the line is not passed to other
            // handlers.
            return true;
        }
        return false;
    }

    /// <summary>Aktion aus den Stammdaten des Servers.</summary>
    public sealed class ServerActionInfo
    {
        /// <summary>
        /// Only Id and name go to clients; BuildServerDataBundle leaves out actions that need a
        /// Tetra status.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>Stammdaten + Vorschlags-Konfiguration an die Clients.</summary>
    private sealed class ServerDataBundle
    {
        public List<Subscriber>? Subscribers { get; set; }
        public List<Gssi>? Gssis { get; set; }
        public SuggestionSettings? Suggestions { get; set; }
        /// <summary>Aktionen des Servers, die keinen Tetra-Status benoetigen.</summary>
        public List<ServerActionInfo>? Actions { get; set; }
    }

    // === empfangen: Server-Seite (Nachrichten eines Clients) ===
    public static bool HandleClientMessage(string remote, string line)
    {
        // Returns false on non-servers, so the caller keeps routing the line.
        if (!IsServer) return false;

        // The permission check runs for every line passed here, before the prefix is examined. A
        // client without "CallNetwork" permission receives MsgDenied for any such line, and the
        // line counts as handled.
        if (!global::AlarmJobs.ClientRegistry.CheckPermission(remote, "CallNetwork"))
        {
            global::AlarmJobs.ClientRegistry.Server?.SendToAsync(remote, MsgDenied);
            Log.AddLine("Call-Netzwerk: Zugriff abgelehnt (nicht zugelassen)",
                        mode: Log.Mode.most);
            return true;
        }

        try
        {
            if (line.Equals(MsgSync, StringComparison.OrdinalIgnoreCase))
            {
                SendToClient(remote, MsgList + Encode(AlarmService.LoadAlarmList()));
                SendToClient(remote, MsgData + Encode(BuildServerDataBundle()));
                // Each SYNC reserves a fresh number; this class does not release an earlier unused
                // reservation for the same client.
                SendToClient(remote, MsgNumber + ReserveNumber());
                SendToClient(remote, MsgPresence + Encode(BuildPresence()));
                // Both lock views are taken under one lock, so they describe the same moment.
                lock (patchLock)
                {
                    SendToClient(remote, MsgQueryLocks + Encode(
                        queryLocks.ToDictionary(kv => kv.Key, kv => kv.Value.Name, StringComparer.OrdinalIgnoreCase)));
                    SendToClient(remote, MsgFieldLocks + Encode(
                        fieldLocks.ToDictionary(kv => kv.Key, kv => kv.Value.Name, StringComparer.OrdinalIgnoreCase)));
                }
                return true;
            }
            if (line.Equals(MsgNumberRequest, StringComparison.OrdinalIgnoreCase))
            {
                SendToClient(remote, MsgNumber + ReserveNumber());
                return true;
            }
            if (line.StartsWith(MsgUpdate, StringComparison.OrdinalIgnoreCase))
            {
                var patch = Decode<CallAlarmPatch>(line.Substring(MsgUpdate.Length));
                if (patch is not null)
                {
                    // For an Id that was already applied, ApplyPatch returns silently, but the ack
                    // below is still sent, so a resent patch still leaves the client's outbox. If
                    // ApplyPatch throws, no ack is sent and the client retries.
                    ApplyPatch(patch);
                    // Bestaetigung: der Client entfernt den Patch aus seinem Puffer.
                    if (!string.IsNullOrWhiteSpace(patch.Id)) SendToClient(remote, MsgPatchAck + patch.Id);
                }
                return true;
            }
            if (line.StartsWith(MsgOpen, StringComparison.OrdinalIgnoreCase))
            {
                // parts[0] is the incident number; parts[1] is the display name, which may contain
                // '|'.
                var parts = line.Substring(MsgOpen.Length).Split('|', 2);
                if (parts.Length == 2) ServerSetPresence(remote, parts[1], parts[0]);
                return true;
            }
            if (line.StartsWith(MsgFieldOpen, StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Substring(MsgFieldOpen.Length).Split('|', 3);
                // The wire order is number, field, name, while ServerSetFieldLock takes the name
                // before the number.
                if (parts.Length == 3) ServerSetFieldLock(remote, parts[2], parts[0], parts[1]);
                return true;
            }
            if (line.StartsWith(MsgFieldClose, StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Substring(MsgFieldClose.Length).Split('|', 2);
                if (parts.Length == 2) ServerClearFieldLock(remote, parts[0], parts[1]);
                return true;
            }
            if (line.StartsWith(MsgClose, StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Substring(MsgClose.Length).Split('|', 2);
                // Split always returns at least one part, so every CLOSE is processed. Only the
                // number is used; the entry is found by remote, and the name is ignored.
                if (parts.Length >= 1) ServerClearPresence(remote, parts[0]);
                return true;
            }
            if (line.StartsWith(MsgQueryOpen, StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Substring(MsgQueryOpen.Length).Split('|', 3);
                if (parts.Length == 3)
                {
                    // First wins: a query held by another participant is not taken over; only its
                    // owner's name comes back.
                    string? otherHolder = ServerSetQueryLock(remote, parts[2], parts[0], parts[1]);
                    // Belegt: nur der Anforderer bekommt den Namen des Besitzers.
                    if (otherHolder is not null)
                    {
                        // Only the requester is told; the other clients see no change, because the
                        // lock table is unchanged.
                        SendToClient(remote, MsgQueryDenied + parts[0] + "|" + parts[1] + "|" + otherHolder);
                    }
                }
                return true;
            }
            if (line.StartsWith(MsgQueryClose, StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Substring(MsgQueryClose.Length).Split('|', 2);
                if (parts.Length == 2) ServerClearQueryLock(remote, parts[0], parts[1]);
                return true;
            }
            if (line.StartsWith(MsgJob, StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Substring(MsgJob.Length).Split('|', 2);
                if (parts.Length == 2)
                {
                    var job = Decode<AlarmJobData>(parts[1]);
                    // The job is queued on the UI thread, and the client gets no direct reply.
                    if (job is not null) ExecuteJobLogged(parts[0], job);
                }
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.AddLine("Call-Netzwerk: Nachricht nicht verarbeitbar: " + ex.Message,
                        mode: Log.Mode.minimal);
            return true;
        }
        return false;
    }

    public static Func<string, AlarmJobData, Task>? JobExecutor;

    /// <summary>Fuehrt einen Job fuer einen Einsatz aus: am Client per Anfrage an den Server, sonst lokal.</summary>
    public static void ExecuteJobFor(string incidentNumber, AlarmJobData job)
    {
        if (string.IsNullOrWhiteSpace(incidentNumber) || job is null) return;
        // A blank number or null job is ignored. Clients forward the job to the server; the server
        // and stand-alone stations run it locally.
        if (IsClient) RequestJob(incidentNumber, job);
        else ExecuteJobLogged(incidentNumber, job);
    }

    /// <summary>Job auf dem UI-Thread ausfuehren: WPF-Aktionen verlangen den UI-Thread,
    /// der Server-Receive laeuft auf einem Netzwerk-Task, daher hier dispatchen.</summary>
    private static void ExecuteJobLogged(string incidentNumber, AlarmJobData job)
    {
        System.Windows.Application? app = System.Windows.Application.Current;
        // Without a WPF Application the job is dropped and nothing is logged.
        if (app is null) return;
        // BeginInvoke only queues the call, so the network handler that received the job is not
        // blocked while it runs.
        app.Dispatcher.BeginInvoke(new Action(() => ExecuteJobLocal(incidentNumber, job)));
    }

    private static void ExecuteJobLocal(string incidentNumber, AlarmJobData job)
    {
        try
        {
            // The property value is discarded; it is read only for its side effect. JobExecutor is
            // checked again on the next line, so the job runs if that read assigned it and is
            // skipped otherwise.
            if (JobExecutor is null) _ = Alarmmonitor.Form.FormMonitor.FormCall; // Alarm-Fenster sicherstellen
            JobExecutor?.Invoke(incidentNumber, job);
        }
        catch (Exception ex)
        {
            Log.AddLine("Call-Netzwerk: Aktion nicht ausfuehrbar: " + ex.Message,
                        mode: Log.Mode.minimal);
        }
    }

    // === Server-Zustand ===
    public static event Action<CallAlarmData>? IncidentPatched;

    /// <summary>
    /// Keyed by participant, meaning a client's remote id or "local" for the server station, with
    /// its display name and open incident numbers.
    /// </summary>
    private static readonly Dictionary<string, (string Name, HashSet<string> Numbers)> presence = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Numbers handed out but not yet used. In this class a number leaves the set only when a patch
    /// for it is applied.
    /// </summary>
    private static readonly HashSet<string> reservedNumbers = new();
    /// <summary>
    /// Participant is used to release locks and for OnClientGone; only Name is broadcast.
    /// </summary>
    private static readonly Dictionary<string, (string Participant, string Name)> fieldLocks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (string Participant, string Name)> queryLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bereits verarbeitete Patch-Ids (doppelt zugestellte Patches nicht erneut anwenden).</summary>
    private static readonly HashSet<string> processedPatches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock guards all server tables and the set of applied patch Ids. ApplyPatch holds it
    /// across load, save and broadcast, so patches are applied one after another.
    /// </summary>
    private static readonly object patchLock = new();
    /// <summary>
    /// Keeps the Ids in arrival order, so the oldest can be evicted from processedPatches.
    /// </summary>
    private static readonly Queue<string> processedPatchOrder = new();

    private static bool StartPatchProcessing(string id)
    {
        // A patch without an Id is always applied, and it is never acknowledged, because the ack
        // requires an Id.
        if (string.IsNullOrWhiteSpace(id)) return true;     // ohne Id: immer anwenden
        lock (patchLock)
        {
            if (!processedPatches.Add(id)) return false;
            processedPatchOrder.Enqueue(id);
            while (processedPatchOrder.Count > 500) processedPatches.Remove(processedPatchOrder.Dequeue());
            return true;
        }
    }

    private static void ApplyPatch(CallAlarmPatch patch)
    {
        // Dedup runs before the lock is taken; if loading or saving below throws, the Id is
        // released again so a resend of the failed patch is applied.
        if (!StartPatchProcessing(patch.Id)) return;
        lock (patchLock)
        {
            CallAlarmData? alarm;
            try
            {
                alarm = AlarmService.LoadCallAlarmData(patch.Einsatznummer);
                // An unknown number creates a new incident in state "Eingehend", dated with local
                // time.
                alarm ??= new CallAlarmData
                {
                    Einsatznummer = patch.Einsatznummer,
                    Datum = DateTime.Now,
                    Zustand = "Eingehend",
                    Adresse = new AddressData()
                };
                // The patch changes the loaded incident, and the whole incident is then saved.
                patch.ApplyTo(alarm);
                AlarmService.SaveAlarmData(alarm);
            }
            catch
            {
                // Rethrowing sends the exception to HandleClientMessage, which logs it without
                // sending an ack, so the client's retry reaches the freed Id.
                if (!string.IsNullOrWhiteSpace(patch.Id)) processedPatches.Remove(patch.Id);
                throw;
            }

            // The first patch for a number ends its reservation.
            reservedNumbers.Remove(patch.Einsatznummer);
            Log.AddLine("Call-Netzwerk: Einsatz " + patch.Einsatznummer + " von " + patch.EditorName + " aktualisiert",
                        mode: Log.Mode.most);

            BroadcastIncident(alarm); // an alle Clients (auch den Absender)
            // Raised while patchLock is still held, so handlers run inside the lock.
            IncidentPatched?.Invoke(alarm);
        }
    }

    /// <summary>Verteilt einen Einsatz unveraendert an alle angemeldeten Clients.</summary>
    public static void BroadcastIncident(CallAlarmData alarm)
    {
        if (!IsServer || alarm is null) return;
        // Sends the complete incident; clients replace their copy or, for "Archiviert", remove it.
        SendToServer(MsgPatch + Encode(alarm));
    }

    /// <summary>Verteilt die vollstaendige Einsatzliste des Servers an alle Clients.</summary>
    public static void BroadcastList()
    {
        if (!IsServer) return;
        // Each client replaces its whole Incidents list with this one.
        SendToServer(MsgList + Encode(AlarmService.LoadAlarmList()));
    }

    public static string ReserveNumber()
    {
        lock (patchLock)
        {
            string number;
            // The generator receives the reserved set, and the loop repeats until Add accepts a
            // new number. Under the lock, two requests therefore never receive the same number.
            do { number = AlarmService.GenerateIncidentNumber(reservedNumbers); }
            while (!reservedNumbers.Add(number));
            return number;
        }
    }

    // === Anwesenheit / zeitgleiche Abfragen ===

    public static void ServerSetPresence(string participant, string name, string incidentNumber)
    {
        if (!IsServer) return;
        lock (patchLock)
        {
            // A participant not yet known gets a new entry with an empty set.
            if (!presence.TryGetValue(participant, out var entry))
                entry = (name, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // Returns without a broadcast when the name and the single open number are unchanged.
            if (entry.Name == name && entry.Numbers.Count == 1 && entry.Numbers.Contains(incidentNumber)
                && presence.ContainsKey(participant)) return;   // kein Wechsel -> kein broadcast
            // The tuple is a copy of the stored value, so the changed Name has to be written back
            // below. The HashSet inside it is shared.
            entry.Name = name;
            // After this a participant holds at most one number; a blank number leaves it with an
            // empty set, which BuildPresence leaves out.
            entry.Numbers.Clear();
            if (!string.IsNullOrWhiteSpace(incidentNumber)) entry.Numbers.Add(incidentNumber);
            presence[participant] = entry;
        }
        // Broadcasts outside the lock.
        ServerBroadcastPresence();
    }

    public static void ServerClearPresence(string participant, string? incidentNumber = null)
    {
        if (!IsServer) return;
        lock (patchLock)
        {
            if (!presence.TryGetValue(participant, out var entry)) return;
            // A null or blank number removes the participant entirely; otherwise only that number
            // goes, and the participant is removed once its set is empty.
            if (string.IsNullOrWhiteSpace(incidentNumber))
                presence.Remove(participant);
            else
            {
                entry.Numbers.Remove(incidentNumber);
                if (entry.Numbers.Count == 0) presence.Remove(participant);
                else presence[participant] = entry;
            }
        }
        ServerBroadcastPresence();
    }

    public static void OnClientGone(string remote)
    {
        if (!IsServer) return;
        bool presenceChanged, lockChanged, fieldLockChanged;
        lock (patchLock)
        {
            presenceChanged = presence.Remove(remote);

            // The keys are collected first, because removing entries while enumerating the
            // dictionary would throw.
            var queryRemoved = queryLocks.Where(kv => kv.Value.Participant.Equals(remote, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList();
            foreach (var key in queryRemoved) queryLocks.Remove(key);
            lockChanged = queryRemoved.Count > 0;

            var removed = fieldLocks.Where(kv => kv.Value.Participant.Equals(remote, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList();
            foreach (var key in removed) fieldLocks.Remove(key);
            fieldLockChanged = removed.Count > 0;
        }
        // Each view is broadcast after the lock is released, and only when its table changed.
        if (presenceChanged) ServerBroadcastPresence();
        if (lockChanged) ServerBroadcastQueryLocks();
        if (fieldLockChanged) ServerBroadcastFieldLocks();
    }

    /// <summary>Eingabe-Feld eines Teilnehmers auf dem Server als belegt eintragen.</summary>
    private static void ServerSetFieldLock(string participant, string name, string incidentNumber, string field)
    {
        if (!IsServer) return;
        string key = FieldKey(incidentNumber, field);
        lock (patchLock)
        {
            // An identical request does not broadcast. Any other request overwrites the entry, so
            // another participant takes over the field: last writer wins, unlike query locks.
            if (fieldLocks.TryGetValue(key, out var existing)
                && existing.Participant.Equals(participant, StringComparison.OrdinalIgnoreCase)
                && existing.Name == name)
            {
                return;    // kein Wechsel -> kein broadcast
            }
            fieldLocks[key] = (participant, name);
        }
        ServerBroadcastFieldLocks();
    }

    /// <summary>Eine Eingabe-Feld-Sperre freigeben (nur durch den Halter selbst).</summary>
    private static void ServerClearFieldLock(string participant, string incidentNumber, string field)
    {
        if (!IsServer) return;
        string key = FieldKey(incidentNumber, field);
        bool changed = false;
        lock (patchLock)
        {
            // Only the current holder can release the field.
            if (fieldLocks.TryGetValue(key, out var existing)
                && existing.Participant.Equals(participant, StringComparison.OrdinalIgnoreCase))
            {
                fieldLocks.Remove(key);
                changed = true;
            }
        }
        if (changed) ServerBroadcastFieldLocks();
    }

    private static void ServerBroadcastFieldLocks()
    {
        Dictionary<string, string> view;
        lock (patchLock)
        {
            // The snapshot is taken under the lock and holds names only, so participant ids are
            // never sent.
            view = fieldLocks.ToDictionary(kv => kv.Key, kv => kv.Value.Name, StringComparer.OrdinalIgnoreCase);
        }
        // The server station mirrors the same view it sends, so its own UI sees what clients see.
        FieldLocks = view;
        FieldLocksChanged?.Invoke();
        SendToServer(MsgFieldLocks + Encode(view));
    }

    /// <summary>Zeitgleiche Abfrage fuer einen Einsatz registrieren (first-wins, kein Queueing).
    /// Gibt den bereits aktiven Besitzer zurueck, wenn die Abfrage schon belegt ist.</summary>
    private static string? ServerSetQueryLock(string participant, string name, string incidentNumber, string query)
    {
        if (!IsServer) return null;
        string key = LockKey(incidentNumber, query);
        lock (patchLock)
        {
            // A lock held by someone else is left unchanged and its owner's name is returned. The
            // same participant locking again overwrites its name and broadcasts again.
            if (queryLocks.TryGetValue(key, out var currentLock)
                && !currentLock.Participant.Equals(participant, StringComparison.OrdinalIgnoreCase))
            {
                return currentLock.Name;
            }
            queryLocks[key] = (participant, name);
        }
        ServerBroadcastQueryLocks();
        return null;
    }

    /// <summary>Eine zeitgleiche Abfrage freigeben (nur durch den Halter selbst).</summary>
    private static void ServerClearQueryLock(string participant, string incidentNumber, string query)
    {
        if (!IsServer) return;
        string key = LockKey(incidentNumber, query);
        bool changed = false;
        lock (patchLock)
        {
            // Only the current holder can release the query.
            if (queryLocks.TryGetValue(key, out var existing)
                && existing.Participant.Equals(participant, StringComparison.OrdinalIgnoreCase))
            {
                queryLocks.Remove(key);
                changed = true;
            }
        }
        if (changed) ServerBroadcastQueryLocks();
    }

    private static void ServerBroadcastQueryLocks()
    {
        Dictionary<string, string> view;
        lock (patchLock)
        {
            view = queryLocks.ToDictionary(kv => kv.Key, kv => kv.Value.Name, StringComparer.OrdinalIgnoreCase);
        }
        QueryLocks = view;
        QueryLocksChanged?.Invoke();
        SendToServer(MsgQueryLocks + Encode(view));
    }

    private static void ServerBroadcastPresence()
    {
        // The server's Presence is the same dictionary that is encoded for the clients.
        Dictionary<string, List<string>> view = BuildPresence();
        Presence = view;
        PresenceChanged?.Invoke();
        SendToServer(MsgPresence + Encode(view));
    }

    private static Dictionary<string, List<string>> BuildPresence()
    {
        var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        lock (patchLock)
        {
            // Inverts the table from participant to numbers into number to names. Example: A with
            // {4711} and B with {4711} gives {"4711": [A, B]}.
            foreach (var (name, numbers) in presence.Values)
                foreach (var incidentNumber in numbers)
                {
                    if (!dict.TryGetValue(incidentNumber, out var names)) dict[incidentNumber] = names = new List<string>();
                    // Names are de-duplicated per incident with a case-sensitive comparison, so
                    // two participants with the same display name appear once.
                    if (!names.Contains(name)) names.Add(name);
                }
        }
        return dict;
    }

    private static ServerDataBundle BuildServerDataBundle()
    {
        SuggestionSettings? suggestions = null;
        try
        {
            // A missing or unreadable file leaves the suggestions null, and the error is swallowed
            // so SYNC still answers.
            var path = Path.Combine(Params.data, Settings.DomainSettingsFileName);
            if (File.Exists(path))
                suggestions = Json.Read<SuggestionSettings>(File.ReadAllText(path));
        }
        catch { }

        var actions = new List<ServerActionInfo>();
        try
        {
            // Actions that need a Tetra status are left out. Any failure leaves the list empty.
            actions = AlarmAction.ActionList
                .Where(action => !AlarmAction.RequiereTetraStatus(action.Name))
                .Select(action => new ServerActionInfo { Id = action.Id, Name = action.Name })
                .ToList();
        }
        catch { }

        return new ServerDataBundle
        {
            Subscribers = Subscriber.SubscriberList.ToList(),
            Gssis = Gssi.GssiList.ToList(),
            Suggestions = suggestions,
            Actions = actions,
        };
    }

    public static void PublishServerData()
    {
        if (!IsServer) return;
        // Sends to all clients, whereas SYNC sends the same bundle only to the client that asked.
        SendToServer(MsgData + Encode(BuildServerDataBundle()));
    }

    // Broadcast an alle Clients
    private static void SendToServer(string content)
    {
        // With no server instance (Server is null) nothing is sent.
        try { global::AlarmJobs.ClientRegistry.Server?.BroadcastAsync(content); }
        catch (Exception ex)
        {
            Log.AddLine("Call-Netzwerk: Broadcast fehlgeschlagen: " + ex.Message,
                        mode: Log.Mode.most);
        }
    }

    private static void SendToClient(string remote, string content)
    {
        try { global::AlarmJobs.ClientRegistry.Server?.SendToAsync(remote, content); }
        catch (Exception ex)
        {
            Log.AddLine("Call-Netzwerk: Senden an Client fehlgeschlagen: " + ex.Message,
                        mode: Log.Mode.most);
        }
    }

    /// <summary>
    /// Encodes as JSON, then UTF-8, then Base64. The Base64 alphabet contains no '|' and no line
    /// break, so a payload fits on one line and can be the last '|'-separated field.
    /// </summary>
    private static string Encode<T>(T value) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(value)));

    /// <summary>
    /// Trim strips trailing whitespace or a carriage return from the line. Invalid Base64 throws,
    /// and the calling handler catches it.
    /// </summary>
    private static T? Decode<T>(string base64) =>
        Json.Read<T>(Encoding.UTF8.GetString(Convert.FromBase64String(base64.Trim())));

    /// <summary>Vergibt Jobs ohne Id eine neue Id.</summary>
    public static void NormalizeJobIds(IEnumerable<CallAlarmData> alarms)
    {
        // Normalizes every incident in the sequence in turn.
        foreach (var alarm in alarms) NormalizeJobIds(alarm);
    }

    public static void NormalizeJobIds(CallAlarmData alarm)
    {
        // Incidents with no job list are skipped.
        if (alarm.AlarmJobs is null) return;
        // Only blank Ids are replaced, with a 32-digit hex Guid ("N" format, no hyphens). Existing
        // Ids are kept, so references to them stay valid.
        foreach (var job in alarm.AlarmJobs.Where(job => string.IsNullOrWhiteSpace(job.Id)))
            job.Id = Guid.NewGuid().ToString("N");
    }
}
