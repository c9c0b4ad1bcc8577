/*
 * Keeps a change log for each alarm as one indented JSON file per alarm ID in an AlarmHistory
 * folder under Settings.FilePath. AppendHistory reads the existing list, adds one entry and
 * rewrites the whole file, and the readers load and sort the same list. One static lock serializes
 * every operation except GetHistoryPath, so concurrent appends to one alarm cannot overwrite each
 * other's entries.
 */
using System.Text.Json;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;

namespace AlarmNotifications;

internal static class AlarmHistoryStore
{
    private static readonly object lock_ = new();
    /// <summary>
    /// Computed once when the class is first used, so a later change to Settings.FilePath does not
    /// move the folder.
    /// </summary>
    private static readonly string historyDir = Path.Combine(Settings.FilePath, "AlarmHistory");
    private static readonly JsonSerializerOptions jsonOptions = new() { WriteIndented = true };

    public static void AppendHistory(FullAlarmData alarm, IEnumerable<string> changes)
    {
        if (alarm == null) return;
        // Blank or whitespace-only change lines are dropped, and if none remain, no entry and no
        // file is written.
        var changeList = Enumerable.Where(changes, s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (changeList.Count == 0) return;

        lock (lock_)
        {
            Directory.CreateDirectory(historyDir);
            var entries = ReadEntries(alarm.AlarmId);
            // Timestamp is local time, and a null Einsatznummer is stored as an empty string.
            entries.Add(new AlarmHistoryEntry
            {
                Timestamp = DateTime.Now,
                AlarmId = alarm.AlarmId,
                Einsatznummer = alarm.Einsatznummer ?? "",
                Source = alarm.Source,
                Changes = changeList
            });
            WriteEntries(alarm.AlarmId, entries);
        }
    }

    public static List<AlarmHistoryEntry> LoadHistory(Guid alarmId)
    {
        lock (lock_)
        {
            return ReadEntries(alarmId).OrderBy(static e => e.Timestamp).ToList();
        }
    }

    public static AlarmHistoryEntry GetLatest(Guid alarmId)
    {
        lock (lock_)
        {
            // Returns null when the file is missing, unreadable or holds no entries.
            return ReadEntries(alarmId).OrderByDescending(static e => e.Timestamp).FirstOrDefault();
        }
    }

    public static bool HasHistory(Guid alarmId)
    {
        lock (lock_)
        {
            // Only checks that the file exists, so the file may still hold no readable entries.
            return File.Exists(GetHistoryPath(alarmId));
        }
    }

    public static void DeleteHistory(Guid alarmId)
    {
        lock (lock_)
        {
            var path = GetHistoryPath(alarmId);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    private static List<AlarmHistoryEntry> ReadEntries(Guid alarmId)
    {
        var path = GetHistoryPath(alarmId);
        if (!File.Exists(path)) return new List<AlarmHistoryEntry>();

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<AlarmHistoryEntry>>(json, jsonOptions) ?? new List<AlarmHistoryEntry>();
        }
        catch (Exception ex)
        {
            // A corrupt file is logged, copied aside and treated as empty, so the next append
            // overwrites it with only the new entry.
            Log.AddLine($"Beim Einlesen der Aenderungshistorie {alarmId} ist ein Fehler aufgetreten: {ex}", Log.Mode.most);
            Functions.CopyAside(path);
            return new List<AlarmHistoryEntry>();
        }
    }

    private static void WriteEntries(Guid alarmId, List<AlarmHistoryEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(historyDir);
            var json = JsonSerializer.Serialize(entries, jsonOptions);
            File.WriteAllText(GetHistoryPath(alarmId), json);
        }
        catch (Exception ex)
        {
            // Write failures are only logged, so AppendHistory returns normally even when the
            // entry was not saved.
            Log.AddLine($"Beim Speichern der Aenderungshistorie {alarmId} ist ein Fehler aufgetreten: {ex}", Log.Mode.most);
        }
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens.
    /// </summary>
    public static string GetHistoryPath(Guid alarmId) => Path.Combine(historyDir, $"{alarmId:N}.json");
}
