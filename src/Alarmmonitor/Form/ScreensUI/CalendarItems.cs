using System.Windows.Media;

namespace Alarmmonitor.Form.ScreensUI
{
    /// <summary>One day of the calendar screen's month grid with its events.</summary>
    public sealed class CalendarDayCell
    {
        public DateTime Date { get; init; }
        public int DayNumber { get; init; }
        public bool IsCurrentMonth { get; init; }
        public Brush Background { get; init; } = Brushes.Transparent;
        public Brush DayNumberBrush { get; init; } = Brushes.White;
        public List<CalendarEventChip> Events { get; init; } = new();
    }

    /// <summary>One event in a day cell.</summary>
    public sealed class CalendarEventChip
    {
        public string Text { get; init; } = string.Empty;
        public double FontSize { get; init; } = 14;
    }

    /// <summary>One event of the list of this week's coming events.</summary>
    public sealed class CalendarTodayEvent
    {
        public string DayLabel { get; init; } = string.Empty;
        public string Time { get; init; } = string.Empty;
        public bool HasTime { get; init; }
        public string Topic { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public bool HasDescription { get; init; }
        public string Place { get; init; } = string.Empty;
        public bool HasPlace { get; init; }
        public bool IsActive { get; init; }
        public Brush Background { get; init; } = Brushes.Transparent;
    }
}
