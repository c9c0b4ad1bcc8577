/*
 * Scales a design font size, taken from the converter parameter, by the ratio of the bound width
 * to DesignWidth, for use in WPF bindings. ConvertBack is not supported.
 */
using System.Globalization;
using System.Windows.Data;

namespace Alarmmonitor.Class.Converters
{
    /// <summary>
    /// Skaliert eine Schriftgroesse relativ zur Bildschirmbreite. Design-Groesse bei DesignWidth,
    /// bei groesseren oder kleineren Aufloesungen proportional, begrenzt auf MinScale..MaxScale
    /// und nie kleiner als MinFontSize.
    /// </summary>
    public class FontScaleConverter : IValueConverter
    {
        public const double DesignWidth = 1920d;
        public const double MinScale = 0.3;
        public const double MaxScale = 1.25;
        public const double MinFontSize = 8d;

        /// <summary>
        /// Example: width 960 with size 16 gives scale 0.5, so 8. Width 3840 clamps to 1.25, so 20.
        /// Width 300 clamps to 0.3, giving 4.8, which is raised to 8.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var baseSize = ParseBase(parameter);
            if (baseSize <= 0) baseSize = 16d; // Default-Designgroesse

            // Only a boxed double counts as a width. Any other type gives 0, so the base size is
            // returned unscaled and without the MinFontSize floor.
            double width = value switch
            {
                double d => d,
                _ => 0d
            };
            if (double.IsNaN(width) || width <= 0) return baseSize;

            var scale = width / DesignWidth;
            scale = Math.Max(MinScale, Math.Min(MaxScale, scale));
            var size = baseSize * scale;
            return size < MinFontSize ? MinFontSize : size;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();

        /// <summary>
        /// Accepts a double or a string parsed with invariant culture. Anything else gives 0, which
        /// Convert replaces by 16.
        /// </summary>
        private static double ParseBase(object p)
        {
            if (p is double d) return d;
            if (p is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                return v;
            return 0d;
        }
    }
}
