/*
 * Dispatches outbound texts to a radio device. Send picks the device, truncates and hex-encodes
 * the text, then walks group recipients (merged and chunked by GSSI) and single subscribers, and
 * routes each one to the SDS, callout, status or availability sender. When enabled, it retries
 * once on a fallback device if any recipient failed. Each sender takes a lock (SendLock, or
 * ConcurrencyGate for status) and then the modem gate, switches the device mode, sends one or more
 * frames, and turns device replies into list states and failure log lines. Message references are
 * registered in Receivers so that later reports through ReportDeliveryState and ReportSendState
 * can find the recipient and move the matching list row forward. ListStates keeps the highest
 * state per row, and callout sequences and SDS ids are saved to settings after use so that
 * numbering continues from the stored values.
 */
using AlarmJobs;
using AlarmNotifications;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using Alarmmonitor.Form.Styles;
using Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static Alarmmonitor.Form.FormMonitor;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Central dispatcher for all outbound SDS, mSDS, call-out, status and availability messages
    /// that are handed to a radio device.
    /// </summary>
    public static class SendMessage
    {
        // serializes the send paths against each other; always acquired before the modem gate
        private static readonly SemaphoreSlim SendLock = new(1, 1);

        /// <summary>
        /// Length cap of the most recent Send call, which Send writes from GetSDSLength before
        /// truncating. Because it is a shared static, concurrent Send calls overwrite each other's
        /// value.
        /// </summary>
        public static int SDSLength;
        /// <summary>
        /// Next callout sequence to hand out. NextCalloutSeq loads it from settings on first use
        /// and only reads or changes it under calloutSeqLock.
        /// </summary>
        private static FrmSend.CalloutSeq calloutSeq;
        private static bool calloutSeqLoaded = false;
        /// <summary>
        /// Guards calloutSeq and calloutSeqLoaded so that loading, handing out and persisting the
        /// next value happen as one step, and no two callers get the same sequence.
        /// </summary>
        private static readonly object calloutSeqLock = new();

        // message reference -> recipient, normalized ISSI and log row key
        private static readonly ConcurrentDictionary<int, (string Receiver, string Issi, string LogKey)> Receivers =
            new();

        // log row key -> highest state reported so far
        private static readonly ConcurrentDictionary<string, int> ListStates = new();

        /// <summary>
        /// Compiled once and applied by ToHex to the finished encoded string; the pattern and its
        /// replacement come from the string table.
        /// </summary>
        private static readonly Regex HexPatternRegex =
            new(StringTable.GetCachedString4236(), RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Order of list-row states. SetListState compares these numerically and drops any update
        /// lower than the stored one: Delivered (3) outranks Sent (2), which outranks Completed
        /// (1). Failures are recorded as Delivered with error text, so later Completed or Sent
        /// reports cannot replace them.
        /// </summary>
        internal const int StateQueued = 0;
        internal const int StateCompleted = 1;
        internal const int StateSent = 2;
        internal const int StateDelivered = 3;

        /// <summary>
        /// Counter behind NextMessageId; it is only changed with Interlocked, so concurrent senders
        /// each get a distinct increment.
        /// </summary>
        private static int messageCounter;

        /// <summary>
        /// Generates the next message reference from an interlocked counter.
        /// </summary>
        internal static string NextMessageId()
        {
            // Maps the counter onto 239 values from 16 to 254. Increment 1 gives 0 % 239 + 16 =
            // 16, increment 239 gives 254, and increment 240 starts over at 16. References
            // therefore repeat every 239 messages, and a reused reference replaces the older entry
            // in Receivers.
            int collapsed = Interlocked.Increment(ref messageCounter);
            return ((collapsed - 1) % 239 + 16).ToString(StringTable.GetCachedString538());
        }

        /// <summary>
        /// Records who a message reference belongs to. The reference text is parsed as hexadecimal;
        /// text that does not parse, or a blank receiver, registers nothing. An existing reference
        /// is overwritten, so the latest send owns it. The ISSI is stored in NormalizeIssi form so
        /// that it can be compared with reporter numbers later.
        /// </summary>
        internal static void RegisterReceiver(string gssiHex, string receiver, string issi = "", string logKey = "")
        {
            if (string.IsNullOrWhiteSpace(receiver)) return;
            if (int.TryParse(gssiHex, NumberStyles.HexNumber, null, out int id))
                Receivers[id] = (receiver, NormalizeIssi(issi), logKey);
        }

        /// <summary>
        /// Resolves the recipient registered for a message reference, so that the send
        /// transaction log can show the real target instead of the bare code.
        /// </summary>
        public static string ResolveReceiver(int reference)
        {
            // An unknown reference yields the table fallback string instead of throwing, so
            // callers can show the result directly.
            return Receivers.TryGetValue(reference, out var entry) ? entry.Receiver : StringTable.GetCachedString20();
        }

        /// <summary>
        /// Resolves the recipient only when the reporting ISSI matches the stored one; otherwise empty.
        /// </summary>
        public static string ResolveReceiver(int reference, int issi)
        {
            if (!Receivers.TryGetValue(reference, out var entry)) return StringTable.GetCachedString20();
            // Both sides pass through NormalizeIssi, so a reporter number with extra leading
            // digits still matches. A stored 1234567 matches a reporter 91234567, whose last seven
            // digits are 1234567. An empty stored ISSI accepts any reporter.
            string reporter = NormalizeIssi(issi.ToString());
            return entry.Issi.Length == 0 || entry.Issi == reporter ? entry.Receiver : StringTable.GetCachedString20();
        }

        /// <summary>
        /// Moves a list row forward to a new state and pushes its text to the main list. The key is
        /// the row's log key, not a message reference.
        /// </summary>
        internal static void SetListState(string gssiHex, string text, int collapsed)
        {
            if (string.IsNullOrWhiteSpace(gssiHex)) return;
            // The ConcurrentDictionary alone would not make the read-compare-write atomic. The
            // lock keeps two reports for the same row from interleaving, so the higher state wins.
            lock (ListStates)
            {
                // An equal state passes this check, so the same state can refresh its text; for
                // example, a later Delivered report replaces a failure text that was stored as
                // Delivered.
                if (ListStates.TryGetValue(gssiHex, out int collapsed2) && collapsed < collapsed2) return;  // never let a lower state overwrite a higher one
                ListStates[gssiHex] = collapsed;
            }
            // Runs outside the lock and is skipped when the update was dropped above, so the list
            // never shows a rejected state.
            FormMonitor.SetMainListBoxStateStatic(gssiHex, text, true);
        }

        /// <summary>
        /// Reports a delivery state for a message reference. Returns false and leaves the row untouched unless
        /// the correlation exists, a log key is stored and the stored ISSI is empty or matches the reporter.
        /// </summary>
        public static bool ReportDeliveryState(int reference, int issi, string text)
        {
            // Each check returns false before any state is written, so the caller can tell an
            // unmatched or foreign report from a handled one.
            if (!Receivers.TryGetValue(reference, out var entry)) return false;
            if (string.IsNullOrWhiteSpace(entry.LogKey)) return false;
            string reporter = NormalizeIssi(issi.ToString());
            if (entry.Issi.Length > 0 && entry.Issi != reporter) return false;
            // Delivered is the highest state, so only another Delivered update can replace the
            // text it sets.
            SetListState(entry.LogKey, text, StateDelivered);
            return true;
        }

        /// <summary>
        /// Reports a send state for a message reference without an ISSI check. An empty log key is ignored.
        /// </summary>
        public static bool ReportSendState(int reference, string text)
        {
            // Unlike ReportDeliveryState, no reporter is compared here. Any report carrying a
            // registered reference moves the row to Sent, unless the row already shows Delivered.
            if (!Receivers.TryGetValue(reference, out var entry)) return false;
            if (string.IsNullOrWhiteSpace(entry.LogKey)) return false;
            SetListState(entry.LogKey, text, StateSent);
            return true;
        }

        /// <summary>
        /// Keeps only the digits of an address, strips leading zeros and keeps the last 7 digits.
        /// </summary>
        private static string NormalizeIssi(string raw)
        {
            // Example: "0049 123 4567890" keeps the digits 00491234567890, drops the leading zeros
            // to get 491234567890, and returns the last seven, 4567890. A null input falls back to
            // a table string before filtering.
            string digits = new string((raw ?? StringTable.GetCachedString20()).Where(char.IsDigit).ToArray()).TrimStart('0');
            return digits.Length > 7 ? digits.Substring(digits.Length - 7) : digits;
        }

        internal static bool IsErrorResponse(List<string> responses)
        {
            // A missing or empty reply list counts as an error, so a device call that returned
            // nothing is reported as a failure rather than a success.
            if (responses == null || responses.Count == 0) return true;
            // A reply is an error if any line starts with one of three prefixes (compared
            // case-insensitively) or if the list contains one of two lines exactly.
            return responses.Any(r => r.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase) ||
                                      r.StartsWith(StringTable.GetCachedString2891(), StringComparison.OrdinalIgnoreCase) ||
                                      r.StartsWith(StringTable.GetCachedString6338(), StringComparison.OrdinalIgnoreCase)) ||
                   responses.Contains(StringTable.GetCachedString515()) ||
                   responses.Contains(StringTable.GetCachedString517());
        }

        /// <summary>
        /// Turns a failed reply into a readable reason; in this file it is only called after
        /// IsErrorResponse flagged the reply. The checks run in a fixed order and the first match
        /// decides the text, so an exact-line match outranks any error-code line.
        /// </summary>
        internal static string ResultMessage(List<string> responses)
        {
            // Null or empty replies get their own text, matching how IsErrorResponse treats them
            // as errors.
            if (responses == null || responses.Count == 0) return StringTable.GetCachedString4221();
            if (responses.Contains(StringTable.GetCachedString515())) return StringTable.GetCachedString516();
            if (responses.Contains(StringTable.GetCachedString517())) return StringTable.GetCachedString4222();
            // This prefix is not among those IsErrorResponse tests, so it only decides the text
            // when another condition has already flagged the reply.
            if (responses.Any(r => r.StartsWith(StringTable.GetCachedString6329(), StringComparison.OrdinalIgnoreCase))) return StringTable.GetCachedString4223();
            // Only the first line with either error prefix is read; later error lines are ignored.
            var ex = responses.FirstOrDefault(r => r.StartsWith(StringTable.GetCachedString2891(), StringComparison.OrdinalIgnoreCase) ||
                                                   r.StartsWith(StringTable.GetCachedString6338(), StringComparison.OrdinalIgnoreCase));
            if (ex == null) return StringTable.GetCachedString4224();
            // map known error codes to readable text
            var code = new string(ex.Where(char.IsDigit).ToArray());
            // A code that matches none of the known values, including an empty code from a line
            // without digits, falls back to the generic text.
            return code switch
            {
                _ when code == StringTable.GetCachedString522() => StringTable.GetCachedString4226(),
                _ when code == StringTable.GetCachedString523() => StringTable.GetCachedString4227(),
                _ when code == StringTable.GetCachedString1477() => StringTable.GetCachedString4228(),
                _ when code == StringTable.GetCachedString1482() => StringTable.GetCachedString4229(),
                _ when code == StringTable.GetCachedString4225() => StringTable.GetCachedString4230(),
                _ => StringTable.GetCachedString4224()
            };
        }

        /// <summary>
        /// Collapses a list of device response lines into a single string, dropping empty lines.
        /// </summary>
        internal static string JoinResultLines(List<string> lines)
        {
            // Null or empty input returns a table placeholder. Otherwise each line is trimmed and
            // blank ones are left out, so two lines where one is blank yield only the other.
            if (lines == null || lines.Count == 0) return StringTable.GetCachedString514();
            return string.Join(StringTable.GetCachedString123(), lines.Select(l => l.Trim())
                .Where(l => l.Length > 0));
        }

        /// <summary>
        /// Records one failed send in three places: the log, the main list and connected servers or
        /// clients. The reason is wrapped in table delimiters after the base text. The raw reply
        /// detail goes only into the log line; the list and network get the shorter line.
        /// </summary>
        private static void LogFailure(string receiver, MessageType mode, string reason = null, string detail = null)
        {
            string logLine = StringTable.GetCachedString4030();
            if (!string.IsNullOrWhiteSpace(reason))
                logLine = logLine + StringTable.GetCachedString284() + reason + StringTable.GetCachedString126();
            Log.AddLine(logLine + (string.IsNullOrWhiteSpace(detail) ? StringTable.GetCachedString20() : StringTable.GetCachedString1774() + detail + StringTable.GetCachedString679()),
                Log.Mode.minimal, mode.ToString(), StringTable.GetCachedString80(), receiver, default(TimeSpan), null, StringTable.GetCachedString4231(), StringTable.GetCachedString4232());

            FormMonitor.AddMainListBoxStatic(logLine, mode, MessageDirection.Send, receiver, false, StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString4194(), StringTable.GetCachedString20());
            // The task is discarded without awaiting, so LogFailure returns before the network
            // send completes and its outcome is not observed here.
            _ = FormMonitor.SendTextToServerAndClientAsync(logLine, mode, MessageDirection.Send, receiver, StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString4194(), default(CancellationToken));
        }

        /// <summary>
        /// Character cap per send type; Send truncates the text to this length before encoding.
        /// Example: a 750-character mSDS is cut to 600 characters, a callout to 500, and every
        /// other type, Status included, to 100.
        /// </summary>
        public static int GetSDSLength(SendType st)
        {
            return st switch
            {
                SendType.mSDS or SendType.PegelData or SendType.WeatherData or SendType.WeatherWarning or SendType.AGT => 600,
                SendType.CallOut => 500,
                SendType.StandardSDS or SendType.FlashSDS or SendType.AskAvailability or SendType.FireboardAlarm => 100,
                _ => 100
            };
        }

        /// <summary>
        /// The send types that Send routes to SendSdsAsync.
        /// </summary>
        private static bool IsSdsType(SendType st) =>
            st == SendType.StandardSDS || st == SendType.FlashSDS || st == SendType.mSDS || st == SendType.PegelData ||
            st == SendType.WeatherData || st == SendType.WeatherWarning || st == SendType.AGT;

        /// <summary>
        /// Returns true only when every attempted recipient send succeeded. Each sender result is
        /// folded in with &amp;=, so one failure does not stop the remaining recipients. Group
        /// recipients go first, then single subscribers. A type that matches no branch sends
        /// nothing and leaves the result true.
        /// </summary>
        public static async Task<bool> Send(string msg, SendType st, List<Subscriber> subRecipients, List<Gssi> gssiRecipients = null, bool confirmation = false, bool userResponse = false, int severity = 0, IRadioDevice device = null, bool isFallbackAttempt = false, Alarm.FullAlarmData alarm = null)
        {
            // With no device given, the resolver's default is used, or the singleton device when
            // the resolver finds none.
            if (device == null) device = RadioDeviceResolver.ResolveDefault() ?? P8GrRadioDevice.Instance;

            // Without a valid license, a modal error box is shown and nothing is sent; an attached
            // debugger skips this check.
            if (!License.licenseValid && !Debugger.IsAttached)
            {
                DarkMessageBox.Show(StringTable.GetCachedString6723(), StringTable.GetCachedString6724(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, System.Windows.Application.Current?.MainWindow);
                return false;
            }

            if (!Debugger.IsAttached)
            {
                // A closed device ends the send with false unless this instance runs as a client
                // in the server-client setup, in which case sending goes on. With a debugger
                // attached the check is skipped entirely.
                if (!device.IsOpen && (!Settings.UseServerClient || !Settings.Client))
                    return false;
            }

            // Null text and a null subscriber list are replaced so the loops and length checks
            // below need no null tests.
            if (msg == null) msg = StringTable.GetCachedString20();
            if (subRecipients == null) subRecipients = new List<Subscriber>();

            // The truncated text is encoded once here and reused for every SDS and for
            // single-subscriber callouts; group callouts build their own payload per chunk.
            SDSLength = GetSDSLength(st);
            string text = msg.Length > SDSLength ? msg.Substring(0, SDSLength) : msg;
            string hexText = ToHex(text);
            // Flag fields for the frame headers: the confirmation flag goes to SDS headers and the
            // user-response flag to callouts. The same table value marks "off" in both, and
            // SendSdsAsync compares against it to decide whether a response is wanted.
            string confirm = confirmation ? StringTable.GetCachedString523() : StringTable.GetCachedString14();
            string userResp = userResponse ? StringTable.GetCachedString310() : StringTable.GetCachedString14();
            // One sequence is drawn per Send call, so every recipient of a callout shares it. The
            // fallback retry calls Send again, draws a fresh sequence and also adds that one to
            // the alarm's callout ids.
            FrmSend.CalloutSeq seq = st != SendType.CallOut ? default(FrmSend.CalloutSeq) : NextCalloutSeq();
            // The callout's id (Sequence) is the AlarmId its receivers read, so the alarm it belongs to is found by it
            if (st == SendType.CallOut) alarm?.TetraCallOutIds.Add(seq.Sequence.ToString());
            bool success = true;

            // Each chunk carries up to five sub-addresses of one GSSI and is sent to the
            // normalized GSSI number as a single message.
            if (gssiRecipients != null && gssiRecipients.Count > 0)
            {
                foreach (var (number, label, subAddresses) in GssiChunks(gssiRecipients, 5))
                {
                    if (st == SendType.CallOut)
                    {
                        // The sub-address chunk is trimmed and its separator removed by splitting
                        // and concatenating; the result is placed before the text. When the joined
                        // addresses contain the marker string, a table text and a line break go
                        // between them and the message.
                        string addresses = string.Concat(subAddresses.Trim().Split(StringTable.GetCachedString94()));
                        string calloutText = addresses.Contains(StringTable.GetCachedString6725())
                            ? string.Concat(addresses, StringTable.TextAt959(), Environment.NewLine, text)
                            : string.Concat(addresses, text);
                        success &= await SendCalloutAsync(ToHex(calloutText), userResp, number, label, text, severity, seq, device);
                    }
                    else if (IsSdsType(st))
                    {
                        success &= await SendSdsAsync(hexText, st, confirm, number, label, text, device);
                    }
                    else if (st == SendType.Status)
                    {
                        success &= await SendStatusAsync(text, st, number, label, device);
                    }
                    else if (st == SendType.AskAvailability)
                    {
                        success &= await AskAvailabilityAsync(st, number, label, device);
                    }
                }
            }

            foreach (Subscriber subscriber in subRecipients)
            {
                // Subscriber ISSIs go through NormalizeDest, which trims whitespace and quotes and
                // keeps the last seven characters, so an entry of 0123456789 is sent to 3456789.
                string issi = NormalizeDest(subscriber._Issi);
                string name = subscriber.DisplayName;

                if (st == SendType.CallOut)
                {
                    success &= await SendCalloutAsync(hexText, userResp, issi, name, text, severity, seq, device);
                }
                else if (IsSdsType(st))
                {
                    success &= await SendSdsAsync(hexText, st, confirm, issi, name, text, device);
                }
                else if (st == SendType.Status)
                {
                    success &= await SendStatusAsync(text, st, issi, name, device);
                }
                else if (st == SendType.AskAvailability)
                {
                    success &= await AskAvailabilityAsync(st, issi, name, device);
                }
            }

            // Fallback happens at most once, because the recursive call passes isFallbackAttempt
            // as true. The retry repeats the whole send on the other device, including recipients
            // that already succeeded on the first device.
            if (!success && !isFallbackAttempt && Settings.SendFallbackToOtherDevice)
            {
                IRadioDevice fallback = RadioDeviceResolver.ResolveFallback(device);
                if (fallback != null)
                {
                    Log.AddLine($"{StringTable.GetCachedString6726()}{device?.DisplayName ?? StringTable.GetCachedString6727()}{StringTable.GetCachedString6728()}{fallback.DisplayName}{StringTable.GetCachedString108()}",
                        Log.Mode.minimal, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString3265(), StringTable.GetCachedString4232());
                    FormMonitor.AddMainListBoxStatic(string.Concat(StringTable.GetCachedString6729(), fallback.DisplayName), MessageType.System, MessageDirection.Send, StringTable.GetCachedString20(), false, StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20());
                    // The fallback call's result replaces this one, so the caller sees success if
                    // the second device reached every recipient.
                    return await Send(msg, st, subRecipients, gssiRecipients, confirmation, userResponse, severity, fallback, true, alarm);
                }
            }

            return success;
        }

        /// <summary>The same send to single subscribers on a chosen device; notidy asks for the user response, timeOut stands where the severity does.</summary>
        public static Task<bool> Send(string msg, SendType st, List<Subscriber> subRecipients, bool confirmation, bool notidy, int timeOut, IRadioDevice deviceKey)
            => Send(msg, st, subRecipients, null, confirmation, notidy, timeOut, deviceKey);

        /// <summary>Posts the text as a DIVERA news message under the global access key.</summary>
        public static Task<bool> SendMessageToDIVERA(string text)
            => DiveraDispatcher.PostNewsAsync(Alarm.DIVERAAlarm.GlobalAccessKey, Guid.NewGuid().ToString(StringTable.GD()), StringTable.GetCachedString100(), text);

        /// <summary>Alarms the DIVERA unit of this access key with the text as the alarm title.</summary>
        public static Task<bool> SendDutyToDIVERA(Alarm.DIVERAAlarm alarm, AlarmActions.SendDutyMessage message, string text = "")
            => DiveraDispatcher.SendMessageAsync(message.AccessKey, text);

        /// <summary>
        /// Returns the current callout sequence and persists the next one.
        /// </summary>
        private static FrmSend.CalloutSeq NextCalloutSeq()
        {
            FrmSend.CalloutSeq result;
            lock (calloutSeqLock)
            {
                // The sequence is loaded lazily from settings on the first callout and then kept
                // in memory; the settings values are not read again after that.
                if (!calloutSeqLoaded)
                {
                    calloutSeq = new FrmSend.CalloutSeq { Sequence = Settings.CalloutCo, FirstId = Settings.CalloutId1, SecondId = Settings.CalloutId2 };
                    calloutSeqLoaded = true;
                }
                // The caller gets the current value, and the incremented value is stored and saved
                // immediately, still under the lock. Example: a stored Sequence 10, FirstId 3 and
                // SecondId 7 returns (10, 3, 7) and persists (11, 4, 8).
                result = calloutSeq;
                calloutSeq = IncrementCalloutSeq(calloutSeq);
                Settings.CalloutCo = calloutSeq.Sequence;
                Settings.CalloutId1 = calloutSeq.FirstId;
                Settings.CalloutId2 = calloutSeq.SecondId;
                Settings.SaveXML();
            }
            return result;
        }

        /// <summary>
        /// The increment rule: Sequence wraps mod 256, FirstId/SecondId mod 16.
        /// </summary>
        private static FrmSend.CalloutSeq IncrementCalloutSeq(FrmSend.CalloutSeq s)
        {
            // Example: Sequence 255 becomes 0, and FirstId/SecondId 15 become 0.
            s.Sequence = (s.Sequence + 1) % 256;
            // FirstId is the starting frame id for a segmented callout; SendCalloutAsync counts
            // further frame ids up from it modulo 16.
            s.FirstId = (s.FirstId + 1) % 16;
            s.SecondId = (s.SecondId + 1) % 16;
            return s;
        }

        /// <summary>
        /// Inter-recipient delay: 250 ms in TMO mode, 400 ms otherwise.
        /// </summary>
        private static int InterRecipientDelay()
        {
            // When there is no main form the comparison is false, so the longer 400 ms delay
            // applies.
            return FormMonitor.GetThis()?.IsTMO == true ? 250 : 400;
        }

        /// <summary>
        /// Encodes the text as hex after removing invalid characters.
        /// </summary>
        private static string ToHex(string s)
        {
            // Invalid characters are stripped before encoding, so the output reflects the cleaned
            // text rather than the raw input.
            s = Functions.RemoveInvalidChars(s);
            StringBuilder sb = new(s.Length * 2);
            // Each character's code is formatted with the shared table format string and appended;
            // the builder is sized for two output characters per input character.
            foreach (char hi in s.AsSpan()) sb.Append(((int)hi).ToString(StringTable.GetCachedString538()));
            string hex = sb.ToString();
            // The regex replacement runs on the finished encoded string rather than per character,
            // so matches can span character boundaries.
            return HexPatternRegex.Replace(hex, StringTable.GetCachedString4233());
        }

        /// <summary>
        /// Groups GSSI recipients by their GSSI number so that all sub-addresses under the same
        /// GSSI are merged, then chunks that list into slices of at most 'collapsed' entries and
        /// yields each slice as a (gssi, label, subAddresses) tuple.
        /// </summary>
        private static IEnumerable<(string gS, string prefix, string back)> GssiChunks(IEnumerable<Gssi> gssiRecipients, int collapsed)
        {
            // Grouping uses the raw GSSI text, so entries that differ only in whitespace or quotes
            // form separate groups even though NormalizeDest later gives them the same number.
            var groupedRecipients = gssiRecipients
                .GroupBy(recipient => recipient._GSSI);

            foreach (var group in groupedRecipients)
            {
                string groupNumber = NormalizeDest(group.Key);
                // The label comes from the first entry of each group; the names of later entries
                // are not used.
                string groupLabel = group.First()._NameGSSI;
                List<string> sicList = group
                    .Select(recipient => recipient._SubAdresse)
                    .ToList();

                // Example: twelve sub-addresses under one GSSI with a chunk size of 5 yield chunks
                // of 5, 5 and 2 entries, each concatenated without a separator. Every group has at
                // least one entry, so it yields at least one chunk.
                for (int offset = 0; offset < sicList.Count; offset += collapsed)
                {
                    string chunk = string.Concat(sicList
                        .Skip(offset)
                        .Take(collapsed));

                    yield return (groupNumber, groupLabel, chunk);
                }
            }
        }

        /// <summary>
        /// Sends one SDS to one destination. Standard and flash SDS, and mSDS of up to 184 payload
        /// characters, go out as a single frame correlated by a message reference. Longer mSDS and
        /// the other SDS types go out as numbered segments of at most 800 bits each, correlated by
        /// a rotating id. Returns false on the first error reply, timeout or exception, after
        /// marking the list row and logging the failure.
        /// </summary>
        private static async Task<bool> SendSdsAsync(string payload, SendType sendType, string confirm, string destination, string nameReceiver, string displayText, IRadioDevice device)
        {
            // The nested finally blocks release the modem gate first and SendLock second, on every
            // return and exception path.
            await SendLock.WaitAsync();
            try
            {
                await Alarmmonitor.Class.SerialCom.ModemGate.Gate.WaitAsync();
                try
                {
                    int id1 = Settings.SdsId1;
                    int id2 = Settings.SdsId2;
                    // Adding 16 before the modulo brings the stored ids into 0 to 15 even if a
                    // setting was saved as a negative value down to -16: 17 becomes 1 and -3
                    // becomes 13.
                    id1 = (id1 + 16) % 16;
                    id2 = (id2 + 16) % 16;
                    string idHex = id1.ToString(StringTable.GetCachedString538());
                    string subAddress = id2.ToString(StringTable.GetCachedString538());

                    // Switches the device mode first, waiting up to two seconds for a line that
                    // equals a fixed table line or starts with the first prefix IsErrorResponse
                    // tests. The reply is not checked, and the send goes ahead either way.
                    await device.SendCmdAsync(StringTable.GetCachedString5611(),
                        line => line == StringTable.GetCachedString557() || line.StartsWith(StringTable.GetCachedString2893(), StringComparison.OrdinalIgnoreCase),
                        TimeSpan.FromSeconds(2));

                    // Example: an mSDS of 150 payload characters takes the single-frame path
                    // below; one of 185 characters takes the segmented path.
                    bool shortMsds = sendType == SendType.mSDS && !(payload.Length > 184);
                    if (shortMsds)
                    {
                        Log.AddLine(StringTable.GetCachedString6743() + destination + StringTable.GetCachedString6744(), Log.Mode.most, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6745(), StringTable.GetCachedString4232());
                    }

                    if (sendType == SendType.StandardSDS || sendType == SendType.FlashSDS || shortMsds)
                    {
                        // Flash SDS get their own header prefix; standard SDS and short mSDS share
                        // the other one.
                        string prefix = sendType == SendType.FlashSDS ? StringTable.GetCachedString4047() : StringTable.GetCachedString4046();
                        string messageId = NextMessageId();
                        string logKey = Guid.NewGuid().ToString(StringTable.GetCachedString630());
                        // The reference is registered before sending, so a report that arrives
                        // quickly already finds the recipient and log key.
                        RegisterReceiver(messageId, nameReceiver, destination, logKey);
                        string header = prefix + StringTable.GetCachedString14() + confirm + messageId + StringTable.GetCachedString2945();
                        // Texts starting with one of the hidden prefixes are sent without a list
                        // row. Their reference is still registered, but no Completed state is set
                        // for them.
                        bool listed = ShowInList(displayText);
                        if (listed)
                        {
                            FormMonitor.AddMainListBoxStatic(displayText, MessageType.SdsMessage, MessageDirection.Send, nameReceiver, false, logKey, device.DisplayName, StringTable.GetCachedString4195(), StringTable.GetCachedString20());
                            await FormMonitor.SendTextToServerAndClientAsync(displayText, MessageType.SdsMessage, MessageDirection.Send, nameReceiver, logKey, device.DisplayName, StringTable.GetCachedString4195(), default(CancellationToken));
                        }

                        try
                        {
                            // Uses a ten-second timeout; a TimeoutException goes to the catch
                            // below, which has its own reason text.
                            List<string> responses = await device.SendCmgsAsync(destination, header + payload, true, TimeSpan.FromSeconds(10), null);
                            if (IsErrorResponse(responses))
                            {
                                // The failure is recorded as Delivered with the error text, the
                                // highest state, so later Completed or Sent reports cannot hide
                                // it.
                                SetListState(logKey, ResultMessage(responses), StateDelivered);
                                LogFailure(nameReceiver, MessageType.SdsMessage, ResultMessage(responses), JoinResultLines(responses));
                                return false;
                            }
                            Log.AddLine(FormMonitor.BuildLogLine(displayText, MessageType.SdsMessage, MessageDirection.Send, nameReceiver), Log.Mode.minimal, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6745(), StringTable.GetCachedString4232());
                            // Completed marks the row as handed to the device; a Sent or Delivered
                            // report for the registered reference moves it further.
                            if (listed) SetListState(logKey, ConfirmText(confirm), StateCompleted);
                        }
                        catch (TimeoutException)
                        {
                            SetListState(logKey, StringTable.GetCachedString516(), StateDelivered);
                            LogFailure(nameReceiver, MessageType.SdsMessage, StringTable.GetCachedString516());
                            return false;
                        }
                        catch
                        {
                            SetListState(logKey, StringTable.GetCachedString6733(), StateDelivered);
                            LogFailure(nameReceiver, MessageType.SdsMessage, StringTable.GetCachedString6720());
                            return false;
                        }
                        // The single-frame path returns here without touching SdsId1 and SdsId2;
                        // only the segmented path below advances and saves them.
                        return true;
                    }

                    // Types outside IsSdsType return true and send nothing.
                    if (!IsSdsType(sendType))
                        return true;

                    TimeSpan timeout = TimeSpan.FromSeconds(30);
                    int firstRoom = 184;
                    int nextRoom = 188;
                    // Segment estimate used in the header and the log: 184 characters fit the
                    // first frame and 188 fit each later one. Example: 600 characters give 1 +
                    // ceil(416 / 188) = 4 segments, 184 give 1, and 185 give 2.
                    int total = payload.Length <= firstRoom ? 1 : 1 + (int)Math.Ceiling((double)(payload.Length - firstRoom) / nextRoom);
                    int segment = 1;
                    string msdsKey = Guid.NewGuid().ToString(StringTable.GetCachedString630());
                    // A response is wanted whenever the confirm flag differs from the table "off"
                    // value that Send passes when no confirmation is requested.
                    bool wantsResponse = confirm != StringTable.GetCachedString14();
                    bool msdsListed = ShowInList(displayText);
                    if (msdsListed)
                    {
                        FormMonitor.AddMainListBoxStatic(displayText, MessageType.SdsMessage, MessageDirection.Send, nameReceiver, false, msdsKey, device.DisplayName, StringTable.GetCachedString4195(), StringTable.GetCachedString20());
                        await FormMonitor.SendTextToServerAndClientAsync(displayText, MessageType.SdsMessage, MessageDirection.Send, nameReceiver, msdsKey, device.DisplayName, StringTable.GetCachedString4195(), default(CancellationToken));
                    }

                    // The confirm flag, read as hexadecimal, becomes the response bits that
                    // SegmentFlag adds to the last segment; if it does not parse, the value stays
                    // 0.
                    int userRespValue = 0;
                    if (wantsResponse && int.TryParse(confirm, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int parsed))
                        userRespValue = parsed;
                    // The correlation is registered under the id of the last segment, because only
                    // that segment carries the response bits. A single-segment message registers
                    // the first id right away; longer ones register inside the loop when segment
                    // reaches total.
                    if (wantsResponse && total == 1) RegisterReceiver(idHex, nameReceiver, destination, msdsKey);

                    string firstHeader = BuildHeader(idHex, segment) + StringTable.GetCachedString2942();
                    // Each character counts as four bits against an 800-bit frame, so the room is
                    // 200 minus the header length: a 12-character header leaves (800 - 48) / 4 =
                    // 188 characters. The first header carries an extra suffix, so the first frame
                    // holds fewer payload characters.
                    int firstChunkRoom = (800 - firstHeader.Length * 4) / 4;
                    bool split = payload.Length > firstChunkRoom;
                    string first = split ? payload.Substring(0, firstChunkRoom) : payload;
                    string rest = split ? payload.Substring(firstChunkRoom) : StringTable.GetCachedString20();

                    try
                    {
                        Log.AddLine($"{StringTable.GetCachedString6743()}{destination}{StringTable.GetCachedString1633()}{total}{StringTable.GetCachedString6746()}{subAddress}{StringTable.GetCachedString6747()}{payload?.Length}",
                            Log.Mode.most, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6745(), StringTable.GetCachedString4232());
                        Log.AddLine($"{StringTable.GetCachedString6748()}{total}{StringTable.GetCachedString6739()}{idHex}{StringTable.GetCachedString6740()}",
                            Log.Mode.most, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6745(), StringTable.GetCachedString4232());
                        // The bit count passed along is the frame's actual size, header plus chunk
                        // times four; for example, 12 + 188 characters give 800 bits.
                        List<string> responses = await device.SendCmgsAsync(destination, firstHeader + first, true, timeout, (firstHeader.Length + first.Length) * 4);
                        if (IsErrorResponse(responses))
                        {
                            SetListState(msdsKey, ResultMessage(responses), StateDelivered);
                            LogFailure(nameReceiver, MessageType.SdsMessage, ResultMessage(responses), JoinResultLines(responses));
                            return false;
                        }
                        // The pause, whose length InterRecipientDelay picks, runs after every
                        // successful segment, the last one included, to space frames to the same
                        // destination.
                        await Task.Delay(InterRecipientDelay());
                    }
                    catch (TimeoutException)
                    {
                        SetListState(msdsKey, StringTable.GetCachedString516(), StateDelivered);
                        LogFailure(nameReceiver, MessageType.SdsMessage, StringTable.GetCachedString516());
                        return false;
                    }
                    catch
                    {
                        SetListState(msdsKey, StringTable.GetCachedString6733(), StateDelivered);
                        LogFailure(nameReceiver, MessageType.SdsMessage, StringTable.GetCachedString6720());
                        return false;
                    }

                    while (!string.IsNullOrEmpty(rest))
                    {
                        // Each further segment takes the next id modulo 16, so a message starting
                        // at id 14 with three segments uses ids 14, 15 and 0.
                        id1 = (id1 + 1) % 16;
                        idHex = id1.ToString(StringTable.GetCachedString538());
                        segment++;
                        if (wantsResponse && segment == total) RegisterReceiver(idHex, nameReceiver, destination, msdsKey);
                        string partHeader = BuildHeader(idHex, segment);
                        // The room is computed from this segment's own header, so the split
                        // follows the real header lengths rather than the 188-character estimate
                        // used for total.
                        int partRoom = (800 - partHeader.Length * 4) / 4;
                        string part = rest.Length > partRoom ? rest.Substring(0, partRoom) : rest;
                        rest = rest.Length > partRoom ? rest.Substring(partRoom) : StringTable.GetCachedString20();
                        // The header has already announced total segments; if the real split needs
                        // more, this only logs a line and sending continues.
                        if (segment > total)
                        {
                            Log.AddLine($"{StringTable.GetCachedString6749()}{segment}{StringTable.GetCachedString6750()}{total}{StringTable.GetCachedString6751()}" + StringTable.GetCachedString6752(),
                                Log.Mode.minimal, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6745(), StringTable.GetCachedString4232());
                        }

                        try
                        {
                            Log.AddLine($"{StringTable.GetCachedString6753()}{segment}{StringTable.GetCachedString160()}{total}{StringTable.GetCachedString6739()}{idHex}{StringTable.GetCachedString6740()}",
                                Log.Mode.most, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6745(), StringTable.GetCachedString4232());
                            List<string> responses = await device.SendCmgsAsync(destination, partHeader + part, true, timeout, (partHeader.Length + part.Length) * 4);
                            if (IsErrorResponse(responses))
                            {
                                SetListState(msdsKey, ResultMessage(responses), StateDelivered);
                                LogFailure(nameReceiver, MessageType.SdsMessage, ResultMessage(responses), JoinResultLines(responses));
                                return false;
                            }
                            await Task.Delay(InterRecipientDelay());
                        }
                        catch (TimeoutException)
                        {
                            SetListState(msdsKey, StringTable.GetCachedString516(), StateDelivered);
                            LogFailure(nameReceiver, MessageType.SdsMessage, StringTable.GetCachedString516());
                            return false;
                        }
                        catch
                        {
                            SetListState(msdsKey, StringTable.GetCachedString6733(), StateDelivered);
                            LogFailure(nameReceiver, MessageType.SdsMessage, StringTable.GetCachedString6720());
                            return false;
                        }
                    }

                    // Both ids move one past the last used value and are saved, so the next
                    // segmented message starts on a fresh id; a message whose last segment used id
                    // 0 leaves SdsId1 at 1.
                    id1 = (id1 + 1) % 16;
                    id2 = (id2 + 1) % 16;
                    Settings.SdsId1 = id1;
                    Settings.SdsId2 = id2;
                    Settings.SaveXML();

                    string logLine = FormMonitor.BuildLogLine(displayText, MessageType.SdsMessage, MessageDirection.Send, nameReceiver);
                    Log.AddLine(logLine, Log.Mode.minimal, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6745(), StringTable.GetCachedString4232());
                    // The completed text matches ConfirmText: one text when a response was
                    // requested, another when it was not.
                    if (msdsListed) SetListState(msdsKey, wantsResponse ? StringTable.GetCachedString4234() : StringTable.GetCachedString97(), StateCompleted);
                    return true;

                    // Local helper that captures total and userRespValue. Every segment carries 2,
                    // and the last one ORs in the response bits; for example, a parsed value of 1
                    // gives 3 on the last segment.
                    string SegmentFlag(int index) =>
                        (2 | (index == total ? userRespValue : 0)).ToString(StringTable.GetCachedString538());

                    // Header layout per segment: a fixed prefix, the flag, this segment's id, the
                    // sub-address from SdsId2, the total and the segment's index, each number
                    // formatted with the shared format string.
                    string BuildHeader(string id, int index) =>
                        StringTable.GetCachedString2938() + SegmentFlag(index) + id + subAddress +
                        total.ToString(StringTable.GetCachedString538()) + index.ToString(StringTable.GetCachedString538());
                }
                finally
                {
                    // Released on every exit path, including the early returns inside the try
                    // blocks above.
                    Alarmmonitor.Class.SerialCom.ModemGate.Gate.Release();
                }
            }
            finally
            {
                SendLock.Release();
            }
        }

        /// <summary>
        /// Used by the single-frame SDS path; the segmented path picks the same two texts inline.
        /// </summary>
        private static string ConfirmText(string confirm)
        {
            return confirm == StringTable.GetCachedString14() ? StringTable.GetCachedString97() : StringTable.GetCachedString4234();
        }

        private static bool ShowInList(string text)
        {
            // Blank text is listed. Other text is hidden when it starts with any of the seven
            // table prefixes, compared case-insensitively.
            if (string.IsNullOrWhiteSpace(text)) return true;
            string[] prefixes =
            {
                StringTable.GetCachedString489(), StringTable.GetCachedString490(), StringTable.GetCachedString491(),
                StringTable.GetCachedString492(), StringTable.GetCachedString493(), StringTable.GetCachedString494(),
                StringTable.GetCachedString4235()
            };
            return !prefixes.Any(prefix => text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sends one callout to one destination with the sequence that Send drew. If header and
        /// payload fit in 800 bits they go out as a single frame; larger callouts are split into
        /// frames sized to 200 characters, with the first frame carrying the callout body. The list
        /// row is created before sending, without the prefix filter the SDS path uses. Any error
        /// reply, timeout or exception ends the send with false after marking the row and logging
        /// the failure.
        /// </summary>
        private static async Task<bool> SendCalloutAsync(string payload, string userResp, string destination, string nameReceiver, string displayText, int severity, FrmSend.CalloutSeq seq, IRadioDevice device)
        {
            await SendLock.WaitAsync();
            try
            {
                await Alarmmonitor.Class.SerialCom.ModemGate.Gate.WaitAsync();
                try
                {
                    string coHex = seq.Sequence.ToString(StringTable.GetCachedString538());
                    string ackFlag = StringTable.GetCachedString2945();
                    string severityText = severity.ToString(StringTable.GetCachedString1388());
                    // Month and day share one number, with the month placed above five bits for
                    // the day. Example: 14 March gives (3 << 5) + 14 = 110.
                    int datePart = (DateTime.Now.Month << 5) + DateTime.Now.Day;
                    string dateText = datePart.ToString(StringTable.GetCachedString6731());
                    // Hour above seven bits, minute shifted left by one, and the lowest bit set
                    // when a user response is requested. Example: 13:45 with a response gives 1664
                    // + 90 + 1 = 1755.
                    int timePart = (DateTime.Now.Hour << 7) + (DateTime.Now.Minute << 1) + (userResp == StringTable.GetCachedString310() ? 1 : 0);
                    string timeText = timePart.ToString(StringTable.GetCachedString6731());
                    // The body repeats the sequence, severity, date and time and starts the first
                    // frame of a segmented callout. The single-frame header below carries the same
                    // fields after its own prefix and acknowledgement flag.
                    string calloutBody = StringTable.GetCachedString6732() + coHex + severityText + StringTable.GetCachedString521() + dateText + timeText + StringTable.GetCachedString525();
                    string header = StringTable.GetCachedString4052() + coHex + ackFlag + StringTable.GetCachedString310() + coHex + severityText + StringTable.GetCachedString521() + dateText + timeText + StringTable.GetCachedString525();
                    // Size check in bits, four per character. A 40-character header with a
                    // 150-character payload gives 760 bits and goes as one frame; with 170 payload
                    // characters it gives 840 bits and is segmented.
                    int bits = (header.Length + payload.Length) * 4;

                    // Same mode switch as the SDS path, waiting up to two seconds; the reply is
                    // ignored.
                    await device.SendCmdAsync(StringTable.GetCachedString5611(),
                        line => line == StringTable.GetCachedString557() || line.StartsWith(StringTable.GetCachedString2893()),
                        TimeSpan.FromSeconds(2));

                    string logKey = Guid.NewGuid().ToString(StringTable.GetCachedString630());
                    TimeSpan timeout = TimeSpan.FromSeconds(10);
                    // The correlation key depends on the path: the single frame is tracked by the
                    // callout counter, the segmented form by FirstId.
                    RegisterReceiver(bits <= 800 ? coHex : seq.FirstId.ToString(StringTable.GetCachedString538()), nameReceiver, destination, logKey);
                    FormMonitor.AddMainListBoxStatic(displayText, MessageType.Callout, MessageDirection.Send, nameReceiver, false, logKey, device.DisplayName, StringTable.GetCachedString4195(), StringTable.GetCachedString20());
                    await FormMonitor.SendTextToServerAndClientAsync(displayText, MessageType.Callout, MessageDirection.Send, nameReceiver, logKey, device.DisplayName, StringTable.GetCachedString4195(), default(CancellationToken));

                    if (bits <= 800)
                    {
                        try
                        {
                            List<string> responses = await device.SendCmgsAsync(destination, header + payload, true, timeout, bits);
                            if (IsErrorResponse(responses))
                            {
                                SetListState(logKey, ResultMessage(responses), StateDelivered);
                                LogFailure(nameReceiver, MessageType.Callout, ResultMessage(responses), JoinResultLines(responses));
                                return false;
                            }
                            // A fixed 250 ms pause after the frame, independent of TMO mode.
                            await Task.Delay(250);
                        }
                        catch (TimeoutException)
                        {
                            SetListState(logKey, StringTable.GetCachedString516(), StateDelivered);
                            LogFailure(nameReceiver, MessageType.Callout, StringTable.GetCachedString516());
                            return false;
                        }
                        catch
                        {
                            SetListState(logKey, StringTable.GetCachedString6733(), StateDelivered);
                            LogFailure(nameReceiver, MessageType.Callout, StringTable.GetCachedString6720());
                            return false;
                        }
                    }
                    else
                    {
                        string id1 = seq.FirstId.ToString(StringTable.GetCachedString538());
                        string id2 = (seq.SecondId % 16).ToString(StringTable.GetCachedString6734());

                        int segments = 1;
                        // The header length depends on how the segment count is written, and the
                        // count depends on the room the header leaves, so the count is recomputed
                        // until it stops changing. Example: if the first header plus body take 34
                        // characters, 166 are left; a 500-character payload overflows by 334,
                        // which needs 2 more frames at 187 characters each, giving 3; a second
                        // pass with the same widths confirms 3.
                        while (true)
                        {
                            // Counts up to 15 use one format string and larger counts another,
                            // which can change the header width.
                            string segText = segments <= 15 ? segments.ToString(StringTable.GetCachedString6734()) : segments.ToString(StringTable.GetCachedString538());
                            string firstPartHeader = StringTable.GetCachedString6735() + id1 + StringTable.GetCachedString14() + id2 + StringTable.GetCachedString14() + segText + StringTable.GetCachedString6736();
                            int room = 200 - (firstPartHeader.Length + calloutBody.Length);
                            // If header and body alone reach 200 characters, the first frame
                            // carries no payload and all of it overflows into later frames.
                            if (room < 0) room = 0;
                            int overflow = Math.Max(0, payload.Length - room);
                            string nextPartHeader = StringTable.GetCachedString6735() + id1 + StringTable.GetCachedString14() + id2 + StringTable.GetCachedString14() + segText + StringTable.GetCachedString89();
                            int nextRoom = 200 - nextPartHeader.Length;
                            int extra = overflow > 0 ? (overflow + nextRoom - 1) / nextRoom : 0;
                            int needed = 1 + extra;
                            if (needed == segments) break;
                            segments = needed;
                        }

                        string totalText = segments <= 15 ? segments.ToString(StringTable.GetCachedString6734()) : segments.ToString(StringTable.GetCachedString538());
                        string rest = payload;
                        string firstHead = StringTable.GetCachedString6735() + id1 + StringTable.GetCachedString14() + id2 + StringTable.GetCachedString14() + totalText + StringTable.GetCachedString6736();
                        string firstFrame = firstHead + calloutBody;
                        int firstRoom = Math.Max(0, 200 - firstFrame.Length);
                        string firstChunk = TakeChunk(ref rest, firstRoom);
                        // A frame followed by further frames is declared as a full 800 bits; only
                        // the last frame gives its real size.
                        int firstBits = rest.Length > 0 ? 800 : (firstFrame.Length + firstChunk.Length) * 4;

                        try
                        {
                            Log.AddLine($"{StringTable.GetCachedString6737()}{destination}{StringTable.GetCachedString6738()}{segments}{StringTable.GetCachedString6739()}{id1}{StringTable.GetCachedString6740()}",
                                Log.Mode.most, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6741(), StringTable.GetCachedString4232());
                            List<string> responses = await device.SendCmgsAsync(destination, firstFrame + firstChunk, true, timeout, firstBits);
                            if (IsErrorResponse(responses))
                            {
                                SetListState(logKey, ResultMessage(responses), StateDelivered);
                                LogFailure(nameReceiver, MessageType.Callout, ResultMessage(responses), JoinResultLines(responses));
                                return false;
                            }
                            await Task.Delay(250);
                        }
                        catch (TimeoutException)
                        {
                            SetListState(logKey, StringTable.GetCachedString516(), StateDelivered);
                            LogFailure(nameReceiver, MessageType.Callout, StringTable.GetCachedString516());
                            return false;
                        }
                        catch
                        {
                            SetListState(logKey, StringTable.GetCachedString6733(), StateDelivered);
                            LogFailure(nameReceiver, MessageType.Callout, StringTable.GetCachedString6720());
                            return false;
                        }

                        // Later frames are numbered from 2 and take ids counting up from id1
                        // modulo 16, so a first id of 15 is followed by 0, 1 and so on.
                        int part = 2;
                        string partId = id1;
                        while (rest.Length > 0)
                        {
                            int nextId = (Convert.ToInt32(partId, 16) + 1) % 16;
                            partId = nextId.ToString(StringTable.GetCachedString538());
                            // The part number is appended with default decimal formatting, unlike
                            // the other header fields.
                            string partHeader = StringTable.GetCachedString6735() + partId + StringTable.GetCachedString14() + id2 + StringTable.GetCachedString14() + totalText + StringTable.GetCachedString14() + part.ToString();
                            int partRoom = Math.Max(0, 200 - partHeader.Length);
                            string chunk = TakeChunk(ref rest, partRoom);
                            // The frame that empties the remaining payload is the last one and
                            // reports its real bit count; the loop ends once nothing is left.
                            bool last = rest.Length == 0;
                            int partBits = last ? (partHeader.Length + chunk.Length) * 4 : 800;

                            try
                            {
                                Log.AddLine($"{StringTable.GetCachedString6742()}{part}{StringTable.GetCachedString160()}{segments}{StringTable.GetCachedString6739()}{partId}{StringTable.GetCachedString6740()}",
                                    Log.Mode.most, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6741(), StringTable.GetCachedString4232());
                                List<string> responses = await device.SendCmgsAsync(destination, partHeader + chunk, true, timeout, partBits);
                                if (IsErrorResponse(responses))
                                {
                                    SetListState(logKey, ResultMessage(responses), StateDelivered);
                                    LogFailure(nameReceiver, MessageType.Callout, ResultMessage(responses), JoinResultLines(responses));
                                    return false;
                                }
                                await Task.Delay(250);
                            }
                            catch (TimeoutException)
                            {
                                SetListState(logKey, StringTable.GetCachedString516(), StateDelivered);
                                LogFailure(nameReceiver, MessageType.Callout, StringTable.GetCachedString516());
                                return false;
                            }
                            catch
                            {
                                SetListState(logKey, StringTable.GetCachedString6733(), StateDelivered);
                                LogFailure(nameReceiver, MessageType.Callout, StringTable.GetCachedString6720());
                                return false;
                            }

                            part++;
                        }
                    }

                    string logLine = FormMonitor.BuildLogLine(displayText, MessageType.Callout, MessageDirection.Send, nameReceiver);
                    Log.AddLine(logLine, Log.Mode.minimal, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6741(), StringTable.GetCachedString4232());
                    // On success the row moves to Completed; later reports for the registered
                    // correlation key can move it to Sent or Delivered.
                    SetListState(logKey, StringTable.GetCachedString97(), StateCompleted);
                    return true;
                }
                finally
                {
                    Alarmmonitor.Class.SerialCom.ModemGate.Gate.Release();
                }
            }
            finally
            {
                SendLock.Release();
            }
        }

        /// <summary>
        /// Sends a status value to one destination. Unlike the other senders, it takes
        /// ConcurrencyGate rather than SendLock before the modem gate, and it switches the device
        /// into another mode for the send and back afterwards. No reference is registered and no
        /// list row is written on failure; a successful send adds a list row except for two status
        /// values.
        /// </summary>
        private static async Task<bool> SendStatusAsync(string status, SendType sendType, string destination, string nameReceiver, IRadioDevice device)
        {
            if (sendType != SendType.Status) return false;
            if (string.IsNullOrWhiteSpace(status)) return false;

            // The status text is uppercased and padded to an even length by prefixing a table
            // string, so 5a3 becomes that string followed by 5A3.
            status = status.Trim().ToUpperInvariant();
            if ((status.Length & 1) == 1) status = string.Concat(StringTable.GetCachedString14(), status);

            await ConcurrencyGate.Gate.WaitAsync();
            try
            {
                await Alarmmonitor.Class.SerialCom.ModemGate.Gate.WaitAsync();
                try
                {
                    // Mode switch for status sending, waiting up to three seconds; the reply is
                    // not checked.
                    await device.SendCmdAsync(StringTable.GetCachedString5610(),
                        line => line == StringTable.GetCachedString557() || line.StartsWith(StringTable.GetCachedString2893()),
                        TimeSpan.FromSeconds(3));

                    List<string> responses;
                    try
                    {
                        // Exceptions from this send are logged as a failure for this recipient;
                        // the finally still restores the mode.
                        responses = await device.SendCmgsAsync(destination, status, false, TimeSpan.FromSeconds(20), 16);
                        await Task.Delay(InterRecipientDelay());
                    }
                    catch (TimeoutException)
                    {
                        LogFailure(nameReceiver, MessageType.Status, StringTable.GetCachedString516());
                        return false;
                    }
                    catch
                    {
                        LogFailure(nameReceiver, MessageType.Status, StringTable.GetCachedString6720());
                        return false;
                    }
                    finally
                    {
                        // Runs after success, after a caught failure and on the returns from the
                        // catch blocks. It puts the device back into the mode the other senders
                        // switch to, allowing five seconds for the answer.
                        await device.SendCmdAsync(StringTable.GetCachedString5611(),
                            line => line == StringTable.GetCachedString557() || line.StartsWith(StringTable.GetCachedString2893()),
                            TimeSpan.FromSeconds(5));
                    }

                    // Checked only after the mode has been restored, so an error reply still
                    // leaves the device in the mode the other senders use.
                    if (IsErrorResponse(responses))
                    {
                        LogFailure(nameReceiver, MessageType.Status, ResultMessage(responses), JoinResultLines(responses));
                        return false;
                    }

                    // Two status values are sent without a list row or network message; any other
                    // successful status is listed and forwarded.
                    if (status != StringTable.GetCachedString4027() && status != StringTable.GetCachedString4023())
                    {
                        FormMonitor.AddMainListBoxStatic(status, MessageType.Status, MessageDirection.Send, nameReceiver, false, StringTable.GetCachedString20(), device.DisplayName, StringTable.GetCachedString97(), StringTable.GetCachedString20());
                        await FormMonitor.SendTextToServerAndClientAsync(status, MessageType.Status, MessageDirection.Send, nameReceiver, StringTable.GetCachedString20(), device.DisplayName, StringTable.GetCachedString97(), default(CancellationToken));
                    }
                    return true;
                }
                finally
                {
                    Alarmmonitor.Class.SerialCom.ModemGate.Gate.Release();
                }
            }
            finally
            {
                ConcurrencyGate.Gate.Release();
            }
        }

        /// <summary>
        /// Sends the fixed availability query to one destination. Failures are logged as status
        /// messages; on success a fixed text is logged, listed and forwarded, and report generation
        /// is then started.
        /// </summary>
        private static async Task<bool> AskAvailabilityAsync(SendType sendType, string destination, string nameReceiver, IRadioDevice device)
        {
            await SendLock.WaitAsync();
            try
            {
                await Alarmmonitor.Class.SerialCom.ModemGate.Gate.WaitAsync();
                try
                {
                    // The type check runs after both locks are taken; the finally blocks release
                    // them on this return as well.
                    if (sendType != SendType.AskAvailability)
                        return false;

                    await device.SendCmdAsync(StringTable.GetCachedString5611(),
                        line => line == StringTable.GetCachedString557() || line.StartsWith(StringTable.GetCachedString2893()),
                        TimeSpan.FromSeconds(2));

                    try
                    {
                        // The payload is a fixed table string rather than the caller's text, sent
                        // with a 20-second timeout.
                        List<string> responses = await device.SendCmgsAsync(destination, StringTable.GetCachedString6719(), true, TimeSpan.FromSeconds(20), null);
                        if (IsErrorResponse(responses))
                        {
                            LogFailure(nameReceiver, MessageType.Status, ResultMessage(responses), JoinResultLines(responses));
                            return false;
                        }
                    }
                    catch (TimeoutException)
                    {
                        LogFailure(nameReceiver, MessageType.Status, StringTable.GetCachedString516());
                        return false;
                    }
                    catch
                    {
                        LogFailure(nameReceiver, MessageType.Status, StringTable.GetCachedString6720());
                        return false;
                    }

                    string logLine = FormMonitor.BuildLogLine(StringTable.GetCachedString6721(), MessageType.Status, MessageDirection.Send, nameReceiver);
                    Log.AddLine(logLine, Log.Mode.minimal, StringTable.GetCachedString77(), null, null, default(TimeSpan), null, StringTable.GetCachedString6722(), StringTable.GetCachedString4232());
                    FormMonitor.AddMainListBoxStatic(StringTable.GetCachedString6721(), MessageType.Status, MessageDirection.Send, nameReceiver, false, StringTable.GetCachedString20(), device.DisplayName, StringTable.GetCachedString97(), StringTable.GetCachedString20());
                    await FormMonitor.SendTextToServerAndClientAsync(StringTable.GetCachedString6721(), MessageType.Status, MessageDirection.Send, nameReceiver, StringTable.GetCachedString20(), device.DisplayName, StringTable.GetCachedString97(), default(CancellationToken));
                    // Not awaited, so the method returns true without waiting for the report.
                    AlarmNotifications.ReportGenerator.GenerateReportAsync();
                    return true;
                }
                finally
                {
                    Alarmmonitor.Class.SerialCom.ModemGate.Gate.Release();
                }
            }
            finally
            {
                SendLock.Release();
            }
        }

        /// <summary>
        /// Normalizes an address: trims whitespace and quotes and keeps the last 7 characters.
        /// </summary>
        public static string NormalizeDest(string raw)
        {
            // A null or blank input is returned as it is, or as a table string when null, without
            // trimming.
            if (string.IsNullOrWhiteSpace(raw)) return raw ?? StringTable.GetCachedString20();
            raw = raw.Trim().Trim('"');
            // Example: "0123456789" in quotes becomes 0123456789 and then 3456789. Unlike
            // NormalizeIssi, non-digits and leading zeros are kept, so 0001234 stays as it is.
            return raw.Length > 7 ? raw.Substring(raw.Length - 7) : raw;
        }

        /// <summary>
        /// The minus sign of a negative id counts as a character: -12345678 has nine characters and
        /// gives 2345678.
        /// </summary>
        public static string NormalizeDest(int id) => NormalizeDest(id.ToString());

        /// <summary>
        /// Cuts up to length characters off the front of text and returns them, leaving the
        /// remainder in text. Example: abcdef with 4 returns abcd and leaves ef; a length beyond
        /// the text takes all of it. The callers here clamp length with Math.Max so it is not
        /// negative, which Substring would reject.
        /// </summary>
        internal static string TakeChunk(ref string text, int length)
        {
            int count = Math.Min(length, text.Length);
            string chunk = text.Substring(0, count);
            text = text.Substring(count);
            return chunk;
        }

        public record ModeConfig(bool SendText, bool Trigger, bool Confirm, bool UserResp, int MaxLen, string BtnText);

        /// <summary>
        /// Send handles CallOut, Status, AskAvailability and the seven types that IsSdsType lists.
        /// For any other value it sends nothing and returns true once the earlier checks pass.
        /// </summary>
        public enum SendType
        {
            Null = 0,
            StandardSDS = 1,
            FlashSDS = 2,
            mSDS = 3,
            CallOut = 4,
            AskAvailability = 5,
            FireboardAlarm = 6,
            PegelData = 7,
            WeatherData = 8,
            WeatherWarning = 9,
            AGT = 10,
            Status = 11,
            Call = 12,
            EmergencyEye = 13,
            Action = 14,
            DIVERAMessage = 15,
            DIVERAAlarm = 16,
            TelegramMessage = 17,
            RemoteControl = 18,
            PrivateCall = 19,
            BrivoZaAlarm = 20,
        }
    }
}
