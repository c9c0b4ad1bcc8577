using System.Collections.Concurrent;
using Alarmmonitor.Class.SerialCom;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// Offene Anfragen eines Clients an ein Funkgerät des Servers (AT-Befehl oder CMGS), nach Anfrage-Id.
    /// SessionManager löst sie mit der Antwort des Servers (Zeilen durch '\n' getrennt).
    /// </summary>
    public static class MotorolaNetworkAwaiter
    {
        private sealed record Pending(TaskCompletionSource<List<string>> Result, ComToMotorola? Device, string? Command);

        private static readonly ConcurrentDictionary<string, Pending> _at = new();
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<List<string>>> _cmgs = new();

        private static List<string> Lines(string response) =>
            (response ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

        public static void RegisterAwaiter(string requestId, TaskCompletionSource<List<string>> result, ComToMotorola device, string cmd)
            => _at[requestId] = new Pending(result, device, cmd);

        public static void RegisterCmgsAwaiter(string requestId, TaskCompletionSource<List<string>> result)
            => _cmgs[requestId] = result;

        public static void Resolve(string requestId, string response)
        {
            if (!_at.TryRemove(requestId, out var pending)) return;
            var lines = Lines(response);
            // Die Antwort zählt für das Gerät wie eine lokal gelesene (IsAnswerFresh).
            pending.Device?.NoteRemoteValues(lines);
            pending.Result.TrySetResult(lines);
        }

        public static void ResolveCmgs(string requestId, string response)
        {
            if (_cmgs.TryRemove(requestId, out var result)) result.TrySetResult(Lines(response));
        }

        public static void Cancel(string requestId) => _at.TryRemove(requestId, out _);

        public static void CancelCmgs(string requestId) => _cmgs.TryRemove(requestId, out _);

        /// <summary>Die Verbindung zum Gerät ist weg: alle offenen AT-Anfragen enden mit einer leeren Antwort.</summary>
        public static void CancelAllForDevice(ComToMotorola device)
        {
            foreach (var kv in _at.Where(kv => ReferenceEquals(kv.Value.Device, device)).ToList())
                if (_at.TryRemove(kv.Key, out var pending)) pending.Result.TrySetResult(new List<string>());
        }
    }
}
