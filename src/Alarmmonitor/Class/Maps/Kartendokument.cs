/*
 * Describes a document file attached to a map marker: its stored file name, byte size, type,
 * creation time and optional web identifiers. Two derived properties are skipped by JSON
 * serialization and recomputed on each read: whether the name has an image extension, and a
 * readable size text.
 */
using System;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.Maps
{
    public class Kartendokument
    {
        public string Id { get; set; } = Guid.NewGuid().ToString(global::Localization.StringTable.GuidFormat());
        public string Name { get; set; } = global::Localization.StringTable.GetCachedString20();
        public string Datei { get; set; } = global::Localization.StringTable.GetCachedString20();
        public long Groesse { get; set; }
        public string Typ { get; set; } = global::Localization.StringTable.GetCachedString20();
        public DateTime AngelegtUtc { get; set; } = DateTime.UtcNow;
        public string WebId { get; set; }
        public string WebUrl { get; set; }

        [JsonIgnore]
        public bool IstBild
        {
            get
            {
                // The extension from Path.GetExtension keeps its leading dot and is lowercased
                // before an exact ordinal match, so a table entry only matches if it is lowercase
                // with the dot. A null Name falls back to the cached table string.
                string[] d =
                [
                    global::Localization.StringTable.GetCachedString242(),
                    global::Localization.StringTable.ImageExtension2(),
                    global::Localization.StringTable.ImageExtension3(),
                    global::Localization.StringTable.ImageExtension4(),
                    global::Localization.StringTable.ImageExtension5(),
                    global::Localization.StringTable.ImageExtension6()
                ];

                return Array.Exists(
                    d,
                    x => x == System.IO.Path.GetExtension(Name ?? global::Localization.StringTable.GetCachedString20()).ToLowerInvariant());
            }
        }

        [JsonIgnore]
        public string GroesseText
        {
            get
            {
                // Three byte ranges. Below 1024 the raw count is printed. Below 1,048,576 it is
                // divided by 1024, so 1536 gives 1.5 before the kilobyte format and suffix.
                // Otherwise it is divided twice, so 3,145,728 gives 3 in megabytes. Negative sizes
                // land in the byte branch.
                if (Groesse < 1024 * 1024L)
                {
                    return Groesse < 1024
                        ? $"{Groesse}{(global::Localization.StringTable.ByteUnitSuffix())}"
                        : (Groesse / 1024.0).ToString(global::Localization.StringTable.KilobyteFormat()) + global::Localization.StringTable.KilobyteUnitSuffix();
                }

                return (Groesse / 1024.0 / 1024.0).ToString(global::Localization.StringTable.MegabyteFormat()) + global::Localization.StringTable.MegabyteUnitSuffix();
            }
        }
    }
}
