/*
 * Copies alarm data from a source alarm into a target alarm in place, either overwriting it or,
 * with onlyEmpty, only filling its gaps. Scalar fields go through two local helpers that decide
 * field by field, and the coordinates move as a pair. The lists are united through AddMissing,
 * each with its own equality rule, so merging the same data twice adds nothing new.
 */
namespace Alarmmonitor.Class.Alarm
{
    /// <summary>Fuehrt die Daten zweier Alarme desselben Einsatzes zusammen.</summary>
    public static class AlarmMerger
    {
        /// <summary>
        /// Uebernimmt die Felder von <paramref name="source"/> in <paramref name="target"/>: jedes
        /// nicht leere Feld ersetzt das Ziel, mit <paramref name="onlyEmpty"/> nur dort, wo das Ziel
        /// leer ist. Listen werden vereinigt; die Kennung des Ziels bleibt.
        /// </summary>
        public static void Merge(FullAlarmData target, FullAlarmData source, bool onlyEmpty = false)
        {
            // A null on either side, or merging an alarm into itself, leaves the target untouched.
            if (target == null || source == null || ReferenceEquals(target, source)) return;

            // Example: target Ort "A" and source Ort "B" give "B", or "A" with onlyEmpty. A blank
            // source such as "  " always keeps the target value.
            string Text(string t, string s) => string.IsNullOrWhiteSpace(s) || (onlyEmpty && !string.IsNullOrWhiteSpace(t)) ? t : s;
            T? Value<T>(T? t, T? s) where T : class => s == null || (onlyEmpty && t != null) ? t : s;

            target.Einsatznummer = Text(target.Einsatznummer, source.Einsatznummer);
            target.Stichwort = Text(target.Stichwort, source.Stichwort);
            target.Meldebild = Text(target.Meldebild, source.Meldebild);
            target.Ort = Text(target.Ort, source.Ort);
            target.Ortsteil = Text(target.Ortsteil, source.Ortsteil);
            target.Strasse = Text(target.Strasse, source.Strasse);
            target.Hausnummer = Text(target.Hausnummer, source.Hausnummer);
            target.Objekt = Text(target.Objekt, source.Objekt);
            target.Ortshinweiss = Text(target.Ortshinweiss, source.Ortshinweiss);
            target.Bemerkung = Text(target.Bemerkung, source.Bemerkung);
            target.Sender = Text(target.Sender, source.Sender);
            target.Severity = Value(target.Severity, source.Severity);
            target.Punkt = Value(target.Punkt, source.Punkt);
            // Only a positive source ISSI counts, and with onlyEmpty a target of null or 0 counts
            // as empty. SoSi below is OR-ed, so it can only switch on, even with onlyEmpty.
            if (source.SenderISSI is > 0 && (!onlyEmpty || target.SenderISSI is null or 0)) target.SenderISSI = source.SenderISSI;
            if (source.Latitude is not null && source.Longitude is not null && (!onlyEmpty || target.Latitude is null || target.Longitude is null))
            {
                target.Latitude = source.Latitude;
                target.Longitude = source.Longitude;
            }
            target.SoSi |= source.SoSi;

            AddMissing(target.Resource, source.Resource.Where(r => !string.IsNullOrWhiteSpace(r)), (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase));
            AddMissing(target.SubAdressList, source.SubAdressList, (a, b) => a.Gssi == b.Gssi && string.Equals(a.Sub, b.Sub, StringComparison.OrdinalIgnoreCase));
            AddMissing(target.TetraCallOutIds, source.TetraCallOutIds, string.Equals);
            AddMissing(target.DeAlarmIds, source.DeAlarmIds, string.Equals);
            AddMissing(target.Responses, source.Responses, (a, b) => a.Issi == b.Issi && a.Timestamp == b.Timestamp && a.Status == b.Status);
            // An ISSI already in the target keeps its target subscriber, whatever onlyEmpty says.
            foreach (var v in source.Vehicle) target.Vehicle.TryAdd(v.Key, v.Value);
        }

        private static void AddMissing<T>(List<T> target, IEnumerable<T> source, Func<T, T, bool> same)
        {
            // The target grows inside the loop, so an item repeated in the source is added only
            // once.
            foreach (T item in source.ToList())
                if (!target.Any(t => same(t, item))) target.Add(item);
        }
    }
}
