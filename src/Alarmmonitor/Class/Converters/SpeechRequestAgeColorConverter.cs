/*
 * Colours a request by its age. The time elapsed since the bound DateTime, as a fraction of 120
 * seconds, drives a blend from green through gold to red. Any value that is not a DateTime gets
 * gray.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Alarmmonitor.Class.Converters
{
    public class SpeechRequestAgeColorConverter : IValueConverter
    {
        private static readonly Color Green = Colors.LimeGreen;
        private static readonly Color Orange = Colors.Gold;
        private static readonly Color Red = Colors.Red;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTime requestTime)) return Brushes.Gray;

            // 0.0..1.0 = 0..120 vergangene Sekunden
            var progress = (DateTime.Now - requestTime).TotalSeconds / 120.0;
            // Future times clamp to 0, and requests older than 120 s stay fully red.
            progress = Math.Max(0, Math.Min(1, progress));

            Color c;
            // Example: 30 s gives progress 0.25, halfway from green to gold. 90 s gives 0.75,
            // halfway from gold to red.
            if (progress < 0.5)
            {
                c = Blend(Green, Orange, progress * 2);
            }
            else
            {
                c = Blend(Orange, Red, (progress - 0.5) * 2);
            }
            return new SolidColorBrush(c);
        }

        /// <summary>
        /// Interpolates each channel linearly and truncates it with the byte cast. FromRgb gives an
        /// opaque colour.
        /// </summary>
        private static Color Blend(Color a, Color b, double t)
        {
            return Color.FromRgb(
                (byte)(a.R + (b.R - a.R) * t),
                (byte)(a.G + (b.G - a.G) * t),
                (byte)(a.B + (b.B - a.B) * t));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
