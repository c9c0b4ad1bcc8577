/*
 * Decides whether a network line is logged and supplies a shortened text for lines longer than 300
 * characters.
 */
namespace Alarmmonitor.Class.TCP
{
    /// <summary>Decides which network lines go into the log; long lines (Base64 payloads) are shortened.</summary>
    public static class NetworkLogFilter
    {
        private const int MaxLoggedLength = 300;

        public static bool ShouldLogIncoming(string line, out string? logText) => ShouldLog(line, out logText);

        public static bool ShouldLogOutgoing(string line, out string? logText) => ShouldLog(line, out logText);

        private static bool ShouldLog(string line, out string? logText)
        {
            // logText stays null for lines of up to 300 characters; a 450-character line becomes
            // its first 300 characters plus " … (450 Zeichen)". Null, empty and whitespace-only
            // lines are not logged.
            logText = line != null && line.Length > MaxLoggedLength
                ? line.Substring(0, MaxLoggedLength) + " … (" + line.Length + " Zeichen)"
                : null;
            return !string.IsNullOrWhiteSpace(line);
        }
    }
}
