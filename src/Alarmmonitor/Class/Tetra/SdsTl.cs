/*
 * Parses the header of an SDS-TL PDU given as hex and, for an incoming SDS-TRANSFER that asks for
 * a delivery report, sends an SDS-REPORT back to the sender. ParseHeader reads the hex two
 * characters per byte and returns null for anything too short or not hex. SendIfRequestedAsync
 * uses that header to decide whether to answer and to build the report. It sends under
 * ModemGate.Gate so the report does not interleave with other modem sends, and it logs failures
 * instead of throwing.
 */
using System.Globalization;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>Art einer eingegangenen SDS-PDU (SdsIncoming.Classify).</summary>
    public enum SdsPduKind { Unknown, Lip, RemoteControl, HomeModeDisplay, Callout, Text }

    /// <summary>
    /// Kopf einer SDS-TL-PDU (ETSI EN 300 392-2, 29.4): Byte 0 Protokoll-ID, Byte 1 Nachrichtentyp
    /// (obere 4 Bit: 0 SDS-TRANSFER, 1 SDS-REPORT) und Zustellbericht-Anforderung (Bit 3-2).
    /// TRANSFER: Byte 2 Nachrichtenreferenz. REPORT: Byte 2 Zustellstatus, Byte 3 Nachrichtenreferenz.
    /// </summary>
    public sealed class SdsTlHeader
    {
        public int ProtocolId;
        public int MessageType;
        public int DeliveryReportRequest;
        public int MessageReference;
        /// <summary>
        /// Stays -1 unless ParseHeader reads an SDS-REPORT, which is the only case where byte 2 is
        /// a status.
        /// </summary>
        public int DeliveryStatus = -1;

        public bool IsReport => MessageType == 1;
    }

    public static class SdsDeliveryReport
    {
        /// <summary>
        /// Byte n is the two hex characters starting at offset n*2; for example, index 3 reads
        /// characters 6 and 7.
        /// </summary>
        private static int Byte(string hex, int index) => int.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber);

        public static SdsTlHeader? ParseHeader(string? hex)
        {
            // At least three bytes are needed for a TRANSFER. The hex check means the parses in
            // Byte cannot throw for these first bytes.
            if (string.IsNullOrWhiteSpace(hex) || hex.Length < 6 || !hex.All(Uri.IsHexDigit)) return null;
            var header = new SdsTlHeader { ProtocolId = Byte(hex, 0) };
            int b1 = Byte(hex, 1);
            // Example: b1 = 0x1C gives MessageType 1 (report) and DeliveryReportRequest (0x1C >>
            // 2) & 3 = 3.
            header.MessageType = b1 >> 4;
            header.DeliveryReportRequest = (b1 >> 2) & 0x03;
            if (header.IsReport)
            {
                // A REPORT carries a fourth byte, so it needs at least eight hex characters.
                if (hex.Length < 8) return null;
                header.DeliveryStatus = Byte(hex, 2);
                header.MessageReference = Byte(hex, 3);
            }
            else
            {
                header.MessageReference = Byte(hex, 2);
            }
            return header;
        }

        /// <summary>
        /// Beantwortet eine SDS-TRANSFER mit Zustellbericht-Anforderung mit einem SDS-REPORT
        /// (Status 0 "empfangen", bei angefordertem Verbrauchsbericht 2 "verbraucht").
        /// </summary>
        public static async Task SendIfRequestedAsync(IRadioDevice device, string issi, string pdu, string deviceLabel)
        {
            try
            {
                SdsTlHeader? header = ParseHeader(pdu);
                // Only a TRANSFER with a non-zero report request is answered. A missing device,
                // unparsable hex or a report returns without sending.
                if (device == null || header == null || header.IsReport || header.MessageType != 0 || header.DeliveryReportRequest == 0)
                    return;

                // Request values 2 and 3 (bit 0x02 set) give status 2; request 1 gives status 0.
                int status = (header.DeliveryReportRequest & 0x02) != 0 ? 0x02 : 0x00;
                // Example: protocol ID 130, status 2 and reference 5 give "82100205".
                string report = header.ProtocolId.ToString("X2") + "10" + status.ToString("X2") + header.MessageReference.ToString("X2");

                await ModemGate.Gate.WaitAsync();
                try
                {
                    // The last argument is four times the hex length, that is, the number of bits
                    // in the report.
                    await device.SendCmgsAsync(issi, report, true, TimeSpan.FromSeconds(10), report.Length * 4);
                }
                finally
                {
                    ModemGate.Gate.Release();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the send, ends here, so the caller's receive
                // path keeps running.
                Log.AddLine($"[SDS-REPORT] {deviceLabel} {issi}: {ex.Message}", Log.Mode.most, Lip.ProcessorLogTopic);
            }
        }
    }

    public static class Lip
    {
        /// <summary>Log-Thema der SDS-/LIP-Verarbeitung.</summary>
        public const string ProcessorLogTopic = "SDS";
    }
}
