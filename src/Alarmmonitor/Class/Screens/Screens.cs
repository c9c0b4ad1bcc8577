using System.Text;
using System.Windows.Controls;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;
using Localization;

namespace Alarmmonitor.Class.Screens
{
    /// <summary>
    /// One screen (tab) of the monitor in the rotation: its name, whether it takes part, and the
    /// list of all screens in rotation order, which FormScreens edits and the monitor rotates.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class Screens
    {
        public string _ScreenName = string.Empty;
        public bool _activate = true;
        /// <summary>The tab of a known screen, whose name may be hidden (empty); other screens find theirs by name.</summary>
        public Func<MainTabShell, TabItem>? Tab;

        /// <summary>The name of the screen's tab (the first word of its header).</summary>
        public string Key => MainTabShell.GetTabName(TabPage) ?? _ScreenName;

        public TabItem? TabPage => Tab != null && FormMonitor.GetThis()?.TabShell is { } shell ? Tab(shell) : GetTabPageFromName(_ScreenName);

        public static List<Screens> ScreenList = new();
        public static List<Screens> ActivateScreens = new();

        /// <summary>The progress bar of each screen, by its tab, that shows the time to the next screen.</summary>
        public static Dictionary<TabItem, ScreenProgressBar> WpfBars = new();

        /// <summary>Screen names and their tabs, in the default order.</summary>
        private static IEnumerable<(string Name, Func<MainTabShell, TabItem> Tab)> Known() => new (string, Func<MainTabShell, TabItem>)[]
        {
            ("screenAlarmmonitor", s => s.ShowMap),
            ("screenAlarmmonitor2", s => s.Panel2),
            (StringTable.GetCachedString191(), s => s.TabFourContent),
            (StringTable.GetCachedString124(), s => s.Panel),
            (StringTable.GetCachedString183(), s => s.TabThreeContent),
            ("screenPegel", s => s.tpMaps),
            (StringTable.GetCachedString189(), s => s.MessageTab),
            (StringTable.GetCachedString187(), s => s.CalendarTab),
            ("screenStatistic", s => s.TabControl),
            ("screenWeatherData", s => s.TabWeather),
            ("screenAvailability", s => s.AvailabilityTab),
            ("screenNina", s => s.NinaTab),
        };

        private static string FilePath => StringTable.ScreensFileKey();

        /// <summary>Reads the list (name;active a line after a header); without a file every screen is active.</summary>
        public static void ReadCsv()
        {
            var list = new List<Screens>();
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8).Skip(1))
                    {
                        string[] f = line.Split(';');
                        if (f.Length < 2 || f[0].Trim().Length == 0) continue;
                        list.Add(new Screens { _ScreenName = f[0].Trim(), _activate = bool.TryParse(f[1], out bool a) && a });
                    }
                }
                else list.AddRange(Known().Select(k => new Screens { _ScreenName = k.Name, Tab = k.Tab }));
            }
            catch (Exception ex)
            {
                Log.AddLine("Screens.ReadCsv: " + ex.Message, Log.Mode.most);
            }
            ScreenList = list;
        }

        public static void Write()
        {
            try
            {
                var lines = new List<string> { "Screen;Aktiv" };
                lines.AddRange(ScreenList.Select(s => s._ScreenName + ";" + s._activate));
                File.WriteAllLines(FilePath, lines, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.AddLine("Screens.Write: " + ex.Message, Log.Mode.most);
            }
        }

        /// <summary>
        /// The screens the rotation shows: active ones whose tab is still in the strip and enabled
        /// (with SkipScreen also only those with content). Shows or hides the progress bars.
        /// </summary>
        public static void SetActivateScreenList()
        {
            ActivateScreens = ScreenList.Where(s =>
            {
                TabItem? tab = s.TabPage;
                return s._activate && tab != null && tab.Parent is TabControl && tab.IsEnabled && (!Settings.SkipScreen || tab.Content != null);
            }).ToList();
            foreach (ScreenProgressBar bar in WpfBars.Values) bar.SetActive(Settings.UseProgressBar);
        }

        public static TabItem? GetTabPageFromName(string name)
        {
            MainTabShell? shell = FormMonitor.GetThis()?.TabShell;
            if (shell == null) return null;
            foreach (var k in Known())
                if (k.Name == name) return k.Tab(shell);
            return shell.FindTabByName(name);
        }
    }
}
