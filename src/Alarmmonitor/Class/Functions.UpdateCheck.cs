using Alarmmonitor.Form;
using Localization;

namespace Alarmmonitor.Class
{
    public static partial class Functions
    {
        /// <summary>
        /// Update check at start-up (setting "search updates"): a newer version is shown in the
        /// list and the log once a day, or at once when another version is offered; the update
        /// itself is started from the update settings.
        /// </summary>
        public static async Task UpdateCheck()
        {
            if (!Settings.SearchUpdate) return;
            (bool available, string latest) = await UpdateHelper.CheckUpdateAsync();
            if (!available) return;
            bool checkedToday = Settings.LastUpdateCheck.Date == DateTime.Today;
            if (checkedToday && string.Equals(Settings.LastUpdateVersion, latest, StringComparison.OrdinalIgnoreCase)) return;
            string message = $"{StringTable.UpdateAvailableTitle()}{Environment.NewLine}{StringTable.AvailableVersionLabel()}{latest}";
            Log.AddLine(message, Log.Mode.minimal);
            FormMonitor.AddMainListBoxStatic(message, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, string.Empty, false, string.Empty, StringTable.VersionOperator(), StringTable.VersionOperatorRole(), string.Empty);
            Settings.LastUpdateVersion = latest;
            Settings.LastUpdateCheck = DateTime.Now;
            Settings.SaveXML();
        }
    }
}
