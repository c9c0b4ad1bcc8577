namespace Alarmmonitor.Class.TCP
{
    /// <summary>Data file of the remote control session points, one of the files remote settings editing transfers.</summary>
    public static class SettingRemoteProtocol
    {
        public const string DbFileName = "RemoteProtocol.xml";
    }
}
