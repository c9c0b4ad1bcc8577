using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.Telephony;

/// <summary>A remembered call (for the call history view).</summary>
[SupportedOSPlatform("windows")]
public sealed class CallHistoryEntry
{
    [JsonPropertyName("id")]        public string Id { get; set; } = "";
    [JsonPropertyName("number")]    public string Number { get; set; } = "";
    [JsonPropertyName("name")]      public string Name { get; set; } = "";
    [JsonPropertyName("outgoing")]  public bool Outgoing { get; set; }
    [JsonPropertyName("started")]   public DateTime Started { get; set; }
    [JsonPropertyName("answered")]  public bool Answered { get; set; }
    [JsonPropertyName("seconds")]   public int Seconds { get; set; }
    [JsonPropertyName("recording")] public string Recording { get; set; } = "";

    /// <summary>Others in the call besides the remote party.</summary>
    [JsonPropertyName("participants")] public string Participants { get; set; } = "";

    /// <summary>The incident number the call is linked to. Makes the entry
    /// visible on that incident's own page.</summary>
    [JsonPropertyName("einsatz")] public string Einsatz { get; set; } = "";

    [JsonIgnore] public bool HasEinsatz => !string.IsNullOrWhiteSpace(Einsatz);

    /// <summary>Still ringing / in the call when the entry was written.</summary>
    [JsonIgnore]
    public bool Laufend { get; set; }

    /// <summary>Hidden from the generic call-history view, but kept.</summary>
    [JsonPropertyName("archived")]
    public bool Archived { get; set; }

    /// <summary>The entry as shown in the call history.</summary>
    [JsonIgnore]
    public string Display
    {
        get
        {
            // The incident suffix appears only in the generic view, not on the incident page
            // itself.
            string role = HasEinsatz ? Lp.T("Call-History → ") + Einsatz : "";
            return DisplayInIncident + role;
        }
    }

    /// <summary>The call's audio, when it was recorded.</summary>
    [JsonIgnore]
    public bool HasRecording
        => Recording.Length > 0 && System.IO.File.Exists(Recording);

    /// <summary>The entry as the incident's own page shows it — with no
    /// incident role attached.</summary>
    [JsonIgnore]
    public string DisplayInIncident
    {
        get
        {
            string dir = Outgoing ? Lp.T("ausgehend") : Lp.T("eingehend");
            string who;
            // With participants, the remote number and name are left out.
            if (Participants.Length > 0)
                who = Lp.T("Rufnummer") + Participants;
            else if (string.IsNullOrWhiteSpace(Name) || Name == Number)
                who = Number;
            else
                who = $"{Name} ({Number})";

            // A running call shows "läuft". An unanswered call shows "nicht erreicht" if outgoing
            // and "verpasst" if incoming.
            string dauer = Laufend
                ? Lp.T("läuft")
                : (Answered
                    ? TimeSpan.FromSeconds(Seconds).ToString(@"m\:ss")
                    : (Outgoing ? Lp.T("nicht erreicht") : Lp.T("verpasst")));
            return $"{Started:dd.MM. HH:mm} — {dir} — {who} — {dauer}";
        }
    }

    public override string ToString() => Display;
}

