namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>Folders of the portal sync files.</summary>
    public static class Folder
    {
        /// <summary>The data folder beside the other data files (data/BrivoZa.csv, data/DIVERA.csv).</summary>
        public const string Main = "data";
    }
}
