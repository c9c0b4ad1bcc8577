namespace Alarmmonitor.Form.Actions
{
    /// <summary>Benannte Texte des Auslöser-Fensters (FormTrigger); jeder Name sagt seinen Wert.</summary>
    public static class FormTriggerResources
    {
        /// <summary>Nicht gesetzt: leer (leert auch die Suche, damit ein neuer Auslöser sichtbar wird).</summary>
        public const string TriggerNot_set = "";

        // Eingänge des USB-Relais
        public const string TriggerDis1Id = "DIS1";
        public const string TriggerDis2Id = "DIS2";
        public const string TriggerDis3Id = "DIS3";
        public const string TriggerDis4Id = "DIS4";
        public const string TriggerDis5Id = "DIS5";
        public const string TriggerDis6Id = "DIS6";

        public const string TriggerNew = "Neuer Auslöser";
        public const string TriggerComboAllRadio = "(alle Funkgeräte)";
        public const string TriggerCopyNameSuffix = " - Kopie";
        public const string TriggerOpenAction = "Soll der Auslöser gelöscht werden?";
        public const string TriggerItemsSelected = " Auslöser ausgewählt. Sollen sie gelöscht werden?";
        public const string TriggerWarning = "Warnung";
        public const string TriggerNamesmaller = "Bitte einen Namen eingeben.";
        public const string TriggerError = "Fehler";
        public const string TriggerDublicate = "Ein Auslöser mit diesem Namen existiert bereits.";
        public const string strError = "Fehler";
        public const string TriggerTimeFormatError = "Die Uhrzeit ist ungültig (Format HH:mm).";
        public const string strTimeFormatError = "Ungültige Uhrzeit";

        /// <summary>Datentyp der Auslöser beim Senden an andere Monitore (wie SettingsItemSync.Apply ihn erkennt).</summary>
        public static string CopyAlarm => Localization.StringTable.TextAt1302();
    }
}
