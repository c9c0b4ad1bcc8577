namespace Alarmmonitor.Class
{
    /// <summary>Colours of the program's style; <see cref="Colors"/> holds the colours of the log lines.</summary>
    public static class StyleConfig
    {
        public static class Colors
        {
            /// <summary>Start-up, errors and other general lines.</summary>
            public static readonly System.Drawing.Color logOthers = System.Drawing.Color.FromArgb(188, 195, 195);
            /// <summary>Report, print and speech output.</summary>
            public static readonly System.Drawing.Color LogPDF = MonitorColors.LightOrange;
        }
    }
}
