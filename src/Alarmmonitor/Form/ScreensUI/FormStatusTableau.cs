using System.Windows;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Screens;

namespace Alarmmonitor.Form.ScreensUI
{
    /// <summary>The status tableau in a window of its own (e.g. on a second display), with the tiles of the status screen.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class FormStatusTableau : Window
    {
        private static FormStatusTableau? _open;
        private readonly StatusScreenControl _control = new();

        public FormStatusTableau()
        {
            Title = "Status";
            Width = 1280;
            Height = 720;
            Content = _control;
            _control.PositionsSaved += StatusScreen.SaveSettings;
            Loaded += (_, _) => { _open = this; Refresh(); };
            Closed += (_, _) => _open = null;
        }

        /// <summary>The status screen rebuilt its tiles: show them here too.</summary>
        public static void RefreshIfOpen() => _open?.Refresh();

        private void Refresh() => _control.SetTiles(ResourceStatus.ResourceStatusList.Select(r => r.Tile).OfType<StatusTileViewModel>().ToList());
    }
}
