using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace Alarmmonitor.Class
{
    /// <summary>Kleine Hilfen fuer Datum, Uhrzeit, Telefonnummern, Hex-Daten und Farben.</summary>
    public static partial class Functions
    {
        private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

        // ---------- Datum und Uhrzeit ----------

        /// <summary>Bringt eine Eingabe wie "1.2.25" oder "010225" in die Form dd.MM.yyyy; Unlesbares bleibt wie es ist.</summary>
        public static string FormatDate(string text)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0) return text;
            string digits = new string(text.Where(char.IsDigit).ToArray());
            if (!text.Any(c => c is '.' or '-' or '/') && (digits.Length == 6 || digits.Length == 8))
                text = digits.Substring(0, 2) + "." + digits.Substring(2, 2) + "." + digits.Substring(4);
            return TryParseDate(text, out DateTime d) ? d.ToString("dd.MM.yyyy", German) : text;
        }

        /// <summary>Bringt eine Eingabe wie "7", "730" oder "7:30" in die Form HH:mm (mit Sekunden HH:mm:ss).</summary>
        public static string FormatTime(string text, bool withSeconds)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0) return text;
            if (text.All(char.IsDigit))
            {
                text = text.Length switch
                {
                    <= 2 => text + ":00",
                    3 or 4 => text[..^2] + ":" + text[^2..],
                    5 or 6 => text[..^4] + ":" + text[^4..^2] + ":" + text[^2..],
                    _ => text
                };
            }
            return TryParseTime(text, out TimeSpan t, true) ? t.ToString(withSeconds ? @"hh\:mm\:ss" : @"hh\:mm") : text;
        }

        public static bool TryParseDate(string text, out DateTime date)
        {
            string[] formats = { "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy", "yyyy-MM-dd" };
            return DateTime.TryParseExact((text ?? string.Empty).Trim(), formats, German, DateTimeStyles.None, out date);
        }

        /// <summary>Liest h:mm, mit <paramref name="allowSeconds"/> auch h:mm:ss; nur Uhrzeiten unter 24 Stunden.</summary>
        public static bool TryParseTime(string text, out TimeSpan time, bool allowSeconds)
        {
            string[] formats = allowSeconds ? new[] { @"h\:mm", @"h\:mm\:ss" } : new[] { @"h\:mm" };
            return TimeSpan.TryParseExact((text ?? string.Empty).Trim(), formats, German, out time)
                   && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);
        }

        // ---------- Telefonnummern und ISSI ----------

        /// <summary>Nur Ziffern und ein fuehrendes '+'; "00" am Anfang wird zu "+".</summary>
        public static string NormalizePhoneNumber(string number)
        {
            string n = (number ?? string.Empty).Trim();
            bool plus = n.StartsWith('+');
            n = new string(n.Where(char.IsDigit).ToArray());
            if (!plus && n.StartsWith("00")) { plus = true; n = n.Substring(2); }
            return plus && n.Length > 0 ? "+" + n : n;
        }

        /// <summary>Eine deutsche Nummer in nationaler Form: "+49 171 …" wird "0171…".</summary>
        public static string PhoneToNational(string number)
        {
            string n = NormalizePhoneNumber(number);
            return n.StartsWith("+49") ? "0" + n.Substring(3) : n;
        }

        /// <summary>Die letzten sieben Ziffern einer TETRA-Kennung als Zahl, z. B. 26100800 → 6100800.</summary>
        public static bool TryParseIssiLast7(string text, out int issi)
        {
            string digits = new string((text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length > 7) digits = digits.Substring(digits.Length - 7);
            return int.TryParse(digits, out issi);
        }

        // ---------- Hex ----------

        public static long HexToInt(string hex)
            => long.Parse((hex ?? string.Empty).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        /// <summary>Hex-Bytes als Text (ISO-8859-1, wie SDS-Text uebertragen wird).</summary>
        public static string HexToString(string hex)
            => string.IsNullOrEmpty(hex) ? string.Empty : Encoding.Latin1.GetString(Convert.FromHexString(hex));

        /// <summary>Entfernt Zeichen, die ein SDS-Text nicht uebertragen kann (alles ausserhalb ISO-8859-1 und Steuerzeichen ausser Zeilenumbruch).</summary>
        public static string RemoveInvalidChars(string text)
            => new string((text ?? string.Empty).Where(c => c <= '\u00FF' && (!char.IsControl(c) || c == '\n' || c == '\r')).ToArray());

        // ---------- Dateien ----------

        /// <summary>Die Datei mit den vorbereiteten Callout-Texten.</summary>
        public static string GetAlarmDatafile() => Path.Combine(Settings.dataDir, "CallOutTexte.txt");

        /// <summary>Das Logo fuer Berichte, oder null, wenn keins hinterlegt ist.</summary>
        public static byte[]? LoadLogo()
        {
            string path = Path.Combine(Settings.dataDir, "logo.png");
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>Legt eine unlesbare Datendatei als Datei.yyyyMMddHHmmss.bak daneben ab, bevor das naechste Speichern sie ersetzt; ein Fehler dabei wird uebergangen.</summary>
        public static void CopyAside(string path)
        {
            try { File.Copy(path, path + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", false); } catch { }
        }

        // ---------- Farben ----------

        public static Brush ToBrush(System.Drawing.Color color)
        {
            var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            brush.Freeze();
            return brush;
        }

        /// <summary>Hinter- und Vordergrund eines Listeneintrags: Alarme rot, Fehler orange, sonst ohne Hervorhebung.</summary>
        public static (Brush Background, Brush Foreground) GetItemBrushes(string text)
        {
            text ??= string.Empty;
            if (text.Contains("Alarm", StringComparison.OrdinalIgnoreCase) || text.Contains("Callout", StringComparison.OrdinalIgnoreCase))
                return (ToBrush(MonitorColors.WarningRed), Brushes.White);
            if (text.Contains("Fehler", StringComparison.OrdinalIgnoreCase) || text.Contains("Error", StringComparison.OrdinalIgnoreCase))
                return (ToBrush(MonitorColors.WarningOrange), Brushes.Black);
            return (Brushes.Transparent, Brushes.White);
        }

        /// <summary>Schriftfarbe des Stichworts im Bericht: Brand rot, technische Hilfe blau, sonst schwarz.</summary>
        public static string GetKeywordColor(string keyword)
        {
            string k = (keyword ?? string.Empty).Trim().ToUpperInvariant();
            if (k.StartsWith('B') || k.StartsWith('F')) return "#E53935";
            if (k.StartsWith('H') || k.StartsWith("TH")) return "#1E88E5";
            return "#000000";
        }
    }
}
