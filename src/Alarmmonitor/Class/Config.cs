namespace Alarmmonitor.Class
{
    /// <summary>Feste Pfade und Abfragen.</summary>
    public static class Config
    {
        public static class Alarmprotokoll
        {
            /// <summary>Die BrivoZa-Alarmpunkte (CSV).</summary>
            public const string Brivozadatei = "data/BrivoZa.csv";
        }

        /// <summary>WMI-Abfragen fuer die Hardware-Kennung der Lizenz.</summary>
        public static class Language
        {
            public const string MobosQuery = "SELECT SerialNumber FROM Win32_BaseBoard";
            public const string SerialNumber = "SerialNumber";
            public const string DiskQuery = "SELECT DeviceID FROM Win32_DiskDrive";
            public const string CpuQuery = "SELECT DeviceID FROM Win32_Processor";
            /// <summary>Die Eigenschaft, die Platten und Prozessoren beide haben.</summary>
            public const string Index = "DeviceID";
        }
    }
}
