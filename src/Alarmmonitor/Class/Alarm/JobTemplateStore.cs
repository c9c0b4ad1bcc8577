using System.IO;
using System.Runtime.Versioning;

namespace Alarmmonitor.Class.Alarm;

/// <summary>Lädt/speichert die Jobvorlagen (Datei JobVorlagen.json im Programmverzeichnis).</summary>
[SupportedOSPlatform("windows")]
public static class JobTemplateStore
{
    public const string FileName = "JobVorlagen.json";

    /// <summary>
    /// The path is fixed once when the class is first used, so later changes to Programmverzeichnis
    /// are not picked up.
    /// </summary>
    private static readonly string _pfad = Path.Combine(GlobalVar.Programmverzeichnis, FileName);
    private static readonly object _lock = new();
    private static List<JobTemplate>? _liste;

    /// <summary>Wird nach Änderungen an den Vorlagen gefeuert (z. B. um die Kontakt-Badges neu zu zeichnen).</summary>
    public static event Action? Changed;

    /// <summary>
    /// Returns the cached list itself, not a copy; callers that change it bypass the lock and must
    /// call Save themselves.
    /// </summary>
    public static List<JobTemplate> Alle
    {
        get
        {
            lock (_lock)
            {
                _liste ??= Laden();
                return _liste;
            }
        }
    }

    public static List<JobTemplate> FuerKontakt(string? guid, bool nurAktive = true)
    {
        // Blank or null guids match nothing and yield a new empty list rather than templates with
        // an empty FuerGuid.
        if (string.IsNullOrWhiteSpace(guid)) return new();
        lock (_lock)
        {
            _liste ??= Laden();
            // Returns a new list, so callers may change it freely; guid matching ignores case.
            return _liste.Where(v => string.Equals(v.FuerGuid, guid, StringComparison.OrdinalIgnoreCase))
                         .Where(v => !nurAktive || v.Aktiv).ToList();
        }
    }

    public static bool HatVorlagen(string? guid) => FuerKontakt(guid).Count > 0;

    public static void Add(JobTemplate vorlage)
    {
        lock (_lock) { _liste ??= Laden(); _liste.Add(vorlage); }
        Save();
    }

    public static void Remove(JobTemplate vorlage)
    {
        // Removes by Id, so a different instance with the same Id also removes the stored one.
        lock (_lock) { _liste ??= Laden(); _liste.RemoveAll(v => v.Id == vorlage.Id); }
        Save();
    }

    /// <summary>Ersetzt alle Vorlagen eines Kontakts durch die übergebenen.</summary>
    public static void ReplaceForKontakt(string guid, IEnumerable<JobTemplate> vorlagen)
    {
        lock (_lock)
        {
            _liste ??= Laden();
            // Old entries go before the new ones are added, so passing the same templates back
            // does not duplicate them.
            _liste.RemoveAll(v => string.Equals(v.FuerGuid, guid, StringComparison.OrdinalIgnoreCase));
            _liste.AddRange(vorlagen);
        }
        Save();
    }

    public static void Save()
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(GlobalVar.Programmverzeichnis);
                // If nothing was loaded yet, the file is read first so saving never overwrites it
                // with an empty list.
                File.WriteAllText(_pfad, Json.WriteIndented(_liste ?? (_liste = Laden())));
            }
            // Handlers run outside the lock, and their exceptions are swallowed so a failing
            // listener cannot turn a successful save into a logged error.
            try { Changed?.Invoke(); } catch { }
        }
        catch (Exception ex)
        {
            Log.AddLine("Fehler beim Speichern der Jobvorlagen: " + ex.Message,
                Log.Mode.minimal);
        }
    }

    /// <summary>
    /// A missing, unreadable or "null" file all give an empty list; the error is logged and an
    /// unreadable file is copied aside before a following Save overwrites it.
    /// </summary>
    private static List<JobTemplate> Laden()
    {
        try
        {
            if (!File.Exists(_pfad)) return new();
            return Json.Read<List<JobTemplate>>(File.ReadAllText(_pfad)) ?? new();
        }
        catch (Exception ex)
        {
            Log.AddLine("Fehler beim Laden der Jobvorlagen (" + _pfad + "): " + ex.Message,
                Log.Mode.minimal);
            Functions.CopyAside(_pfad);
            return new();
        }
    }

    /// <summary>Verwirft den gecachten Bestand; nächste Abfrage liest frisch von der Platte</summary>
    public static void Reload()
    {
        // Clearing the cache makes the next access read the file again; unsaved in-memory changes
        // are lost.
        lock (_lock) { _liste = null; }
        try { Changed?.Invoke(); } catch { }
    }
}
