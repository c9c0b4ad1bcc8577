using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// Merkt sich, dass gerade eine Fernbearbeitung läuft.
    ///
    /// Beim Aktivieren werden die Fensterpositionen und ein Abbild der
    /// Datendateien festgehalten, damit die Fenster an ihren alten Platz
    /// zurückgesetzt und geänderte Dateien erkannt werden können.
    /// </summary>
    public static class RemoteEditContext
    {
        public static bool IsActive { get; private set; }

        public static string TargetLabel { get; private set; } = "";

        public static DateTime StartedAt { get; private set; }

        /// <summary>Die Einstellungen liegen noch im Arbeitsordner – uebernehmen?</summary>
        public static bool TransferOnClose { get; set; }

        /// <param name="targetLabel">Anzeige für Fenster und Protokoll, z.B. "Stube (10.17.10.13)".</param>
        public static void Activate(string targetLabel)
        {
            IsActive = true;
            TargetLabel = targetLabel;
            StartedAt = DateTime.Now;
            SnapshotWindowPositions();

            // Erst speichern, damit das Abbild den aktuellen Stand zeigt.
            try { Settings.SaveXML(); } catch { }
            _baseline = RemoteSettingsBundle.Snapshot(Settings.dataDir);
        }

        /// <summary>
        /// Die seit der Aktivierung geänderten Datendateien (leer, wenn keine
        /// Fernbearbeitung aktiv ist).
        /// </summary>
        public static List<string> Changed()
        {
            // The baseline is only meaningful while active; otherwise nothing is reported as
            // changed.
            return IsActive ? RemoteSettingsBundle.ChangedSince(Settings.dataDir, _baseline) : new List<string>();
        }

        private static readonly Dictionary<string, string?> _xlasten = new();
        private static Dictionary<string, string> _baseline = new Dictionary<string, string>();

        /// <summary>
        /// Merkt sich die Fensterpositionen, wie sie vor der Übernahme der
        /// Einstellungen standen.
        /// </summary>
        private static void SnapshotWindowPositions()
        {
            // Clearing first keeps positions from an earlier session from being restored.
            _xlasten.Clear();
            foreach (var feld in Fensterpositionsmerker())
                _xlasten[feld.Name] = feld.GetValue(null) as string;
        }

        /// <summary>
        /// Alle Fenster-Positionsfelder in Class.Settings – anhand des Namens
        /// erkannt, nicht aufgezählt, damit neue Fenster nicht aus Versehen
        /// außerhalb der Zurücksetzung bleiben.
        /// </summary>
        private static IEnumerable<FieldInfo> Fensterpositionsmerker()
            => typeof(Alarmmonitor.Class.Settings).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.FieldType == typeof(string)
                         && (m.Name.StartsWith("XL", StringComparison.Ordinal)
                             || m.Name.StartsWith("XLastFormR", StringComparison.Ordinal)));

        public static void RestoreWindowPositions()
        {
            if (!IsActive) return;
            foreach (var feld in Fensterpositionsmerker())
            {
                // Fields without a saved value, such as ones not present at activation, are left
                // as they are.
                if (_xlasten.TryGetValue(feld.Name, out var alt))
                    feld.SetValue(null, alt);
            }
        }

        /// <summary>Führt einen Befehl am hier ausgewählten Gerät aus (Editor-Seite).</summary>
        public static Task<string> ExecuteAtTarget(string befehl)
        {
            if (!IsActive) return Task.FromResult("Keine Remote-Bearbeitung aktiv.");
            // Sende blocks with Thread.Sleep for up to 20 seconds, so it runs on the thread pool
            // instead of the caller.
            return Task.Run(() => RemoteCommandSpool.Sende(befehl, TimeSpan.FromSeconds(20)));
        }
    }
}
