/*
 * Calendar screen view: Renew replaces its header, day grid, week-number column and today's event
 * list with the values passed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Controls;

namespace Alarmmonitor.Form.ScreensUI;

[SupportedOSPlatform("windows")]
public partial class ScreenCalendarControl : UserControl
{
    public ScreenCalendarControl()
    {
        InitializeComponent();
    }

    public void Renew(string header, IReadOnlyList<CalendarDayCell> days, IReadOnlyList<int> weekNumbers, IReadOnlyList<CalendarTodayEvent> todayEvents)
    {
        HeaderText.Text = header;
        DayCells.ItemsSource = days;
        // Week numbers are bound as strings, so 7 is shown as "7".
        WeekNumbers.ItemsSource = weekNumbers.Select(x => x.ToString()).ToList();
        TodayEvents.ItemsSource = todayEvents;
        // Exactly one of the event list and the no-events text is shown: three events show the
        // list, zero show only the text.
        TodayEvents.Visibility = todayEvents.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        NoEventsText.Visibility = todayEvents.Count > 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }
}
