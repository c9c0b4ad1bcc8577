namespace Alarmmonitor.Class.Code
{
    /// <summary>
    /// Schlüsselwörter der Zeilen, die das Pager-Modem (P8GR) meldet. PagerRxProcessor erkennt an ihnen
    /// die Art einer Zeile. Textzeilen (Kopf, Akku, Display, Modus) sind Antworten des Modems nach
    /// TETRA-PEI; die Hex-Kennungen sind die ersten Zeichen der SDS-Nutzdaten (Protokoll-ID und Typ).
    /// </summary>
    public static class Schluesselwort
    {
        public const string EmptyString = "";

        // Kopfzeilen einer empfangenen SDS (+CTSDSR: AI-Dienst,Sender,Typ,Empfänger/GSSI,Typ,Länge); die Nutzdaten
        // folgen in der nächsten Zeile (Hex)
        public const string CTSDSR = "+CTSDSR:";
        public const string CTSDSRWRITE = "RXCTSDSR:";

        // Meldungen des Geräts; sie beginnen wie die PEI-Antworten mit '+' (bereit: eine Zeile mit P8GR, z. B. +GMM: P8GR)
        public const string TIMESLOT = "TIMESLOT";
        public const string FUNKSPRECHGERAETP8GR = "P8GR";
        public const string DISPLAY = "+DISPLAY:";
        public const string DMRCALLOUT = "+DMRCALLOUT:";
        public const string ANZAHLALARME = "+ALARMS:";
        public const string BATTERIE = "+BATTERY:";
        public const string FELDSTAERKE = "+CSQ:";
        public const string SETDEVICE2 = "+ISSI:";
        public const string SETDEVICE3 = "+TS:";
        public const string SIMPLEMSG2 = "+CTOM:";
        public const string ERRORMESSAGEPOCSAG = "Pager";

        // Hex-Nutzdaten: Callout (Protokoll-ID C3), 6 Zeichen Kopf, dann 3 Zeichen Befehl
        public const string RXCTSDSR = "C30000";
        public const string STARTCOMMANDSDS = "100";
        public const string ALARMPAGER = "110";

        // Hex-Nutzdaten: Text-SDS (Protokoll-ID 82/8A/8C, Nachrichtentyp 0)
        public const string CTSDSRRAW = "820";
        public const string TEXTSDS8A = "8A0";
        public const string SIMPLEMSG = "8C0";

        // Hex-Nutzdaten, die als ungültig gemeldet werden
        public const string ERROR5400 = "5400";
        public const string INVALID13614 = "352E";
        public const string INVALID81820 = "81820";
        public const string INVALID81820Mono = "81821";
        public const string ISSIZINE = "FFFE";

        // Präfix der Unteradressen in SubGroups._SubGroup
        public const string SGSSI = "&";
    }
}
