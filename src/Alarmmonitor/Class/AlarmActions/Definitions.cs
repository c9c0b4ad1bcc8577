/*
 * Collects the string constants shared by the HTTP API: seven request paths, four of them under
 * weather, thirteen query parameter names and one date-time pattern.
 */
namespace Alarmmonitor.Class.AlarmActions
{
    /// <summary>
    /// Routes and query names of the HTTP API. The server lowercases the request path, so the
    /// paths are lowercase; query names compare without case.
    /// </summary>
    public static class Definitions
    {
        public const string API_Path_CallSend = "/callsend";
        public const string API_Path_AlarmSend = "/alarmsend";
        public const string API_Path_AlarmActionSend = "/alarmactionsend";
        public const string API_Path_WeatherCurrent = "/weather/current";
        public const string API_Path_WeatherRain = "/weather/rain";
        public const string API_Path_WeatherStats = "/weather/stats";
        public const string API_Path_WeatherHistory = "/weather/history";

        public const string API_Query_AccessKey = "accesskey";
        public const string API_Query_Caller = "caller";
        public const string API_Query_CallState = "callstate";
        public const string API_Query_Keyword = "keyword";
        public const string API_Query_Request = "request";
        public const string API_Query_Name = "name";
        public const string API_Query_Operator = "operator";
        public const string API_Query_DisableUntil = "disableuntil";
        public const string API_Query_Disable = "disable";
        public const string API_Query_Enable = "enable";
        public const string API_Query_Target = "target";
        public const string API_Query_Hours = "hours";
        public const string API_Query_Path = "path";

        /// <summary>
        /// Day, month and four-digit year separated by dots, then hours and minutes on a 24-hour
        /// clock. GetAlarmTextWithEmoji writes the same pattern as a literal.
        /// </summary>
        public const string DateTimeFormat = "dd.MM.yyyy HH:mm";
    }
}
