using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// Dateibasierter Befehlsaustausch zwischen dem Settings-Editor und
    /// dem laufenden Monitor in einer Remote-Bearbeitung.
    ///
    /// Der Editor legt eine Anforderungsdatei ab. Der Monitor pollt den
    /// Sitzungsordner alle 200 ms (WatchAsync), führt den Befehl aus und
    /// schreibt die Antwort als Ergebnisdatei. Falls der Monitor nicht läuft,
    /// läuft die Anforderung nach der Frist ins Leere.
    /// </summary>
    public static class RemoteCommandSpool
    {
        private const string DirCommands = "befehle";
        private const string DirResults = "antworten";

        public static string Sende(string befehl, TimeSpan frist)
        {
            try
            {
                // The folders are resolved against the current working directory, so the monitor
                // must watch the same directory.
                var root = Directory.GetCurrentDirectory();
                var sessions = Path.Combine(root, DirCommands);
                var results = Path.Combine(root, DirResults);
                Directory.CreateDirectory(sessions);
                Directory.CreateDirectory(results);

                var id = Guid.NewGuid().ToString("N");
                var tmp = Path.Combine(sessions, id + ".tmp");
                var req = Path.Combine(sessions, id + ".req");
                // Writing to .tmp and renaming to .req keeps the watcher, which only lists *.req,
                // from reading a half-written request.
                File.WriteAllText(tmp, befehl);
                File.Move(tmp, req);

                var res = Path.Combine(results, id + ".res");
                var deadline = DateTime.UtcNow + frist;
                while (DateTime.UtcNow < deadline)
                {
                    if (File.Exists(res))
                    {
                        // The result may still be locked by the writer; the read is retried until
                        // the deadline.
                        try { return File.ReadAllText(res); } catch { /* noch nicht fertig lesbar - wiederholen */ }
                    }
                    Thread.Sleep(150);
                }
                // The request file is not removed on timeout, so a monitor starting later may
                // still execute it.
                return "Zeitüberschreitung: keine Antwort vom Monitor (läuft er?).";
            }
            catch (Exception ex) { return "Senden: " + ex.Message; }
        }

        /// <summary>
        /// Vom Monitor gepollt (alle 200 ms, für die Dauer einer Fernbearbeitungs-
        /// Sitzung). Verarbeitet jede vorhandene Anforderungsdatei, führt sie über
        /// den übergebenen Executor aus und schreibt die Antwort; die Anforderung
        /// wird gelöscht. Läuft bis zur Abbruchanzeige.
        /// </summary>
        public static async Task WatchAsync(string sitzungsOrdner, Func<string, Task<string>> execute, CancellationToken abbruch)
        {
            var sessions = Path.Combine(sitzungsOrdner, DirCommands);
            var results = Path.Combine(sitzungsOrdner, DirResults);
            try { Directory.CreateDirectory(sessions); Directory.CreateDirectory(results); }
            catch { return; }
            while (!abbruch.IsCancellationRequested)
            {
                try
                {
                    foreach (var req in Directory.GetFiles(sessions, "*.req"))
                    {
                        var id = Path.GetFileNameWithoutExtension(req);
                        string command;
                        try { command = File.ReadAllText(req); } catch { continue; }
                        // Deleting before executing means a failed or crashed execution is never
                        // retried. A failed delete is ignored, so the same request may run again
                        // on the next pass.
                        try { File.Delete(req); } catch { }   // sofort weg, damit kein Doppelabarbeiten
                        string result;
                        // A null result is written as an empty response so the sender still stops
                        // waiting.
                        try { result = await execute(command) ?? ""; }
                        catch (Exception ex) { result = "Fehler beim Ausführen: " + ex.Message; }
                        try
                        {
                            var rtmp = Path.Combine(results, id + ".tmp");
                            var rres = Path.Combine(results, id + ".res");
                            File.WriteAllText(rtmp, result);
                            // Same temp-and-rename pattern as the request; overwrite replaces a
                            // stale result with the same id.
                            File.Move(rtmp, rres, true);
                        }
                        catch { }
                    }
                }
                catch { }
                try
                {
                    // Cancellation during the delay ends the loop at once rather than after
                    // another scan.
                    await Task.Delay(200, abbruch);
                }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
