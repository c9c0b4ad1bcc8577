/*
 * Builds the statistics screen from the alarm history in AlarmRepository. Alarms whose keyword
 * marks them as exercises are dropped first. The remaining alarms feed counts for the calendar
 * year and the last 30 days, the latest alarm, duration figures and the busiest weekday and hour.
 * Each figure becomes a StatCard, and the whole list goes to one ScreenStatisticControl that is
 * created on first use and placed in the monitor form's tab. RenewStatisticsScreen sets
 * MonitorForm before EnsureControl, which needs it to attach the control.
 */
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Alarmmonitor.Class.Screens
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class ScreenStatistic
    {
        /// <summary>
        /// Set at the start of every RenewStatisticsScreen call; EnsureControl reads it to attach
        /// the control.
        /// </summary>
        public static FormMonitor MonitorForm;
        private static ScreenStatisticControl? statisticControl;
        
        // Prüfung: gilt dieser Alarm als Einsatz (also nicht als Übung)?
        private static bool IsOperation(FullAlarmData d)
        {
            // A null keyword counts as empty, so such an alarm is treated as an operation; a
            // keyword containing "Übung" or "Uebung" in any letter case is not.
            string s = d.Stichwort ?? "";
            return s.IndexOf("Übung", StringComparison.OrdinalIgnoreCase) < 0
                && s.IndexOf("Uebung", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // TimeSpan -> lesbare Zeitangabe
        private static string FormatDuration(TimeSpan t)
        {
            // Hours come from TotalHours, so they do not wrap at a day: 1 h 5 min gives "01h05",
            // and 26 h 30 min gives "26h30".
            return $"{(int)t.TotalHours:D2}h{t.Minutes:D2}";
        }

        /// <summary>
        /// Befüllt den Statistik-Screen mit aggregierten Kennzahlen aus der lokalen Alarm-Historie.
        /// </summary>
        public static void RenewStatisticsScreen()
        {
            MonitorForm = FormMonitor.GetThis();

            EnsureControl();
    
            int year = DateTime.Now.Year;

            List<FullAlarmData> all = AlarmRepository.Alarms
                .Where(d => IsOperation(d))
                .ToList();

            // Only alarms of the current calendar year whose end time is later than their start
            // count here; these feed the yearly count and every duration figure.
            List<FullAlarmData> yearAlarms = all
                .Where(d => d.DateTimeAlarm.Year == year
                            && d.DateTimeEnd != null
                            && d.DateTimeEnd > d.DateTimeAlarm)
                .ToList();

            // A rolling 30-day window back from now, taken from all operations without the
            // end-time check.
            List<FullAlarmData> fixedAlarms = all.Where(d => d.DateTimeAlarm >= DateTime.Now.AddDays(-30)).ToList();

            int totalYear = yearAlarms.Count;
            int totalFixed = fixedAlarms.Count;

            FullAlarmData last = all.OrderByDescending(d => d.DateTimeAlarm).FirstOrDefault();
            // Only the part before the first comma of the keyword is shown; with no alarm at all,
            // both fields show "–".
            string lastStichwort = last?.Stichwort?.Split(',')[0] ?? "–";
            string lastDate = last?.DateTimeAlarm.ToString("dd.MM.yyyy, HH:mm") ?? "–";

            // Durations outside (0 min, 24 h] are dropped, and the list is sorted ascending so
            // that First, Last and the middle index give the shortest, longest and median values.
            List<TimeSpan> durations = yearAlarms
                .Where(d => d.Duration != null)
                .Select(d => d.Duration.Value)
                .Where(du => du.TotalMinutes > 0 && du.TotalHours <= 24)
                .OrderBy(du => du).ToList();

            string avgDuration = durations.Count == 0
                ? "–"
                : FormatDuration(TimeSpan.FromTicks((long)durations.Average(du => du.Ticks))) + " h";

            // Index Count/2 is the exact middle for odd counts and the upper of the two middle
            // values for even counts: with 10, 20, 30 and 40 minutes, index 2 yields 30 minutes.
            string medianDuration = durations.Count == 0
                ? "–"
                : FormatDuration(durations[durations.Count / 2]) + " h";

            // Unlike the other figures, an empty list gives "0" without the " h" unit.
            string totalHoursYear = durations.Count == 0
                ? "0"
                : Math.Round(durations.Sum(du => du.TotalHours)).ToString("F0") + " h";

            string shortestDuration = durations.Count == 0
                ? "–"
                : FormatDuration(durations.First()) + " h";

            string longestDuration = durations.Count == 0
                ? "–"
                : FormatDuration(durations.Last()) + " h";

            // GroupBy keeps groups in order of first appearance and OrderByDescending is stable,
            // so among weekdays with equal counts the one met first in the data wins.
            var weekdayGroup = yearAlarms
                .GroupBy(d => d.DateTimeAlarm.DayOfWeek)
                .Select(g => new
                {
                    Day = g.Key,
                    Count = g.Count()
                })
                .OrderByDescending(x => x.Count)
                .FirstOrDefault();

            // The day name is always German, whatever the current UI culture is.
            string busiestDay = weekdayGroup != null
                ? $"{System.Globalization.CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetDayName(weekdayGroup.Day)} ({weekdayGroup.Count})"
                : "–";

            var hourGroup = yearAlarms
                .Select(d => d.DateTimeAlarm) 
                .Select(d =>
                {
                    // ToLocalTime converts Utc and Unspecified values as if they were UTC and
                    // leaves Local values unchanged, so the hour grouping depends on the Kind
                    // stored with each alarm.
                    d = d.ToLocalTime();
                    return d;
                })
                .GroupBy(d => d.Hour)
                .Select(g => new
                {
                    Hour = g.Key,
                    Count = g.Count()
                })
                .OrderByDescending(x => x.Count)
                .ThenBy(x => x.Hour)
                .FirstOrDefault();

            string busiestHour = hourGroup != null
                ? $"{hourGroup.Hour.ToString(StringTable.GetCachedString89())}{StringTable.HourRangeSuffix()}"
                : "–";

            // The order of this list is the order of the cards on screen.
            List<StatCard> list = new List<StatCard>
            {
                new StatCard("Letzter Einsatz", lastDate, "Datum des letzten EInsatzes"),
                new StatCard("Letztes Stichwort", lastStichwort, "Stichwort des letzten Einsatzes"),
                new StatCard(StringTable.AlarmsThisYearTitle(), totalYear.ToString(), StringTable.AlarmsThisYearDescription()),
                new StatCard(StringTable.AlarmsLast30DaysTitle(), totalFixed.ToString(), StringTable.AlarmsLast30DaysDescription()),
                new StatCard("Einsatzdauer Durchschnitt", avgDuration, "Durchschnittliche Einsatzdauer"),
                new StatCard("Einsatzdauer Mittelwert", medianDuration, "Mittlere Einsatzdauer"),
                new StatCard("Einsatzstunden bisher", busiestDay, "Tag mit den meisten Einsätzen bisher"),
                new StatCard("Arbeitsreichste Stunde", busiestHour, "Stunde mit den meisten Einsätzen"),
                new StatCard("Gesamteinsatzzeit", totalHoursYear, "Gesamte Einsatzzeit seit Jahresbeginn"),
                new StatCard("Kürzester Einsatz", shortestDuration, "Kürzester bisher aufgetretener Einsatz"),
                new StatCard("Längster Einsatz", longestDuration, "Längster bisher aufgetretener Einsatz")
            };

            statisticControl.Renew("Statistik seit Jahresbeginn: " + year.ToString(), list);
        }

        /// <summary>
        /// Creates the control once. It is put into the tab, and its progress bar is registered in
        /// Screens.WpfBars under that tab, only when a monitor form exists.
        /// </summary>
        private static void EnsureControl()
        {
            if (statisticControl != null) return;
            statisticControl = new ScreenStatisticControl();
            if (MonitorForm == null) return;
            MonitorForm.TabShell.TabControl!.Content = statisticControl;
            Screens.WpfBars[MonitorForm.TabShell.TabControl] = statisticControl.progressBar;
        }
    }
}
