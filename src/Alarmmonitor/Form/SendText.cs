namespace Alarmmonitor.Form;

/// <summary>Texts of the send window: tooltips of the send modes and options, context menu entries.</summary>
public static class SendText
{
    public const string ttMonitor = "Standard-SDS an die Empfänger senden";
    public const string ttAlarmtelefone = "Flash-SDS: erscheint sofort im Display";
    public const string ttAlarmtelefoneDisplay = "mSDS: lange Nachricht in mehreren Teilen";
    public const string ttAlarmtelefoneDisplayAmb = "Callout-Alarmierung an Empfänger und Gruppen";
    public const string ttPager = "Status an die Empfänger senden";
    public const string ttLaptop = "Verfügbarkeit der Empfänger abfragen";
    public const string ttAmbulanz = "Alarm an Fireboard senden";
    public const string ttTelegram = "Nachricht an eine Telegram-Gruppe senden";
    public const string ttDivera = "An DIVERA 24/7 senden";
    public const string ttAlarmmonitor = "Alarm über BrivoZa senden";
    public const string ttLaufkarte = "Funkgerät fernsteuern";
    public const string ttAlarm24 = "Einzelruf über das Funkgerät";
    public const string ttFlorix = "AGT-Daten (Florix) senden";
    public const string ttTelAlarmCall = "Empfänger anrufen";
    public const string ttEAIKTokenEmail = "EmergencyEye-Sitzung starten";
    public const string ttConfirmation = "Empfangsbestätigung anfordern";
    public const string ttResponse = "Rückmeldung der Empfänger anfordern";
    public const string ttTrigger = "Alarm auch auf dem Monitor auslösen";
    public const string ttSeverity = "Schweregrad der Alarmierung";

    public const string menu_DeleteReceiver = "Empfänger entfernen";
    public const string menu_DeleteAllReceiver = "Alle entfernen";
    public const string menu_Blacklist = "Als Empfänger übernehmen";
    public const string menu_BlacklistRD = "Den Teilnehmer dieses Eintrags zu den Empfängern hinzufügen";
    public const string menu_EinsatzkartenSend = "Text kopieren";
    public const string menu_EinsatzkartenSendRD = "Den Text des Eintrags in die Zwischenablage kopieren";
    public const string menu_EinsatzkartenOpen = "Anrufen";
    public const string menu_EinsatzkartenHilfeOpen = "Die Nummer des Eintrags anrufen";
    public const string menu_EinsatzkartenInfo = "Info zum Anruf";
    public const string menu_ToolTipEinsatzkartenInfo = "Wie angerufen wird";
    public const string msgEinsatzkartenInfo = "Angerufen wird über das interne Telefon oder PhonerLite; die Nummer wird aus dem Eintrag gelesen.";
    public const string menu_DeleteAction = "Auswahl entfernen";
    public const string menu_DeleteAllActions = "Den markierten Empfänger entfernen";
    public const string msgUnknown = "Unbekannt";

    // A send-log line reads "ISSI Nr 1234567"; the identifier follows the two letters of sendlog_Nr.
    public const string sendlog_Issi = "ISSI";
    public const string sendlog_Nr = "Nr";
}
