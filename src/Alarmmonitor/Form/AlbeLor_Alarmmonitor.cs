namespace AlbeLor_Alarmmonitor
{
    /// <summary>Fixed texts and colours of the alarm screen (Touren-Monitor) and the water-level window.</summary>
    internal static class Resources
    {
        public const string Hex_278D30 = "#278D30";
        public const string Hex_4569AB = "#4569AB";
        /// <summary>Sender of the water-level mail when there is no signature file.</summary>
        public const string Text_056 = "Alarmmonitor";
        public const string Text_057 = "PDF (*.pdf)|*.pdf";
        public const string Text_058 = "ALARM";
        public const string Text_059 = " - ";
        public const string Text_060 = "Keine AAO";
        public const string Text_061 = "AAO: ";
    }
}
