namespace Alarmmonitor.Class.Persistance
{
    /// <summary>Holds nothing yet; ScreenLabelState and ScreenMessage import it.</summary>
    public static class SettingsStorage
    {
    }
}
