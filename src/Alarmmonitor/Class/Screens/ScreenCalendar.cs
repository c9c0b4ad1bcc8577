/*
 * Loads calendar events from a semicolon-separated file into the static exercise_List and draws
 * them as a month grid plus a list of the rest of this week's events. It also fires alarm actions
 * named inside event descriptions at their scheduled times. ReadCsv fills the list, draws the
 * screen, reloads the set of already-fired trigger keys and rebuilds the trigger list; WriteCsv
 * saves the list and then goes back through ReadCsv. A one-second DispatcherTimer, created once,
 * fires due triggers and records their keys in a second file so they are not rebuilt on a later
 * load. It redraws the calendar only when the per-day active state changes, and all of this state
 * is static and shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;
using Localization;

namespace Alarmmonitor.Class.Screens
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class ScreenCalendar
    {
        /// <summary>
        /// Backdrops for day cells and week-list rows: an active event takes priority over today,
        /// other days of the shown month get the gray, and days outside the month get the
        /// near-black color.
        /// </summary>
        private static readonly System.Drawing.Color PastEventBackdrop = MonitorColors.ModulGray;
        private static readonly System.Drawing.Color TodayBackdrop = System.Drawing.Color.FromArgb(255, 110, 95, 110);
        private static readonly System.Drawing.Color ActiveEventBackdrop = System.Drawing.Color.FromArgb(255, 95, 105, 125);
        private static readonly System.Drawing.Color EmptyBackdrop = System.Drawing.Color.FromArgb(255, 22, 22, 22);
        /// <summary>
        /// Every event read by ReadCsv; it is cleared and refilled on each read, and the display,
        /// refresh state and trigger list are all derived from it.
        /// </summary>
        public static List<ScreenCalendar> exercise_List = [];
        /// <summary>
        /// Rebuilt on each StartTriggerTimer call, so Fired flags start false again; triggers that
        /// already fired are kept out by checking _TriggeredAlarmRunningTotal instead.
        /// </summary>
        private static readonly List<AlarmJobs.CalendarAlarmTrigger> _Triggers = [];
        /// <summary>
        /// Created by the first StartTriggerTimer call and not replaced afterwards, so later
        /// reloads do not attach a second Tick handler.
        /// </summary>
        private static DispatcherTimer? _Timer = null;
        /// <summary>
        /// Last string from GetCalendarRefreshState; OnTick compares against it to skip redraws
        /// when nothing visible changed.
        /// </summary>
        private static string _RefreshState = StringTable.GetCachedString20();
        /// <summary>
        /// In each match, group 1 is the alarm name and the optional group 2 is an offset, both
        /// read by BuildTriggerList.
        /// </summary>
        private static readonly Regex _AlarmTriggerRegex = new(
StringTable.apF(),
                RegexOptions.Compiled);
        /// <summary>
        /// Keys of fired triggers, loaded from and appended to the file at _RunningTotalFilePath,
        /// so a trigger is not rebuilt after a restart as long as its event UUID, alarm name and
        /// time stay the same.
        /// </summary>
        private static readonly HashSet<string> _TriggeredAlarmRunningTotal = [];
        private static readonly string _RunningTotalFilePath = StringTable.apf();
        /// <summary>
        /// Created on the first redraw that finds the main form, by EnsureScreenCalendarControl.
        /// </summary>
        private static ScreenCalendarControl? _CalendarControl;
        public DateTime DateEvent { get; set; }
        public string? TimeEvent { get; set; }
        public string? TopicEvent { get; set; }
        public string? Descripton { get; set; }
        public string? Place { get; set; }
        /// <summary>
        /// Taken from the sixth CSV field, or a new GUID when the row has only five; WriteCsv
        /// writes it out, so it stays the same across loads once saved.
        /// </summary>
        public string? UUID { get; set; } = null;

        /// <summary>
        /// CSV of the calendar 
        /// </summary>
        public static void ReadCsv()
        {
            // A missing file only logs and returns, leaving exercise_List, the triggers and the
            // timer as they were.
            if (!File.Exists(StringTable.GetCachedString91()))
            {

                Log.AddLine(StringTable.aPz(),
                                   Log.Mode.most, StringTable.GetCachedString45(), null,null, default, null, StringTable.aBI(), StringTable.apA()
                                    );

                return;
            }

            try
            {
                // Cleared first so a reload replaces the events instead of adding to them; if
                // reading throws midway, the rows parsed so far stay and the drawing and trigger
                // steps are skipped.
                exercise_List.Clear();

                using var sr = new StreamReader(StringTable.GetCachedString91());
                sr.ReadLine(); // skip header
                string? line;
                string[] Formats = [StringTable.GetCachedString30(), StringTable.apa(), StringTable.TextAt950()];
                var culture = new CultureInfo(StringTable.Ob());
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Fields are split on ';' with no quoting, which is why WriteCsv turns ';'
                    // into ',' in topic, description and place. Rows with fewer than five fields
                    // are dropped, and fields after the sixth are ignored.
                    var parts = line.Split(';');
                    if (parts.Length < 5)
                        continue;

                    var rawDate = parts[0].Trim();
                    // A row whose first field matches none of the three formats under the fixed
                    // culture is skipped without a log entry.
                    if (!DateTime.TryParseExact(rawDate, Formats, culture, DateTimeStyles.None, out var parsedDate))
                        continue;

                    var parsedTime = parts[1]?.Trim();
                    var topic = parts[2]?.Trim();
                    var description = parts[3]?.Trim();
                    var place = parts[4]?.Trim();
                    var uuid = parts.Length >= 6 ? parts[5].Trim() : Guid.NewGuid().ToString();

                    var ev = new ScreenCalendar
                    {
                        DateEvent = parsedDate,
                        TimeEvent = parsedTime,
                        TopicEvent = topic,
                        Descripton = description,
                        Place = place,
                        UUID = uuid
                    };

                    exercise_List.Add(ev);
                }

                // Order matters: the fired-key set must be loaded before StartTriggerTimer,
                // because BuildTriggerList checks each new trigger against it.
                ScreenCalendarInit();

                LoadTriggeredAlarmRunningTotal();

                StartTriggerTimer();
            }
            catch (Exception ex)
            {
                Log.AddLine(Convert.ToString(ex),
                                   Log.Mode.most, StringTable.GetCachedString45(), null,null, default, null, StringTable.aBI(),StringTable.apA()
                                    );
            }
        }

        /// <summary>
        /// Replaces the in-memory set with the trimmed, non-blank lines of the file; a missing file
        /// leaves the set empty.
        /// </summary>
        private static void LoadTriggeredAlarmRunningTotal()
        {
            _TriggeredAlarmRunningTotal.Clear();

            if (!File.Exists(_RunningTotalFilePath))
                return;

            foreach (string line in File.ReadAllLines(_RunningTotalFilePath))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                _TriggeredAlarmRunningTotal.Add(line.Trim());
            }
        }

        /// <summary>
        /// The same inputs always give the same key, which is how OnTimerTick's record is
        /// recognized later by BuildTriggerList; a null UUID simply adds nothing before the first
        /// separator.
        /// </summary>
        private static string BuildTriggeredAlarmKey(string? calendarUuid, string alarmName, DateTime triggerTime)
        {
            return calendarUuid + StringTable.GetCachedString159() + alarmName + StringTable.GetCachedString159() + triggerTime.ToString(StringTable.apc());
        }

        /// <summary>
        /// Combines the formatted current time with one marker per event today, in TimeEvent order,
        /// chosen by whether that event is inside its one-hour active window. The result changes
        /// when an event starts or stops being active or when the formatted time changes, and only
        /// then does OnTick redraw.
        /// </summary>
        private static string GetCalendarRefreshState(DateTime currentTime)
        {
            var upcomingEvents = ScreenCalendar.exercise_List
                .Where(ev => ev.DateEvent.Date == currentTime.Date)
                .OrderBy(ev => ev.TimeEvent)
                .Select(ev => IsEventActive(ev, currentTime) ? StringTable.GetCachedString310() : StringTable.GetCachedString14());

            return currentTime.ToString(StringTable.TextAt962()) + StringTable.GetCachedString159() + string.Join(StringTable.GetCachedString20(), upcomingEvents);
        }
        /// <summary>
        /// Rebuilds the trigger list on every call but starts the timer only the first time.
        /// </summary>
        private static void StartTriggerTimer()
        {
            _Triggers.Clear();
            BuildTriggerList();

            if (_Timer != null)
                return;
            _Timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };
            _Timer.Tick += OnTimerTick;
            _Timer.Start();

        }

        /// <summary>
        /// For each event with a description and a usable time, adds one trigger per regex match at
        /// event time plus offset, skipping keys already in the fired set. Triggers already in the
        /// past are still added, so the next tick fires them at once. Example: event time 18:30
        /// with an offset that parses to -15 minutes gives a trigger at 18:15.
        /// </summary>
        private static void BuildTriggerList()
        {

            foreach (var ev in exercise_List)
            {
                if (string.IsNullOrWhiteSpace(ev.Descripton))
                    continue;

                if (!TryGetCalendarEventTime(ev, out var eventTime))
                    continue;

                var matches = _AlarmTriggerRegex.Matches(ev.Descripton);

                foreach (Match match in matches)
                {
                    // Trim, drop trailing backslashes, trim again: "Name \" becomes "Name".
                    string alarmName = match.Groups[1].Value.Trim().TrimEnd('\\').Trim();
                    string? rawOffset = match.Groups[2].Success ? match.Groups[2].Value.Trim() : null;

                    TimeSpan offset = ParseOffset(rawOffset);
                    DateTime triggerTime = eventTime + offset;

                    string triggerKey = BuildTriggeredAlarmKey(ev.UUID, alarmName, triggerTime);

                    if (_TriggeredAlarmRunningTotal.Contains(triggerKey))
                        continue;

                    _Triggers.Add(new AlarmJobs.CalendarAlarmTrigger
                    {
                        ActionName = alarmName,
                        Time = triggerTime,
                        EventUid = ev.UUID,
                        Fired = false
                    });
                }
            }
        }

        /// <summary>
        /// A blank time means midnight of the event date and still counts as valid; a time
        /// TimeSpan.TryParse rejects gives the event no triggers. Example: a time of 18:30 adds 18
        /// hours 30 minutes to the date.
        /// </summary>
        private static bool TryGetCalendarEventTime(ScreenCalendar ev, out DateTime eventTime)
        {
            eventTime = ev.DateEvent.Date;

            if (string.IsNullOrWhiteSpace(ev.TimeEvent))
                return true;

            if (TimeSpan.TryParse(ev.TimeEvent, out var parsedTime))
            {
                eventTime = eventTime.Add(parsedTime);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Blank input or one specific StringTable value gives zero. Otherwise a leading sign
        /// string makes the result negative, all '+' and '-' are stripped, and the last character
        /// is taken as the unit suffix with the rest parsed as an integer. Anything else gives
        /// zero, so the trigger falls at the event time.
        /// </summary>
        private static TimeSpan ParseOffset(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || raw == StringTable.GetCachedString14())
                return TimeSpan.Zero;

            int sign = raw.StartsWith(StringTable.GetCachedString268()) ? -1 : 1;

            // strip sign
            raw = raw.TrimStart('+', '-');

            // minutes
            if (raw.EndsWith(StringTable.apB()) && int.TryParse(raw[..^1], out int m))
                return TimeSpan.FromMinutes(sign * m);

            // hours
            if (raw.EndsWith(StringTable.apb()) && int.TryParse(raw[..^1], out int h))
                return TimeSpan.FromHours(sign * h);

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Due, unfired triggers are copied with ToList before the loop. Each one runs only if an
        /// action of that name exists, compared case-insensitively, but it is recorded and marked
        /// fired either way, so an unknown name is not retried.
        /// </summary>
        private static void OnTimerTick(object? sender, EventArgs e)
        {
            var now = DateTime.Now;

            foreach (var trigger in _Triggers
                .Where(t => !t.Fired && t.Time <= now)
                .ToList())
            {
                var alarm = AlarmAction.ActionList.Any(a => string.Equals(a._Name, trigger.ActionName, StringComparison.OrdinalIgnoreCase));

                if (alarm)
                {
                    AlarmAction.Evaluate(StringTable.sz(), false, trigger.ActionName, -1, true, StringTable.apC(), false, false, null, null);
                }

                string triggerKey = BuildTriggeredAlarmKey(trigger.EventUid, trigger.ActionName, trigger.Time);

                _TriggeredAlarmRunningTotal.Add(triggerKey);
                // Persisted right away as one key per line, in the form
                // LoadTriggeredAlarmRunningTotal reads back.
                File.AppendAllText(_RunningTotalFilePath, triggerKey + Environment.NewLine);

                trigger.Fired = true;
            }

            // ---- Calendar refresh ONLY when needed ----

            OnTick(now);
        }
        /// <summary>
        /// Returns early when the state string is unchanged, so most ticks do no drawing. The timer
        /// ticks on the dispatcher of the thread that created it; if that is not the application's
        /// dispatcher, the redraw is posted there.
        /// </summary>
        private static void OnTick(DateTime currentTime)
        {
            string refreshState = GetCalendarRefreshState(currentTime);
            if (refreshState == _RefreshState)
                return;

            _RefreshState = refreshState;

            var fm = FormMonitor.GetThis();
            if (fm == null)
                return;

            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(() => RefreshOnTimerTick(currentTime));
                return;
            }

            RefreshOnTimerTick(currentTime);
        }

        /// <summary>
        /// CSV of the calendar 
        /// </summary>
        public static void WriteCsv()
        {
            // Writes all events sorted by date in the same field order ReadCsv expects, then
            // reloads so triggers and display match the file. With the hidden file name empty at
            // run time nothing is written and the events stay in memory.
            if (StringTable.GetCachedString91().Length == 0) return;
            // Each row holds the date in the third format ReadCsv accepts, then time, topic,
            // description, place and UUID, joined by a separator string.
            var lines = new List<string>
            {
                // Header
                StringTable.vC()
            };

            foreach (var ev in ScreenCalendar.exercise_List
                             .OrderBy(e => e.DateEvent))
            {
                lines.Add(
                    ev.DateEvent.ToString(StringTable.TextAt950()) + StringTable.GetCachedString19() +
                    $"{ev.TimeEvent}" + StringTable.GetCachedString19() +
                    $"{ev.TopicEvent?.Replace(';', ',')}" + StringTable.GetCachedString19() +
                    $"{ev.Descripton?.Replace(';', ',')}" + StringTable.GetCachedString19() +
                    $"{ev.Place?.Replace(';', ',')}" + StringTable.GetCachedString19() +
                    $"{ev.UUID}"
                );
            }

            File.WriteAllLines(StringTable.GetCachedString91(), lines);
            ReadCsv();
        }

        public static void ScreenCalendarInit()
        {
            RefreshOnTimerTick(DateTime.Now);
        }

        private static void RefreshOnTimerTick(DateTime currentTime)
        {
            var fm = FormMonitor.GetThis();
            if (fm == null)
                return;

            EnsureScreenCalendarControl(fm);

            var currentDay = currentTime.Date;
            var firstDayOfMonth = new DateTime(currentDay.Year, currentDay.Month, 1);
            var lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);

            // The grid starts on the Monday on or before the 1st. Example: a 1st on a Wednesday
            // has DayOfWeek 3, and (3+6)%7 = 2, so the grid begins two days earlier.
            var startOffset = ((int)firstDayOfMonth.DayOfWeek + 6) % 7;
            var gridStart = firstDayOfMonth.AddDays(-startOffset);

            // The grid ends on the Sunday on or after the last day: a Sunday gives (0+6)%7 = 6 and
            // an offset of 0, while a Tuesday gives 1 and an offset of 5. The cell count is
            // therefore always a multiple of seven.
            var endOffset = 6 - (((int)lastDayOfMonth.DayOfWeek + 6) % 7);
            var gridEnd = lastDayOfMonth.AddDays(endOffset);

            var days = new List<CalendarDayCell>();

            for (var d = gridStart; d <= gridEnd; d = d.AddDays(1))
            {
                var dayEvents = ScreenCalendar.exercise_List
                    .Where(e => e.DateEvent.Date == d.Date)
                    .OrderBy(e => e.TimeEvent)
                    .ToList();

                var isCurrentMonth = d.Month == currentDay.Month;
                var isToday = d.Date == currentDay.Date;
                var hasActiveEvent = dayEvents.Any(ev => IsEventActive(ev, currentTime));

                // Days outside the month always get EmptyBackdrop; inside it, an active event
                // beats today, and everything else gets the gray.
                var baseColor = isCurrentMonth
                    ? (hasActiveEvent ? ActiveEventBackdrop : (isToday ? TodayBackdrop : PastEventBackdrop))
                    : EmptyBackdrop;

                var dayBrush = ToBrush(baseColor);

                var chipFontSize = GetEventChipFontSize(dayEvents.Count);

                days.Add(new CalendarDayCell
                {
                    Date = d,
                    DayNumber = d.Day,
                    IsCurrentMonth = isCurrentMonth,
                    Background = dayBrush,
                    DayNumberBrush = isCurrentMonth ? Brushes.White : Brushes.Gray,
                    Events = dayEvents
                        .Select(ev => new CalendarEventChip
                        {
                            Text = BuildEventText(ev),
                            FontSize = chipFontSize
                        })
                        .ToList()
                });
            }

            var culture = CultureInfo.GetCultureInfo(StringTable.Ob());

            var monthTitle = StringTable.apD() + culture.DateTimeFormat.GetMonthName(currentDay.Month) + StringTable.GetCachedString94() + currentDay.Year;
            var weekNumbers = new List<int>();
            // One ISO week number per grid row, read from that row's Monday cell.
            for (int i = 0; i < days.Count; i += 7)
                weekNumbers.Add(ISOWeek.GetWeekOfYear(days[i].Date));
            var todayWeekdayIndex = ((int)currentDay.DayOfWeek + 6) % 7;
            var weekStart = currentDay.AddDays(-todayWeekdayIndex);
            var weekEnd = weekStart.AddDays(6);

            // The list runs from today to this week's Sunday, so days of this week before today
            // are left out.
            var weekEvents = ScreenCalendar.exercise_List
                .Where(ev => ev.DateEvent.Date >= currentDay.Date && ev.DateEvent.Date <= weekEnd)
                .OrderBy(ev => ev.DateEvent.Date)
                .ThenBy(ev => ev.TimeEvent)
                .Select(ev => new CalendarTodayEvent
                {
                    DayLabel = GetRelativeDayLabel(ev.DateEvent.Date, currentDay.Date, culture),
                    Time = ev.TimeEvent ?? StringTable.GetCachedString20(),
                    HasTime = !string.IsNullOrWhiteSpace(ev.TimeEvent),
                    Topic = ev.TopicEvent ?? StringTable.GetCachedString20(),
                    Description = ev.Descripton ?? StringTable.GetCachedString20(),
                    HasDescription = !string.IsNullOrWhiteSpace(ev.Descripton),
                    Place = ev.Place ?? StringTable.GetCachedString20(),
                    HasPlace = !string.IsNullOrWhiteSpace(ev.Place),
                    IsActive = IsEventActive(ev, currentTime),
                    Background = ToBrush(
                        IsEventActive(ev, currentTime) ? ActiveEventBackdrop : PastEventBackdrop
                    )
                })
                .ToList();

            // The null-forgiving operator holds because EnsureScreenCalendarControl ran above
            // after the form check.
            _CalendarControl!.Renew(monthTitle, days, weekNumbers, weekEvents);


            // ---- local helpers ----

            static string GetRelativeDayLabel(DateTime date, DateTime today, CultureInfo culture)
            {
                // Today and tomorrow get fixed labels; other days get the culture's weekday name
                // plus the formatted date.
                if (date == today)
                    return StringTable.apd();

                if (date == today.AddDays(1))
                    return StringTable.apE();

                return culture.DateTimeFormat.GetDayName(date.DayOfWeek) + StringTable.GetCachedString59() + date.ToString(StringTable.ape());
            }

        }
        /// <summary>
        /// The time is prefixed only when it is set; with a null topic only the time and the
        /// separator remain.
        /// </summary>
        private static string BuildEventText(ScreenCalendar ev)
        {
            if (!string.IsNullOrWhiteSpace(ev.TimeEvent))
                return ev.TimeEvent + StringTable.GetCachedString94() + ev.TopicEvent;

            return ev.TopicEvent ?? StringTable.GetCachedString20();
        }
        /// <summary>
        /// Zero returns 14, but no chip is built for an empty day; from four events on, Math.Max
        /// holds the size at 11.
        /// </summary>
        private static double GetEventChipFontSize(int eventCount)
        {
            if (eventCount <= 0)
                return 14;

            // Shrink by 3 per additional event (20 -> 17 -> 14 -> 11)
            return Math.Max(11, 20 - (eventCount - 1) * 3);
        }

        /// <summary>
        /// Creates the control once, puts it in the calendar tab and registers its progress bar in
        /// Screens.WpfBars under that tab.
        /// </summary>
        private static void EnsureScreenCalendarControl(FormMonitor fm)
        {
            if (_CalendarControl != null)
                return;

            _CalendarControl = new();

            fm.TabShell.CalendarTab.Content = _CalendarControl;
            Screens.WpfBars[fm.TabShell.CalendarTab] = _CalendarControl.ProgressBar;
        }

        /// <summary>
        /// Frozen so the brush is read-only and can be shared by many cells and across threads.
        /// </summary>
        private static System.Windows.Media.Brush ToBrush(System.Drawing.Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));

            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Resolves the start time the same way TryGetCalendarEventTime does, for the active-window
        /// check.
        /// </summary>
        private static bool TryGetEventStartTime(ScreenCalendar ev, out DateTime eventTime)
        {
            eventTime = ev.DateEvent.Date;

            if (string.IsNullOrWhiteSpace(ev.TimeEvent))
                return true;

            if (TimeSpan.TryParse(ev.TimeEvent, out var parsedTime))
            {
                eventTime = eventTime.Add(parsedTime);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Active from the start up to, but not including, one hour later, so 18:30 is active for
        /// 18:30 ≤ now &lt; 19:30. A date-only event is active from midnight to 01:00, and one with
        /// an unparsable time never is.
        /// </summary>
        private static bool IsEventActive(ScreenCalendar ev, DateTime now)
        {
            if (!TryGetEventStartTime(ev, out var eventTime))
                return false;

            var activeUntil = eventTime.AddHours(1);
            return now >= eventTime && now < activeUntil;
        }
    }
}
