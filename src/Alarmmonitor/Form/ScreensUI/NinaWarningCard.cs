/*
 * Holds the ready-made texts of one NINA warning and its headline colour as init-only properties;
 * the headline defaults to gray and every text to empty.
 */
using System.Windows.Media;

namespace Alarmmonitor.Form.ScreensUI
{
    /// <summary>One NINA warning on the NINA tab.</summary>
    public sealed class NinaWarningCard
    {
        public string HeadlineText { get; init; } = string.Empty;
        public Brush HeadlineBackground { get; init; } = Brushes.Gray;
        public string SenderText { get; init; } = string.Empty;
        public string PeriodText { get; init; } = string.Empty;
        public string DescriptionText { get; init; } = string.Empty;
        public string InstructionText { get; init; } = string.Empty;
    }
}
