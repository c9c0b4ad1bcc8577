/*
 * Loads and saves the AAO list, each keyword with a per-vehicle enabled flag, as indented JSON in
 * data/aao.json relative to the working directory, using private DTO classes. The vehicle helpers
 * each load the whole file, change every entry in memory and save it back, matching names
 * case-insensitively. Load failures yield an empty list, so those helpers then do nothing, while
 * Save logs and rethrows, so write failures reach the caller.
 */
using System.IO;
using System.Text.Json;
using Alarmmonitor.Form.SettingsUI;

namespace Alarmmonitor.Class.Alarm;

/// <summary>
/// Persists AAO entries to data/aao.json.
/// </summary>
public static class AaoStore
{
    private const string FilePath = "data/aao.json";

    // ── JSON DTOs ────────────────────────────────────────────────────────────

    private sealed class AaoVehicleDto
    {
        public string Fahrzeugname { get; set; } = "";
        public bool IsEnabled { get; set; }
    }

    private sealed class AaoEntryDto
    {
        public string Begriff { get; set; } = "";
        public List<AaoVehicleDto> Vehicles { get; set; } = [];
    }

    // ── Load / Save ───────────────────────────────────────────────────────────

    public static List<AAOEntry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            var json = File.ReadAllText(FilePath);
            var dtos = JsonSerializer.Deserialize<List<AaoEntryDto>>(json) ?? [];
            return dtos.Select(ToEntry).ToList();
        }
        catch (Exception ex)
        {
            // Read or parse failures are logged and swallowed; every sync method then sees zero
            // entries and saves nothing.
            Log.AddLine(ex.ToString(), Log.Mode.most);
            return [];
        }
    }

    /// <summary>
    /// Null strings or vehicle lists from the JSON become empty values, so later name comparisons
    /// need no null checks.
    /// </summary>
    private static AAOEntry ToEntry(AaoEntryDto d)
    {
        var entry = new AAOEntry { Begriff = d.Begriff ?? "" };
        foreach (var v in d.Vehicles ?? [])
        {
            entry.Vehicles.Add(new AAOVehicle
            {
                Fahrzeugname = v.Fahrzeugname ?? "",
                IsEnabled = v.IsEnabled
            });
        }
        return entry;
    }

    public static void Save(IEnumerable<AAOEntry> entries)
    {
        try
        {
            // Creates the data folder so saving works even before the file has ever existed.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var dtos = entries.Select(e => new AaoEntryDto
            {
                Begriff = e.Begriff,
                Vehicles = e.Vehicles.Select(v => new AaoVehicleDto
                {
                    Fahrzeugname = v.Fahrzeugname,
                    IsEnabled = v.IsEnabled
                }).ToList()
            }).ToList();
            var json = JsonSerializer.Serialize(dtos, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            Log.AddLine(ex.ToString(), Log.Mode.most);
            throw;
        }
    }

    /// <summary>Add a newly discovered vehicle to all AAO entries (default IsEnabled=false).</summary>
    public static void AddVehicle(string vehicleName)
    {
        // An entry that already has the name in any casing is left untouched. The file is
        // rewritten only if at least one entry gained the vehicle, and with no entries nothing is
        // created.
        if (string.IsNullOrWhiteSpace(vehicleName)) return;
        var entries = Load();
        bool changed = false;
        foreach (var entry in entries)
        {
            bool exists = entry.Vehicles.Any(v =>
                v.Fahrzeugname.Equals(vehicleName, StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                entry.Vehicles.Add(new AAOVehicle { Fahrzeugname = vehicleName, IsEnabled = false });
                changed = true;
            }
        }
        if (changed) Save(entries);
    }

    /// <summary>Remove a vehicle from all AAO entries.</summary>
    public static void RemoveVehicle(string vehicleName)
    {
        var entries = Load();
        if (entries.Count == 0) return;
        foreach (var entry in entries)
        {
            var toRemove = entry.Vehicles
                .Where(v => v.Fahrzeugname.Equals(vehicleName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var v in toRemove)
                entry.Vehicles.Remove(v);
        }
        // Saves whenever entries exist, even when nothing matched.
        Save(entries);
    }

    /// <summary>Rename a vehicle across all AAO entries.</summary>
    public static void RenameVehicle(string oldName, string newName)
    {
        var entries = Load();
        // Matching is case-insensitive, and a renamed vehicle keeps its enabled flag.
        if (entries.Count == 0) return;
        foreach (var entry in entries)
        {
            foreach (var v in entry.Vehicles)
            {
                if (v.Fahrzeugname.Equals(oldName, StringComparison.OrdinalIgnoreCase))
                    v.Fahrzeugname = newName;
            }
        }
        Save(entries);
    }

    /// <summary>
    /// Synchronises AAO entries with current vehicle names from ResourceStatus.
    /// Adds new vehicles (IsEnabled=false) and removes vehicles no longer seen.
    /// </summary>
    public static void SyncVehiclesFromResourceStatus(IEnumerable<string> currentVehicleNames)
    {
        // Materialized once because it is enumerated for every entry and every vehicle.
        var currentNames = currentVehicleNames.ToList();
        var entries = Load();
        // An empty or unreadable file means nothing is synced and no file is created.
        if (entries.Count == 0) return;

        foreach (var entry in entries)
        {
            // Add new
            foreach (var name in currentNames)
            {
                bool exists = entry.Vehicles.Any(v =>
                    v.Fahrzeugname.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                    entry.Vehicles.Add(new AAOVehicle { Fahrzeugname = name, IsEnabled = false });
            }
            // Remove missing
            var toRemove = entry.Vehicles
                .Where(v => !currentNames.Any(n => n.Equals(v.Fahrzeugname, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (var v in toRemove)
                entry.Vehicles.Remove(v);
        }
        Save(entries);
    }
}
