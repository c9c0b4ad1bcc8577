/*
 * Records one timestamped incident event with a kind, an originator, an optional resource and
 * extra text. Zeit defaults to the creation time; Zeitpunkt and Anzeige exist only for display and
 * are not serialized.
 */
using System;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Ein Ereignis mit Zeitpunkt (Art, Auslöser, Einsatzmittel und Zusatz).
    /// </summary>
    public class IncidentTimestamp
    {
        public string Id { get; set; } = System.Guid.NewGuid().ToString();
        public string Art { get; set; } = "";
        public DateTime Zeit { get; set; } = DateTime.Now;
        public string Von { get; set; } = "";
        public string EinsatzmittelGuid { get; set; }
        public string EinsatzmittelName { get; set; }
        public string Zusatz { get; set; }

        [JsonIgnore] public string Zeitpunkt => Zeit.ToString("dd.MM.yyyy HH:mm:ss");

        [JsonIgnore]
        public string Anzeige
        {
            get
            {
                // A blank resource name is left out entirely, including its two leading spaces.
                string geraet = string.IsNullOrWhiteSpace(EinsatzmittelName) ? "" : "  " + EinsatzmittelName;
                string zusatz = string.IsNullOrWhiteSpace(Zusatz) ? "" : " (" + Zusatz + ")";
                // Produces "dd.MM.yyyy HH:mm:ss – Art  Name (Zusatz)", or just "time – Art" when
                // the optional parts are blank.
                return $"{Zeitpunkt} – {Art}{geraet}{zusatz}";
            }
        }
    }
}
