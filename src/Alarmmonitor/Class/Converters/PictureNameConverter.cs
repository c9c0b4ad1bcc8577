using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Data;

namespace Alarmmonitor.Class.Converters
{
    /// <summary>
    /// Macht aus einem Bilddateinamen einen anzeigbaren Namen: nur der Basisname ohne
    /// Endung, Unterstriche/Bindestriche werden zu Leerzeichen, CamelCase wird in Woerter
    /// aufgetrennt und wortweise angeglichen. Leere Dateinamen liefern keinen Text.
    /// </summary>
    public class PictureNameConverter : IValueConverter
    {
        /// <summary>Keine Bilddatei.</summary>
        public const string KeinBild = "Leer";

        public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
            => Schoen(value as string);

        public static string Schoen(string? datei)
        {
            // Null or whitespace-only input gives an empty result.
            var roh = (datei ?? Localization.StringTable.GetCachedString20()).Trim();
            if (roh.Length == 0) return Localization.StringTable.GetCachedString20();
            // One reserved name is returned unchanged instead of being reformatted.
            if (roh.Equals(Localization.StringTable.TextAt1182(), StringComparison.Ordinal)) return roh;

            var basis = Path.GetFileNameWithoutExtension(roh);
            // Unterstriche/Bindestriche werden zu Leerzeichen, ebenso wird vor einem
            // Grossbuchstaben nach einem Kleinbuchstaben getrennt (TSFmanSRD -> TSFman SRD).
            var aufgetrennt = new StringBuilder();
            for (int i = 0; i < basis.Length; i++)
            {
                var zeichen = basis[i];
                if (zeichen is '_' or '-') { aufgetrennt.Append(' '); continue; }
                // A split is made only at a lower-to-upper change, so runs of capitals such as
                // "SRD" stay together.
                if (i > 0 && char.IsUpper(zeichen) && char.IsLower(basis[i - 1]))
                    aufgetrennt.Append(' ');
                aufgetrennt.Append(zeichen);
            }
            // RemoveEmptyEntries drops the empty words left by doubled or trailing separators, so
            // every word has a first character for the upper-casing below.
            var woerter = aufgetrennt.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Woerter ohne Grossbuchstaben bekommen einen grossen Anfangsbuchstaben
            for (int i = 0; i < woerter.Length; i++)
            {
                // Words that already contain a capital keep their casing, so mixed forms such as
                // "TSFman" are not altered.
                if (!woerter[i].Any(char.IsUpper))
                    woerter[i] = char.ToUpper(woerter[i][0]) + woerter[i].Substring(1);
            }
            var schoen = string.Join(Localization.StringTable.GetCachedString94(), woerter);
            // If nothing is left, for example from a base name made only of '_' or '-', the
            // trimmed input is returned.
            return schoen.Length > 0 ? schoen : roh;
        }

        public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
