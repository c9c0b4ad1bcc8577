/*
 * Holds the German texts of the incident-history, situation-report, recording and sending windows
 * as constants of the partial class Resources, and in Strings the titles and labels of the three
 * action-permission windows. Many texts are fragments with their own leading or trailing spaces,
 * or a closing colon, meant to be joined with a number, a count or an error message. Because
 * Resources is partial, none of its names here may repeat a name from its other part.
 */
namespace Alarmmonitor.Properties
{
    /// <summary>
    /// Texte der Fenster (Einsatzverlauf, Lagemeldung, Adresse kürzen, Senden).
    /// </summary>
    internal static partial class Resources
    {
        public const string Leer = "";
        public const string KeinWert = "(kein Wert)";
        public const string Trennung = " · ";
        public const string TrennungAnzeige = "  |  ";
        public const string TrennungTabulator = "\t";
        public const string DialogHinweis = "Hinweis";
        public const string LogProgrammart = "CALL";
        /// <summary>
        /// FormatDatum and FormatZeit are .NET date and time patterns that keep leading zeros, so
        /// five past nine in the morning gives 09:05.
        /// </summary>
        public const string FormatDatum = "dd.MM.yyyy";
        public const string FormatZeit = "HH:mm";

        /// <summary>
        /// EinsatzverlaufTitel and EinsatznummerPrefix end in a space so that a number can follow
        /// directly: 42 gives "Einsatz 42".
        /// </summary>
        public const string EinsatzverlaufTitel = "Einsatzverlauf ";
        public const string EinsatznummerPrefix = "Einsatz ";
        public const string ZeitstempelStatuswechsel = "Statuswechsel";
        /// <summary>
        /// With counts put in front of each, IncidentTimestampVon and EintragsartSuffix read as "5
        /// von 12 Einträgen".
        /// </summary>
        public const string IncidentTimestampVon = " von ";
        public const string EintragsartSuffix = " Einträgen";
        /// <summary>
        /// The count texts follow the grammatical number: a count of exactly one uses the whole
        /// text "1 Eintrag", and any other count n is n followed by IncidentTimestampZeilen, such
        /// as "3 Einträge".
        /// </summary>
        public const string IncidentTimestampEineZeile = "1 Eintrag";
        public const string IncidentTimestampZeilen = " Einträge";
        public const string VerlaufKopiert = "Verlauf in die Zwischenablage kopiert.";
        /// <summary>
        /// Error prefixes that end in ": ", here and in the two Lagemeldung texts below, expect the
        /// exception message to be appended.
        /// </summary>
        public const string VerlaufKopierenFehlerPraefix = "Der Verlauf konnte nicht kopiert werden: ";
        public const string VerlaufKopierenFehlerTitel = "Kopieren";

        public const string Beschriftung = "Beschriftung";
        public const string VonMitschreiben = " (vom Mitschreiben)";
        public const string LagemeldungHinweisLeer = "Es ist kein Einsatz vorhanden.";
        public const string LagemeldungHinweisNormal = "Lagemeldung zum gewählten Einsatz eintragen.";
        public const string LagemeldungEinsaetzeFehler = "Lagemeldung: Einsätze konnten nicht geladen werden: ";
        public const string LagemeldungAbsenderFehler = "Lagemeldung: Absender konnten nicht geladen werden: ";
        public const string LagemeldungLogEinsaetze = "Einsaetze";
        public const string LagemeldungLogAbsender = "Absender";
        public const string LagemeldungLogKlasse = "FormLagemeldung";
        public const string LagemeldungErrKeinEinsatz = "Bitte einen Einsatz wählen.";
        public const string MitschreibenErrTextfelder = "Bitte eine Meldung eingeben.";
        public const string MitschreibenErrFalschesDatum = "Das Datum ist ungültig.";
        public const string MitschreibenErrFalscheZeit = "Die Uhrzeit ist ungültig.";

        public const string AdditionalCheckAction = "Aktionen";
        public const string Receiver = "Empfänger";
        /// <summary>
        /// This states the rule behind the message: a private call (Einzelruf) may have only one
        /// recipient.
        /// </summary>
        public const string OnlyOneRecipientAllowedPrivatCall = "Ein Einzelruf erlaubt nur einen Empfänger.";
        public const string TitlePrivateCall = "Einzelruf";
        public const string GsiText = "GSSI";
        public const string GsssiOptionAll = "GSSI (alle)";
        public const string All = "Alle";
        public const string PoliceGroup = "Polizei";
        public const string FWGroup = "Feuerwehr";
        public const string ReceiverRemoved = "Empfänger wurden entfernt.";
        public const string Clear = "Leeren";
    }

    /// <summary>
    /// Texte der Rechtefenster.
    /// </summary>
    internal static class Strings
    {
        public const string Form_Api_Name = "API";
        public const string Form_actionPermissions = "Aktionsrechte";
        public const string Form_actionPermissions_showAllowed = "Nur erlaubte anzeigen";
        public const string Form_actionPermissions_actionAllowed = "Aktionen, die ausgelöst werden dürfen:";
        /// <summary>
        /// The three count labels are equal and end in ": " for the number, so 4 gives "Erlaubte
        /// Aktionen: 4"; each is a separate constant, so changing one leaves the others as they
        /// were.
        /// </summary>
        public const string Form_actionPermissions_actionAllowedCount = "Erlaubte Aktionen: ";
        public const string Form_actionPermissions2 = "Aktionsrechte (Empfang)";
        public const string Form_actionPermissions2_actionAllowed = "Aktionen, die empfangen werden dürfen:";
        public const string Form_actionPermissions2_actionAllowedCount = "Erlaubte Aktionen: ";
        public const string Form_apiActionPermissions = "API-Aktionsrechte";
        public const string Form_apiActionPermissions_showAllowed = "Nur erlaubte anzeigen";
        public const string Form_apiActionPermissions_actionAllowed = "Aktionen, die über die API ausgelöst werden dürfen:";
        public const string Form_apiActionPermissions_actionAllowedCount = "Erlaubte Aktionen: ";
    }
}
