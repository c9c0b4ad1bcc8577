namespace Alarmmonitor.Class.Tetra
{
    /// <summary>Feste Texte des Kontakt-Imports/-Exports (SubscriberTransfer). Ja/Nein-Werte klein geschrieben.</summary>
    public static class Lits
    {
        // Ja
        public const string declaration_17 = "ja";
        public const string declaration_18 = "j";
        public const string MUTE = "x";
        public const string declaration_20 = "true";
        public const string declaration_21 = "yes";
        public const string declaration_22 = "y";
        public const string declaration_23 = "1";
        public const string declaration_24 = "wahr";

        // Nein
        public const string declaration_4 = "false";
        public const string declaration_26 = "nein";
        public const string declaration_27 = "n";
        public const string declaration_28 = "no";
        public const string declaration_29 = "0";
        public const string declaration_30 = "falsch";

        /// <summary>Name für einen Kontakt ohne Namen.</summary>
        public const string declaration_31 = "Kontakt";

        /// <summary>Anfang eines leeren Datums (DateTime.MinValue als JSON).</summary>
        public const string Vu = "0001";

        /// <summary>Kopfzeile des CSV-Exports, in der Reihenfolge der Spalten von ExportCsv.</summary>
        public const string Chr_20 = "ISSI;Name;Vorname;Nachname;Gruppe;Telefon;EMail;Geburtsdatum;AufMonitor;InKontaktliste;Mitzaehlen;EingehendeVerarbeiten;Warnschwellen;Fahrzeug;Sirene;Bild;Qualifikationen;LetzteSprechgruppe;DiveraKey;BrivoZaKey;DeAlarmUserId;FlorixId;WeitereIssis;Berechtigungen;Berechtigungen2;Guid";
    }
}