/// <summary>
/// Persistent call history, stored as JSON in the program's data folder.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CallHistory
{
    private static readonly string StorePath =
        System.IO.Path.Combine(Env.Root, "callhistory.json");

    private const int MaxEntries = 200;
    private static readonly object _lock = new();
    private static List<CallHistoryEntry>? _entries;
    private static bool _loadFailed;

    /// <summary>Raised whenever the history changes.</summary>
    public static event Action? Changed;

    /// <summary>
    /// A copy of the stored history.
    /// </summary>
    public static IReadOnlyList<CallHistoryEntry> Entries
    {
        // A copy is returned, so callers can enumerate it while other threads modify the list. The
        // entries themselves are shared objects.
        get { lock (_lock) { EnsureLoaded(); return _entries!.ToList(); } }
    }

    private static void EnsureLoaded()
    {
        // Loading happens once. Every caller holds _lock, so two threads cannot both read the
        // file.
        if (_entries is not null) return;
        _entries = new List<CallHistoryEntry>();
        try
        {
            if (!File.Exists(StorePath)) return;
            string json = File.ReadAllText(StorePath);
            var loaded = JsonSerializer.Deserialize<List<CallHistoryEntry>>(json);
            // A file containing JSON null leaves the empty list in place.
            if (loaded is not null) _entries = loaded;
        }
        catch (Exception ex)
        {
            // An unreadable file is logged and the history starts empty; Save then leaves that
            // file as it is.
            _loadFailed = true;
            Log.AddLine($"CallHistory: {ex.Message}", Log.Mode.most, Lp.T("Telefon"));
        }
    }

    /// <summary>Updates the entry for a call, or creates one.</summary>
    public static void Add(CallRecord call)
    {
        if (call is null) return;

        lock (_lock)
        {
            EnsureLoaded();
            // Ids are compared ordinally. The same CallRecord reported again (answered, then
            // ended) updates one entry rather than adding a second.
            var hit = _entries!.FirstOrDefault(e => string.Equals(e.Id, call.Id, StringComparison.Ordinal));
            if (hit is not null)
            {
                hit.Number      = call.Number;
                hit.Name        = call.DisplayName;
                hit.Outgoing    = call.Outgoing;
                hit.Started     = call.Started;
                hit.Answered    = call.Answered.HasValue;
                // The duration is truncated to whole seconds. 125.9 s is stored as 125 and shown
                // as "2:05".
                hit.Seconds     = (int)call.Duration.TotalSeconds;
                hit.Recording   = call.RecordingFile;
                hit.Einsatz     = call.Einsatz;
                hit.Participants = call.Participants;
                // Laufend is not written to JSON, so after a reload every entry reads as finished
                // until Add updates it again.
                hit.Laufend     = !call.Ended.HasValue;
                Save();
            }
            else
            {
                InsertNew(call);
            }
        }

        // A failing subscriber is only logged. The history change is already saved, and Add's
        // caller is not disturbed by it.
        try { Changed?.Invoke(); } catch (Exception ex) { Log.AddLine($"CallHistory: {ex.Message}", Log.Mode.most, Lp.T("Telefon")); }
    }

    /// <summary>
    /// Drops one entry by id. Repeating it is harmless, as the record is
    /// already gone.
    /// </summary>
    public static void Entferne(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        bool removed;
        lock (_lock)
        {
            EnsureLoaded();
            // RemoveAll also drops duplicates with the same id. Save and Changed happen only when
            // something went.
            removed = _entries!.RemoveAll(
                e => string.Equals(e.Id, id, StringComparison.Ordinal)) > 0;
            if (removed) Save();
        }
        if (!removed) return;
        try { Changed?.Invoke(); } catch { }
    }

    private static void InsertNew(CallRecord c)
    {
        var entry = new CallHistoryEntry
        {
            Id = c.Id, Number = c.Number, Name = c.DisplayName,
            Outgoing = c.Outgoing, Started = c.Started,
            Answered = c.Answered.HasValue,
            Seconds  = (int)c.Duration.TotalSeconds,
            Recording = c.RecordingFile,
            // Carried along for the incident's own call list, which reads the
            // stored history.
            Einsatz = c.Einsatz,
            Participants = c.Participants,
            Laufend = !c.Ended.HasValue,
        };
        // Newest first, so the trimming loop below runs from the oldest end. It removes unlinked
        // entries until 200 remain. Linked entries are skipped, so the list can stay above the
        // cap. For example, 201 entries whose oldest is linked lose the oldest unlinked one
        // instead.
        _entries!.Insert(0, entry);
        // Cap the list; entries linked to an Einsatz are kept.
        for (int i = _entries.Count - 1; i >= 0 && _entries.Count > MaxEntries; i--)
            if (!_entries[i].HasEinsatz) _entries.RemoveAt(i);
        Save();
    }

    /// <summary>Sets or clears the Einsatz a call is linked to. Clearing it brings
    /// the entry back into the generic call-history view.</summary>
    public static void SetIncident(string id, string incident)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        bool changed = false;
        lock (_lock)
        {
            EnsureLoaded();
            foreach (var e in _entries!)
            {
                if (!string.Equals(e.Id, id, StringComparison.Ordinal)) continue;
                // The incident is trimmed and null becomes empty. ForIncident trims its argument,
                // so both sides match.
                e.Einsatz = (incident ?? "").Trim();
                // An unlinked entry cannot stay archived, or it would be visible nowhere.
                if (!e.HasEinsatz) e.Archived = false;
                changed = true;
            }
            if (changed) Save();
        }
        if (!changed) return;
        try { Changed?.Invoke(); } catch (Exception ex) { Log.AddLine($"CallHistory: {ex.Message}", Log.Mode.most, Lp.T("Telefon")); }
    }

    /// <summary>The history's entries tied to one Einsatz, for the incident's own
    /// page. Empty when none are linked.</summary>
    public static IReadOnlyList<CallHistoryEntry> ForIncident(string incidentNumber)
    {
        // Blank or null input returns an empty list without loading the history.
        if (string.IsNullOrWhiteSpace(incidentNumber)) return Array.Empty<CallHistoryEntry>();
        lock (_lock)
        {
            EnsureLoaded();
            return _entries!
                .Where(e => string.Equals(e.Einsatz, incidentNumber.Trim(), StringComparison.Ordinal))
                .ToList();
        }
    }

    /// <summary>Clears the generic call-history view: unlinked entries are removed
    /// together with their recording folders, linked entries are archived and stay
    /// with their Einsatz.</summary>
    public static void Clear()
    {
        List<CallHistoryEntry> entfernt;
        lock (_lock)
        {
            EnsureLoaded();
            // The list is copied before the removal so that the folders can still be found once
            // the entries are gone.
            entfernt = _entries!.Where(e => !e.HasEinsatz).ToList();
            _entries!.RemoveAll(e => !e.HasEinsatz);
            // Only linked entries survive here, so all of them become hidden from the generic
            // view.
            foreach (var e in _entries) e.Archived = true;
            Save();
        }
        // The folders are deleted outside the lock, so file I/O does not block other history
        // calls.
        foreach (var e in entfernt) Einsatzordner(e);
        Changed?.Invoke();
    }

    public static void Remove(CallHistoryEntry entry)
    {
        if (entry is null) return;
        // Linked entries are archived instead of deleted, so their incident page keeps them.
        if (entry.HasEinsatz)
        {
            // Held by an Einsatz — only take it off the generic view.
            Archive(entry);
        }
        else
        {
            lock (_lock)
            {
                EnsureLoaded();
                _entries!.RemoveAll(e => string.Equals(e.Id, entry.Id, StringComparison.Ordinal));
                Save();
            }
            Einsatzordner(entry);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Moves one entry out of the generic view without deleting it. Its
    /// recording folder is left where it is.
    /// </summary>
    public static void Archive(CallHistoryEntry entry)
    {
        if (entry is null) return;
        bool did = false;
        lock (_lock)
        {
            EnsureLoaded();
            foreach (var e in _entries!)
            {
                // Entries that are already archived are skipped, so repeating the call saves
                // nothing and logs nothing.
                if (!string.Equals(e.Id, entry.Id, StringComparison.Ordinal) || e.Archived) continue;
                e.Archived = true;
                did = true;
            }
            if (did) Save();
        }
        if (!did) return;
        Log.AddLine(Lp.T("Eintrag aus der Anrufliste ausgeblendet"), Log.Mode.minimal, Lp.T("Telefon"), null, entry.Name);
        Changed?.Invoke();
    }


    private static void Einsatzordner(CallHistoryEntry c)
    {
        string wav = (c.Recording ?? "").Trim();
        // Without an existing recording there is no folder to tie to the entry, so nothing is
        // touched.
        if (wav.Length == 0 || !File.Exists(wav)) return;

        try
        {
            string? callDir = System.IO.Path.GetDirectoryName(wav);
            if (string.IsNullOrWhiteSpace(callDir) || !Directory.Exists(callDir)) return;

            // Safety: remove the per-call folder only if it holds the recording
            // and nothing but audio and json files. An operator who dropped
            // their own files in there keeps them.
            bool sicher = string.Equals(System.IO.Path.GetFileName(wav), CallRecord.ArchiveFile, StringComparison.OrdinalIgnoreCase)
                          && Directory.EnumerateFileSystemEntries(callDir).All(
                                p => p.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                                     p.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
            if (!sicher)
            {
                Log.AddLine("Call-History: Einsatzordner nicht entfernt (enthält fremde Dateien).",
                    Log.Mode.most, Lp.T("Telefon"), null, callDir);
                return;
            }

            Directory.Delete(callDir, recursive: true);
            Log.AddLine($"Call-History: Einsatzordner entfernt.", Log.Mode.minimal, Lp.T("Telefon"), null, c.Name);
        }
        catch (Exception ex)
        {
            Log.AddLine($"CallHistory: Einsatzordner: {ex.Message}", Log.Mode.most, Lp.T("Telefon"), null, c.Id);
        }
    }

    private static void Save()
    {
        if (_loadFailed) return;
        try
        {
            // Env.Root may not exist yet on a first run.
            Directory.CreateDirectory(Env.Root);
            // The whole list is rewritten on every change. Callers must hold _lock, since _entries
            // is serialized directly.
            File.WriteAllText(StorePath, JsonSerializer.Serialize(_entries,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.AddLine($"CallHistory: {ex.Message}", Log.Mode.most, Lp.T("Telefon")); }
    }
}
