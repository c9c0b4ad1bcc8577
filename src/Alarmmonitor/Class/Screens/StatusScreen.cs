/*
 * Builds the resource status screen on the third monitor tab: each entry of
 * ResourceStatus.ResourceStatusList becomes either a headline tile or a vehicle tile at its stored
 * position. Each resource keeps a reference to its tile, and ChangeStatus uses it to color every
 * vehicle tile from the status of its linked subscriber. When the control raises PositionsSaved,
 * the tile coordinates are copied back into the resources and saved.
 */
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;
using Localization;


#nullable disable
namespace Alarmmonitor.Class.Screens
{
    /// <summary>
    /// Displays the status screen of resources
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class StatusScreen
    {
        // ========================================================================
        // Fields
        // ========================================================================

        private static StatusScreenControl? _statusScreenControl;

        /// <summary>
        /// Each call creates a new control and new tiles, replacing the references of the previous
        /// call.
        /// </summary>
        public static void CreateScreen()
        {
            FormMonitor tabMonitor = FormMonitor.GetThis();

            _statusScreenControl = new StatusScreenControl();
            // Subscribed before the null check, so a control that is never shown still has the
            // handler attached.
            _statusScreenControl.PositionsSaved += SaveSettings;

            // Without a monitor form no tiles are built, and the resources keep their earlier Tile
            // references.
            if (tabMonitor == null) return;

            tabMonitor.TabShell.TabThreeContent.Content = _statusScreenControl;
            Screens.WpfBars[tabMonitor.TabShell.TabThreeContent] = _statusScreenControl.BarResourceStatus;

            var list = new List<StatusTileViewModel>();

            foreach (Alarmmonitor.Class.Alarm.ResourceStatus resourceStatus in ResourceStatus.ResourceStatusList)
            {
                StatusTileViewModel tile;

                // Headline tiles show the resource's name as a heading and never take status
                // colors.
                if (!resourceStatus.Headline)
                {
                    tile = new StatusTileViewModel
                    {
                        IsHeadline = false,
                        X = resourceStatus.PositionX,
                        Y = resourceStatus.PositionY,
                        Vehicle = resourceStatus
                    };
                }
                else
                {
                    tile = new StatusTileViewModel
                    {
                        IsHeadline = true,
                        HeadlineText = resourceStatus._NameVehicle,
                        X = resourceStatus.PositionX,
                        Y = resourceStatus.PositionY,
                        Vehicle = resourceStatus
                    };
                }

                // The back-reference is how ChangeStatus and SaveSettings find the tile for each
                // resource.
                resourceStatus.Tile = tile;
                list.Add(tile);
            }

            _statusScreenControl.SetTiles(list);

            // Paints the initial colors right away, before any status change arrives.
            ChangeStatus();
            FormStatusTableau.RefreshIfOpen();
        }

        /// <summary>
        /// Saves the settings
        /// </summary>
        public static void SaveSettings()
        {
            foreach (var item in ResourceStatus.ResourceStatusList)
            {
                if (item.Tile is null) continue;
                // The cast drops the fraction, so a tile dragged to X = 12.7 is saved as 12.
                item.PositionX = (int)item.Tile.X;
                item.PositionY = (int)item.Tile.Y;
            }
            // Persists the whole resource list, including positions that did not change.
            ResourceStatus.Save();
        }
        /// <summary>
        /// Refreshes the status list
        /// </summary>
        public static void ChangeStatus(bool simulation = false)
        {
            foreach (var resourceStatus in ResourceStatus.ResourceStatusList)
            {
                // Headlines and resources without a tile have nothing to color.
                if (resourceStatus.Headline) continue;
                if (resourceStatus.Tile is null) continue;

                // Resets the vehicle part to gray first, so no color from an earlier status
                // remains.
                resourceStatus.Tile.VehicleText = resourceStatus._NameVehicle;
                resourceStatus.Tile.VehicleBackground = MonitorColors.ModulGrayBrush;
                resourceStatus.Tile.VehicleForeground = System.Windows.Media.Brushes.White;

                Subscriber? subscriber = resourceStatus.GetLinkedSubscriber();
                // The status is looked up from the linked subscriber's current value; no
                // subscriber means no status.
                Status? status = subscriber != null ? Status.FindByValue(subscriber._StatusValue) : null;

                // A missing status, or one marked not to be shown, leaves the tile with a blank
                // gray status field.
                if (status is null || !status._Show) 
                {
                    resourceStatus.Tile.StatusText = string.Empty;
                    resourceStatus.Tile.StatusBackground = MonitorColors.ModulGrayBrush;
                    resourceStatus.Tile.StatusForeground = System.Windows.Media.Brushes.White;
                    continue;
                }

                resourceStatus.Tile.StatusText = status._statusDecimal.ToString();
                resourceStatus.Tile.StatusBackground = ParseBrush(status._Color ?? string.Empty);
                resourceStatus.Tile.StatusForeground = ParseBrush(Status.ResolveTextColor(status._TextColor, status._Color));
            }
        }

        /// <summary>
        /// Converts a color string into a frozen brush, gray if it cannot be parsed
        /// </summary>
        private static System.Windows.Media.Brush ParseBrush(string color)
        {
            try
            {
                // Accepts named colors such as "Red" and hex strings such as "#FF0000"; an empty
                // or unknown string throws and falls back to gray.
                var mediaColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color);
                var brush = new System.Windows.Media.SolidColorBrush(mediaColor);
                brush.Freeze();
                return brush;
            }
            catch
            {
                return MonitorColors.ModulGrayBrush;
            }
        }
    }
}
