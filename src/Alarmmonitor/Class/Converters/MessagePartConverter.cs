/*
 * Formats messages as a line of bracketed segments and splits such lines back into time,
 * Bearbeiter, sender and text for display. Zerlege reads the segments in the order Baue writes
 * them, each ending at the next ']'. Convert returns the field chosen by the binding parameter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Alarmmonitor.Class.Converters
{
    /// <summary>
    /// Praegt Meldungen als "[Zeit] [Bearbeiter] [Absender]  Text" und zerlegt sie fuer die
    /// Anzeige in die vier Felder.
    /// </summary>
    public class MessagePartConverter : IValueConverter
    {
        private const string OriginalPraefix = "von:";

        /// <summary>
        /// The time is formatted with the GetCachedString92 pattern. A blank or null sender leaves
        /// the sender segment out, and a given sender is trimmed and prefixed with aWi.
        /// </summary>
        public static string Baue(DateTime zeitpunkt, string bearbeiter,
                                  string? absender, string text)
        {
            var markierung = string.IsNullOrWhiteSpace(absender)
                ? Localization.StringTable.GetCachedString20()
                : Localization.StringTable.TF() + Localization.StringTable.aWi() + Localization.StringTable.GetCachedString94() + absender.Trim() + Localization.StringTable.aWJ();
            return $"{Localization.StringTable.TF()}{zeitpunkt.ToString(Localization.StringTable.GetCachedString92())}{Localization.StringTable.aWj()}{bearbeiter}{Localization.StringTable.aWJ()}{markierung}{text}";
        }

        public static (string Zeit, string Bearbeiter, string Absender, string Text) Zerlege(string? row)
        {
            var s = row ?? Localization.StringTable.GetCachedString20();
            // A row that does not begin with the TF marker is returned whole as text, with the
            // other three fields set to GetCachedString20.
            if (!s.StartsWith(Localization.StringTable.TF()))
            {
                return (Localization.StringTable.GetCachedString20(), Localization.StringTable.GetCachedString20(), Localization.StringTable.GetCachedString20(), s);
            }

            // A missing ']', or one at index 0, also gives the whole row as text.
            var ende1 = s.IndexOf(']');
            if (ende1 <= 0)
            {
                return (Localization.StringTable.GetCachedString20(), Localization.StringTable.GetCachedString20(), Localization.StringTable.GetCachedString20(), s);
            }

            // The time runs from index 1 up to the first ']', so only one character of the opening
            // marker is skipped.
            var zeit = s.Substring(1, ende1 - 1);
            var rest = s.Substring(ende1 + 1).TrimStart();
            var bearbeiter = Localization.StringTable.GetCachedString20();
            // The Bearbeiter and sender segments are optional. If one lacks its closing ']', the
            // rest, marker included, stays in the text.
            if (rest.StartsWith(Localization.StringTable.TF()))
            {
                var ende2 = rest.IndexOf(']');
                if (ende2 > 0)
                {
                    bearbeiter = rest.Substring(1, ende2 - 1);
                    rest = rest.Substring(ende2 + 1).TrimStart();
                }
            }

            var absender = Localization.StringTable.GetCachedString20();
            if (rest.StartsWith(Localization.StringTable.TF()))
            {
                var ende3 = rest.IndexOf(']');
                if (ende3 > 0)
                {
                    absender = rest.Substring(1, ende3 - 1).Trim();
                    // Strips the aWi prefix that Baue writes, ignoring case, so only the sender
                    // name remains.
                    if (absender.StartsWith(Localization.StringTable.aWi(), StringComparison.OrdinalIgnoreCase))
                        absender = absender.Substring(Localization.StringTable.aWi().Length).Trim();
                    rest = rest.Substring(ende3 + 1).TrimStart();
                }
            }

            return (zeit, bearbeiter, absender, rest);
        }

        public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        {
            var (zeit, bearbeiter, absender, text) = Zerlege(value as string);
            // A null parameter falls back to aOz(). The parameter is lowercased, and an unknown
            // one returns the text. The aWl case yields a Visibility, so a sender field can
            // collapse when the sender is empty.
            return (parameter as string ?? Localization.StringTable.aOz()).ToLowerInvariant() switch
            {
                var p when p == Localization.StringTable.aWK() => zeit,
                var p when p == Localization.StringTable.aWk() || p == Localization.StringTable.aWL() => bearbeiter,
                var p when p == Localization.StringTable.aDO() => absender,
                var p when p == Localization.StringTable.aWl() => absender.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
                _ => (object)text
            };
        }

        public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
