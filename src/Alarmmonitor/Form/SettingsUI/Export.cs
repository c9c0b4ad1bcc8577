using System.IO;
using Alarmmonitor.Class;

namespace Alarmmonitor.Form.SettingsUI
{
    /// <summary>Ordner der exportierten Listen (die BrivoZa-Alarme liegen dort als CSV).</summary>
    public static class Export
    {
        public static string ExportPath => Path.GetDirectoryName(Config.Alarmprotokoll.Brivozadatei)!;
    }

    /// <summary>Trennzeichen der Felder in den CSV-Listen (wie BrivoZaAlarm.ReadCsv sie teilt).</summary>
    public static class FileSystem
    {
        public const string separator = ";";
    }
}
