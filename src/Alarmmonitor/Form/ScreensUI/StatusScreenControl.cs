/*
 * Puts the bottom progress bar and a black clipping canvas into a dock panel. Each SetTiles call
 * then fills the canvas with one element per tile, replacing everything that was there before.
 * Each element takes its tile as DataContext and binds its canvas position, and for vehicles its
 * texts and colours, to the tile's properties. Dragging changes the tile's X and Y rather than the
 * element, and one shared start point tracks the single drag in progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Alarmmonitor.Form.ScreensUI
{
    /// <summary>
    /// The status tableau: vehicle tiles (name and status) and headlines at their positions.
    /// A tile can be dragged to a new place; letting it go raises PositionsSaved.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class StatusScreenControl : UserControl
    {
        private readonly Canvas _canvas = new() { Background = Brushes.Black, ClipToBounds = true };
        /// <summary>
        /// The canvas point of the last mouse event during a drag; null when no drag is running.
        /// </summary>
        private Point? _dragStart;

        public ScreenProgressBar BarResourceStatus { get; } = new();

        public event Action? PositionsSaved;

        public StatusScreenControl()
        {
            var panel = new DockPanel();
            DockPanel.SetDock(BarResourceStatus, Dock.Bottom);
            panel.Children.Add(BarResourceStatus);
            panel.Children.Add(_canvas);
            Content = panel;
        }

        public void SetTiles(IEnumerable<StatusTileViewModel> tiles)
        {
            _canvas.Children.Clear();
            foreach (StatusTileViewModel tile in tiles) _canvas.Children.Add(CreateTile(tile));
        }

        private FrameworkElement CreateTile(StatusTileViewModel tile)
        {
            FrameworkElement element;
            if (tile.IsHeadline)
            {
                // The headline text is copied once, not bound, so a later change to HeadlineText
                // only shows after SetTiles runs again.
                element = new TextBlock { Text = tile.HeadlineText, Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeights.Bold };
            }
            else
            {
                var name = new TextBlock { FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
                name.SetBinding(TextBlock.TextProperty, new Binding(nameof(tile.VehicleText)));
                name.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(tile.VehicleForeground)));
                var status = new TextBlock { FontSize = 22, FontWeight = FontWeights.Bold, MinWidth = 36, TextAlignment = TextAlignment.Center, Padding = new Thickness(6, 4, 6, 4) };
                status.SetBinding(TextBlock.TextProperty, new Binding(nameof(tile.StatusText)));
                status.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(tile.StatusForeground)));
                status.SetBinding(TextBlock.BackgroundProperty, new Binding(nameof(tile.StatusBackground)));
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(name);
                row.Children.Add(status);
                var border = new Border { Child = row, CornerRadius = new CornerRadius(6) };
                border.SetBinding(Border.BackgroundProperty, new Binding(nameof(tile.VehicleBackground)));
                element = border;
            }
            element.DataContext = tile;
            element.SetBinding(Canvas.LeftProperty, new Binding(nameof(tile.X)));
            element.SetBinding(Canvas.TopProperty, new Binding(nameof(tile.Y)));
            // Capturing the mouse keeps move and release events coming to this element even when
            // the pointer leaves it during a fast drag.
            element.MouseLeftButtonDown += (_, e) => { _dragStart = e.GetPosition(_canvas); element.CaptureMouse(); };
            element.MouseMove += (_, e) =>
            {
                if (_dragStart is not Point start || !element.IsMouseCaptured) return;
                Point now = e.GetPosition(_canvas);
                // Adds only the movement since the previous event and clamps at 0. With X at 100,
                // a start at 50 and the pointer now at 65, X becomes 115; a result below 0 becomes
                // 0.
                tile.X = Math.Max(0, tile.X + now.X - start.X);
                tile.Y = Math.Max(0, tile.Y + now.Y - start.Y);
                _dragStart = now;
            };
            element.MouseLeftButtonUp += (_, _) =>
            {
                if (_dragStart == null) return;
                _dragStart = null;
                element.ReleaseMouseCapture();
                // Raised on every release that follows a press on a tile, even when the tile did
                // not move.
                PositionsSaved?.Invoke();
            };
            return element;
        }
    }
}
