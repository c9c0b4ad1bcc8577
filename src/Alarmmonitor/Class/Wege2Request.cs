using System;
using System.Collections.Generic;

namespace Alarmmonitor.Class
{
    /// <summary>Routendienst für die Wege2-Routen (und die Routen der Karten): OSRM ohne Schlüssel, OpenRouteService mit Wege2RouteApiKey.</summary>
    public enum Wege2RouteProvider
    {
        Osrm,
        OpenRouteService
    }

    /// <summary>
    /// Eine Wege2-Route für die Alarmmonitor-Karten: vom Fahrzeug (Origin) über die Zwischenstopps
    /// zum Ziel. Koordinaten als "Breitengrad;Längengrad" (invariant); ein leerer Eintrag ist kein Stopp.
    /// </summary>
    public class Wege2Request
    {
        public string Origin { get; set; } = string.Empty;
        public List<string> Intermediates { get; set; } = new List<string>();
        public string Destination { get; set; } = string.Empty;

        /// <summary>Name des Fahrzeugs.</summary>
        public string? Name { get; set; }

        /// <summary>Bezeichnung des Statuspunkts, leer beim Alarm an der Einsatzstelle.</summary>
        public string PunktBezeichnung { get; set; } = string.Empty;

        /// <summary>Abfahrtszeitpunkt, ab dem die Gesamtzeit läuft.</summary>
        public DateTime? RefrashTime { get; set; }

        /// <summary>Der erste Zwischenstopp schließt an den Origin an (Alarm an der Einsatzstelle).</summary>
        public bool ChainedFirstIntermediate { get; set; }
    }
}
