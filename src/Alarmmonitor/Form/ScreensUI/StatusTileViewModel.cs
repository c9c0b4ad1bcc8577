using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Alarmmonitor.Class.Alarm;

namespace Alarmmonitor.Form.ScreensUI
{
    /// <summary>One tile of the status screen: a vehicle with its status, or a headline, at its position.</summary>
    public sealed class StatusTileViewModel : INotifyPropertyChanged
    {
        private double _x, _y;
        private string _vehicleText = string.Empty, _statusText = string.Empty;
        private Brush _vehicleBackground = Brushes.Gray, _vehicleForeground = Brushes.White, _statusBackground = Brushes.Gray, _statusForeground = Brushes.White;

        public bool IsHeadline { get; init; }
        public string HeadlineText { get; init; } = string.Empty;
        public ResourceStatus? Vehicle { get; init; }

        public double X { get => _x; set => Set(ref _x, value); }
        public double Y { get => _y; set => Set(ref _y, value); }
        public string VehicleText { get => _vehicleText; set => Set(ref _vehicleText, value); }
        public Brush VehicleBackground { get => _vehicleBackground; set => Set(ref _vehicleBackground, value); }
        public Brush VehicleForeground { get => _vehicleForeground; set => Set(ref _vehicleForeground, value); }
        public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
        public Brush StatusBackground { get => _statusBackground; set => Set(ref _statusBackground, value); }
        public Brush StatusForeground { get => _statusForeground; set => Set(ref _statusForeground, value); }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
