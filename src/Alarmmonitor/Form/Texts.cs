namespace Alarmmonitor.Form
{
    /// <summary>Benannte Texte des Monitorstarts (Autostart…) und des Sendedialogs der Einsatzmittel (ETW_…); jeder Name sagt seinen Wert.</summary>
    public static class Texts
    {
        // Autostart der Dienste (FormMonitorLoaded)
        public const string AutostartHouseControl = "Autostart Haussteuerung";
        public const string AutostartPegel = "Autostart Pegel";
        public const string AutostartSprechwunsch = "Autostart Sprechwunsch";
        public const string AutostartWeatherData = "Autostart Wetterdaten";
        public const string AutostartSend = "Autostart Senden";
        public const string AutostartCall = "Autostart Notruf";
        public const string AutostartStatusTableau = "Autostart Fahrzeugtableau";
        public const string AutostartMap = "Autostart Karte";
        public const string AutostartCells = "Autostart Funkzellen";
        public const string AutostartDeviceStatus = "Autostart Gerätestatus";
        public const string AutostartAlarmverwaltung = "Autostart Alarmverwaltung";
        public const string AutostartSiren = "Autostart Sirenenüberwachung";
        public const string AutostartRadio = "Autostart Funkgeräte";
        public const string AutostartDoneAfter = "Autostart abgeschlossen nach ";
        public const string MillisecondsSuffix = " ms";

        public const string Com_Senden = "Senden…";

        // FormAlarmSend
        public const string ETW_KeinEinsatzKeineFunkalarmierung = "Kein Einsatz gewählt: keine Funkalarmierung möglich.";
        public const string ETW_FunkModusStichwort = "Funkalarmierung zum Einsatz ";
        public const string ETW_BereithalteausTextVorschlag = " (keine Bereithaltetexte hinterlegt)";
        public const string ETW_WebanzeigeLeer = "Bitte eine Nachricht eingeben.";
        public const string ETW_NurWebanzeige = "Die Nachricht wird als Flash-SDS an alle Empfänger gesendet.";
        public const string ETW_SendPanelFehlerLog = "Fehler beim Senden an die Einsatzmittel: ";
        public const string ETW_SendPanelFehlerDialog = "Beim Senden ist ein Fehler aufgetreten. Details siehe Log.";
        public const string ETW_SendeFunksprueche = "Funksprüche senden";
        public const string ETW_WebanzeigeGesendet = "Nachricht gesendet.";
        public const string ETW_WebanzeigeFehlgeschlagen = "Die Nachricht konnte nicht gesendet werden.";
        public const string ETW_TypSymbolFahrzeug = "🚒 ";
        public const string ETW_TypSymbolFunkgeraet = "📻 ";
        public const string ETW_BereithalteSuffix = " Bereithaltetext(e)";
        public const string ETW_KeinBereithalteaustext = "Kein Bereithaltetext";
        public const string ETW_BrivoZaAppTooltip = " Gerät(e) mit BrivoZa-App";
    }
}
