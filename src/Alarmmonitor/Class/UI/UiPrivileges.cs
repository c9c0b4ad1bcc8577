using System.ComponentModel;
using Alarmmonitor.Class.Security;

namespace Alarmmonitor.Class.UI
{
    /// <summary>
    /// What the user of the monitor view may open; the buttons bind to <see cref="Instance"/>.
    /// Follows the settings lock (UiLock): locked, the access key, calendar, status and siren
    /// buttons are disabled.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class UiPrivileges : INotifyPropertyChanged
    {
        public static UiPrivileges Instance { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        private UiPrivileges()
        {
            UiLock.Changed += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSettingsAccessKeysAccess)));
        }

        public bool HasSettingsAccessKeysAccess => UiLock.Entsperrt;
    }
}
