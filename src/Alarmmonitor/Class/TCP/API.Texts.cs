namespace Alarmmonitor.Class.TCP
{
    /// <summary>Files of the HTTP API and the names and texts of its JSON answers.</summary>
    partial class API
    {
        /// <summary>The access keys and their permitted actions.</summary>
        public const string API_JSON = "data/API.json";
        /// <summary>The help page served at "/", shipped beside the program (Paths.Resolve).</summary>
        public const string HTML_helpfile = "data/API.html";

        private const string Json_Result = "Result";
        private const string Json_AlarmSend = "Alarm gesendet";
        private const string Json_AlarmActionSend = "AlarmActionSend";
        private const string Json_Status_3 = "Enable";
        private const string Json_Answer__URLofAPIIN = "Help";
        private const string Json_Answer__PathDoesNotExist_2 = "Pfad existiert nicht";
        private const string Json_Answer__InternalServererror = "Interner Serverfehler";
        private const string Json_Answer__Unauthorized = "Nicht autorisiert: accesskey fehlt oder ist unbekannt";
        private const string Json_Answer__MissingParametersInURL = "Parameter in der URL fehlen";
        private const string Json_Answer__AlarmActionUnknown = "Alarmaktion unbekannt";
        private const string Json_Answer__ActionNotAllowed = "Alarmaktion für diesen Schlüssel nicht erlaubt";
        private const string Json_Answer__RevisionBlocked = "Alarmaktion durch Revision gesperrt";
        private const string Json_Answer__ActionNotFoundOrExecuted = "Alarmaktion nicht gefunden oder nicht ausgeführt";
    }
}
