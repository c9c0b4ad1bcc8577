namespace Alarmmonitor.Form
{
    /// <summary>Benannte Texte des Monitorstarts (BM…) und des Sendedialogs der Einsatzmittel (ETW_…); jeder Name sagt seinen Wert.</summary>
    public static class Texts
    {
        // Autostart der Dienste (FormMonitorLoaded)
        public const string BM14 = "Autostart Haussteuerung";
        public const string BM15 = "Autostart Pegel";
        public const string BM16 = "Autostart Sprechwunsch";
        public const string BM17 = "Autostart Wetterdaten";
        public const string BM18 = "Autostart Senden";
        public const string BM19 = "Autostart Notruf";
        public const string BM20 = "Autostart Fahrzeugtableau";
        public const string BM21 = "Autostart Karte";
        public const string BM22 = "Autostart Funkzellen";
        public const string BM23 = "Autostart Gerätestatus";
        public const string BM24 = "Autostart Alarmverwaltung";
        public const string BM25 = "Autostart Sirenenüberwachung";
        public const string BM26 = "Autostart Funkgeräte";
        public const string BM27 = "Autostart abgeschlossen nach ";
        public const string BM28 = " ms";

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
