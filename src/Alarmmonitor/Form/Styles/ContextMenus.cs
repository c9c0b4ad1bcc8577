using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Alarmmonitor.Form.Styles
{
    /// <summary>Builds the dark context menus and their entries used across the windows.</summary>
    public static class ContextMenus
    {
        private static readonly Brush MenuBackground = Frozen(Color.FromRgb(40, 40, 40));

        public static ContextMenu Erzeuge()
            => new ContextMenu { Background = MenuBackground, Foreground = Brushes.White, BorderBrush = Brushes.Gray };

        /// <summary>
        /// An entry with a header and a second text: an image path ("/Material/Edit.png") becomes
        /// the icon, any other text the tooltip.
        /// </summary>
        public static MenuItem MenuEntry(string header, string info, RoutedEventHandler? click)
        {
            var item = new MenuItem { Header = header, Foreground = Brushes.White };
            if (!string.IsNullOrEmpty(info) && info.StartsWith('/') && info.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                try { item.Icon = new Image { Width = 16, Height = 16, Source = new BitmapImage(new Uri("pack://application:,,," + info)) }; }
                catch (Exception) { } // the image files are not part of the source tree
            }
            else if (!string.IsNullOrEmpty(info))
                item.ToolTip = info;
            if (click != null) item.Click += click;
            return item;
        }

        public static MenuItem Untermenue(string header, string toolTip)
            => new MenuItem { Header = header, ToolTip = toolTip, Foreground = Brushes.White, Background = MenuBackground };

        public static Separator Trenner() => new Separator();

        private static Brush Frozen(Color colour)
        {
            var brush = new SolidColorBrush(colour);
            brush.Freeze();
            return brush;
        }
    }
}
