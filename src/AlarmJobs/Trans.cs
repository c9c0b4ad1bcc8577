namespace AlarmJobs
{
    /// <summary>
    /// Texts of the Telegram part: log texts, list states, group names, and the water-level bot's
    /// commands (compared in lower case after '/' and a bot mention are cut off) and answers.
    /// </summary>
    internal static class Trans
    {
        public const string Hint = "Telegram";
        public const string OKok = "OK";
        public const string notsend = "failed";
        public const string toTelegramNotUsed = "Telegram ist nicht aktiviert, die Nachricht wird nicht gesendet.";
        public const string telegramIniError = "Telegram: in telegramChats.csv ist keine Gruppen-ID eingetragen.";
        public const string telegramBotReceiving = "Telegram-Bot empfängt Befehle.";
        public const string telegramBotStop = "Telegram-Bot gestoppt.";

        public const string TelegramGroupAlarm = "Telegram Alarm";
        public const string TelegramGroupRequest = "Telegram Anfragen";
        public const string TelegramGroupHouse = "Telegram Hausalarm";
        public const string TelegramGroupStatus = "Telegram Status";
        public const string TelegramGroupPegelWeather = "Telegram Pegel/Wetter";

        public const string cMslash = "/";
        public const string PegelCmdHelp = "help";
        public const string PegelCmdRefresh = "refresh";
        public const string PegelCmdStart = "start";
        public const string PegelCmdWarnings = "warnings";
        public const string PegelCmdCloseAll = "closeall";
        public const string PegelCmdOpenAll = "openall";
        public const string PegelCmdInterval = "interval";

        public const string PegelHelpText = "Befehle:\n/help – diese Hilfe\n/refresh – Pegel jetzt abfragen\n/start – Dienste starten\n/warnings – aktuelle Wetterwarnungen\n/closeall – Pegelüberwachung einschalten\n/openall – Pegelüberwachung ausschalten\n/interval:15 – Abfrageintervall in Minuten";
        public const string PegelAckCloseAll = "Pegelüberwachung eingeschaltet.";
        public const string PegelAckOpenAll = "Pegelüberwachung ausgeschaltet.";
        public const string PegelAckIntervalFrom = "Abfrageintervall: ";
        public const string PegelAckIntervalUnit = " Minuten.";
    }

    /// <summary>
    /// Fixed settings of the Telegram part. NotUse marks an unused value (and is the empty path of
    /// a text message); GetTxt is the placeholder a key field holds before a key is entered.
    /// </summary>
    internal static class Permanent
    {
        public const string NotUse = "";
        public const string GetTxt = "Zugangsschlüssel";
        public static readonly string TelegramIniFullname = Path.Combine("dsgvo", "telegramChats.csv");
    }
}
