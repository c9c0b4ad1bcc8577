/*
 * Shows warnings for the configured weather-warning location on the NINA tab and refreshes them
 * every five minutes. ScreenNINAInit builds the tab's control once, puts it in the tab, registers
 * its progress bar with Screens.WpfBars and starts a first load. CreateTimer sets up the repeating
 * refresh. Both paths end in UpdateAsync, which turns each warning into one card and hands the
 * whole list to the control.
 */
using System.Windows.Media;
using System.Windows.Threading;
using Alarmmonitor.Class.NINA;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;

namespace Alarmmonitor.Class.Screens
{
    /// <summary>
    /// The NINA tab: the warnings of the federal warning service for the district of the
    /// configured weather-warning location (its DWD warn-cell key), refreshed every 5 minutes.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ScreenNina
    {
        /// <summary>
        /// Set only by ScreenNINAInit; until then UpdateAsync still fetches, but the
        /// null-conditional call drops the cards.
        /// </summary>
        private static ScreenNinaControl? _control;
        private static DispatcherTimer? _timer;

        public static void CreateTimer()
        {
            // Stops a second call from adding a second timer, which would load every warning twice
            // per interval.
            if (_timer != null) return;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            // UpdateAsync catches its own exceptions, so this async lambda never lets one escape
            // into the dispatcher.
            _timer.Tick += async (_, _) => await UpdateAsync();
            _timer.Start();
        }

        /// <summary>Places the tab and shows the warnings at once.</summary>
        public static void ScreenNINAInit()
        {
            FormMonitor? frm = FormMonitor.GetThis();
            if (frm == null) return;
            if (_control == null)
            {
                _control = new ScreenNinaControl();
                frm.TabShell.NinaTab.Content = _control;
                Screens.WpfBars[frm.TabShell.NinaTab] = _control.ProgressBar;
            }
            // Fire-and-forget; a later call while this one runs simply renews the control again.
            _ = UpdateAsync();
        }

        private static async Task UpdateAsync()
        {
            try
            {
                List<Warnings> warnings = await API.GetWarningsAsync(ScreenWeatherWarnings.ConvertLocationToKey(Settings.WeatherWarningsLocation));
                // For each warning this takes the first info whose language starts with "de" (such
                // as "de-DE"), else its first info. A warning with no info yields null and OfType
                // drops it. The period is onset, or effective when onset is missing, in short
                // date-and-time form, plus " – " and the expiry when one is set.
                var cards = warnings.Select(w => w.info?.FirstOrDefault(i => i.language?.StartsWith("de") == true) ?? w.info?.FirstOrDefault())
                    .OfType<Warnings.Info>()
                    .Select(i => new NinaWarningCard
                    {
                        HeadlineText = i.headline ?? string.Empty,
                        HeadlineBackground = ToBrush(ScreenWeatherWarnings.GetBackColorFromSeverityLevel(i.severity)),
                        SenderText = i.senderName ?? string.Empty,
                        PeriodText = (i.onset ?? i.effective).ToString("g") + (i.expires is DateTime end ? " – " + end.ToString("g") : string.Empty),
                        DescriptionText = i.description ?? string.Empty,
                        InstructionText = i.instruction ?? string.Empty
                    }).ToList();
                _control?.Renew(cards);
            }
            catch (Exception ex)
            {
                // A failed fetch or mapping leaves the cards of the last good load on screen.
                Log.AddLine("NINA: " + ex.Message, Log.Mode.most);
            }
        }

        private static Brush ToBrush(System.Drawing.Color color)
        {
            var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            // A frozen brush is immutable and can be used from any WPF thread.
            brush.Freeze();
            return brush;
        }
    }
}
