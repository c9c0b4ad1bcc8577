using System.Collections.Concurrent;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Running emergencies (emergency button of a radio, or started by hand) per ISSI, with who
    /// reported it, on which device and the last known position. Thread-safe; <see cref="Changed"/>
    /// fires on the thread that changed the state.
    /// </summary>
    public static class EmergencyState
    {
        public sealed class Entry
        {
            public int Issi { get; init; }
            public string Sender { get; set; } = "";
            public string Device { get; set; } = "";
            public DateTime Started { get; init; } = DateTime.Now;
            public DateTime LastReport { get; set; } = DateTime.Now;
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
        }

        private static readonly ConcurrentDictionary<int, Entry> _active = new();

        public static event Action? Changed;

        public static bool IsActive(int issi) => _active.ContainsKey(issi);

        public static bool AnyActive => !_active.IsEmpty;

        public static IReadOnlyList<Entry> Active => _active.Values.OrderBy(e => e.Started).ToList();

        /// <summary>Starts the emergency of the ISSI or refreshes a running one.</summary>
        public static bool Start(int issi, string sender, string device)
        {
            var entry = _active.GetOrAdd(issi, i => new Entry { Issi = i });
            entry.Sender = sender ?? "";
            entry.Device = device ?? "";
            entry.LastReport = DateTime.Now;
            Changed?.Invoke();
            return true;
        }

        public static void SetPosition(int issi, double latitude, double longitude)
        {
            if (!_active.TryGetValue(issi, out var entry)) return;
            entry.Latitude = latitude;
            entry.Longitude = longitude;
            Changed?.Invoke();
        }

        /// <summary>Ends the emergency of the ISSI; false when none was running.</summary>
        public static bool Stop(int issi)
        {
            if (!_active.TryRemove(issi, out _)) return false;
            Changed?.Invoke();
            return true;
        }
    }
}
