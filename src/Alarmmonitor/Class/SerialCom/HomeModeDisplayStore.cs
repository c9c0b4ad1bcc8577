/*
 * Keeps the latest HOMEMODE display text per device in a concurrent dictionary, raises Updated
 * after each store, and maps stored or given text to an entry of Status.StatusList. Both sides are
 * reduced to lowercase letters and digits, then an exact match is tried before a containment
 * match.
 */
using System.Collections.Concurrent;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.SerialCom;

/// <summary>
/// Band-Status-Anzeige (kommt per HOMEMODE).
/// Haelt je Geraet den zuletzt gemeldeten HOMEMODE-Anzeigetext.
/// </summary>
public static class HomeModeDisplayStore
{
    // deviceId -> letzter HOMEMODE-Anzeigetext
    private static readonly ConcurrentDictionary<string, string> _display = new();

    public static event Action<string, string>? Updated;

    public static void Set(string deviceId, string text)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        // Null text is stored and reported as empty, so Get never returns null for a known device.
        _display[deviceId] = text ?? string.Empty;
        Updated?.Invoke(deviceId, text ?? string.Empty);
    }

    public static string Get(string deviceId) =>
        !string.IsNullOrWhiteSpace(deviceId) && _display.TryGetValue(deviceId, out var t)
            ? t : string.Empty;

    public static Status? MatchStatus(string deviceId) =>
        MatchStatusFromText(Get(deviceId));

    public static Status? MatchStatusFromText(string text)
    {
        string source = Normalize(text);
        // Text without letters or digits, such as "--", matches no status.
        if (source.Length == 0) return null;

        // 1) exakter Match
        Status? exact = Status.StatusList.FirstOrDefault(hm =>
            Normalize(hm.StatusName) == source);
        if (exact != null) return exact;

        // 2) Enthaltend-Match: echter Panel-Text (z.B. "IN SCHATTEN\HM2 SCHWA")
        //    vs. kurzer StatusName (z.B. "HM2 SCHWA") – mind. 3 Zeichen
        return Status.StatusList.FirstOrDefault(hm =>
        {
            string n = Normalize(hm.StatusName);
            // Names under three normalized characters are skipped so they cannot match nearly any
            // text, and the first hit in list order wins.
            return n.Length >= 3 && (source.Contains(n) || n.Contains(source));
        });
    }

    private static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // "HM2 SCHWA" becomes "hm2schwa".
        return new string(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
