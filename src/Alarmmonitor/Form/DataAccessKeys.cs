using System.ComponentModel;

namespace Alarmmonitor.Form
{
    /// <summary>
    /// Values the monitor view binds to (resource "data" of FormMonitor.xaml): VarAlarmActive is
    /// the state of the red emergency toggle.
    /// </summary>
    public sealed class DataAccessKeys : INotifyPropertyChanged
    {
        private bool _varAlarmActive;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool VarAlarmActive
        {
            get => _varAlarmActive;
            set
            {
                if (_varAlarmActive == value) return;
                _varAlarmActive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VarAlarmActive)));
            }
        }
    }
}
