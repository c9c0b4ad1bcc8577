using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace AlarmJobs
{
    /// <summary>
    /// Only one drain worker runs at a time; _flushWorkerActive is 1 while it does.
    /// </summary>
    internal static class WriteBatcher
    {
        // Queue shared across all tags. The drain worker waits 300 ms (debounce)
        // so further items can join the batch before it writes.
        private static readonly System.Collections.Concurrent.ConcurrentQueue<(string tagId, DateTime ts, double value, double? delta)> _pending
            = new System.Collections.Concurrent.ConcurrentQueue<(string, DateTime, double, double?)>();

        private static readonly TimeSpan FlushEvery = TimeSpan.FromMilliseconds(300);
        private static int _flushWorkerActive;

        public static void Enqueue(string tagId, DateTime ts, double value, double? delta)
        {
            _pending.Enqueue((tagId, ts, value, delta));
            // Kick the worker if it's not already running.
            if (Interlocked.CompareExchange(ref _flushWorkerActive, 1, 0) == 0)
                _ = Task.Run(FlushLoopAsync);
        }

        // Drain loop: while there is data, gather up to a flush interval's
        // worth of items, group by file, and write. Started when work arrives.
        private static async Task FlushLoopAsync()
        {
            try
            {
                // Every dequeued sample for one tag lands in the same list, because the key is the
                // sanitized file path.
                var perFile = new Dictionary<string, List<(DateTime ts, double val, double? delta)>>();
                while (true)
                {
                    while (_pending.TryDequeue(out var q))
                    {
                        var file = Path.Combine(GetHistoryDir(), SanitizeForFileName(q.tagId) + ".csv");
                        if (!perFile.TryGetValue(file, out var list)) perFile[file] = list = new List<(DateTime, double, double?)>();
                        list.Add((q.ts, q.value, q.delta));
                    }

                    // Wait one debounce interval so additional items can join the batch.
                    await Task.Delay(FlushEvery).ConfigureAwait(false);

                    // Re-drain anything that arrived during the wait, before we leave.
                    if (!_pending.IsEmpty) continue;

                    await WritePerFileAsync(perFile).ConfigureAwait(false);
                    // The flag is cleared only after the write, so during the write new items wait
                    // in the queue instead of starting a second writer on the same files.
                    Interlocked.Exchange(ref _flushWorkerActive, 0);
                    // Double-check: if new items arrived, restart.
                    if (!_pending.IsEmpty && Interlocked.CompareExchange(ref _flushWorkerActive, 1, 0) == 0)
                        _ = Task.Run(FlushLoopAsync);
                    // perFile is local to this run, so each restarted worker begins with an empty
                    // batch.
                    break;
                }
            }
            catch { Interlocked.Exchange(ref _flushWorkerActive, 0); }
        }

        private static async Task WritePerFileAsync(Dictionary<string, List<(DateTime ts, double val, double? delta)>> perFile)
        {
            foreach (var kv in perFile)
            {
                var file = kv.Key;
                Directory.CreateDirectory(Path.GetDirectoryName(file) ?? StringTable.GetCachedString20());
                // A header line is written so the Skip(1) below always skips it rather than a data
                // row.
                if (!File.Exists(file)) File.WriteAllLines(file, new[] { "Datum;Varde" });

                // 32-day merge cutoff (extra day margin so log stays continuous
                // over a 31-day display window). Pruning the past + dedupe by
                // timestamp happens per file, then we swap atomically.
                var cutoff = DateTime.Now.AddDays(-32);
                var existing = new List<(DateTime ts, double val)>();

                try
                {
                    // Any exception while reading the existing file skips this file, so the stored
                    // history is not rewritten from a partial read.
                    foreach (var line in File.ReadLines(file).Skip(1))
                    {
                        var p = line.Split(';');
                        if (p.Length < 2) continue;
                        if (!DateTime.TryParse(p[0], out var ts)) continue;
                        // Values written here use the invariant culture, but older lines may use
                        // the current culture. Invariant is tried first, so "1.5" parses the same
                        // under any culture.
                        if (!double.TryParse(p[1],
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out var v) &&
                            !double.TryParse(p[1],
                                NumberStyles.Any,
                                CultureInfo.CurrentCulture,
                                out v))
                            continue;
                        // Rows older than the cutoff are dropped here and never written back. This
                        // prune happens only when a tag receives new data.
                        if (ts >= cutoff) existing.Add((ts, v));
                    }
                }
                catch { continue; }

                // New samples are appended after the file's rows, so GroupBy/Last lets a queued
                // value replace a stored one with the same timestamp.
                foreach (var q in kv.Value)
                    if (q.ts >= cutoff) existing.Add((q.ts, q.val));

                // De-dupe by timestamp — keeps the latest sample for each timestamp.
                var bucketed = existing
                    .GroupBy(x => x.ts)
                    .Select(g => g.Last())
                    .OrderBy(x => x.ts)
                    .ToList();

                var lines = new List<string> { "Datum;Varde" };
                lines.AddRange(bucketed.Select(x =>
                    x.ts.ToString(StringTable.wR(), CultureInfo.InvariantCulture) + ";" + x.val.ToString(CultureInfo.InvariantCulture)));

                // The full content goes to a side file first, and the real file is replaced only
                // after that write completes.
                var tmp = file + ".tmp";
                File.WriteAllLines(tmp, lines);
                if (File.Exists(file)) File.Replace(tmp, file, null);
                else File.Move(tmp, file);
            }
        }

        private static string GetHistoryDir() => ReadingIndex.TagHistoryDir();

        /// <summary>
        /// Each invalid file-name character becomes '_', so two tag ids differing only in such
        /// characters share one file.
        /// </summary>
        private static string SanitizeForFileName(string s)
        {
            var bad = Path.GetInvalidFileNameChars();
            return new string(s.Select(c => bad.Contains(c) ? '_' : c).ToArray());
        }
    }
}
