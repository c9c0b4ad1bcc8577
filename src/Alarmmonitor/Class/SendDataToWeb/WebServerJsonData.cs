/*
 * Holds one alarm as read from or written to the web server's JSON file. The property names match
 * the JSON keys exactly, and every value stays text. Coordinates therefore need parsing before
 * use.
 */
namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>Ein Alarm, wie der Webserver ihn als JSON-Datei ablegt (alle Werte als Text).</summary>
    public class WebServerJsonData
    {
        /// <summary>
        /// Empty-string defaults mean a key missing from the JSON reads as "", not null.
        /// </summary>
        public string client { get; set; } = string.Empty;
        public string datetime { get; set; } = string.Empty;
        public string subadresse { get; set; } = string.Empty;
        public string einsatzmittel { get; set; } = string.Empty;
        public string einsatznummer { get; set; } = string.Empty;
        public string stichwort { get; set; } = string.Empty;
        public string meldebild { get; set; } = string.Empty;
        public string ort { get; set; } = string.Empty;
        public string ortsteil { get; set; } = string.Empty;
        public string strasse { get; set; } = string.Empty;
        public string hausnummer { get; set; } = string.Empty;
        public string objekt { get; set; } = string.Empty;
        public string ortshinweiss { get; set; } = string.Empty;
        public string latitude { get; set; } = string.Empty;
        public string longitude { get; set; } = string.Empty;
        public string bemerkung { get; set; } = string.Empty;
        public string SoSi { get; set; } = string.Empty;
    }
}
