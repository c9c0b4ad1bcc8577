namespace Alarmmonitor.Class.Security
{
    /// <summary>The answers of <see cref="License.Check"/> that the licence window tells apart.</summary>
    public static class LicenseInfo
    {
        public const string LICENSED = Language.Ok;
        public const string EXPIRED = Language.LicenseError;
    }
}
