/*
 * Picks black or white text for a request by its age, measured against DateTime.Now as a 0..1
 * fraction of 120 seconds.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Alarmmonitor.Class.Converters
{
    public class SpeechRequestForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-DateTime value gets white.
            if (!(value is DateTime requestTime)) return Brushes.White;

            var progress = (DateTime.Now - requestTime).TotalSeconds / 120.0;
            progress = Math.Max(0, Math.Min(1, progress));

            // 0..90s: Schwarz, >90s: Weiss
            if (progress < 0.25) return Brushes.Black;
            // 0.75 of 120 s is 90 s, so exactly 90 s already gives white.
            if (progress < 0.75) return Brushes.Black;
            return Brushes.White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
