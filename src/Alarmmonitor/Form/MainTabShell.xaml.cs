using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Controls;
using Localization;
using static Alarmmonitor.Class.Security.License;
using Alarmmonitor.Form.Styles;
using SelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;

namespace Alarmmonitor.Form
{
    [SupportedOSPlatform("windows")]
    public partial class MainTabShell : UserControl
    {
        public MainTabShell()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which assigns the tab fields that the gates read.
            ApplyFeatureGates();
        }

        /// <summary>
        /// Disable feature tabs the active licence doesn't include.
        /// Keeps the tab visible (no surprise UI changes on upgrade).
        /// </summary>
        private void ApplyFeatureGates()
        {
            SetTabGate(WaterLevelTab,    LicenseFeature.WaterLevel,    StringTable.GetCachedString180());
            SetTabGate(WeatherTab,       LicenseFeature.Weather,       StringTable.GetCachedString195());
            SetTabGate(StatusTableauTab, LicenseFeature.StatusTableau, StringTable.GetCachedString353());
        }

        /// <summary>
        /// The licence is read only when this runs, so a later licence change reaches the tabs only
        /// if it is called again.
        /// </summary>
        private static void SetTabGate(TabItem item, LicenseFeature feature, string label)
        {
            bool ok = Alarmmonitor.Class.Security.License.HasFeature(feature);
            item.IsEnabled = ok;
            // An enabled tab has its tooltip cleared. A disabled tab gets a tooltip that names the
            // missing feature.
            item.ToolTip = ok ? null
                : StringTable.GetCachedString205() + label + StringTable.GetCachedString207();
        }

        /// <summary>
        /// Handlers attach straight to the TabControl. SelectionChanged is a bubbling routed event,
        /// so selectors inside a tab raise it here too. OriginalSource tells them apart.
        /// </summary>
        public event SelectionChangedEventHandler TabSelectionChanged
        {
            add    => MainTabs.SelectionChanged += value;
            remove => MainTabs.SelectionChanged -= value;
        }

        // The names under which the screens and the monitor reach the tab strip and its tabs.
        public TabControl tcMain => MainTabs;
        public TabItem ShowMap => SecondTab;
        public TabItem Panel2 => ThirdTab;
        public TabItem TabFourContent => FourthTab;
        public TabItem Panel => FifthTab;
        public TabItem TabThreeContent => StatusTableauTab;
        public TabItem tpMaps => WaterLevelTab;
        public TabItem MessageTab => EighthTab;
        public TabItem CalendarTab => NinthTab;
        public TabItem TabControl => TenthTab;
        public TabItem TabWeather => WeatherTab;
        public TabItem AvailabilityTab => TwelfthTab;
        public TabItem NinaTab => ThirteenthTab;

        /// <summary>
        /// Null when nothing is selected or the selected item is not a TabItem.
        /// </summary>
        public TabItem SelectedTab => MainTabs.SelectedItem as TabItem;

        /// <summary>Returns the header string of <paramref name="tab"/> up to the
        /// first space. Returns null for non-string headers.</summary>
        public static string GetTabName(TabItem tab)
            => ((tab?.Header as string))?.Split(' ')[0];

        /// <summary>The name of the currently selected tab, or null if nothing selected.</summary>
        public string SelectedTabName => GetTabName(SelectedTab);

        /// <summary>Find a tab by its name.</summary>
        public TabItem FindTabByName(string name)
            => MainTabs.Items.OfType<TabItem>().FirstOrDefault(t =>
                string.Equals(GetTabName(t), name, StringComparison.OrdinalIgnoreCase));

        /// <summary>All tabs in their current physical order.</summary>
        public IEnumerable<TabItem> AllTabs => MainTabs.Items.OfType<TabItem>();

        /// <summary>Remove a tab from the strip.</summary>
        public void RemoveTab(TabItem tab) => MainTabs.Items.Remove(tab);

        /// <summary>Reorder physical tabs to match <paramref name="orderedNames"/>.</summary>
        public void ApplyOrder(IEnumerable<string> orderedNames)
        {
            // Each found tab is moved to the end, so named tabs end up last in the given order and
            // unnamed ones stay in front. For example, A B C D with [C, A] gives B D C A. Unknown
            // names are skipped, and a repeated name moves its tab to the end again.
            foreach (var name in orderedNames)
            {
                // Matching is case-insensitive on the header text before the first space, and the
                // first match wins.
                var t = FindTabByName(name);
                if (t != null) { MainTabs.Items.Remove(t); MainTabs.Items.Add(t); }
            }
        }
    }
}
