using System;
using System.Threading.Tasks;
using AlarmNotifications;
using Localization;

namespace Alarmmonitor.Class.DE_Alarm
{
    /// <summary>
    /// Holds the session client of the DE-Alarm connection. The websocket calls AuthenticateAsync
    /// before every (re)connect, so each attempt logs in again and gets a fresh token.
    /// </summary>
    internal class DeAlarmLoginContext
    {
        public SessionClient Authenticator { get; set; }

        public async Task<string> AuthenticateAsync()
        {
            if (!await Authenticator.LoginAsync(Settings.DeAlarmUsername, Settings.DeAlarmPassword))
                throw new InvalidOperationException(StringTable.BpA());
            return Authenticator.AuthToken;
        }
    }
}

namespace Alarmmonitor.Class.DE_Alarm.DeAlarmInitAdmin
{
    /// <summary>A DE-Alarm user as the recipient dialog lists it.</summary>
    public class DeAlarmRecipient
    {
        public string id { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string personnel_number { get; set; }
    }
}
