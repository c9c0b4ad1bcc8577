/*
 * Nested helpers for ClientRegistry: small predicate objects that match a ComToMotorola by id,
 * ignoring case, or compare roster entries by machine id; a per-pager session that formats status,
 * raw and block broadcasts through FormMonitor.TryBroadcast; a per-recipient object that runs a
 * keep-alive loop and a one-time resync; and an inclusive alarm-time filter. The id and threshold
 * fields are public and are set after the empty constructor runs. IncomingMessage reads and writes
 * ClientRegistry's shared Server, lastRefreshed and messageCounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Localization;

using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form;

namespace AlarmJobs
{
    internal partial class ClientRegistry
    {
        private sealed partial class ComIdMatcher
        {
            /// <summary>
            /// Ordinal comparison ignoring case, so ids that differ only in letter case match; a
            /// null com.Id throws here.
            /// </summary>
            internal bool Matches(ComToMotorola com) => com.Id.Equals(Label, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class EndCallRequest
        {
            public string ExpectedId;
            public EndCallRequest() { }
            internal bool Matches(ComToMotorola com) => com.Id.Equals(ExpectedId, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class PttHeldRequest
        {
            public string RadioId;
            public PttHeldRequest() { }
            internal bool Matches(ComToMotorola com) => com.Id.Equals(RadioId, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class HangUpRequest
        {
            public string SerialId;
            public HangUpRequest() { }
            internal bool Matches(ComToMotorola com) => com.Id.Equals(SerialId, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class MachineIdMatcher
        {
            public string TargetMachineId;
            public MachineIdMatcher() { }
            /// <summary>
            /// The static string.Equals treats two null ids as equal, so a null entry id is "other"
            /// only when TargetMachineId is not null.
            /// </summary>
            internal bool IsOtherMachine(ClientRoster.Entry entry) => !string.Equals(entry.MachineId, TargetMachineId, StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Defers to ClientRegistry.IsAuthorized, so this is not simply the negation of
            /// IsOtherMachine.
            /// </summary>
            internal bool IsSameMachine(ClientRoster.Entry entry) => ClientRegistry.IsAuthorized(TargetMachineId, entry.MachineId);
        }

        private sealed class ComSession
        {
            public string PagerId;
            public ComToMotorola SwitchedPager;
            public ComSession() { }

            internal void BroadcastStatus(ComToMotorola com, string status, string detail)
            {
                FormMonitor.TryBroadcast($"{StringTable.Bgy()}{PagerId}{StringTable.GetCachedString159()}{status}{StringTable.GetCachedString159()}{detail}");
            }

            /// <summary>
            /// The flag picks one of two cached strings as the last field.
            /// </summary>
            internal void BroadcastState(ComToMotorola com, bool active) => FormMonitor.TryBroadcast(StringTable.ahH() + PagerId + StringTable.GetCachedString159() + (active ? StringTable.GetCachedString310() : StringTable.GetCachedString14()));

            internal void BroadcastRaw(string line)
            {
                // Control characters are stripped before the filter runs, so the filter judges
                // exactly the text that is sent.
                string cleaned = ClientRegistry.StripControlChars(line);
                if (RadioBroadcastFilter.ShouldSendRaw(PagerId, cleaned))
                    FormMonitor.TryBroadcast(StringTable.aIy() + PagerId + StringTable.GetCachedString159() + cleaned);
            }

            internal void BroadcastBlock(string header, List<string> lines)
            {
                // Returns on a blank header, null lines or an empty list; a null list
                // short-circuits before Count is read.
                if (!(!string.IsNullOrWhiteSpace(header) && lines != null) || lines.Count == 0) return;
                string block = string.Join(StringTable.GetCachedString95(), lines.Select(ClientRegistry.StripControlChars));
                if (!RadioBroadcastFilter.ShouldSendBlock(PagerId, header, block)) return;
                // Base64 of the UTF-8 bytes keeps the joined lines, separators included, inside
                // one field of the single-line message.
                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(block));
                FormMonitor.TryBroadcast($"{StringTable.aiA()}{PagerId}{StringTable.GetCachedString159()}{header}{StringTable.GetCachedString159()}{encoded}");
            }

            internal void BroadcastSwitchChange(ComToMotorola com)
            {
                // Reference equality: only the exact instance stored in SwitchedPager triggers a
                // broadcast, not another object with the same id.
                if (!ReferenceEquals(com, SwitchedPager)) return;
                RadioSwitchKind kind = RadioSwitchState.KindOf(SwitchedPager);
                // The switch kind is sent as its integer value, followed by the switch target.
                FormMonitor.TryBroadcast($"{StringTable.BgZ()}{PagerId}{StringTable.GetCachedString159()}{(int)kind}{StringTable.GetCachedString159()}{RadioSwitchState.TargetOf(SwitchedPager)}");
            }
        }

        private sealed class IncomingMessage
        {
            public string RecipientId;
            public IncomingMessage() { }

            internal async Task RunKeepAliveAsync()
            {
                // Runs until the server or the client is gone, sending one keep-alive every 60 seconds.
                while (ClientRegistry.Server != null)
                {
                    try
                    {
                        // The first keep-alive goes out at once and the delay follows, so a failed
                        // send or an exception ends the loop without waiting.
                        if (!await ClientRegistry.TrySendToRemoteAsync(RecipientId, StringTable.BHa())) break;
                    }
                    catch
                    {
                        break;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(60));
                }
            }

            internal async Task RunResyncAsync()
            {
                try
                {
                    // A short pause before the work begins.
                    await Task.Delay(200);
                    // lastRefreshed is shared by all recipients, so the PEI query runs at most
                    // once per 30 seconds however many clients resync.
                    if (DateTime.UtcNow - ClientRegistry.lastRefreshed > TimeSpan.FromSeconds(30))
                    {
                        ClientRegistry.lastRefreshed = DateTime.UtcNow;
                        await ComToP8GR.SendQueryPeiAsync();
                    }

                    // Polls up to 30 times at 100 ms, about 3 seconds, for this recipient's entry
                    // to appear in messageCounts.
                    for (int waitCount = 0; waitCount < 30 && !ClientRegistry.messageCounts.ContainsKey(RecipientId); waitCount++)
                    {
                        await Task.Delay(100);
                    }

                    // A cached value wins; otherwise the setting is clamped to 0..1440 minutes, so
                    // 2000 becomes 1440 and -5 becomes 0.
                    int maxAgeMinutes = ClientRegistry.messageCounts.TryGetValue(RecipientId, out int cachedMaxAge) ? cachedMaxAge : Math.Clamp(Alarmmonitor.Class.Settings.ClientResyncMaxAgeMinutes, 0, 1440);
                    // Sends in this order: pager state, registry payload, one line per COM port,
                    // recent readings, batches, subscriber bulk, and alarms, all limited to
                    // maxAgeMinutes where they take it.
                    SendLine(PagerStatus.BuildStateMessage());
                    SendLine(ClientRegistry.BuildStatePayload());
                    foreach (string currentPager in ClientRegistry.ListComPorts())
                    {
                        SendLine(currentPager);
                    }

                    ReadingIndex.SendRecent(maxAgeMinutes, new Action<string>(SendLine));
                    BatchIndex.SendRecent(maxAgeMinutes, new Action<string>(SendLine));
                    SendLine(Subscriber.BuildStateBulk(maxAgeMinutes));
                    ClientRegistry.SendRecentAlarms(RecipientId, maxAgeMinutes);
                }
                catch (Exception caughtError)
                {
                    // Any failure is logged and not rethrown, so a partial resync ends quietly.
                    Log.AddLine(StringTable.BRY() + caughtError, Log.Mode.minimal, StringTable.TextAt955(), null, null, default(TimeSpan), null, StringTable.ahQ(), StringTable.aHv());
                }
            }

            internal void SendLine(string line)
            {
                // The send task is not awaited, so its errors never reach callers; with no server
                // nothing is sent.
                ClientRegistry.Server?.SendToAsync(RecipientId, line);
            }
        }

        private sealed class AlarmTimeFilter
        {
            public DateTime MinAlarmTime;
            public AlarmTimeFilter() { }
            /// <summary>
            /// Inclusive: an alarm stamped exactly at MinAlarmTime passes.
            /// </summary>
            internal bool IsAtOrAfter(FullAlarmData alarm) => alarm.DateTimeAlarm >= MinAlarmTime;
        }
    }
}
