namespace Alarmmonitor.Class.Telephony;

/// <summary>Where the telephony classes keep their files.</summary>
internal static class Env
{
    /// <summary>The program's data folder (data/ in the installation folder).</summary>
    public static string Root => Paths.Resolve(Settings.dataDir);
}
