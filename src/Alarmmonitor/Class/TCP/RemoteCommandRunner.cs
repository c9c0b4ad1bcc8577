using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Channels;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// Führt einen im Fernzugriff erhaltenen Befehl auf diesem MDT aus.
    ///
    /// Der Befehl kommt als Freitext. Verb und Nutzlast trennt die geteilte
    /// Geschäftsschicht RemoteSettingsSession.MonitorCommand. Es werden nur die
    /// beiden bekannten Befehle (Simulation, Aktion) ausgeführt – kein beliebiger Code.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class RemoteCommandRunner
    {
        /// <summary>US (0x1F) als Feldtrenner; kommt in sauberem Freitext nicht vor.</summary>
        private const char Sep = '\x1F';

        /// <summary>
        /// Baut den Nutzlast-Teil einer Simulations-Anforderung (alles nach dem Verb
        /// "SIMULATION:") in fester Reihenfolge: Schreiben, Schwere, Status-Meldung
        /// (ja/nein), Hausalarm-Klingel-Text (ja/nein), Alarmierte Einheiten.
        /// Base64, damit der Freitext keine Trennzeichen verfälscht.
        /// </summary>
        public static string PackeSimulation(string alarmtext, int severity, bool useStatus, bool useHausalarm, string alarmierteEinheiten)
        {
            // The field order here must match the indexes read back in Simuliere: text, severity,
            // status, house alarm, alarmed units. Null texts become empty so the field count stays
            // at five.
            var raw = string.Join(Sep, alarmtext ?? "", severity.ToString(),
                useStatus ? "ja" : "nein", useHausalarm ? "ja" : "nein", alarmierteEinheiten ?? "");
            // Base64 output contains no separator character, so the payload survives being
            // embedded after the verb.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        }

        /// <summary>Führt den Befehl aus; liefert Erfolg und einen kurzen Bericht.</summary>
        public static bool Fuehre(string command, string vonWem, out string report)
        {
            // Verb and payload splitting is left to MonitorCommand so editor and monitor parse the
            // same way.
            var verb = RemoteSettingsSession.MonitorCommand.Verb(command);
            var payload = RemoteSettingsSession.MonitorCommand.Nutzlast(command);

            switch (verb)
            {
                case RemoteSettingsSession.MonitorCommand.Simulation:
                    return Simuliere(payload, vonWem, out report);
                case RemoteSettingsSession.MonitorCommand.Action:
                    return StoesseAktionAn(payload, vonWem, out report);
                default:
                    report = "Unbekannter Befehl.";
                    return false;
            }
        }

        /// <summary>
        /// An empty payload skips the settings update and simulates with the values already stored.
        /// Invalid Base64 throws and is reported as a failure.
        /// </summary>
        private static bool Simuliere(string b, string c, out string d)
        {
            try
            {
                if (b.Length > 0)
                {
                    // A separator inside the alarm text would shift all later fields, since Split
                    // does not know which occurrence was meant as data.
                    var f = Encoding.UTF8.GetString(Convert.FromBase64String(b)).Split(Sep);
                    // Fewer than five fields leaves every simulation setting unchanged but still
                    // starts the simulation.
                    if (f.Length >= 5)
                    {
                        Settings.SimulationLastAlarmText = f[0];
                        // A non-numeric severity keeps the previous severity while the other
                        // fields are still applied.
                        if (int.TryParse(f[1], out var g)) Settings.SimulationLastSeverity = g;
                        Settings.SimulationUseStatus = f[2] == "ja";
                        Settings.SimulationUseHousealarm = f[3] == "ja";
                        Settings.SimulationAlarmedUnits = f[4];
                    }
                }
                Log.AddLine("Fernsimulation: von " + c, Log.Mode.minimal, null, null, null, default, null, Log.Level.information, false);

                // Die Simulation arbeitet mit Fenstern. Läuft der Befehl im
                // Hintergrund, erst auf die UI-Ebene wechseln.
                OnUi(() => Alarmmonitor.Form.SettingsUI.FormSimulation.CreateSimAlarm());

                // Success means the simulation was queued; when dispatched via BeginInvoke, errors
                // in CreateSimAlarm are not seen here.
                d = "Simulation gestartet (Texte und Optionen aus der Anforderung).";
                return true;
            }
            catch (Exception ex) { d = "Simulation: " + ex.Message; return false; }
        }

        private static bool StoesseAktionAn(string b, string c, out string d)
        {
            string name;
            // The action name is Base64 too; a malformed payload is reported instead of thrown.
            try { name = Encoding.UTF8.GetString(Convert.FromBase64String(b)); }
            catch { d = "Aktion: Name war ungültig."; return false; }

            // Names match case-insensitively; with duplicates differing only in case, the first in
            // ActionList wins.
            var aktion = Alarmmonitor.Class.AlarmActions.AlarmAction.ActionList.FirstOrDefault(a => string.Equals(a._Name, name, StringComparison.OrdinalIgnoreCase));
            if (aktion == null) { d = "Aktion \"" + name + "\" nicht gefunden."; return false; }
            if (!aktion._enabled) { d = "Aktion \"" + aktion._Name + "\" ist auf diesem MDT deaktiviert."; return false; }

            Log.AddLine($"Fernaktion: „{aktion._Name}“ von {c}", Log.Mode.minimal, null, null, null, default, null, Log.Level.information, false);
            // Evaluate receives the stored name rather than the requested one, so its spelling
            // matches the list exactly.
            OnUi(new Action(() => Class.AlarmActions.AlarmAction.Evaluate("", false, aktion._Name, -1, true, "", false, false, null, null)));
            d = "Aktion \"" + aktion._Name + "\" ausgeführt.";
            return true;
        }

        /// <summary>Ausführung auf der UI-Ebene des Monitors – dort liegt das Fenster.</summary>
        private static void OnUi(Action what)
        {
            // Without an application (no dispatcher) the action runs directly on the calling
            // thread.
            var d = System.Windows.Application.Current?.Dispatcher;
            // On the UI thread the action runs synchronously; otherwise it is queued and this
            // method returns before it runs.
            if (d == null || d.CheckAccess()) what();
            else d.BeginInvoke(what);
        }
    }
}
