/*
 * Builds and refreshes the two views of the alarm screen. Init creates each control once, puts it
 * in its tab, refills every monitor group with subscriber cards and hands the groups to both
 * views. UpdateAlarmVehicles picks the vehicle tiles from the resource list and the AAO entry
 * whose keyword matches the alarm text, then ChangeStatus colours them from each subscriber's
 * current status. The shared _tiles list ties these together: ChangeStatus and RefreshVehicleImage
 * only touch the tiles that the last UpdateAlarmVehicles built.
 */
using System.Windows.Media;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using Alarmmonitor.Form.Controls;
using Alarmmonitor.Form.ScreensUI;
using Alarmmonitor.Form.SettingsUI;
using Localization;

namespace Alarmmonitor.Class.Screens
{
    /// <summary>
    /// The alarm screen in its two views (Control on the tab "Alarmmonitor", Control2 on
    /// "Alarmmonitor2"): the monitor groups with their subscriber cards, and the vehicle tiles,
    /// i.e. the vehicles placed on the alarm screen (ResourceStatus.ShowAtAlarm, in that order)
    /// and those the AAO calls for the alarm text, with their current status.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ScreenAlarmmonitor
    {
        public static TpMonitorControl? Control;
        public static TpMonitorControl2? Control2;
        /// <summary>
        /// UpdateAlarmVehicles replaces this list as a whole, while ChangeStatus and
        /// RefreshVehicleImage change the tile objects inside it.
        /// </summary>
        private static List<AlarmVehicleTileViewModel> _tiles = new();

        /// <summary>Places both views (once) and rebuilds the group cards of the alarm screen.</summary>
        public static void Init()
        {
            FormMonitor? frm = FormMonitor.GetThis();
            // Without the monitor form nothing is built, and Control and Control2 can stay null.
            if (frm == null) return;
            if (Control == null)
            {
                Control = new TpMonitorControl();
                frm.TabShell.ShowMap.Content = Control;
            }
            if (Control2 == null)
            {
                Control2 = new TpMonitorControl2();
                frm.TabShell.Panel2.Content = Control2;
            }

            Subscriber.ClearCards(true);
            foreach (MonitorGroup group in MonitorGroup.MonitorGroupsList)
            {
                // The short name is used unless it is null, so an empty short name gives an empty
                // label.
                group.LblGroupMain.Text = group._NameShort ?? group._Name;
                group.FlpGroupMain.Clear();
                // A subscriber in several groups gets one card per group, and each card's
                // availability and feedback are registered with that subscriber.
                foreach (Subscriber sub in Subscriber.SubscriberList.Where(s => s._ShowOnMonitor && s.IsInGroup(group._Name)))
                {
                    // Cards built while an alarm is active start hidden.
                    var card = new SubscriberCardViewModel { Name = sub.DisplayNameOrIssi, OnMainScreen = true, IsVisible = !FormMonitor.AlarmIsActive };
                    sub.AvailabilityMain.Add(card.Availability);
                    sub.FeedbackMain.Add(card.Feedback);
                    sub.Cards.Add(card);
                    group.FlpGroupMain.Add(card);
                }
            }
            Control.SetGroups(MonitorGroup.MonitorGroupsList);
            Control2.SetGroups(MonitorGroup.MonitorGroupsList);
            // Tiles are built here only while none exist, so a repeated Init keeps the tiles of
            // the current alarm.
            if (_tiles.Count == 0) UpdateAlarmVehicles(string.Empty, null);
        }

        /// <summary>Builds the vehicle tiles for the alarm text (AAO) and shows the alarmed resources.</summary>
        public static void UpdateAlarmVehicles(string alarmText, FullAlarmData? alarm)
        {
            AAOEntry? aao = FindAao(alarmText ?? string.Empty, AaoStore.Load());
            // The names of the enabled vehicles of the matching AAO entry, compared
            // case-insensitively. The set is empty when no entry matches.
            var called = new HashSet<string>(aao?.Vehicles.Where(v => v.IsEnabled).Select(v => v.Fahrzeugname) ?? [], StringComparer.OrdinalIgnoreCase);
            // A tile is made for each non-headline resource that is either placed on the alarm
            // screen or called by the AAO. Placed ones sort by ShowAtAlarm and AAO-only ones go
            // last in list order: ShowAtAlarm values 2, 1 and 0 (called) give the order 1, 2,
            // called.
            _tiles = ResourceStatus.ResourceStatusList
                .Where(r => !r.Headline && (r.ShowAtAlarm > 0 || called.Contains(r._NameVehicle)))
                .OrderBy(r => r.ShowAtAlarm > 0 ? r.ShowAtAlarm : int.MaxValue)
                .Select(r => new AlarmVehicleTileViewModel { Name = r._NameVehicle, ImagePath = ImageFullPath(r.ImagePath), IsAao = called.Contains(r._NameVehicle) })
                .ToList();
            // Statuses are set before the tiles go to the views.
            ChangeStatus();

            Control?.SetVehicleTiles(_tiles);
            Control?.SetVehiclePanelVisible(_tiles.Count > 0);
            Control2?.SetVehicleStatusList(_tiles);
            Control2?.SetActiveAao(aao?.Begriff ?? string.Empty);
            Control2?.SetResource(alarm?.Resource ?? new List<string>());
        }

        /// <summary>Sets the current status of every vehicle tile.</summary>
        public static void ChangeStatus()
        {
            foreach (AlarmVehicleTileViewModel tile in _tiles)
            {
                Subscriber? subscriber = Subscriber.GetSubscriberFromName(tile.Name);
                Status? status = subscriber != null ? Status.FindByValue(subscriber._StatusValue) : null;
                // A tile with no subscriber, an unknown status or a status not meant to be shown
                // gets a blank, transparent badge.
                if (status is null || !status._Show)
                {
                    tile.StatusText = string.Empty;
                    tile.StatusBackground = Brushes.Transparent;
                    tile.StatusForeground = Brushes.White;
                    continue;
                }
                tile.StatusText = status._statusDecimal.ToString();
                tile.StatusBackground = ParseBrush(status._Color ?? string.Empty);
                tile.StatusForeground = ParseBrush(Status.ResolveTextColor(status._TextColor, status._Color));
            }
        }

        /// <summary>The tableau editor changed a vehicle's picture.</summary>
        public static void RefreshVehicleImage(string name, string imagePath)
        {
            // Only tiles in the current list are updated, so a vehicle without a tile is ignored.
            foreach (AlarmVehicleTileViewModel tile in _tiles.Where(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                tile.ImagePath = ImageFullPath(imagePath);
        }

        /// <summary>
        /// The enabled vehicles of the AAO entry for the text (the longest keyword the text
        /// contains). validationText names keywords that are empty or stand twice, else null.
        /// </summary>
        public static List<string> GetVehiclesForAlarm(string input, out string? validationText)
        {
            List<AAOEntry> entries = AaoStore.Load();
            // Keywords are trimmed and grouped case-insensitively, so "Brand" and " brand " report
            // as 'Brand'. An empty keyword reports as ''.
            var faulty = entries.GroupBy(e => (e.Begriff ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Key.Length == 0 || g.Count() > 1).Select(g => g.Key).ToList();
            validationText = faulty.Count > 0 ? string.Join(", ", faulty.Select(k => "'" + k + "'")) : null;
            AAOEntry? aao = FindAao(input ?? string.Empty, entries);
            return aao?.Vehicles.Where(v => v.IsEnabled).Select(v => v.Fahrzeugname).ToList() ?? new List<string>();
        }

        /// <summary>
        /// The longest trimmed keyword contained in the text wins, and on a tie the earlier entry
        /// wins. For "Brand Wohnhaus" with the keywords "Brand" and "Brand Wohnhaus", the second is
        /// chosen.
        /// </summary>
        private static AAOEntry? FindAao(string text, List<AAOEntry> entries) => entries
            .Where(e => !string.IsNullOrWhiteSpace(e.Begriff) && text.Contains(e.Begriff.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.Begriff.Trim().Length)
            .FirstOrDefault();

        /// <summary>
        /// A relative picture path is resolved against the string-table base folder, and a blank
        /// path stays empty.
        /// </summary>
        private static string ImageFullPath(string imagePath) =>
            string.IsNullOrWhiteSpace(imagePath) ? string.Empty : Path.GetFullPath(Path.Combine(StringTable.GetCachedString240(), imagePath));

        private static Brush ParseBrush(string color)
        {
            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
                brush.Freeze();
                return brush;
            }
            catch
            {
                // Any colour text the converter rejects, including an empty one, falls back to the
                // gray module brush.
                return MonitorColors.ModulGrayBrush;
            }
        }
    }
}
