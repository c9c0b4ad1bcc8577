namespace Alarmmonitor.Form.Styles
{
    /// <summary>
    /// Texte der Einsatzmittel-Übersicht.
    /// </summary>
    public static class LanguageSettings
    {
        public const string Allgemein_Einsatzmittel = "Einsatzmittel";
        public const string Allgemein_EinsatzmittelPhrase = "Einsatzmittel";
        public const string Allgemein_Einsatznummer = "Einsatz";
        public const string Allgemein_unbekannt = "unbekannt";
        public const string Allgemein_SortableTimestamp = "yyyy-MM-dd HH:mm:ss";
        public const string Allgemein_geordnetNachName = "nach Name";
        public const string Allgemein_geordnetNachDatum = "nach Datum";
        public const string Allgemein_geordnetNachOrt = "nach Ort";
        public const string EinsatzmittelPhrase_geordnetNachEinsatznummer = "nach Einsatznummer";
        public const string EinsatzmittelPhrase_geordnetNachAlarmierung = "nach Alarmierung";
        public const string EinsatzmittelPhrase_geordnetNachStichwort = "nach Stichwort";
        public const string EinsatzmittelPhrase_alle = "alle";
        public const string EinsatzmittelPhrase_zugeteilt = "zugeteilt";
        public const string EinsatzmittelPhrase_unzugeteilt = "nicht zugeteilt";
        public const string EinsatzmittelPhrase_alarmiert = "alarmiert";
        public const string EinsatzmittelPhrase_alleStati = "alle Status";
        public const string EinsatzmittelPhrase_sindZugeteilt = "sind zugeteilt";
        public const string EinsatzmittelPhrase_uebersichtAktualisieren = "Einsatzmittel-Übersicht konnte nicht aktualisiert werden: ";
        public const string EinsatzmittelPhrase_keineEinsaetzeVorhanden = "(keine Einsätze vorhanden)";
        public const string EinsatzmittelPhrase_keineStatiVorhanden = "(keine Status vorhanden)";
        public const string EinsatzmittelPhrase_wurdenAngebunden = "Einsatzmittel wurden angebunden";
        public const string EinsatzmittelPhrase_namenslisteEnde = ")";
        public const string EinsatzmittelPhrase_keinEinsatz = "Kein Einsatz";
        public const string EinsatzmittelPhrase_keinEinsatzAusgewaehlt = "Es ist kein Einsatz ausgewählt.";
        public const string EinsatzmittelPhrase_bitteEinsatzInListeAuswaehlen = "Bitte einen Einsatz in der Liste auswählen.";
        public const string EinsatzmittelPhrase_keineKlappeMitPosition = "Für dieses Einsatzmittel liegt keine Position vor.";
        public const string EinsatzmittelPhrase_keineStandortposition = "Keine Standortposition";
        public const string EinsatzmittelPhrase_alt = "(alt)";
        public const string Funknetz_eigenesFunknetz = "Eigenes Funknetz";
        public const string Funknetz_alleFunknetze = "Alle Funknetze";
        public const string AMC_MC1 = "MC1";
        public const string AMC_MC2 = "MC2";
    }
}
