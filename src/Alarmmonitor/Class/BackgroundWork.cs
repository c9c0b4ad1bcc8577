using System;
using System.Threading.Tasks;

namespace Alarmmonitor.Class
{
    /// <summary>
    /// Startet Arbeit im Hintergrund. Ein Fehler beendet nur diese Arbeit und kommt ins Log, mit
    /// dem Schluessel und der Beschreibung, unter dem Thema <c>location</c>.
    /// </summary>
    public static class BackgroundWork
    {
        public static Task Run(string key, Func<Task> work, string? location = null, string? description = null, string? component = null)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await work().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    string what = string.IsNullOrWhiteSpace(description) ? key : key + " (" + description + ")";
                    Log.AddLine(what + ": " + ex, Log.Mode.minimal, location, null, component);
                }
            });
        }

        public static Task Run(string key, Action work, string? location = null, string? description = null, string? component = null)
            => Run(key, () => { work(); return Task.CompletedTask; }, location, description, component);
    }
}
