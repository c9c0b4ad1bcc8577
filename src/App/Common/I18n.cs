// The program's own text layer for jobs and questionnaires (keys, status and kind values, formats,
// icon names). Like Localization.StringTable, its text data is not part of the first commit: the
// accessors return empty text; only the job status values that a switch needs apart are set.
namespace App.Common.I18n
{
    public enum TK
    {
        STR_BrivoZaToo, STR_EINSATZ_FIRE, STR_EINSATZ_NOTIFY_PREFIX, STR_ERW, STR_Fuenfton, STR_GEWOLLT,
        STR_GSSI_PREFIX, STR_HTP_5FTON, STR_HTP_ALARMIERUNG, STR_HTP_BRIVOZA, STR_JOB_STATE_SAVE_FAILED,
        STR_KINDSNAME, STR_NICHTGEWOLLT, STR_SubscriberInMonitor1, STR_SubscriberInMonitor2,
        STR_SubscriberInMonitor3, bS_A, bS_I, bS_JK, bS_MG, bX_N9RksB8
    }

    public static class Loc
    {
        public static string Get(string key) => string.Empty;

        public static string Tag(TK key) => Get(key.ToString());
    }

    public static class OperationalValue
    {
        // Job status: Offen, Wartend, Fehler, Erfolgreich.
        public const string Open = "Offen";
        public const string Waiting = "Wartend";
        public const string Failed = "Fehler";
        public const string Done = "Erfolgreich";
        public const string NotAvailable = "";
        public const string KindAlarm = "", KindBrivoZa = "", KindCall = "", KindFuenfton = "", Kind6Tone = "",
            KindGssi = "", KindSDS = "", KindStatus = "", KindStrategy = "";
    }

    public static class StdKV
    {
        public const string GD = "", cs = "";
    }

    public static class StdPIC
    {
        public const string bM = "", yx6 = "", C56 = "", amf = "", nu = "";
    }
}
