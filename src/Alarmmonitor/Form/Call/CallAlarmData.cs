/*
 * Holds one incident's data (number, date, state, address, reports, patients, resources and
 * timestamps) and derives display strings from it. EinsatzZustand names state values, and IstOffen
 * tests a state string. Computed properties marked JsonIgnore are left out of JSON serialization
 * and are recalculated from the lists on every read. AddZeitstempel appends timestamp entries that
 * LetzterZeitstempel and ErsterZeitstempel search by kind, and the formatted text properties are
 * built from those searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Form.Call
{
    /// <summary>Fachliche Zustände eines Einsatzes (Alarm-/Einsatzleitsystem).</summary>
    public static class EinsatzZustand
    {
        public const string Laufend    = "laufend";
        public const string Zugeteilt  = "zugeteilt";
        public const string Alarmiert  = "alarmiert";
        public const string Beendet    = "beendet";
        /// <summary>
        /// Shares its value with IncidentResource.ZustandRueckmeldung, so a resource in this state
        /// is excluded by AktiveEinsatzmittel.
        /// </summary>
        public const string Verfuegbar = IncidentResource.ZustandRueckmeldung;

        /// <summary>
        /// Returns true for every value except "zurückgezogen" (compared case-insensitively),
        /// including null and all the constants above.
        /// </summary>
        public static bool IstOffen(string? zustand) => !string.Equals(zustand, "zurückgezogen", StringComparison.OrdinalIgnoreCase);
    }

    public class CallAlarmData
    {
        public string Einsatznummer { get; set; } = null!;

        public DateTime Datum { get; set; }

        public string? Zustand { get; set; } = null;
        public AddressData? Adresse { get; set; } = null;
        public string Meldebild { get; set; } = null!;
        public string? Stichwort { get; set; } = null;
        public string? Bemerkung { get; set; } = null;
        public List<string>? Patienten { get; set; } = new();
        public List<string>? Meldungen { get; set; } = new();
        public ReporterData? Meldender1 { get; set; } = null;
        public ReporterData? Meldender2 { get; set; } = null;
        public string? Art { get; set; } = null;

        /// <summary>
        /// Joins the non-blank parts with single spaces. Gemeinde and Objekt are not included.
        /// Example: Ortsteil null, Straße "Hauptstr", Hausnummer "5" gives "Hauptstr 5". A null
        /// Adresse gives an empty string.
        /// </summary>
        public string Ort =>
            string.Join(" ",
                new[] { Adresse?.Ortsteil, Adresse?.Straße, Adresse?.Hausnummer }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));

        public string? Ortshinweis { get; set; } = null;
        public string? AbfrageErgebniss { get; set; } = null;
        public Dictionary<string, Dictionary<string, string>> PatientenAbfragen { get; set; } = new();
        public List<AlarmJobData> AlarmJobs { get; set; } = new();
        public List<IncidentTimestamp> Zeitstempel { get; set; } = new();
        public List<IncidentResource> Einsatzmittel { get; set; } = new();

        /// <summary>
        /// A null or empty list gives an empty string; otherwise the names are joined with ", ".
        /// </summary>
        public string PatientenAnzeige =>
            Patienten != null && Patienten.Count > 0
                ? string.Join(", ", Patienten)
                : string.Empty;

        [JsonIgnore]
        public string OpenBy { get; set; } = string.Empty;

        /// <summary>
        /// A null Einsatzmittel list is treated as empty. Resources whose Zustand equals
        /// ZustandRueckmeldung (case-insensitive) are dropped.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<IncidentResource> AktiveEinsatzmittel =>
            (Einsatzmittel ?? new List<IncidentResource>()).Where(x => !string.Equals(x.Zustand, IncidentResource.ZustandRueckmeldung, StringComparison.OrdinalIgnoreCase));

        [JsonIgnore]
        public string EinsatzmittelAnzeige =>
            string.Join(", ", AktiveEinsatzmittel.Select(x => x.Name));

        [JsonIgnore]
        public string StaerkeAnzeige
        {
            get
            {
                // Only resources with HatStaerke count. The result is empty when there are none.
                // Example: 1/5/2 plus 0/3/0 gives "1/8/2".
                var mitStaerke = AktiveEinsatzmittel.Where(x => x.HatStaerke).ToList();
                if (mitStaerke.Count == 0) return string.Empty;
                return $"{mitStaerke.Sum(x => x.Fuehrer)}/{mitStaerke.Sum(x => x.Personal)}/{mitStaerke.Sum(x => x.Atemschutz)}";
            }
        }

        /// <summary>
        /// Sums over all active resources, not only those with HatStaerke, and yields 0 when there
        /// are none.
        /// </summary>
        [JsonIgnore]
        public int StaerkeGesamt => AktiveEinsatzmittel.Sum(x => x.StaerkeGesamt);

        /// <summary>Zeitstempel eines Einsatzes am Einsatzobjekt anfügen.</summary>
        public IncidentTimestamp AddZeitstempel(string art, string von,
            IncidentResource mittel = null, string zusatz = null, DateTime? zeit = null)
        {
            // Recreates the list if it was set to null, for example by deserialization, before
            // appending.
            Zeitstempel ??= new List<IncidentTimestamp>();
            // A null von becomes empty, a missing zeit defaults to the local current time, and a
            // null mittel leaves the resource Guid and name null.
            var ts = new IncidentTimestamp
            {
                Art              = art,
                Von              = von ?? string.Empty,
                Zeit             = zeit ?? DateTime.Now,
                EinsatzmittelGuid = mittel?.Guid,
                EinsatzmittelName = mittel?.Name,
                Zusatz           = zusatz
            };
            // Entries are appended unsorted, so the lookups below use Min and Max rather than list
            // position.
            Zeitstempel.Add(ts);
            return ts;
        }

        /// <summary>Letzter Zeitstempel einer Art (z.B. "zugeteilt", "alarmiert") am Objekt.</summary>
        public DateTime? LetzterZeitstempel(string art) =>
            (Zeitstempel ?? new List<IncidentTimestamp>())
                .Where(x => string.Equals(x.Art, art, StringComparison.OrdinalIgnoreCase))
                .Select(x => (DateTime?)x.Zeit)
                .DefaultIfEmpty(null)
                .Max();

        /// <summary>Frühester Zeitstempel einer Art.</summary>
        public DateTime? ErsterZeitstempel(string art) =>
            (Zeitstempel ?? new List<IncidentTimestamp>())
                .Where(x => string.Equals(x.Art, art, StringComparison.OrdinalIgnoreCase))
                .Select(x => (DateTime?)x.Zeit)
                .DefaultIfEmpty(null)
                .Min();

        /// <summary>
        /// Uses the latest "zugeteilt" entry. When none exists, DefaultIfEmpty(null) makes Max
        /// return null, which yields an empty string.
        /// </summary>
        [JsonIgnore]
        public string ZugeteiltText =>
            LetzterZeitstempel(ZeitstempelArt.Zugeteilt)?.ToString("dd.MM.yyyy HH:mm:ss") ?? string.Empty;

        [JsonIgnore]
        public string AlarmiertText =>
            LetzterZeitstempel(ZeitstempelArt.Alarmiert)?.ToString("dd.MM.yyyy HH:mm:ss") ?? string.Empty;

        /// <summary>
        /// Uses the earliest opening entry and falls back to Datum, so this text is never empty.
        /// </summary>
        [JsonIgnore]
        public string EroeffnetText =>
            (ErsterZeitstempel(ZeitstempelArt.Eroeffnet) ?? Datum).ToString("dd.MM.yyyy HH:mm:ss");
    }
}
