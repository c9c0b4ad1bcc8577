/*
 * Queues pager requests from any thread and runs them one at a time on a single background worker,
 * which talks to the modem through ComToP8GR while holding ModemGate.Gate. SendAsync registers a
 * completion source under the request Id and writes to the bounded channel. WorkerLoop reads each
 * request and sends either a plain command or a message. It then resolves the matching completion
 * source with a PagerResult. Start must run once before anything queued is processed; until then
 * requests only wait in the channel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Alarmmonitor.Class;
using Alarmmonitor.Class.SerialCom;
using Localization;

namespace AlarmJobs
{
    internal static class PagerDispatcher
    {
        /// <summary>
        /// Set to 1 by the first Start; the exchange makes later or concurrent calls return without
        /// starting a second worker.
        /// </summary>
        static int _started;

        public static void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            BackgroundWork.Run(StringTable.aMu(), WorkerLoop, StringTable.GetCachedString75(), StringTable.aBH(), StringTable.aMV());
        }

        /// <summary>
        /// Up to 256 jobs are held. When the channel is full, a new job is rejected and its
        /// caller gets a failed result.
        /// </summary>
        static readonly Channel<PagerRequest> _ch = Channel.CreateBounded<PagerRequest>(
            new BoundedChannelOptions(256) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });

        /// <summary>
        /// Pending callers keyed by request Id; whichever side removes an entry first (the worker
        /// on completion, or cancellation) decides how that caller's task ends.
        /// </summary>
        static readonly ConcurrentDictionary<string, TaskCompletionSource<PagerResult>> _res = new();

        public static Task<PagerResult> SendAsync(PagerRequest r, CancellationToken ct)
        {
            // Continuations run asynchronously so a caller's await does not resume inline on the
            // worker loop when TrySetResult is called.
            var tcs = new TaskCompletionSource<PagerResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the write so the worker can never finish a request whose
            // completion source is not yet present.
            _res[r.Id] = tcs;
            if (!_ch.Writer.TryWrite(r))
            {
                _res.TryRemove(r.Id, out _);
                return Task.FromResult(new PagerResult(r.Id, false, new[] { StringTable.aMv() }));
            }
            // Cancellation only detaches the caller: the request stays queued or running, and its
            // eventual result is dropped because the entry is already gone.
            ct.Register(() => { if (_res.TryRemove(r.Id, out var vv)) vv.TrySetCanceled(); });
            return tcs.Task;
        }

        /// <summary>
        /// A response counts as failed if any line starts with the abq text or contains either of
        /// the other two texts, ignoring case.
        /// </summary>
        static bool HasFault(IEnumerable<string> lines) =>
            lines.Any(l => l.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase)
                           || l.Contains(StringTable.BiX(), StringComparison.OrdinalIgnoreCase)
                           || l.Contains(StringTable.abp(), StringComparison.OrdinalIgnoreCase));

        static async Task WorkerLoop()
        {
            while (true)
            {
                // Waits indefinitely for the next request; the loop never exits.
                PagerRequest r = await _ch.Reader.ReadAsync();
                CancellationTokenSource? cts = null;
                PagerResult res;
                try
                {
                    // This token only bounds the wait for ModemGate.Gate (default 30 seconds); the
                    // modem calls below use their own timeouts.
                    cts = new CancellationTokenSource(r.TimeoutMs > 0 ? TimeSpan.FromMilliseconds(r.TimeoutMs) : TimeSpan.FromSeconds(30));
                    if (r.Kind == StringTable.BHd())
                    {
                        await ModemGate.Gate.WaitAsync(cts.Token);
                        try
                        {
                            // The response is collected until a line equals Fs or starts with the
                            // abq text, within TimeoutMs or 5000 ms.
                            var resp = await ComToP8GR.SendCmdAsync(
                                r.Payload ?? StringTable.GetCachedString20(),
                                static l => l == StringTable.Fs() || l.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase),
                                TimeSpan.FromMilliseconds(r.TimeoutMs > 0 ? r.TimeoutMs : 5000), null);
                            // The gate is held during this pause, so no other modem work starts
                            // until 250 ms after the response.
                            await Task.Delay(250);
                            res = new PagerResult(r.Id, !HasFault(resp), resp.ToArray());
                        }
                        finally { ModemGate.Gate.Release(); }
                    }
                    else if (r.Kind == StringTable.BHg())
                    {
                        string messageHex = r.Payload ?? StringTable.GetCachedString20();
                        await ModemGate.Gate.WaitAsync(cts.Token);
                        try
                        {
                            // For example, a non-PDU payload of 4 characters with ForceLen null
                            // takes this path, as does ForceLen 16; a 6-character payload with
                            // ForceLen null goes to the else branch.
                            if (!r.IsPdu && (r.ForceLen == 16 || (r.ForceLen == null && messageHex.Length == 4)))
                            {
                                await ComToP8GR.SendCmdAsync(StringTable.BbX(), static line => line == StringTable.Fs() || line.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase),
                                    TimeSpan.FromSeconds(5), null);
                                Exception? cgmsErr = null;
                                try
                                {
                                    await Task.Delay(100);
                                    List<string> buf2 = await ComToP8GR.SendCmgsAsync(
                                        r.Dest ?? StringTable.GetCachedString20(), messageHex, false,
                                        TimeSpan.FromMilliseconds(r.TimeoutMs > 0 ? r.TimeoutMs : 20000),
                                        16);
                                    res = new PagerResult(r.Id, !HasFault(buf2), buf2.ToArray());
                                }
                                catch (Exception ex2) { cgmsErr = ex2; res = null!; }
                                // Bbx is sent whether the send succeeded or threw, leaving the
                                // modem in the setting the else branch applies before its own
                                // send; only then is the captured error rethrown.
                                await ComToP8GR.SendCmdAsync(StringTable.Bbx(), static line => line == StringTable.Fs() || line.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase),
                                    TimeSpan.FromSeconds(5), null);
                                if (cgmsErr != null) throw cgmsErr;
                            }
                            else
                            {
                                await ComToP8GR.SendCmdAsync(StringTable.Bbx(), static line => line == StringTable.Fs() || line.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase),
                                    TimeSpan.FromSeconds(5), null);
                                await Task.Delay(100);
                                List<string> buf = await ComToP8GR.SendCmgsAsync(
                                    r.Dest ?? StringTable.GetCachedString20(), messageHex, r.IsPdu,
                                    TimeSpan.FromMilliseconds(r.TimeoutMs > 0 ? r.TimeoutMs : 30000),
                                    r.ForceLen);
                                res = new PagerResult(r.Id, !HasFault(buf), buf.ToArray());
                            }
                        }
                        finally { ModemGate.Gate.Release(); }
                        // Pauses after releasing the gate, delaying the next queued request by 250
                        // ms.
                        await Task.Delay(250);
                    }
                    else
                    {
                        // Any other Kind is answered with a failed result without touching the
                        // modem.
                        res = new PagerResult(r.Id, false, new[] { StringTable.BKA() });
                    }
                }
                catch (OperationCanceledException)
                {
                    // Reached when the gate wait exceeds the request timeout, or when a modem call
                    // throws a cancellation.
                    res = new PagerResult(r.Id, false, new[] { StringTable.BKa() });
                }
                catch (Exception ex)
                {
                    // The exception text is appended to the BKB prefix as the single response
                    // line.
                    res = new PagerResult(r.Id, false, new[] { StringTable.BKB() + ex.Message });
                }
                finally { cts?.Dispose(); }

                // If the caller already cancelled, no entry is found and the result is discarded.
                if (_res.TryRemove(r.Id, out var tcs)) tcs.TrySetResult(res);
            }
        }
    }
}
