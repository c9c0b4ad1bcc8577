using System.Runtime.Versioning;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Helper;

namespace Alarmmonitor.Form.SettingsUI
{
    [SupportedOSPlatform("windows")]
    public class ScreenItem
    {
        /// <summary>
        /// Starts from a string table value instead of null.
        /// </summary>
        public string Name { get; set; } = Localization.StringTable.GetCachedString20();
        public bool Active { get; set; }
        /// <summary>The screen's tab, kept through the save (five screen names are hidden and alike).</summary>
        public Func<MainTabShell, System.Windows.Controls.TabItem>? Tab { get; set; }
    }
}
