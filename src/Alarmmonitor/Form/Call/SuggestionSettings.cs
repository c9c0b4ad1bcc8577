using AlarmJobs;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Settings for the quick job suggestions; every property has a default, so a missing JSON
    /// field keeps its default value.
    /// </summary>
    public class SuggestionSettings
    {
        public bool Fireboard { get; set; } = false;
        public bool MonitorAlarm { get; set; } = false;

        // JSON-robustes Deserialisieren: fehlerhafte Einzeleinträge werden
        // übersprungen, statt die ganze Liste zu verwerfen.
        [JsonConverter(typeof(SuggestionItemListConverter))]
        public List<SuggestionItem> VorschlagItems { get; set; } = new List<SuggestionItem>();
        /// <summary>
        /// Defaults to an empty list, not null, so callers can iterate it without a null check.
        /// </summary>
        public List<string> AktionCheckedIds { get; set; } = new List<string>();
    }
}
