namespace Alarmmonitor.Class.Tetra
{
    /// <summary>Feste Texte des Kontakt-Imports/-Exports (SubscriberTransfer). Ja/Nein-Werte klein geschrieben.</summary>
    public static class Lits
    {
        // Ja
        public const string YesJa = "ja";
        public const string YesJ = "j";
        public const string YesX = "x";
        public const string YesTrue = "true";
        public const string YesYes = "yes";
        public const string YesY = "y";
        public const string YesOne = "1";
        public const string YesWahr = "wahr";

        // Nein
        public const string NoFalse = "false";
        public const string NoNein = "nein";
        public const string NoN = "n";
        public const string NoNo = "no";
        public const string NoZero = "0";
        public const string NoFalsch = "falsch";

        /// <summary>Name für einen Kontakt ohne Namen.</summary>
        public const string DefaultContactName = "Kontakt";

        /// <summary>Anfang eines leeren Datums (DateTime.MinValue als JSON).</summary>
        public const string EmptyDatePrefix = "0001";

        /// <summary>Kopfzeile des CSV-Exports, in der Reihenfolge der Spalten von ExportCsv.</summary>
        public const string CsvHeader = "ISSI;Name;Vorname;Nachname;Gruppe;Telefon;EMail;Geburtsdatum;AufMonitor;InKontaktliste;Mitzaehlen;EingehendeVerarbeiten;Warnschwellen;Fahrzeug;Sirene;Bild;Qualifikationen;LetzteSprechgruppe;DiveraKey;BrivoZaKey;DeAlarmUserId;FlorixId;WeitereIssis;Berechtigungen;Berechtigungen2;Guid";
    }
}
