/*
 * Decodes incoming TETRA SDS payloads, given as hex strings, and sends each one to the right
 * handler. TryHandleCommon is the entry point: it calls Classify to pick a handler for the PDU
 * kind, checks for availability answers, and takes text PDUs through delivery-report parsing and
 * segment reassembly before HandleTextSds shows, forwards and triggers on the text. Segments of
 * multi-part texts are held in the static pendingDeliveries map, which is guarded by a lock and
 * keyed by sender, message reference and segment count. The hex helpers convert payload bytes into
 * displayable strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Alarmmonitor.Class.Tetra
{
    public static class SdsIncoming
    {
        public const int PidLip = 10;
        public const int PidRemoteControl = 224;
        public const int PidHomeModeDisplayDefault = 220;
        public const int PidHomeModeDisplayAlternate = 204;
        public const int PidCallout = 195;

        /// <summary>
        /// The LIP and remote-control checks run before the protocol-id switch, so they win even
        /// when the first byte matches a case below. Otherwise the first byte is the protocol id:
        /// for example "DC…" is 0xDC = 220 (home mode display), "CC" is 204, "C3" is 195, and 0x82,
        /// 0x88, 0x89, 0x8A and 0x8C count as text.
        /// </summary>
        public static SdsPduKind Classify(string hex)
        {
            // A null, blank, one-character or non-hex input is rejected here, so the int.Parse of
            // the first two characters below cannot throw.
            if (string.IsNullOrWhiteSpace(hex) || hex.Length < 2 || !hex.All(Uri.IsHexDigit))
                return SdsPduKind.Unknown;

            if (LipParser.IsLipPdu(hex))
                return SdsPduKind.Lip;

            if (RemoteControl.IsRemoteControlPdu(hex))
                return SdsPduKind.RemoteControl;

            int protocolId = int.Parse(hex[..2], NumberStyles.HexNumber);
            return protocolId switch
            {
                PidHomeModeDisplayAlternate or PidHomeModeDisplayDefault => SdsPduKind.HomeModeDisplay,
                PidCallout => SdsPduKind.Callout,
                130 or 136 or 137 or 138 or 140 => SdsPduKind.Text,
                _ => SdsPduKind.Unknown
            };
        }

        /// <summary>
        /// The check is made after trimming and upper-casing, so lower-case input and surrounding
        /// spaces still match. It needs at least 10 characters, the fixed prefix, and "01" at
        /// zero-based positions 7–8.
        /// </summary>
        public static bool IsAvailabilityAnswer(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return false;

            string value = hex.Trim().ToUpperInvariant();
            return value.Length >= 10
                   && value.StartsWith("BAA842", StringComparison.Ordinal)
                   && value.Substring(7, 2) == "01";
        }

        /// <summary>
        /// The first 8 hex characters (4 bytes) are skipped and the rest is decoded. Because
        /// HexToAscii returns odd-length input unchanged, an odd remainder comes back as raw hex.
        /// </summary>
        public static string ExtractText(string hex)
        {
            return string.IsNullOrWhiteSpace(hex) || hex.Length <= 8
                ? string.Empty
                : HexToAscii(hex[8..]).Trim();
        }

        /// <summary>
        /// Returns true when the PDU was consumed here and false when the caller must handle it.
        /// Non-concatenated text kinds fall through to false after any delivery report has been
        /// sent.
        /// </summary>
        public static bool TryHandleCommon(
            Alarmmonitor.Class.SendDataToWeb.IRadioDevice device,
            string deviceId,
            string deviceLabel,
            int issi,
            string hex,
            Action<string, string>? onRadioLine = null)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return false;

            string pdu = hex.Trim();
            // Kinds not covered by this switch (Text, Unknown) continue to the availability check
            // and the text path below.
            switch (Classify(pdu))
            {
                case SdsPduKind.Lip:
                    Alarmmonitor.Class.SerialCom.PagerRxProcessor.HandleLipReport(pdu, issi, deviceLabel);
                    return true;

                case SdsPduKind.RemoteControl:
                    return RemoteControl.HandleIncoming(pdu);

                case SdsPduKind.HomeModeDisplay:
                    HandleHomeModeDisplay(deviceId, deviceLabel, issi, pdu, onRadioLine);
                    return true;

                case SdsPduKind.Callout:
                    Alarmmonitor.Class.SerialCom.PagerRxProcessor.HandleCalloutSds(pdu, issi, deviceLabel);
                    return true;
            }

            // This runs only for PDUs that Classify did not route above, and it reuses the callout
            // handler.
            if (IsAvailabilityAnswer(pdu))
            {
                Alarmmonitor.Class.SerialCom.PagerRxProcessor.HandleCalloutSds(pdu, issi, deviceLabel);
                return true;
            }

            if (Classify(pdu) != SdsPduKind.Text)
                return false;

            SdsTlHeader? header = SdsDeliveryReport.ParseHeader(pdu);
            if (header == null)
                return false;

            // A delivery report is always consumed, even when the sender is not allowed and
            // nothing is shown.
            if (header.IsReport)
            {
                if (Alarmmonitor.Class.Alarm.StatusChangeProcessor.IsSenderAllowed(issi))
                    HandleDeliveryReport(deviceLabel, issi, header, onRadioLine);

                return true;
            }

            // A delivery report is sent back only for known subscribers, and before reassembly, so
            // that each segment is acknowledged on its own.
            if (Subscriber.GetSubscriberFromIssi(issi) != null)
            {
                SdsDeliveryReport.SendIfRequestedAsync(device, issi.ToString(), pdu, deviceLabel);
            }

            // Only the 88 and 89 prefixes go through reassembly. A segment that is still pending
            // returns true with an empty result.
            if (pdu.StartsWith("88", StringComparison.OrdinalIgnoreCase) || pdu.StartsWith("89", StringComparison.OrdinalIgnoreCase))
            {
                if (TryCollectConcatenated(issi, pdu, out string? complete))
                {
                    if (!string.IsNullOrWhiteSpace(complete))
                    {
                        Subscriber? sub = Subscriber.GetSubscriberFromIssi(issi);
                        HandleTextSds(complete, issi, sub?.DisplayName ?? string.Empty, deviceLabel, Lip.ProcessorLogTopic, onRadioLine);
                    }
                    return true;
                }

                // An 88 PDU that could not be collected is still consumed, while an uncollected 89
                // falls through to false.
                if (pdu.StartsWith("88", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This throws on short or non-hex input. In TryCollectConcatenated that exception is
        /// caught and logged.
        /// </summary>
        private static int HexByte(string value, int index) => int.Parse(value.Substring(index, 2), NumberStyles.HexNumber);

        /// <summary>Sammelt PID 88 oder PID 89 für einen SDS-Text.</summary>
        public static bool TryCollectConcatenated(int issi, string hex, out string? completeText)
        {
            // The first 3 bytes (6 hex chars) of the input are dropped. Two marked layouts are
            // tried first, at an offset of 2 hex chars, or 8 when bit 0x80 of the first remaining
            // byte is set. For example, a PDU starting "00" reads the marker at index 2, and one
            // starting "80" reads it at index 8.
            completeText = null;
            try
            {
                if (hex.Length < 14)
                    return false;

                string pdu = hex[6..];
                int msgRef = -1;
                int totalSegments = -1;
                int segmentIndex = -1;
                string chunk = string.Empty;
                // This stays true only for the 88 fallback layouts, and only then is the prefix
                // stripped after assembly.
                bool segmented = true;

                if (pdu.Length >= 14)
                {
                    int headerByteOneBase = HexByte(pdu, 0);
                    int ceepFixedHexOffset = 2 + ((headerByteOneBase & 0x80) != 0 ? 6 : 0);
                    if (pdu.Length >= ceepFixedHexOffset + 12
                        && string.Equals(pdu.Substring(ceepFixedHexOffset, 6), "BC3F00", StringComparison.OrdinalIgnoreCase))
                    {
                        msgRef = HexByte(pdu, ceepFixedHexOffset + 6);
                        totalSegments = HexByte(pdu, ceepFixedHexOffset + 8);
                        segmentIndex = HexByte(pdu, ceepFixedHexOffset + 10);
                        chunk = pdu[(ceepFixedHexOffset + 12)..];
                        segmented = false;
                    }
                    else if (pdu.Length >= ceepFixedHexOffset + 16
                        && string.Equals(pdu.Substring(ceepFixedHexOffset, 6), "235E00", StringComparison.OrdinalIgnoreCase))
                    {
                        // This variant carries a 2-byte message reference, so total and index sit
                        // 2 hex chars later than in the first variant.
                        msgRef = int.Parse(pdu.Substring(ceepFixedHexOffset + 6, 4), NumberStyles.HexNumber);
                        totalSegments = HexByte(pdu, ceepFixedHexOffset + 12);
                        segmentIndex = HexByte(pdu, ceepFixedHexOffset + 14);
                        chunk = pdu[(ceepFixedHexOffset + 16)..];
                        segmented = false;
                    }
                }

                // Only 88 PDUs may use the unmarked fallback layouts. An 89 PDU with no recognised
                // marker is rejected.
                bool cepByAdmin = hex.StartsWith("88", StringComparison.OrdinalIgnoreCase);

                if (msgRef < 0
                    && cepByAdmin
                    && pdu.StartsWith("BC3F00", StringComparison.OrdinalIgnoreCase)
                    && pdu.Length >= 12)
                {
                    msgRef = HexByte(pdu, 6);
                    totalSegments = HexByte(pdu, 8);
                    segmentIndex = HexByte(pdu, 10);
                    chunk = pdu[12..];
                }
                else if (msgRef < 0 && cepByAdmin)
                {
                    msgRef = HexByte(pdu, 0);
                    totalSegments = HexByte(pdu, 2);
                    segmentIndex = HexByte(pdu, 4);
                    chunk = pdu[6..];
                }
                else if (msgRef < 0)
                {
                    return false;
                }

                // This accepts 1 ≤ index ≤ total ≤ 32. Because of it, a buffer is complete exactly
                // when every index from 1 to total has arrived.
                if (totalSegments < 1 || segmentIndex < 1 || segmentIndex > totalSegments || totalSegments > 32)
                    return false;

                lock (pendingDeliveries)
                {
                    // Buffers left untouched for more than 5 minutes are dropped on every call, so
                    // incomplete messages do not pile up.
                    foreach (string expiredKey in pendingDeliveries
                                 .Where(entry => DateTime.UtcNow - entry.Value.LastUpdated > TimeSpan.FromMinutes(5))
                                 .Select(entry => entry.Key)
                                 .ToList())
                    {
                        pendingDeliveries.Remove(expiredKey);
                    }

                    // For example, ISSI 1234, ref 5 and 3 segments give "1234:5:3". A new message
                    // that reuses the reference with a different count gets a separate buffer.
                    string key = issi + ":" + msgRef + ":" + totalSegments;
                    if (!pendingDeliveries.TryGetValue(key, out var pending))
                    {
                        // The first segment to arrive fixes the count and the strip flag for the
                        // whole message.
                        pending = new ConcatenationBuffer
                        {
                            PartCount = totalSegments,
                            stripPrefix = segmented
                        };
                        pendingDeliveries[key] = pending;
                    }

                    pending.LastUpdated = DateTime.UtcNow;
                    // A repeated segment overwrites the earlier copy and does not move the count
                    // forward.
                    pending.Parts[segmentIndex] = chunk;
                    if (pending.Parts.Count < pending.PartCount)
                        return true;

                    // The buffer is removed before decoding, so a repeat of the last segment
                    // starts a fresh buffer.
                    pendingDeliveries.Remove(key);
                    var sb = new StringBuilder();
                    for (int i = 1; i <= pending.PartCount; i++)
                        sb.Append(pending.Parts.TryGetValue(i, out string? part) ? part : string.Empty);

                    string assembled = sb.ToString();
                    // A 4-char prefix (0046, 0048 or 005C) or a 2-char prefix (80) is removed from
                    // the assembled hex before it is decoded to text.
                    if (pending.stripPrefix)
                    {
                        if (assembled.StartsWith("0046", StringComparison.OrdinalIgnoreCase)
                            || assembled.StartsWith("0048", StringComparison.OrdinalIgnoreCase)
                            || assembled.StartsWith("005C", StringComparison.OrdinalIgnoreCase))
                        {
                            assembled = assembled[4..];
                        }
                        else if (assembled.StartsWith("80", StringComparison.OrdinalIgnoreCase))
                        {
                            assembled = assembled[2..];
                        }
                    }

                    // HexToText maps each byte to the char with the same code, without filtering.
                    completeText = HexToText(assembled).Trim();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.AddLine($"[SDS-CONCAT] {ex.Message}", Log.Mode.most, Lip.ProcessorLogTopic);
                return false;
            }
        }

        /// <summary>
        /// Shared across all devices and threads. Every access goes through
        /// lock(pendingDeliveries).
        /// </summary>
        private static readonly Dictionary<string, ConcatenationBuffer> pendingDeliveries = new();

        private sealed class ConcatenationBuffer
        {
            /// <summary>
            /// This is the expected number of segments. Parts is keyed by the 1-based segment
            /// index.
            /// </summary>
            public int PartCount;
            public DateTime LastUpdated;
            public bool stripPrefix;
            public readonly Dictionary<int, string> Parts = new();
        }

        private static void HandleDeliveryReport(string deviceLabel, int issi, SdsTlHeader header, Action<string, string>? onRadioLine)
        {
            // The status is mapped as follows: 0 is delivered, 1 is consumed, 2–31 is SwMI
            // transfer (0 and 1 are matched earlier), 32–63 is temporarily unavailable, and
            // anything else, including negative values, is rejected.
            int status = header.DeliveryStatus;
            // The receiver is resolved from the message reference first, then from the subscriber
            // name, and finally from the raw ISSI.
            string receiver = Alarmmonitor.Class.SendDataToWeb.SendMessage.ResolveReceiver(header.MessageReference, issi);
            if (string.IsNullOrWhiteSpace(receiver))
                receiver = Subscriber.GetNameFromIssi(issi) ?? issi.ToString();

            string state = status switch
            {
                0 => "delivered",
                1 => "consumed",
                >= 0 and < 32 => "SwMI transfer",
                >= 32 and < 64 => "temporarily unavailable",
                _ => "rejected"
            };

            bool updated = Alarmmonitor.Class.SendDataToWeb.SendMessage.ReportDeliveryState(header.MessageReference, issi, state);
            Log.AddLine(Alarmmonitor.Form.FormMonitor.BuildLogLine(state, Alarmmonitor.Form.FormMonitor.MessageType.SdsMessage, Alarmmonitor.Form.FormMonitor.MessageDirection.Receive, receiver), Log.Mode.minimal, Lip.ProcessorLogTopic);

            // A new list entry is added only when no existing sent-message entry was updated.
            if (!updated)
            {
                Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(
                    state,
                    Alarmmonitor.Form.FormMonitor.MessageType.SdsMessage,
                    Alarmmonitor.Form.FormMonitor.MessageDirection.Receive,
                    receiver,
                    false,
                    string.Empty,
                    deviceLabel,
                    string.Empty,
                    string.Empty);
            }

            onRadioLine?.Invoke(state + ": " + receiver + global::Localization.StringTable.GetCachedString126(), issi.ToString());
        }

        private static void HandleHomeModeDisplay(
            string deviceId,
            string deviceLabel,
            int issi,
            string hex,
            Action<string, string>? onRadioLine)
        {
            string text = ExtractText(hex);
            // Empty text is ignored, so the stored home mode display text keeps its previous
            // value.
            if (text.Length == 0)
                return;

            string sender = Subscriber.GetNameFromIssi(issi) ?? string.Empty;
            // The text is stored per device id, which makes the latest display text per radio
            // available.
            Alarmmonitor.Class.SerialCom.HomeModeDisplayStore.Set(deviceId, text);
            Log.AddLine(Alarmmonitor.Form.FormMonitor.BuildLogLine("hmd: " + text, Alarmmonitor.Form.FormMonitor.MessageType.SdsMessage, Alarmmonitor.Form.FormMonitor.MessageDirection.Receive, sender), Log.Mode.minimal, Lip.ProcessorLogTopic);
            Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(text, Alarmmonitor.Form.FormMonitor.MessageType.SdsMessage, Alarmmonitor.Form.FormMonitor.MessageDirection.Receive, sender, false, string.Empty, deviceLabel, string.Empty, string.Empty);
            onRadioLine?.Invoke("HMD: " + text, issi.ToString());
        }

        /// <summary>
        /// Odd-length input is returned unchanged. Bytes outside printable ASCII 0x20–0x7E become
        /// spaces, so "410A" gives "A ". A non-hex pair throws.
        /// </summary>
        public static string HexToAscii(string hex)
        {
            if (hex.Length % 2 != 0)
                return hex;

            var sb = new StringBuilder();
            for (int i = 0; i + 1 < hex.Length; i += 2)
            {
                int value = int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber);
                sb.Append(value is >= 0x20 and < 0x7F ? (char)value : ' ');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike HexToAscii, this keeps every byte, skips pairs that are not hex, and ignores a
        /// trailing odd character.
        /// </summary>
        public static string HexToText(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return string.Empty;

            var sb = new StringBuilder(hex.Length / 2);
            for (int i = 0; i + 1 < hex.Length; i += 2)
            {
                if (!int.TryParse(hex.AsSpan(i, 2), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out int octet))
                    continue;

                sb.Append((char)octet);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Matching is case-insensitive and by prefix only, so extra detail after these phrases
        /// still matches.
        /// </summary>
        public static bool IsSirenStatusMessage(string msg)
        {
            return msg.StartsWith("Batterie schwach", StringComparison.OrdinalIgnoreCase)
                   || msg.StartsWith("Batterie wieder ok", StringComparison.OrdinalIgnoreCase)
                   || msg.StartsWith("Gehäuse offen", StringComparison.OrdinalIgnoreCase)
                   || msg.StartsWith("Flash defekt", StringComparison.OrdinalIgnoreCase)
                   || msg.StartsWith("Kommunikation getrennt", StringComparison.OrdinalIgnoreCase)
                   || msg.StartsWith("Kommunikation wiederhergestellt", StringComparison.OrdinalIgnoreCase)
                   || msg.StartsWith("Sirene offline", StringComparison.OrdinalIgnoreCase);
        }

        public static void HandleTextSds(string text,
                                         int issi,
                                         string senderName,
                                         string deviceLabel,
                                         string logTopic,
                                         Action<string, string>? onRadioLine = null)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            // The first 24 characters are dropped, and only when the text is longer than that, so
            // a bare prefix is kept.
            if (text.StartsWith("Echo(LIP):", StringComparison.Ordinal) && text.Length > 24)
                text = text.Substring(24);

            var subscriber = Subscriber.GetSubscriberFromIssi(issi);
            bool fShow = true;

            // Siren status texts raise the siren event and are still logged and passed to
            // onRadioLine. They then stop before the list, Telegram, the status check and the
            // triggers.
            if (subscriber != null && subscriber.IstSirene && IsSirenStatusMessage(text))
            {
                Alarmmonitor.Form.FormMonitor.RaiseSirenStatusReceived(subscriber, text);
                fShow = false;
            }

            var displayText = "\"" + text + "\"";

            Log.AddLine(Alarmmonitor.Form.FormMonitor.BuildLogLine(displayText,
                               Alarmmonitor.Form.FormMonitor.MessageType.SdsMessage,
                               Alarmmonitor.Form.FormMonitor.MessageDirection.Receive,
                               senderName),
                        Log.Mode.minimal,
                        logTopic);

            onRadioLine?.Invoke("SDS: " + text, issi.ToString());

            if (!fShow)
                return;

            // When only authorised senders may be shown, texts from unknown ISSIs are logged but
            // go no further.
            if (Settings.ShowOnlyAuthorisedSenders && subscriber == null)
                return;

            Alarmmonitor.Form.FormMonitor.GetThis()?.AddMainListBox(displayText,
                     Alarmmonitor.Form.FormMonitor.MessageType.SdsMessage,
                     Alarmmonitor.Form.FormMonitor.MessageDirection.Receive,
                     senderName, false, string.Empty, deviceLabel, global::Localization.StringTable.GetCachedString96(), string.Empty);

            Alarmmonitor.Class.SendDataToWeb.SendMsgToTelegram.Send(
                Alarmmonitor.Class.SendDataToWeb.SendMsgToTelegram.MsgType.Request,
                Alarmmonitor.Class.SendDataToWeb.SendMsgToTelegram.TextPicture.Text,
                senderName + Environment.NewLine + "SDS: " + text,
                string.Empty,
                false);

            global::AlarmJobs.BrivoZaClient.CheckStatusAsync(global::Localization.StringTable.GetCachedString100(), senderName + Environment.NewLine + "SDS: " + text);

            // Trigger processing runs in the background, so this method returns without waiting
            // for the triggers. The triggers get the quoted display text.
            BackgroundWork.Run("SDS Verarbeitung", async () =>
            {
                await Alarmmonitor.Class.Trigger.TriggerEngine.Process(
                    Alarmmonitor.Class.Trigger.TriggerEventType.Sds,
                    new Alarmmonitor.Class.Trigger.TriggerContext
                    {
                        SdsText = displayText,
                        SenderName = senderName,
                        IsTetra = true,
                        Issi = issi
                    });
            }, logTopic);
        }
    }
}
