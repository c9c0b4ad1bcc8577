/*
 * Models one alarm as a flat set of text fields, optional coordinates, times and lists, and is
 * serialized to JSON. The JsonIgnore members exist only at runtime and are empty or null after
 * loading. Clone copies the containers so that the lists of one alarm can change without touching
 * the other. ConvertP8GRTextToServerData builds an alarm from a comma-separated pager line, and
 * GetAlarmTextWithEmoji renders the filled fields as messenger text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.Alarm
{
    /// <summary>
    /// Ein Alarm mit allen Einsatzdaten, gleich aus welcher Quelle er kam. Das Alarm-Repository
    /// speichert ihn als JSON.
    /// </summary>
    public class FullAlarmData
    {
        /// <summary>Manual steht vorn: ein Alarm, den das Programm selbst baut (Simulation, API), ist ohne Angabe manuell.</summary>
        public enum AlarmSource { Manual, Web, DE_ALARM, Tetra, BrivoZa }

        public enum AlarmShowOption { KEIN_TIMER }

        /// <summary>
        /// Each new instance draws a fresh Guid. When the alarm is loaded from JSON, the setter
        /// then overwrites it with the stored value.
        /// </summary>
        public Guid AlarmId { get; set; } = Guid.NewGuid();
        [JsonIgnore] public Guid Id => AlarmId;
        public AlarmSource Source { get; set; }
        public string Sender { get; set; } = string.Empty;
        public int? SenderISSI { get; set; }
        public SeverityInfo? Severity { get; set; }
        public bool SoSi { get; set; }

        public string Einsatznummer { get; set; } = string.Empty;
        public string Stichwort { get; set; } = string.Empty;
        public string Meldebild { get; set; } = string.Empty;
        public string Ort { get; set; } = string.Empty;
        public string Ortsteil { get; set; } = string.Empty;
        public string Strasse { get; set; } = string.Empty;
        public string Hausnummer { get; set; } = string.Empty;
        public string Objekt { get; set; } = string.Empty;
        public string Ortshinweiss { get; set; } = string.Empty;
        public string Bemerkung { get; set; } = string.Empty;
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        public DateTime DateTimeAlarm { get; set; } = DateTime.Now;
        public DateTime? DateTimeEnd { get; set; }
        public DateTime ReceivedTime { get; set; } = DateTime.Now;
        /// <summary>
        /// Null while DateTimeEnd is unset. An alarm at 10:00 with its end at 10:45 gives 45
        /// minutes.
        /// </summary>
        public TimeSpan? Duration => DateTimeEnd - DateTimeAlarm;

        public List<string> Resource { get; set; } = new();
        public List<SubAddress> SubAdressList { get; set; } = new();
        public List<string> TetraCallOutIds { get; set; } = new();
        public List<string> DeAlarmIds { get; set; } = new();
        public List<AlarmResponseData> Responses { get; set; } = new();

        public bool IsNew { get; set; }
        public bool IsUpdate { get; set; }

        /// <summary>Alarmierte Fahrzeuge nach ISSI; nur zur Laufzeit.</summary>
        [JsonIgnore] public Dictionary<int, Subscriber> Vehicle { get; set; } = new();
        /// <summary>Der BrivoZa-Alarmpunkt, der den Alarm ausgeloest hat; nur zur Laufzeit.</summary>
        [JsonIgnore] public BrivoZaAlarm? Punkt { get; set; }

        [JsonIgnore] public string DisplayEinsatznummer => string.IsNullOrWhiteSpace(Einsatznummer) ? "-" : Einsatznummer;
        /// <summary>
        /// Falls back to Meldebild when Stichwort is blank, so an alarm without a keyword still
        /// shows its description.
        /// </summary>
        [JsonIgnore] public string DisplayStichwort => string.IsNullOrWhiteSpace(Stichwort) ? Meldebild : Stichwort;

        public FullAlarmData Clone()
        {
            // MemberwiseClone shares every reference, so each list and the dictionary is rebuilt.
            // The items themselves, Severity, Punkt and AlarmId stay the same in both alarms.
            var copy = (FullAlarmData)MemberwiseClone();
            copy.Resource = new List<string>(Resource);
            copy.SubAdressList = new List<SubAddress>(SubAdressList);
            copy.TetraCallOutIds = new List<string>(TetraCallOutIds);
            copy.DeAlarmIds = new List<string>(DeAlarmIds);
            copy.Responses = new List<AlarmResponseData>(Responses);
            copy.Vehicle = new Dictionary<int, Subscriber>(Vehicle);
            return copy;
        }

        /// <summary>
        /// Zerlegt eine Pager-Alarmzeile "Stichwort, Meldebild, Ortsteil, Strasse, Ortshinweis"
        /// in die Felder; fehlende Felder bleiben leer. Die Kennung wird die Einsatznummer.
        /// </summary>
        public static FullAlarmData ConvertP8GRTextToServerData(string text, string id)
        {
            // Example: "B3, Fire, North, Main St" yields Stichwort "B3", Meldebild "Fire",
            // Ortsteil and Ort both "North", Strasse "Main St" and an empty Ortshinweiss. Fields
            // after the fifth are dropped, and a comma inside a field splits it.
            string[] f = (text ?? string.Empty).Split(',').Select(s => s.Trim()).ToArray();
            string At(int i) => i < f.Length ? f[i] : string.Empty;
            return new FullAlarmData
            {
                Einsatznummer = id ?? string.Empty,
                Stichwort = At(0),
                Meldebild = At(1),
                Ortsteil = At(2),
                Ort = At(2),
                Strasse = At(3),
                Ortshinweiss = At(4),
            };
        }

        /// <summary>Alarmtext fuer Messenger, eine Zeile je vorhandenem Feld mit Symbol davor.</summary>
        public static string GetAlarmTextWithEmoji(FullAlarmData alarm)
        {
            var sb = new StringBuilder();
            void Line(string symbol, string? value)
            {
                // A blank value produces no line, so absent fields leave no empty symbol rows.
                if (!string.IsNullOrWhiteSpace(value)) sb.AppendLine(symbol + " " + value.Trim());
            }
            Line("🚨", alarm.Stichwort);
            Line("📋", alarm.Meldebild);
            // Only the non-blank address parts are joined, so a missing house number leaves no
            // double space.
            Line("📍", string.Join(" ", new[] { alarm.Ortsteil, alarm.Strasse, alarm.Hausnummer }.Where(s => !string.IsNullOrWhiteSpace(s))));
            Line("🏠", alarm.Objekt);
            Line("ℹ️", alarm.Ortshinweiss);
            Line("📝", alarm.Bemerkung);
            // The time line is never blank, so the result always holds at least this line. TrimEnd
            // removes the final line break.
            Line("🕒", alarm.DateTimeAlarm.ToString("dd.MM.yyyy HH:mm"));
            return sb.ToString().TrimEnd();
        }
    }
}
