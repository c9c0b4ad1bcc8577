using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Alarmmonitor.Class;

namespace AlarmJobs
{
    /// <summary>
    /// Repräsentiert einen einzelnen Messwert mit Zeitpunkt, Anzeigetext und korrigiertem Wert.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class Sample
    {
        /// <summary>Messzeitpunkt.</summary>
        public DateTime Time;
        /// <summary>Menschenlesbarer Messwert-String.</summary>
        public string ValueText = null;
        /// <summary>Messwert als Double.</summary>
        public double Value;
        /// <summary>Menschenlesbarer korrigierter Wert.</summary>
        public string CorrectedText = null;
        /// <summary>Korrigierter Wert aus der Kalibriertabelle.</summary>
        public double Corrected;

        // Das Lock serialisiert alle Listenoperationen, da Lese- und Schreibzugriffe aus verschiedenen Threads kommen.
        /// <summary>Messdatenliste.</summary>
        public List<Sample> Samples = new List<Sample>();
        public List<Sample> Messwerte => Samples;
        private readonly object samplesLock = new object();

        /// <summary>Thread-sicherer Snapshot der Messdatenliste zurückgeben.</summary>
        public List<Sample> GetSamples()
        {
            lock (samplesLock)
            {
                // Returns a copy, so callers can enumerate without holding the lock while
                // AddSample or a reload changes the list.
                return Samples.ToList();
            }
        }

        // Zeitfenster für Trend-Berechnung
        private const double TrendWindowHours = 6.0;
        private const double FallbackWindowHours = 24.0;

        /// <summary>
        /// Neuen Messwert zur Liste hinzufügen mit Sortierung und Duplikat-Prüfung.
        /// </summary>
        public void AddSample(DateTime time, double value, double? corrected)
        {
            lock (samplesLock)
            {
                // Dublettcheck innerhalb von 2s-Fenster (binäre Suche)
                int low = 0, high = Samples.Count;
                // Binary search for the first index whose Time is not earlier than the new time;
                // the new sample is inserted there, so the list stays sorted by Time.
                while (low < high) { int mid = (low + high) / 2; if (Samples[mid].Time < time) low = mid + 1; else high = mid; }
                // Scan backwards from the insertion point while neighbours are at most 2 seconds
                // older; a value within 0.5 of one of them counts as a duplicate and the sample is
                // dropped.
                for (int i = low - 1; i >= 0; i--)
                {
                    if ((time - Samples[i].Time).TotalSeconds > 2) break;
                    if (Math.Abs(Samples[i].Value - value) <= 0.5) return;
                }
                // Same check forwards for samples at most 2 seconds newer, which is possible when
                // readings arrive out of order.
                for (int i = low; i < Samples.Count; i++)
                {
                    if ((Samples[i].Time - time).TotalSeconds > 2) break;
                    if (Math.Abs(Samples[i].Value - value) <= 0.5) return;
                }

                // A missing correction is stored as Corrected 0 with CorrectedText null, so
                // readers must check CorrectedText rather than Corrected.
                Sample sample = new Sample { Time = time, Value = value, ValueText = value + Localization.StringTable.aTo(), Corrected = corrected ?? 0, CorrectedText = corrected.HasValue ? corrected.Value + Localization.StringTable.aTP() : null };
                // sortierte Einfügung via binäre Suche
                Samples.Insert(low, sample);
                // Ältere als 32 Tage aus Liste entfernen (alle in einer Operation)
                var cutoff = DateTime.Now.AddDays(-32);
                // Because the list is sorted, all entries older than the cutoff sit at the front;
                // counting them and removing once avoids repeated shifting. The cutoff uses local
                // DateTime.Now, so UTC-kind times compare by ticks only.
                int rem = 0; while (rem < Samples.Count && Samples[rem].Time < cutoff) rem++;
                if (rem > 0) Samples.RemoveRange(0, rem);
            }
        }

        /// <summary>
        /// Daten aus CSV laden und korrigierte Werte über die Kalibriertabelle setzen.
        /// Der Austausch der Liste erfolgt unter dem Lock.
        /// </summary>
        public Task LoadFromFileAsync(string filePath, Calibration calibration)
        {
            return Task.Run(() => {
                try
                {
                    using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        List<Sample> loaded = new List<Sample>();
                        // The first line is treated as a header and skipped.
                        reader.ReadLine();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] parts = line.Split(';');
                            if (parts.Length < 2) continue;

                            string timeText = parts[0].Trim();
                            DateTime time;
                            // Zuerst standardisiertes Format
                            if (!DateTime.TryParseExact(timeText, Localization.StringTable.wR(), System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.RoundtripKind, out time))
                            {
                                // Fallback: Parse als lokale Zeit (für alte Daten ohne Timezone-Info)
                                if (!(DateTime.TryParse(parts[0], System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var tempDate)))
                                    continue;
                                time = tempDate;
                            }

                            double value;
                            // Invariant culture is tried first so "12.5" parses; the current
                            // culture is the fallback for files written with a local decimal
                            // separator.
                            if (!(double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)))
                                continue;

                            loaded.Add(new Sample
                            {
                                Time = time,
                                ValueText = value + Localization.StringTable.aTo(),
                                Value = value,
                                Corrected = calibration.Lookup(value),
                                CorrectedText = calibration.Lookup(value) + Localization.StringTable.aTP()
                            });
                        }

                        // Bei höchstens 1 geparsten Zeile + mehr bestehenden Daten: Merge statt Clear,
                        // um Datenverlust durch Schreibfehler zu verhindern.
                        lock (samplesLock)
                        {
                            // A file that yielded zero or one rows while more data is held is
                            // treated as damaged: rows are merged by exact timestamp instead of
                            // replacing the list. This merge path skips the 2-second
                            // near-duplicate check and the 32-day pruning.
                            if (loaded.Count <= 1 && Samples.Count > loaded.Count)
                            {
                                // Merge: Neue Datensätze zu vorhandenen hinzufügen (Duplikat-Prüfung)
                                var existing = new HashSet<DateTime>(Samples.Select(x => x.Time));
                                foreach (var entry in loaded)
                                    if (existing.Add(entry.Time)) Samples.Add(entry);
                                // Merged rows are appended at the end, so the list is re-sorted to
                                // keep the order that AddSample's binary search relies on.
                                Samples.Sort((first, second) => first.Time.CompareTo(second.Time));
                            }
                            else
                            {
                                // The normal path replaces the list with the file contents as
                                // read; they are not sorted or pruned here.
                                Samples.Clear();
                                Samples.AddRange(loaded);
                            }
                        }
                    }
                }
                catch (Exception ex) { Log.AddLine(ex.ToString(), Log.Mode.most, Localization.StringTable.GetCachedString15(), null, null, default, null, Localization.StringTable.BoM(), Localization.StringTable.GetCachedString17()); }
            });
        }

        /// <summary>
        /// Trend über eine lineare Regression der Messwerte berechnen.
        /// </summary>
        public static string BuildTrendText(List<Sample> list)
        {
            if (list == null || list.Count < 2) return Localization.StringTable.EV();

            // Chronologisch sortieren + Zeitfenster 6h → 24h → letzte 2
            var sortiert = list.OrderBy(s => s.Time).ToList();
            var window = FilterWindow(sortiert, TrendWindowHours);
            if (window.Count < 2) window = FilterWindow(sortiert, FallbackWindowHours);
            // Fallback to the two newest samples when even 24 hours hold fewer than two;
            // list.Count >= 2 was checked above, so Skip never goes negative.
            if (window.Count < 2) window = sortiert.Skip(sortiert.Count - 2).ToList();

            return ComputeTrendText(window.Select(s => s.Value).ToList(), window.Select(s => s.Time).ToList());
        }

        /// <summary>Zeitfenster-Filter: Alle Messwerte innerhalb der letzten Stunden vor dem jüngsten Messwert.</summary>
        private static List<Sample> FilterWindow(List<Sample> samples, double spanHours)
        {
            // The window is anchored at the newest sample, not the current time, so old data still
            // yields a trend. Requires a non-empty, time-sorted list.
            DateTime till = samples[samples.Count - 1].Time;
            DateTime von = till.AddHours(-spanHours);
            return samples.Where(s => s.Time >= von).ToList();
        }

        /// <summary>Trend als Steigung pro Stunde auf Basis der Zeitstempel.
        /// Ohne passende Zeitstempel wird die Steigung pro Datenpunkt berechnet.</summary>
        public static string ComputeTrendText(List<double> values, List<DateTime> times = null)
        {
            if (values == null || values.Count < 2) return Localization.StringTable.aTp();

            // Wenn Zeitstempel verfügbar sind, die Steigung pro Stunde berechnen.
            // Sonst Fallback: Steigung pro Datenpunkt.
            double[] u;
            if (times != null && times.Count == values.Count)
            {
                // u_i = Stunden seit dem ersten Messwert
                double t0 = times[0].ToOADate();
                // OA dates count days, so multiplying by 24 gives hours; e.g. samples at 0:00 and
                // 1:30 give u = 0 and 1.5.
                u = times.Select(time => (time.ToOADate() - t0) * 24.0).ToArray();
            }
            else
            {
                u = Enumerable.Range(0, values.Count).Select(i => (double)i).ToArray();
            }

            int n = values.Count;
            // Least-squares sums: slope = (n·Σuv − Σu·Σv) / (n·Σu² − (Σu)²). Values 10 and 13 at u
            // = 0 and 1.5 give (2·19.5 − 1.5·23)/(2·2.25 − 2.25) = 2 per hour.
            double S0 = u.Sum(), S1 = values.Sum(),
                S2 = u.Zip(values, (t, v) => t * v).Sum(),
                S3 = u.Sum(t => t * t),
                den = n * S3 - S0 * S0;

            // den is zero when all u are equal, for example identical timestamps, so no slope can
            // be computed.
            if (Math.Abs(den) < double.Epsilon)
                return Localization.StringTable.aTQ();

            double slope = ((n * S2 - S0 * S1) / den);
            if (double.IsNaN(slope) || double.IsInfinity(slope)) return Localization.StringTable.EV();
            // Slopes within ±0.05 per hour (or per point without timestamps) are reported as
            // steady.
            return slope > 0.05 ? $"{Localization.StringTable.aTq()}{slope.ToString(Localization.StringTable.aTR())}{Localization.StringTable.aTr()}" :
                   slope < -0.05 ? $"{Localization.StringTable.aTS()}{slope.ToString(Localization.StringTable.aTR())}{Localization.StringTable.aTr()}" :
                   $"{Localization.StringTable.aTs()}{slope.ToString(Localization.StringTable.aTR())}{Localization.StringTable.aTr()}";
        }

        /// <summary>Textübersicht aller Messstellen mit letztem Wert und Trend.</summary>
        public static string BuildReport()
        {
            var sb = new System.Text.StringBuilder();
            foreach (PegelRecord warn in PegelRecord.GetAll())
            {
                var list = warn.History.GetSamples();
                if (list.Count == 0) continue;
                var trend = BuildTrendText(list);
                var last = list[list.Count - 1];
                sb.AppendLine(warn.Name);
                // Relies on the samples being sorted so the last entry is the newest reading.
                sb.AppendLine($"{last.Value}{Localization.StringTable.aTT()}{last.Time.ToShortTimeString()}{Localization.StringTable.apq()}");
                if (warn.Correction.Entries.Count > 0) sb.AppendLine(last.CorrectedText);
                sb.AppendLine(trend);
                sb.AppendLine();
                // Gauges without a calibration table get an extra blank line in place of the
                // corrected-value line.
                if (warn.Correction.Entries.Count == 0) sb.AppendLine();
            }
            // TrimEnd removes the trailing blank lines after the last gauge.
            return sb.ToString().TrimEnd();
        }
        public static Task<string> LoadLabelAsync(string path)
        {
            return Task.FromResult(PdfReportWriter.GenerateReport(path) ?? Localization.StringTable.GetCachedString20());
        }
    }
}
