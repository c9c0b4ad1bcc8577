/*
 * Holds shared colour values for the monitor UI. The System.Drawing colours are mutable static
 * fields. Three WPF brushes are built once from the same gray values and frozen.
 */
namespace Alarmmonitor.Class
{
    internal class MonitorColors
    {
        /// <summary>
        /// These fields are not readonly, so assigning one changes it for every user; the brush
        /// fields below keep their own values regardless.
        /// </summary>
        public static System.Drawing.Color WarningYellow = System.Drawing.Color.FromArgb(255, 235, 59);
        public static System.Drawing.Color WarningOrange = System.Drawing.Color.FromArgb(251, 140, 0);
        public static System.Drawing.Color WarningRed = System.Drawing.Color.FromArgb(229, 57, 53);
        public static System.Drawing.Color WarningPurple = System.Drawing.Color.FromArgb(136, 14, 79);
        public static System.Drawing.Color LightOrange = System.Drawing.Color.FromArgb(235, 147, 80);
        public static System.Drawing.Color LightGreen = System.Drawing.Color.FromArgb(132, 255, 128);
        public static System.Drawing.Color BackGroundGray = System.Drawing.Color.FromArgb(70, 70, 70);
        public static System.Drawing.Color ModulGray = System.Drawing.Color.FromArgb(40, 40, 40);
        public static System.Drawing.Color ModulGray2 = System.Drawing.Color.FromArgb(30, 30, 30);

        // Frozen WPF brushes
        public static readonly System.Windows.Media.Brush BackGroundGrayBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(255, 70, 70, 70));
        public static readonly System.Windows.Media.Brush ModulGrayBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(255, 40, 40, 40));
        public static readonly System.Windows.Media.Brush ModulGray2Brush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(255, 30, 30, 30));

        /// <summary>
        /// Freezing makes the brush read-only and lets WPF use it from any thread, which lets one
        /// static instance be shared by all windows.
        /// </summary>
        private static System.Windows.Media.Brush CreateFrozenBrush(System.Windows.Media.Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
