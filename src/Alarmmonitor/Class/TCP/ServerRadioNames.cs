/*
 * Caches the radio names received from the server and raises Updated after each replacement. It
 * maps web indexes and port names onto that cached list. Request asks the server for the list
 * through the session client.
 */
using AlarmJobs;
using Localization;

namespace Alarmmonitor.Class.TCP;

public static class ServerRadioNames
{
    private static List<string> names = [];

    public static event Action? Updated;

    public static IReadOnlyList<string> Names => names;

    public static void Update(List<string> names)
    {
        // Blank names are dropped before storing, so indexes refer to the filtered list.
        ServerRadioNames.names = names.Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
        Updated?.Invoke();
    }

    public static string Get(int webIndex) =>
        webIndex >= 0 && webIndex < names.Count ? names[webIndex] : StringTable.GetCachedString20();

    /// <summary>
    /// "X#3" gives 3, while "X" or "X#-2" gives 0 and a blank name gives -1.
    /// </summary>
    public static int IndexFromPort(string portName)
    {
        if (string.IsNullOrWhiteSpace(portName)) return -1;
        int h = portName.IndexOf('#');
        return h >= 0 && int.TryParse(portName.Substring(h + 1), out int w) && w >= 0
            ? w : 0;
    }

    /// <summary>
    /// Without a session client nothing is sent, and the send is not awaited.
    /// </summary>
    public static void Request() =>
        SessionManager.Client?.SendAsync(StringTable.aKe(), default);
}
