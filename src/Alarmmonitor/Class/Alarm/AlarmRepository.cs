/*
 * Keeps every alarm in one shared in-memory collection and mirrors it to a single JSON file whose
 * path is fixed once, from the working folder, when the class is first used. Load refills the
 * collection from that file, newest first by DateTimeAlarm. Each change method edits the
 * collection and then rewrites the whole file through Save. Every method takes the same re-entrant
 * lock, so Update can call Add, and any method can call Save, without blocking itself.
 */
using Alarmmonitor.Utils;
using Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Alarmmonitor.Class.Alarm
{
    public static class AlarmRepository
    {
        private static readonly object _lock = new();
        /// <summary>
        /// Evaluated once at type initialization, so a later change of Environment.CurrentDirectory
        /// does not move the file.
        /// </summary>
        private static readonly string _filePath = Path.Combine(Environment.CurrentDirectory, StringTable.GetCachedString232(), StringTable.GetString5120());

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private static readonly ObservableCollection<FullAlarmData> _alarms = new();

        /// <summary>
        /// Hands out the live collection itself, not a copy; reads and edits through it bypass the
        /// lock, unlike GetAll, which copies under the lock.
        /// </summary>
        public static ObservableCollection<FullAlarmData> Alarms => _alarms;

        /// <summary>
        /// Lädt die Alarme aus der JSON-Datei in den RAM
        /// </summary>
        public static void Load()
        {
            lock (_lock)
            {
                // Cleared first, so when the file is missing, deserializes to null or fails to
                // parse, the collection ends up empty instead of keeping earlier entries.
                _alarms.Clear();

                if (!File.Exists(_filePath))
                    return;

                // Only JSON errors are caught below; errors reading the file itself reach the
                // caller.
                var json = File.ReadAllText(_filePath);

                try
                {
                    var list = JsonSerializer.Deserialize<List<FullAlarmData>>(json);

                    if (list == null)
                        return;

                    // Sorting newest first here sets the order that Insert(0, …) in Add and
                    // AddOrUpdate keeps up afterwards.
                    foreach (var alarm in list
                        .OrderByDescending(d => d.DateTimeAlarm))
                    {
                        _alarms.Add(alarm);
                    }
                }
                catch (JsonException)
                {
                    // A malformed file is only logged; nothing is added, because Deserialize
                    // throws before the loop runs.
                    Log.AddLine(StringTable.GetString5118()+ _filePath + StringTable.GetCachedString126(),Log.Mode.minimal);

                }
            }
        }

        /// <summary>
        /// Speichert die RAM-Liste in die JSON-Datei
        /// </summary>
        public static void Save()
        {
            lock (_lock)
            {
                // With the hidden file name empty the path is the working folder: the alarms stay
                // in memory and their callers go on.
                if (StringTable.GetString5120().Length == 0) return;
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

                // Serializes a copy of the whole collection, so each save rewrites the file with
                // the complete list.
                var json = JsonSerializer.Serialize(
                    _alarms.ToList(),
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                File.WriteAllText(_filePath, json);
            }
        }

        /// <summary>
        /// Fügt einen neuen Alarm hinzu
        /// </summary>
        public static void Add(FullAlarmData alarm)
        {
            lock (_lock)
            {
                // Neu nach oben
                _alarms.Insert(0, alarm);
                Save();
            }
        }

        /// <summary>
        /// Aktualisiert einen existierenden Alarm (anhand AlarmId)
        /// </summary>
        public static void Update(FullAlarmData alarm)
        {
            lock (_lock)
            {
                var existing = _alarms.FirstOrDefault(d => d.AlarmId == alarm.AlarmId);

                if (existing == null)
                {
                    // Add re-enters the lock already held here, which Monitor allows, and saves on
                    // its own, hence the early return.
                    Add(alarm);
                    return;
                }

                // The replacement keeps the old alarm's position, so an update never moves an
                // alarm to the top.
                var index = _alarms.IndexOf(existing);
                _alarms[index] = alarm;
                Save();
            }

        }

        /// <summary>
        /// Same outcome as Update, done inline: an unknown AlarmId goes to the top, a known one is
        /// replaced in place, then one save.
        /// </summary>
        public static void AddOrUpdate(FullAlarmData alarm)
        {
            lock (_lock)
            {
                var existing = _alarms.FirstOrDefault(d => d.AlarmId == alarm.AlarmId);

                if (existing == null)
                    _alarms.Insert(0, alarm);
                else
                    _alarms[_alarms.IndexOf(existing)] = alarm;

                Save();
            }
        }

        /// <summary>
        /// Entfernt einen Alarm nach AlarmId
        /// </summary>
        public static void Remove(Guid alarmId)
        {
            lock (_lock)
            {
                var existing = _alarms.FirstOrDefault(d => d.AlarmId == alarmId);
                if (existing != null)
                    _alarms.Remove(existing);

                // Saves even when no alarm had this id, unlike Delete, which returns false without
                // writing the file.
                Save();
            }
        }

        /// <summary>
        /// Löscht alle Alarme aus RAM und Datei
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _alarms.Clear();
                Save();
            }
        }

        /// <summary>
        /// Gibt einen einzelnen Alarm zurück (optional für Zugriffe ohne ComboBox)
        /// </summary>
        public static FullAlarmData? Get(Guid alarmId)
        {
            lock (_lock)
            {
                return _alarms.FirstOrDefault(d => d.AlarmId == alarmId);
            }
        }


        /// <summary>
        /// Returns the first stored alarm that matches on the highest-priority key the incoming
        /// alarm has; a lower key is tried only when the higher ones are empty or find nothing.
        /// </summary>
        public static FullAlarmData? FindMatchingAlarm(FullAlarmData incoming)
        {
            lock (_lock)
            {
                // 1) Einsatznummer-Match — höchste Priorität
                if (!string.IsNullOrWhiteSpace(incoming.Einsatznummer))
                {
                    // Compared trimmed and case-insensitively, so an incoming " e-12 " matches a
                    // stored "E-12".
                    var match = _alarms.FirstOrDefault(a =>
                        !string.IsNullOrWhiteSpace(a.Einsatznummer) &&
                        string.Equals(
                            a.Einsatznummer.Trim(),
                            incoming.Einsatznummer.Trim(),
                            StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                        return match;
                }

                // 2) TetraCallOutId-Match
                if (incoming.TetraCallOutIds.Count > 0)
                {
                    // One shared id is enough; when several alarms share one, the first in list
                    // order, newest first, wins.
                    var match = _alarms.FirstOrDefault(a =>
                        a.TetraCallOutIds.Any(id =>
                            incoming.TetraCallOutIds.Contains(id)));

                    if (match != null)
                        return match;
                }

                // 3) DeAlarmId-Match
                if (incoming.DeAlarmIds.Count > 0)
                {
                    var match = _alarms.FirstOrDefault(a =>
                        a.DeAlarmIds.Any(id =>
                            incoming.DeAlarmIds.Contains(id)));

                    if (match != null)
                        return match;
                }

                return null;
            }
        }

        /// <summary>
        /// Gibt alle Alarme als Liste zurück (optional für Export)
        /// </summary>
        public static List<FullAlarmData> GetAll()
        {
            lock (_lock)
            {
                return _alarms.ToList();
            }
        }

        public static FullAlarmData? GetMostRecentOpen()
        {
            lock (_lock)
            {
                // Die _alarms Liste ist bereits beim Start sortiert (neueste zuerst)
                return _alarms.FirstOrDefault(a => !a.DateTimeEnd.HasValue);
            }
        }

        public static bool Delete(Guid alarmId)
        {
            lock (_lock)
            {
                var alarm = _alarms.FirstOrDefault(a => a.AlarmId == alarmId);
                if (alarm == null)
                    return false;

                _alarms.Remove(alarm);
                Save();
                return true;
            }
        }



    }
}
