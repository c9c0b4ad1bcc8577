/*
 * Maps a status string to one of four shared, frozen chip brushes. Any value that matches none of
 * the three table strings, including null and non-strings, gets red.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Alarmmonitor.Class.Converters
{
    /// <summary>Status-Chip-Farbe fuer IncidentState.</summary>
    public class IncidentStateBrushConverter : IValueConverter
    {
        /// <summary>
        /// Freezing makes each brush immutable, so the single static instances can be handed to
        /// every binding and used from any thread.
        /// </summary>
        private static Brush Br(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }

        private static readonly Brush red = Br(0xD3, 0x2F, 0x2F);
        private static readonly Brush amber = Br(0xE6, 0x9A, 0x1E);
        private static readonly Brush green = Br(0x2E, 0x7D, 0x32);
        private static readonly Brush neutral = Br(0x5A, 0x5A, 0x5A);

        /// <summary>
        /// The value is lowercased invariantly before it is compared with the table strings.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            (value as string)?.ToLowerInvariant() switch
            {
                var s when s == Localization.StringTable.px() => green,
                var s when s == Localization.StringTable.pY() => amber,
                var s when s == Localization.StringTable.PL() => neutral,
                _ => red
            };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }
}
