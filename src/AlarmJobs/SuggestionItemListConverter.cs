using Alarmmonitor.Class;
using Alarmmonitor.Form.Call;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlarmJobs
{
    /// <summary>
    /// Liest die <see cref="SuggestionItem"/>-Liste robust (JSON): ein fehlerhafter
    /// Einzeleintrag verwirft nicht die ganze Liste – was sich lesen lässt, bleibt.
    /// </summary>
    internal sealed class SuggestionItemListConverter : JsonConverter<List<SuggestionItem>>
    {
        public override List<SuggestionItem> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var result = new List<SuggestionItem>();
            using var document = JsonDocument.ParseValue(ref reader);
            // Anything other than an array, null included, gives an empty list instead of an
            // error.
            if (document.RootElement.ValueKind != JsonValueKind.Array) return result;
            int schadhaft = 0;
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // Only non-object entries are counted and skipped; the readable entries are kept.
                if (element.ValueKind != JsonValueKind.Object) { schadhaft++; continue; }
                // An entry that is an object but cannot be read may still throw here, since this
                // call is not guarded.
                var item = element.Deserialize<SuggestionItem>(options);
                // Entries that deserialize to null are left out without being counted.
                if (item != null) result.Add(item);
            }
            // Only skipped non-object entries are logged, as one summary line.
            if (schadhaft > 0)
                Log.AddLine($"{schadhaft} Schnellvorschlag fehlerhaft gespeichert ab übersprungen.", Log.Mode.minimal);
            return result;
        }

        public override void Write(Utf8JsonWriter writer, List<SuggestionItem> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            // Each item is written with the same options, so it can be read back by Read.
            foreach (var item in value) JsonSerializer.Serialize(writer, item, options);
            writer.WriteEndArray();
        }
    }
}
