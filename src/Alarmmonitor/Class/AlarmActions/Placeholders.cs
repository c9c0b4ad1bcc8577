/*
 * Replaces placeholder tokens in a user-written text with values from the current trigger context,
 * an alarm record, the clock and the caller's own strings. A static catalog lists every token with
 * a group, a description and an example. BuildDictionary maps those same tokens to run-time
 * values. Apply is the entry point: it picks an alarm when none is passed, builds the
 * token-to-value map fresh for each call and substitutes each token in turn. Absent values fall
 * back to one shared fallback string, so a token still gets replaced when its field is missing.
 */
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Trigger;
using Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;

namespace Alarmmonitor.Class.AlarmActions
{
    /// <summary>
    /// Holds no mutable state. The catalog is built once from the string table when the class is
    /// first used, and every Apply call rebuilds its value map, so results reflect the moment of
    /// the call.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Placeholders
    {
        /// <summary>
        /// Catalog of 58 entries under eight group-string lookups, kept in the order listed. Each
        /// Token is the same string-table lookup that BuildDictionary uses as a key. A token added
        /// to one list therefore needs a matching entry in the other, or it is shown without being
        /// replaced, or replaced without being shown. Several entries share an Example string.
        /// Nothing in this class changes the list after initialization.
        /// </summary>
        private static readonly IReadOnlyList<PlaceholderInfo> src = new List<PlaceholderInfo>()
            {
                new PlaceholderInfo { Group = StringTable.GetString3782(), Token = StringTable.GetString5304(), Description = StringTable.GetString5359(), Example = StringTable.GetString5360() },
                new PlaceholderInfo { Group = StringTable.GetString3782(), Token = StringTable.GetString5305(), Description = StringTable.GetString5361(), Example = StringTable.GetString5362() },
                new PlaceholderInfo { Group = StringTable.GetString3782(), Token = StringTable.GetString5306(), Description = StringTable.GetString5363(), Example = StringTable.GetString5364() },
                new PlaceholderInfo { Group = StringTable.GetString3782(), Token = StringTable.GetString5307(), Description = StringTable.GetString5365(), Example = StringTable.GetString5366() },
                new PlaceholderInfo { Group = StringTable.GetString3782(), Token = StringTable.GetString5308(), Description = StringTable.GetString5367(), Example = StringTable.GetString5368() },
                new PlaceholderInfo { Group = StringTable.GetString3782(), Token = StringTable.GetString5309(), Description = StringTable.GetString5369(), Example = StringTable.GetString5370() },
                new PlaceholderInfo { Group = StringTable.GetString5371(), Token = StringTable.GetString5283(), Description = StringTable.GetString5372(), Example = StringTable.GetString5373() },
                new PlaceholderInfo { Group = StringTable.GetString5371(), Token = StringTable.GetString5285(), Description = StringTable.GetString5374(), Example = StringTable.GetString5375() },
                new PlaceholderInfo { Group = StringTable.GetString5371(), Token = StringTable.GetString5284(), Description = StringTable.GetString5376(), Example = StringTable.GetString5377() },
                new PlaceholderInfo { Group = StringTable.GetString3638(), Token = StringTable.GetString5310(), Description = StringTable.GetString5378(), Example = StringTable.GetString5379() },
                new PlaceholderInfo { Group = StringTable.GetString3638(), Token = StringTable.GetString5311(), Description = StringTable.GetString5380(), Example = StringTable.GetString5364() },
                new PlaceholderInfo { Group = StringTable.GetString3638(), Token = StringTable.GetString5312(), Description = StringTable.GetString5381(), Example = StringTable.GetCachedString521() },
                new PlaceholderInfo { Group = StringTable.GetString3638(), Token = StringTable.GetString5313(), Description = StringTable.GetString5382(), Example = StringTable.GetString5383() },
                new PlaceholderInfo { Group = StringTable.GetString3638(), Token = StringTable.GetString5314(), Description = StringTable.GetString5384(), Example = StringTable.GetString5385() },
                new PlaceholderInfo { Group = StringTable.GetString3638(), Token = StringTable.GetString5315(), Description = StringTable.GetString5386(), Example = StringTable.GetString5387() },
                new PlaceholderInfo { Group = StringTable.GetString3638(), Token = StringTable.GetString5316(), Description = StringTable.GetString5388(), Example = StringTable.GetString5389() },
                new PlaceholderInfo { Group = StringTable.GetString3638(), Token = StringTable.GetString5317(), Description = StringTable.GetString5390(), Example = StringTable.GetString5391() },
                new PlaceholderInfo { Group = StringTable.GetString3638(), Token = StringTable.GetString5318(), Description = StringTable.GetString5392(), Example = StringTable.GetString5393() },
                new PlaceholderInfo { Group = StringTable.GetCachedString76(), Token = StringTable.GetString5319(), Description = StringTable.GetString5394(), Example = StringTable.GetString5395() },
                new PlaceholderInfo { Group = StringTable.GetCachedString76(), Token = StringTable.GetString5320(), Description = StringTable.GetString5396(), Example = StringTable.GetString5364() },
                new PlaceholderInfo { Group = StringTable.GetCachedString76(), Token = StringTable.GetString5321(), Description = StringTable.GetString5397(), Example = StringTable.GetCachedString468() },
                new PlaceholderInfo { Group = StringTable.GetCachedString76(), Token = StringTable.GetString5322(), Description = StringTable.GetString5398(), Example = StringTable.GetString5399() },
                new PlaceholderInfo { Group = StringTable.GetString5400(), Token = StringTable.GetString5323(), Description = StringTable.GetString5401(), Example = StringTable.GetString5402() },
                new PlaceholderInfo { Group = StringTable.GetString5400(), Token = StringTable.GetString5324(), Description = StringTable.GetString5403(), Example = StringTable.GetString5404() },
                new PlaceholderInfo { Group = StringTable.GetString5400(), Token = StringTable.GetString5325(), Description = StringTable.GetString5405(), Example = StringTable.GetString5406() },
                new PlaceholderInfo { Group = StringTable.GetString5400(), Token = StringTable.GetString5326(), Description = StringTable.GetString5407(), Example = StringTable.GetString5408() },
                new PlaceholderInfo { Group = StringTable.GetString5400(), Token = StringTable.GetString5327(), Description = StringTable.GetString5409(), Example = StringTable.GetString5410() },
                new PlaceholderInfo { Group = StringTable.GetString5400(), Token = StringTable.GetString5328(), Description = StringTable.GetString5411(), Example = StringTable.GetString5412() },
                new PlaceholderInfo { Group = StringTable.GetString5400(), Token = StringTable.GetString5329(), Description = StringTable.GetString5413(), Example = StringTable.GetString5414() },
                new PlaceholderInfo { Group = StringTable.GetString5400(), Token = StringTable.GetString5330(), Description = StringTable.GetString5415(), Example = StringTable.GetString5416() },
                new PlaceholderInfo { Group = StringTable.GetCachedString1557(), Token = StringTable.GetString5331(), Description = StringTable.GetString5417(), Example = StringTable.GetString5364() },
                new PlaceholderInfo { Group = StringTable.GetCachedString1557(), Token = StringTable.GetString5332(), Description = StringTable.GetString5418(), Example = StringTable.GetString5419() },
                new PlaceholderInfo { Group = StringTable.GetCachedString1557(), Token = StringTable.GetString5333(), Description = StringTable.GetString5420(), Example = StringTable.GetString5416() },
                new PlaceholderInfo { Group = StringTable.GetCachedString1557(), Token = StringTable.GetString5334(), Description = StringTable.GetString5421(), Example = StringTable.GetString5387() },
                new PlaceholderInfo { Group = StringTable.GetCachedString1557(), Token = StringTable.GetString5335(), Description = StringTable.GetString5422(), Example = StringTable.GetString5406() },
                new PlaceholderInfo { Group = StringTable.GetCachedString1557(), Token = StringTable.GetString5336(), Description = StringTable.GetString5423(), Example = StringTable.GetString5424() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5337(), Description = StringTable.GetString5425(), Example = StringTable.GetString5426() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5338(), Description = StringTable.GetString5427(), Example = StringTable.GetString5428() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5339(), Description = StringTable.GetString5178(), Example = StringTable.GetString5429() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5340(), Description = StringTable.GetString5430(), Example = StringTable.GetCachedString65() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5341(), Description = StringTable.GetString5431(), Example = StringTable.GetString5432() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5342(), Description = StringTable.GetString5433(), Example = StringTable.GetString5434() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5343(), Description = StringTable.GetString5435(), Example = StringTable.GetString3784() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5344(), Description = StringTable.GetString5436(), Example = StringTable.GetString5437() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5345(), Description = StringTable.GetString5438(), Example = StringTable.GetCachedString1556() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5346(), Description = StringTable.GetString5439(), Example = StringTable.GetString5440() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5347(), Description = StringTable.GetString5441(), Example = StringTable.GetCachedString560() },
                new PlaceholderInfo { Group = StringTable.GetCachedString65(), Token = StringTable.GetString5348(), Description = StringTable.GetString5442(), Example = StringTable.GetString5443() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5349(), Description = StringTable.GetString5444(), Example = StringTable.GetString5445() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5350(), Description = StringTable.GetString5181(), Example = StringTable.GetString5446() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5351(), Description = StringTable.GetString5182(), Example = StringTable.GetString5447() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5352(), Description = StringTable.GetString5183(), Example = StringTable.GetString5448() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5353(), Description = StringTable.GetString4787(), Example = StringTable.GetString5449() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5354(), Description = StringTable.GetString5450(), Example = StringTable.GetString5451() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5355(), Description = StringTable.GetString5452(), Example = StringTable.GetString5453() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5356(), Description = StringTable.GetString5454(), Example = StringTable.GetString5455() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5357(), Description = StringTable.GetString5456(), Example = StringTable.GetString5457() },
                new PlaceholderInfo { Group = StringTable.GetCachedString67(), Token = StringTable.GetString5358(), Description = StringTable.GetString5458(), Example = StringTable.GetString5459() },
            };

        /// <summary>
        /// Exposes the catalog itself, not a copy. Replacement does not read it; Apply relies on
        /// BuildDictionary alone.
        /// </summary>
        public static IReadOnlyList<PlaceholderInfo> All => src;
        /// <summary>
        /// Lists each group name once and is derived again on every enumeration. Because Distinct
        /// compares the resolved strings, two group lookups that return the same text merge into
        /// one group.
        /// </summary>
        public static IEnumerable<string> Groups => All.Select(p => p.Group).Distinct();

        /// <summary>
        /// alarmText, senderName, actionName and optionalText feed the first group of tokens
        /// directly. ctx supplies the trigger-specific tokens, and alarm supplies the alarm and
        /// location tokens. The input string is never modified, because strings are immutable; a
        /// new string comes back whenever something was replaced.
        /// </summary>
        public static string Apply(string text, string alarmText, string senderName, string actionName,
                           TriggerContext ctx, FullAlarmData? alarm = null,
                           string? optionalText = null)
        {
            // Null or empty text is returned as is, so a null input yields null rather than an
            // exception.
            if (string.IsNullOrEmpty(text)) return text;
            // Early exit: text without any '{' skips the alarm lookup and the dictionary build
            // entirely. As a result, a token lacking '{' would only be replaced in texts that
            // happen to contain one elsewhere.
            if (!text.Contains('{')) return text;   

            // An explicit alarm takes priority; the most recent open alarm is fetched only when
            // the caller passes none. If that lookup also yields null, every alarm and location
            // token gets the shared fallback string.
            alarm ??= AlarmRepository.GetMostRecentOpen();

            // The map is rebuilt per call, so date and time tokens carry the current clock, and
            // context values are read at this moment rather than when the action was configured.
            var dict = BuildDictionary(alarmText, senderName, actionName, ctx, alarm, optionalText);
            // Replacement runs in dictionary order, one pass per token. A token that is a prefix
            // of a longer one would break the longer one if replaced first, so tokens should not
            // overlap. A hidden token that is empty at run time is skipped, so the text stays as
            // written.
            foreach (var (token, value) in dict)
                if (token.Length > 0) text = text.Replace(token, value);
            // Brace text that matches no token stays in the result untouched.
            return text;
        }

        /// <summary>
        /// Maps every catalog token to its value. b is the sender name, c the action name, d the
        /// trigger context, e the alarm and f the optional text, as passed by Apply. Every access
        /// goes through null-conditional operators or explicit null checks, so a null d or e yields
        /// the shared fallback string instead of throwing. The initializer uses indexer assignment,
        /// so if two string-table lookups returned the same token, the later entry would silently
        /// overwrite the earlier one.
        /// </summary>
        private static Dictionary<string, string> BuildDictionary(string alarmText, string b, string c,
                                                TriggerContext? d, FullAlarmData? e, string? f = null)
        {
            // Builds the address in two steps: street and house number joined with one separator,
            // then that result and the town joined with another. Combine drops a blank part
            // together with its separator. For street "A", no house number and town "B", the
            // street part is "A" and the address is "A", the second separator, then "B".
            // Coordinates are formatted with the invariant culture, so the decimal separator is a
            // period whatever the system locale.
            var inv = CultureInfo.InvariantCulture; string drasse = Combine(StringTable.GetCachedString94(), e?.Strasse, e?.Hausnummer), adresse = Combine(StringTable.GetCachedString59(), drasse, e?.Ort);
            // ISSI and call duration count as present only when above zero; the duration is
            // rendered through TimeSpan, so 75 seconds becomes one minute fifteen in the
            // configured format. Context coordinate pairs need both Lat and Lng. The emergency
            // vehicle, time, group, device and position tokens are filled only while
            // EmergencySince has a value, but EmergencyInfo is not gated. Alarm times equal to
            // default(DateTime) and alarm coordinates equal to zero count as absent. The alarm
            // coordinate pair needs just one nonzero value and prints 0 for the other.
            return new Dictionary<string, string>
            {
                [StringTable.GetString5304()] = alarmText ?? StringTable.GetCachedString20(), [StringTable.GetString5305()] = f ?? StringTable.GetCachedString20(),
                [StringTable.GetString5306()] = b ?? StringTable.GetCachedString20(), [StringTable.GetString5307()] = c ?? StringTable.GetCachedString20(),
                [StringTable.GetString5308()] = DateTime.Now.ToString(StringTable.GetCachedString30()),
                [StringTable.GetString5309()] = DateTime.Now.ToString(StringTable.GetCachedString320()),
                [StringTable.GetString5283()] = d?.BirthdayName ?? StringTable.GetCachedString20(),
                [StringTable.GetString5285()] = (d?.Birthday)?.ToString(StringTable.GetCachedString30()) ?? StringTable.GetCachedString20(),
                [StringTable.GetString5284()] = (d?.Age)?.ToString() ?? StringTable.GetCachedString20(),
                [StringTable.GetString5310()] = d?.Status ?? StringTable.GetCachedString20(),
                [StringTable.GetString5311()] = d?.Vehicle ?? StringTable.GetCachedString20(),
                [StringTable.GetString5312()] = d?.VehicleStatus ?? StringTable.GetCachedString20(),
                [StringTable.GetString5313()] = d?.SdsText ?? StringTable.GetCachedString20(),
                [StringTable.GetString5314()] = (d != null && d.Issi > 0) ? d.Issi.ToString() : StringTable.GetCachedString20(),
                [StringTable.GetString5315()] = d?.SourceDevice ?? StringTable.GetCachedString20(),
                [StringTable.GetString5316()] = d?.PegelName ?? StringTable.GetCachedString20(),
                [StringTable.GetString5317()] = (d?.PegelValue)?.ToString(StringTable.GetCachedString2311()) ?? StringTable.GetCachedString20(),
                [StringTable.GetString5318()] = d?.UsbInput ?? StringTable.GetCachedString20(),
                [StringTable.GetString5319()] = d?.CallNumber ?? StringTable.GetCachedString20(),
                [StringTable.GetString5320()] = d?.CallName ?? StringTable.GetCachedString20(),
                [StringTable.GetString5321()] = d?.CallDirection ?? StringTable.GetCachedString20(),
                [StringTable.GetString5322()] = (d != null && d.CallSeconds > 0)
                                    ? TimeSpan.FromSeconds(d.CallSeconds).ToString(StringTable.GetCachedString1816()) : StringTable.GetCachedString20(),
                [StringTable.GetString5323()] = (d?.Lat)?.ToString(StringTable.GetCachedString1762(), inv) ?? StringTable.GetCachedString20(),
                [StringTable.GetString5324()] = (d?.Lng)?.ToString(StringTable.GetCachedString1762(), inv) ?? StringTable.GetCachedString20(),
                [StringTable.GetString5325()] = (d?.Lat != null && d?.Lng != null)
                                    ? $"{d.Lat.Value.ToString(StringTable.GetCachedString1762(), inv)}{StringTable.GetCachedString59()}{d.Lng.Value.ToString(StringTable.GetCachedString1762(), inv)}"
                                    : StringTable.GetCachedString20(),
                [StringTable.GetString5326()] = (d?.PositionTime)?.ToString(StringTable.GetCachedString92()) ?? StringTable.GetCachedString20(),
                [StringTable.GetString5327()] = d?.SpeedKmh != null ? $"{d.SpeedKmh}{StringTable.GetString2861()}"
                          : StringTable.GetCachedString20(),
                [StringTable.GetString5328()] = d?.Direction != null ? $"{d.Direction.Value.ToString(StringTable.GetCachedString14())}{StringTable.GetString2847()}"
                          : StringTable.GetCachedString20(),
                [StringTable.GetString5329()] = d?.PositionAccuracy != null ? $"{d.PositionAccuracy.Value.ToString(StringTable.GetCachedString14())}{StringTable.GetString2845()}" : StringTable.GetCachedString20(),
                [StringTable.GetString5330()] = d?.Group ?? StringTable.GetCachedString20(),
                [StringTable.GetString5331()] = d?.EmergencySince is { } ? d.Vehicle ?? StringTable.GetCachedString20() : StringTable.GetCachedString20(),
                [StringTable.GetString5332()] = (d?.EmergencySince is { } ? ((DateTime?)d.EmergencySince)?.ToString(StringTable.GetCachedString92()) : null) ?? StringTable.GetCachedString20(),
                [StringTable.GetString5333()] = d?.EmergencySince is { } ? d.Group ?? StringTable.GetCachedString20() : StringTable.GetCachedString20(),
                [StringTable.GetString5334()] = d?.EmergencySince is { } ? d.SourceDevice ?? StringTable.GetCachedString20() : StringTable.GetCachedString20(),
                [StringTable.GetString5335()] = (d?.EmergencySince is { } && d?.Lat != null && d?.Lng != null)? $"{d.Lat.Value.ToString(StringTable.GetCachedString1762(), inv)}{StringTable.GetCachedString59()}{d.Lng.Value.ToString(StringTable.GetCachedString1762(), inv)}": StringTable.GetCachedString20(),
                [StringTable.GetString5336()] = d?.EmergencyInfo ?? StringTable.GetCachedString20(),
                [StringTable.GetString5337()] = e?.Einsatznummer ?? StringTable.GetCachedString20(),
                [StringTable.GetString5338()] = e?.Stichwort ?? StringTable.GetCachedString20(),
                [StringTable.GetString5339()] = e?.Meldebild ?? StringTable.GetCachedString20(),
                [StringTable.GetString5340()] = e?.Severity?.Name ?? StringTable.GetCachedString20(),
                [StringTable.GetString5341()] = e != null && e.DateTimeAlarm != default(DateTime) ? e.DateTimeAlarm.ToString(StringTable.GetCachedString92()) : StringTable.GetCachedString20(),
                [StringTable.GetString5342()] = e != null && e.ReceivedTime != default(DateTime) ? e.ReceivedTime.ToString(StringTable.GetCachedString92()) : StringTable.GetCachedString20(),
                [StringTable.GetString5343()] = e?.Source.ToString() ?? StringTable.GetCachedString20(),
                [StringTable.GetString5344()] = e?.Sender ?? StringTable.GetCachedString20(), [StringTable.GetString5345()] = e?.SenderISSI?.ToString() ?? StringTable.GetCachedString20(),
                [StringTable.GetString5346()] = e?.Bemerkung ?? StringTable.GetCachedString20(),
                [StringTable.GetString5347()] = e is { SoSi: true } ? StringTable.GetCachedString560() : StringTable.GetCachedString20(),
                [StringTable.GetString5348()] = e?.Resource != null ? string.Join(StringTable.GetCachedString59(), e.Resource) : StringTable.GetCachedString20(),
                [StringTable.GetString5349()] = e?.Ort ?? StringTable.GetCachedString20(), [StringTable.GetString5350()] = e?.Ortsteil ?? StringTable.GetCachedString20(),
                [StringTable.GetString5351()] = e?.Strasse ?? StringTable.GetCachedString20(), [StringTable.GetString5352()] = e?.Hausnummer ?? StringTable.GetCachedString20(),
                [StringTable.GetString5353()] = e?.Objekt ?? StringTable.GetCachedString20(), [StringTable.GetString5354()] = e?.Ortshinweiss ?? StringTable.GetCachedString20(),
                [StringTable.GetString5355()] = adresse,
                [StringTable.GetString5356()] = e != null && e.Latitude.GetValueOrDefault() != 0 ? e.Latitude.GetValueOrDefault().ToString(StringTable.GetCachedString1762(), inv) : StringTable.GetCachedString20(),
                [StringTable.GetString5357()] = e != null && e.Longitude.GetValueOrDefault() != 0 ? e.Longitude.GetValueOrDefault().ToString(StringTable.GetCachedString1762(), inv) : StringTable.GetCachedString20(),
                [StringTable.GetString5358()] = e != null && (e.Latitude.GetValueOrDefault() != 0 || e.Longitude.GetValueOrDefault() != 0) ? $"{e.Latitude.GetValueOrDefault().ToString(StringTable.GetCachedString1762(), inv)}{StringTable.TextAt959()}{e.Longitude.GetValueOrDefault().ToString(StringTable.GetCachedString1762(), inv)}" : StringTable.GetCachedString20(),

            };
        }

        /// <summary>
        /// Joins two parts with separator b, trimming each part, and drops a blank part together
        /// with the separator. Examples: (" A ", " B ") gives "A" + b + "B"; (" ", "B ") gives "B";
        /// ("A", null) gives "A".
        /// </summary>
        private static string Combine(string b, string first, string second)
        {
            // A blank first part returns the trimmed second part, or the trimmed fallback string
            // when the second part is null. A second part of only whitespace is trimmed down as
            // well.
            if (string.IsNullOrWhiteSpace(first)) return (second ?? StringTable.GetCachedString20()).Trim();
            // Here first is known to have content, so only it remains.
            if (string.IsNullOrWhiteSpace(second)) return first.Trim();
            // Both parts have content; only their ends are trimmed, and inner whitespace is kept.
            return first.Trim() + b + second.Trim();
        }
    }
}
