using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Styles;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Öffnet die Lagemeldung (<see cref="FormLagemeldung"/>) als Dialog.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Lagemeldung
    {
        /// <summary>Öffnet die Lagemeldung für ein Einsatzmittel – bei mehreren
        /// Einsätzen nach Auswahl des Einsatzes.</summary>
        public static void OeffneFuer(Subscriber sub, Window besitzer = null)
        {
            // Nothing opens for a null subscriber.
            if (sub == null) return;
            string teilnehmer = sub.DisplayNameOrIssi;
            var einsaetze = EinsatzmittelService.EinsaetzeVon(sub);
            // With no incident the dialog opens without an incident number; with exactly one it is
            // used directly.
            string einsatz = einsaetze.Count switch
            {
                0 => null,
                1 => einsaetze[0].Einsatznummer,
                // Bei mehreren Einsätzen geht es nicht weiter, bis einer gewählt ist.
                _ => EinsatzAuswaehlen(einsaetze, teilnehmer, besitzer)
            };
            // A cancelled choice among several incidents ends here without opening the dialog.
            if (einsaetze.Count > 1 && einsatz == null) return;
            // Opened for a unit, the participant is always passed as not signed in.
            Oeffnen(einsatz, teilnehmer, teilnehmerIstEinsangemeldet: false, besitzer);
        }

        /// <summary>Öffnet die Lagemeldung für einen einzelnen Einsatz.</summary>
        public static void OeffneFuerEinsatz(string einsatznummer, Window besitzer = null)
            => Oeffnen(einsatznummer, teilnehmer: null, teilnehmerIstEinsangemeldet: !string.IsNullOrWhiteSpace(einsatznummer), besitzer);

        /// <summary>
        /// Öffnet die Lagemeldung für einen einzelnen Einsatz mit Angabe des Absenders.
        /// </summary>
        public static void OeffneFuerEinsatzUndAbsender(string einsatznummer, string absender, Window besitzer = null)
            => Oeffnen(einsatznummer, absender, teilnehmerIstEinsangemeldet: !string.IsNullOrWhiteSpace(einsatznummer), besitzer);

        private static void Oeffnen(string einsatznummer, string teilnehmer, bool teilnehmerIstEinsangemeldet, Window besitzer)
        {
            // ShowDialog blocks until the window closes; an owner is set only when one is passed.
            var fenster = new FormLagemeldung(einsatznummer, teilnehmer, teilnehmerIstEinsangemeldet);
            if (besitzer != null) fenster.Owner = besitzer;
            fenster.ShowDialog();
        }

        /// <summary>
        /// Auswahl des Einsatzes; angeboten werden höchstens die ersten vier Einsätze.
        /// Abbrechen liefert <c>null</c>.
        /// </summary>
        private static string EinsatzAuswaehlen(System.Collections.Generic.List<CallAlarmData> einsaetze, string teilnehmer, Window besitzer)
        {
            // Only the first four incidents are offered; any later ones cannot be chosen.
            var namen = einsaetze.Take(4).Select(e => e.Einsatznummer).ToList();
            int wahl = DarkMessageBox.ShowChoice($"{teilnehmer} meldet mehrere Einsätze.\n\nFür welchen Einsatz soll die Lagemeldung geöffnet werden?",
                                                 "Einsatz wählen", namen, DarkMessageBoxIcon.Question, besitzer);
            // A negative or out-of-range result, for example from cancelling, gives null.
            return wahl >= 0 && wahl < namen.Count ? namen[wahl] : null;
        }
    }
}
