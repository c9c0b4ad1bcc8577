/*
 * Resolves UI text keys, mostly of the form Window.NAME, to display strings for the alarm view,
 * the callout form and the settings import/export dialog. The built-in German table is a fallback
 * behind TranslationSource.Instance. A key that neither source knows comes back unchanged, so it
 * stays readable on screen instead of failing. The table is built once, when the class is first
 * used, and is only read afterwards.
 */
using System.Collections.Generic;
using Alarmmonitor.Global;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Fenstertexte nach Schlüssel ("Fenster.NAME"): zuerst aus der <see cref="TranslationSource"/>,
    /// sonst der mitgelieferte deutsche Text; ein unbekannter Schlüssel bleibt lesbar stehen.
    /// </summary>
    public static class LanguageManager
    {
        /// <summary>
        /// Built-in texts, filled during static initialization and never changed afterwards.
        /// Lookups use the default case-sensitive string comparer, so "AlarmView.TitlePrefix" and
        /// "alarmview.titleprefix" are different keys. Many values are fragments that callers join
        /// together, so leading and trailing spaces and separators such as ": " or " → " are part
        /// of the text. The format entries are .NET custom date and time patterns. The initializer
        /// assigns through the indexer, so a repeated key overwrites the earlier value rather than
        /// throwing. STRING_EXPORTED holds whatever Settings.dataDir contains when this table is
        /// built.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["AlarmView.TitlePrefix"] = "Alarm: ",
            ["AlarmView.TitleInfix"] = " – Einsatz ",
            ["AlarmView.DateFormat"] = "dd.MM.yyyy",
            ["AlarmView.TimeFormat"] = "HH:mm:ss",
            ["AlarmView.DateTimeFormat"] = "dd.MM.yyyy HH:mm:ss",
            ["AlarmView.ResponseColon"] = ": ",
            ["AlarmView.ResponseArrow"] = " → ",
            ["AlarmView.PlaceOfOperation"] = "Einsatzort",
            ["AlarmView.RouteFetchFailed"] = "Die Route konnte nicht geladen werden.",
            ["AlarmView.RouteError"] = "Route",
            ["AlarmView.BtnShowRoute"] = "Route anzeigen",
            ["AlarmView.BtnCloseRoute"] = "Route ausblenden",
            ["AlarmView.BtnEnlargeText"] = "Karte vergrößern",
            ["AlarmView.BtnReduceText"] = "Karte verkleinern",

            ["FormCallout.AllCalls"] = "Alle alarmierten Gruppen",
            ["FormCallout.CallOutRunning"] = "Alarmbericht wird erstellt",
            ["FormCallout.CallOutDone"] = "Alarmbericht erstellt",
            ["FormCallout.CallOutError"] = "Fehler beim Erstellen des Alarmberichts",
            ["FormCallout.DBSQLError"] = "Datenbankfehler: ",
            ["FormCallout.DeleteAlarm"] = "Einsatz löschen: ",
            ["FormCallout.DeleteAlarmEnd"] = "",
            ["FormCallout.DeleteQuestion"] = "\n\nSoll der Einsatz wirklich gelöscht werden?",
            ["FormCallout.Einsatznummer"] = "Einsatznummer: ",
            ["FormCallout.Separator"] = ", ",
            ["FormCallout.Warning"] = "Warnung",
            ["FormCallout.Error"] = "Fehler",
            ["FormCallout.NoEntriesFound"] = "Keine Einträge gefunden.",
            ["FormCallout.MultiOptions"] = "Mehrere",
            ["FormCallout.eFormLoading"] = "Lädt…",
            ["Ortsfeuerwehr"] = "Ortsfeuerwehr:",
            ["Im"] = "im",
            ["Auf"] = " auf ",
            ["In"] = " ",
            ["AlarmNremAdressen"] = "Einsatznummer",
            ["EmailUrgentInfo"] = "bitte umgehend beachten",

            ["FormSettingsImportExport.STRING_IMPORT"] = "Importieren",
            ["FormSettingsImportExport.STRING_EXPORT_FILE"] = "In Datei exportieren",
            ["FormSettingsImportExport.STRING_NO_FILE_SELECTED"] = "Keine Datei ausgewählt",
            ["FormSettingsImportExport.STRING_NO_FILE_BUTTON"] = "Bitte zuerst eine Datei auswählen.",
            ["FormSettingsImportExport.STRING_FILTER"] = "Einstellungsvorlage (*.amtpl)|*.amtpl",
            ["FormSettingsImportExport.STRING_STAC"] = "Einstellungsvorlage (*.amtpl)|*.amtpl",
            // Datenordner, aus dem exportiert und in den importiert wird (Settings.dataDir)
            ["FormSettingsImportExport.STRING_EXPORTED"] = Settings.dataDir,
            ["FormSettingsImportExport.STRING_PASSWORDREQUIRED"] = "Die Datei ist verschlüsselt: bitte das Passwort eingeben.",
            ["FormSettingsImportExport.STRING_WRONGPASSWORD"] = "Das Passwort ist falsch.",
            ["FormSettingsImportExport.STRING_READCORRUPTED"] = "Die Datei ist beschädigt oder kann nicht gelesen werden.",
            ["FormSettingsImportExport.STRING_NOMANIFEST"] = "Die Datei enthält keine Einstellungsvorlage.",
            ["FormSettingsImportExport.STRING_ERROR"] = "Fehler",
            ["FormSettingsImportExport.STRING_FROM"] = "Vom",
            ["FormSettingsImportExport.STRING_DEVICE_NO_KEY"] = "",
            ["FormSettingsImportExport.STRING_NOT_KNOWN"] = ": für dieses Gerät ist kein Schlüssel bekannt.",
            ["FormSettingsImportExport.STRING_NOCATEGORY"] = "Bitte mindestens einen Bereich auswählen.",
            ["FormSettingsImportExport.STRING_NOTHING"] = "Nichts ausgewählt",
            ["FormSettingsImportExport.STRING_NOPASSWORDENTERED"] = "Bitte ein Passwort für die Verschlüsselung eingeben.",
            ["FormSettingsImportExport.STRING_NODEVICE_SELECTED"] = "Bitte ein Zielgerät auswählen.",
            ["FormSettingsImportExport.STRING_CATEGORIES_EXPORTED_TO"] = " Bereich(e) exportiert nach:",
            ["FormSettingsImportExport.STRING_HINT_MERGE"] = "Beim Import werden nur die gewählten Bereiche ersetzt.",
            ["FormSettingsImportExport.STRING_EXPORTED_TITLE"] = "Exportiert",
            ["FormSettingsImportExport.STRING_EXPORTFAILED"] = "Der Export ist fehlgeschlagen:",
            ["FormSettingsImportExport.STRING_PULL_INTRO"] = "",
            ["FormSettingsImportExport.STRING_CATEGORIES_FOR_PULL"] = " Bereich(e) werden für ",
            ["FormSettingsImportExport.STRING_OVERWRITE_ON_DEVICE"] = " bereitgestellt und überschreiben dort:",
            ["FormSettingsImportExport.STRING_PULL_OFFLINE_HINT"] = "Ist das Gerät nicht verbunden, holt es die Einstellungen bei der nächsten Verbindung ab.",
            ["FormSettingsImportExport.STRING_CONTINUE"] = "Fortfahren?",
            ["FormSettingsImportExport.STRING_PULL"] = "An Gerät senden",
            ["FormSettingsImportExport.STRING_CATEGORIES_QUEUED_TO"] = " Bereich(e) für ",
            ["FormSettingsImportExport.STRING_PULL_AVAILABLE"] = " bereitgestellt.",
            ["FormSettingsImportExport.STRING_MANUAL_APPLY_ON_DEVICE"] = "Am Gerät werden sie über Import/Export übernommen.",
            ["FormSettingsImportExport.STRING_QUEUED"] = "Bereitgestellt",
            ["FormSettingsImportExport.STRING_PULL_FAILED"] = "Das Senden an das Gerät ist fehlgeschlagen:",
            ["FormSettingsImportExport.STRING_CATEGORIES_OVERWRITE"] = " Bereich(e) werden mit dem Inhalt der Datei überschrieben.",
            ["FormSettingsImportExport.STRING_IMPORT_BACKUP_HINT"] = "Vorher wird eine Sicherung der bisherigen Dateien angelegt.",
            ["FormSettingsImportExport.STRING_CONFIRM_IMPORT"] = "Import bestätigen",
            ["FormSettingsImportExport.STRING_BACKUP"] = "Sicherung: ",
            ["FormSettingsImportExport.STRING_CATEGORIES_APPLIED"] = " Bereich(e) übernommen.",
            ["FormSettingsImportExport.STRING_OPEN_MODULE"] = "Die Änderungen gelten, sobald das jeweilige Fenster neu geöffnet wird.",
            ["FormSettingsImportExport.STRING_IMPORTED"] = "Importiert",
            ["FormSettingsImportExport.STRING_IMPORTFAILED"] = "Der Import ist fehlgeschlagen:",
        };

        /// <summary>
        /// Resolution order is the translation source first, then this table, then the key itself.
        /// Both lookups write into the same out variable, so the chained conditional returns the
        /// text from the first source that knows the key. Example: T("AlarmView.RouteError") yields
        /// "Route" unless TranslationSource has its own entry for that key. T("Unknown.Key") yields
        /// "Unknown.Key". The source is asked on every call, so a translation placed there
        /// overrides the built-in text without changing this table.
        /// </summary>
        public static string T(string key)
            => TranslationSource.Instance.TryGet(key, out var text) ? text : Texts.TryGetValue(key, out text) ? text : key;
    }
}
