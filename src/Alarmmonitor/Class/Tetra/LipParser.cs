/*
 * Turns a hex-encoded LIP report into a LipReport and then into one line of display text. IsLipPdu
 * checks the raw string's shape. Parse expands the hex into a string of '0'/'1' characters with
 * Bits and reads it through a BitReader that starts after the first octet. ParseShort or ParseLong
 * then fills the report in a fixed field order. Unset numeric fields stay at -1 and unset
 * coordinates stay null, and BuildText skips them when it formats the report with the text
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Alarmmonitor.Class.Tetra
{
    // Location Information Protocol (LIP) reports as carried by TETRA, hex encoded.
    // LIP is a bit level protocol, so its fields are never byte aligned.

    public class LipReport
    {

        public int PduType;   // 0 = Short Location Report, 1 = other LIP message
        public int PduTypeExtension = -1;   // 3 with PduType 1 = Long Location Report
        /// <summary>
        /// -1 means the report did not carry the field, so BuildText leaves it out.
        /// </summary>
        public int TimeElapsed = -1;
        public double? Latitude;                     // degrees
        public double? Longitude;                    // degrees
        /// <summary>
        /// Raw 3-bit code, set only by short reports; long reports leave it at -1 and may set
        /// UncertaintyMeters instead.
        /// </summary>
        public int PositionError = -1;
        public double? UncertaintyMeters;   // expected error in metres
        public int Velocity = -1;     // raw 7-bit value, 127 = not known
        public double? Direction;                    // degrees
        public int ReasonForSending = -1;
        public bool HasPosition => Latitude.HasValue && Longitude.HasValue;
        /// <summary>
        /// A report at exactly 0,0 has a position but does not count as a fix.
        /// </summary>
        public bool HasFix => HasPosition && (Latitude.Value != 0 || Longitude.Value != 0);

        /// <summary>
        /// A PduType 1 report with extension 5 is named "Unknown PDU type 1:5"; a short report
        /// never has an extension, so no suffix is added for it.
        /// </summary>
        public string PduName => PduType switch
        {
            0 => "Short",
            1 when PduTypeExtension == 3 => "Long",
            _ => $"Unknown PDU type {PduType}" + (PduTypeExtension >= 0 ? $":{PduTypeExtension}" : "")
        };

        /// <summary>
        /// With an empty sender the header omits the name. Only the position uses the invariant
        /// culture; the interpolated lines format with the current culture.
        /// </summary>
        public string BuildText(string senderName)
        {
            var lines = new List<string>
            {
                string.IsNullOrWhiteSpace(senderName) ? $"[LIP] {PduName} Location Report" : $"[LIP] {senderName} — {PduName} Location Report"
            };
            if (HasPosition)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Position: {0:N6}, {1:N6}", Latitude.Value, Longitude.Value));
            // A position error code takes precedence, so uncertainty only shows when no code was
            // read.
            if (PositionError >= 0) lines.Add("Position error: " + LipParser.PositionErrorText(PositionError));
            else if (UncertaintyMeters.HasValue) lines.Add($"Uncertainty: {UncertaintyMeters.Value:0} m");
            if (Velocity >= 0) lines.Add("Velocity: " + LipParser.VelocityText(Velocity));
            if (Direction.HasValue) lines.Add($"Direction: {Direction.Value:0}°");
            if (TimeElapsed >= 0) lines.Add("Time elapsed: " + LipParser.TimeElapsedText(TimeElapsed));
            if (ReasonForSending >= 0) lines.Add("Reason: " + LipParser.ReasonText(ReasonForSending));
            return string.Join(" • ", lines);
        }
    }

    public static class LipParser
    {
        public const string ProtocolIdentifier = "0A";

        public static bool IsLipPdu(string rxData)
        {
            if (string.IsNullOrWhiteSpace(rxData)) return false;
            var t = rxData.Trim();
            // At least 11 octets, each written as two hex characters; an odd length cannot be
            // split into octets.
            if (t.Length < 22 || t.Length % 2 != 0) return false;   // every octet is two hex characters
            if (!t.StartsWith(ProtocolIdentifier, StringComparison.OrdinalIgnoreCase)) return false;
            // Checking every character here keeps Bits from meeting a non-hex digit.
            return t.All(Uri.IsHexDigit);
        }

        public static LipReport Parse(string rxData)
        {
            if (!IsLipPdu(rxData)) return null;
            try
            {
                // The 8-bit offset skips the "0A" identifier octet.
                var r = new BitReader(Bits(rxData.Trim()), offset: 8);   // skip the protocol identifier
                var report = new LipReport { PduType = r.ReadBits(2) };
                if (report.PduType == 0) return ParseShort(report, r);
                report.PduTypeExtension = r.ReadBits(4);
                // Any other type/extension pair returns with just these two fields set.
                if (report.PduType == 1 && report.PduTypeExtension == 3) return ParseLong(report, r);
                return report;
            }

            catch (Exception)
            {
                return null;
            }
        }

        private sealed class BitReader
        {
            private readonly string bits;
            private int position;
            public BitReader(string bits, int offset) { this.bits = bits; position = offset; }
            public int ReadBits(int width)
            {
                if (position + width > bits.Length) throw new InvalidOperationException("Report ran out of bits.");
                int value = 0;
                for (int i = 0; i < width; i++) value = (value << 1) | (bits[position + i] == '1' ? 1 : 0);
                position += width; return value;
            }
            /// <summary>
            /// No bounds check; a skip past the end only surfaces at the next ReadBits.
            /// </summary>
            public void SkipBits(int width) => position += width;
        }

        // ----- Short Location Report -----

        private static LipReport ParseShort(LipReport report, BitReader r)
        {
            // Fields are 2+25+24+3+7+4+1 bits, plus 8 more when a reason is present.
            report.TimeElapsed = r.ReadBits(2);
            report.Longitude = DecodeLongitude(r.ReadBits(25));
            report.Latitude = DecodeLatitude(r.ReadBits(24));
            report.PositionError = r.ReadBits(3);
            report.Velocity = r.ReadBits(7);
            // Sixteen sectors: raw 6 gives 135°.
            report.Direction = r.ReadBits(4) * 22.5;
            // A flag bit of 0 means an 8-bit reason code follows.
            if (r.ReadBits(1) == 0) report.ReasonForSending = r.ReadBits(8);
            return report;
        }

        // ----- Long Location Report -----

        private static LipReport ParseLong(LipReport report, BitReader r)
        {
            // Types 0 and 3 carry no time bits.
            int timeType = r.ReadBits(2);      // 1 = time elapsed follows, 2 = 24 bits follow
            if (timeType == 1) report.TimeElapsed = r.ReadBits(2);
            else if (timeType == 2) r.SkipBits(24);

            int shapeType = r.ReadBits(4);     // only shapes 1 and 2 are read
            // The report returns without a position, so HasPosition is false.
            if (shapeType is not 1 and not 2) return report;   // a shape we don't read

            report.Longitude = DecodeLongitude(r.ReadBits(25));
            report.Latitude = DecodeLatitude(r.ReadBits(24));

            // For example, raw 10 gives 2 × 1.038^10 ≈ 2.90 m.
            if (shapeType == 2) report.UncertaintyMeters = DecodeUncertaintyMeters(r.ReadBits(6));

            int velocityType = r.ReadBits(3);
            switch (velocityType)
            {
                case 0: break;   // no velocity
                case 1: report.Velocity = r.ReadBits(7); break;
                case 2: report.Velocity = r.ReadBits(7); report.Direction = r.ReadBits(4) * 22.5; break;
                case 3: report.Velocity = r.ReadBits(7); report.Direction = r.ReadBits(4) * 22.5; r.SkipBits(5); break;
                // The 8-bit direction has 256 steps: raw 64 gives 90°.
                case 5: report.Velocity = r.ReadBits(7); report.Direction = r.ReadBits(8) * 360.0 / 256.0; break;
                case 6: report.Velocity = r.ReadBits(7); report.Direction = r.ReadBits(8) * 360.0 / 256.0; r.SkipBits(5); break;
                // Velocity types 4 and 7 end parsing here, so no reason is read.
                default: return report;   // reserved
            }

            // One bit is passed over before the reason flag.
            r.SkipBits(1);
            if (r.ReadBits(1) == 0) report.ReasonForSending = r.ReadBits(8);
            return report;
        }

        // ----- shared fields -----

        // 25-bit two's complement, 360 / 2^25 degrees per step
        private static double DecodeLongitude(int raw)
        {
            // The top bit is the sign: raw 2^24 becomes -2^24, which gives -180°.
            int signed = raw >= (1 << 24) ? raw - (1 << 25) : raw;
            return signed * 360.0 / (1 << 25);
        }

        // 24-bit two's complement, 180 / 2^24 degrees per step
        private static double DecodeLatitude(int raw)
        {
            // Raw 2^22 gives 2^22 × 180 / 2^24 = 45°.
            int signed = raw >= (1 << 23) ? raw - (1 << 24) : raw;
            return signed * 180.0 / (1 << 24);
        }

        // 2 * 1.038^n metres
        private static double DecodeUncertaintyMeters(int exponentStep) => 2.0 * Math.Pow(1.038, exponentStep);

        /// <summary>
        /// Raw codes 0–2 have a text; code 3 falls to "Not known".
        /// </summary>
        public static string TimeElapsedText(int value) => value switch
        {
            0 => "Not reported",
            1 => "0 - 5 s",
            2 => "5 - 120 s",
            _ => "Not known"
        };

        public static string PositionErrorText(int value) => value switch
        {
            0 => "Less than 2 m",
            1 => "Less than 20 m",
            2 => "Less than 200 m",
            3 => "Less than 2 km",
            4 => "Less than 20 km",
            5 => "Less than 200 km",
            6 => "Greater than 200 km",
            _ => "Not known"
        };

        /// <summary>
        /// Uses VelocityKmh, so code 127 and negative values show "Not known".
        /// </summary>
        public static string VelocityText(int value)
        {
            var kmh = VelocityKmh(value);
            // The value is rounded from the VelocityKmh result and shown with a "km/h" suffix.
            return kmh.HasValue ? $"{kmh} km/h" : "Not known";
        }

        // 0-28 as is, above that 16 * 1.038^(value - 13); 127 = not known
        public static int? VelocityKmh(int value)
        {
            // Values 0–28 pass through. Raw 29 gives 16 × 1.038^16 ≈ 29 km/h, and raw 40 gives 16
            // × 1.038^27 ≈ 43.8, which rounds to 44.
            if (value < 0 || value == 127) return null;
            return value <= 28 ? value : (int)Math.Round(16 * Math.Pow(1.038, value - 13));
        }

        /// <summary>
        /// Codes without a text are shown as "Code n".
        /// </summary>
        public static string ReasonText(int value) => value switch
        {
            0 => "Emergency",
            1 => "Set up",
            2 => "Change of location criteria",
            3 => "Status change",
            4 => "Response",
            5 => "Restoration",
            6 => "Other",
            32 => "Driving",
            129 => "New User",
            130 => "Tune",
            _ => $"Code {value}"
        };

        // each hex character becomes its four bits
        private static string Bits(string h)
        {
            // Each hex character expands to four bit characters, most significant first: 'A' is
            // 10, which the masks 8, 4, 2, 1 turn into "1010".
            var b = new char[h.Length * 4];
            for (int i = 0; i < h.Length; i++)
            {
                int v = Convert.ToInt32(h[i].ToString(), 16);
                for (int k = 0; k < 4; k++) b[i * 4 + k] = (v & (8 >> k)) != 0 ? '1' : '0';
            }
            return new string(b);
        }
    }
}
