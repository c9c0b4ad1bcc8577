/*
 * Holds the fixed labels, formats and paths of the incident printout in one static class. Most
 * members are compile-time constants; the two symbol paths are static readonly because
 * Path.Combine has to run when the type is first used, reading Settings.Pfad_Alarm_Icons.
 * pDirectoryProjectFolder is const, so it compiles only while Settings.dataDir is itself a
 * constant.
 */
using System.IO;
using Alarmmonitor.Class;

namespace Speech
{
    /// <summary>
    /// Texte, Formate und Pfade des Einsatzausdrucks (ReportBuilder).
    /// </summary>
    internal static class Variables
    {
        public const string General_LblFontFamily = "Segoe UI";
        /// <summary>
        /// Two-digit day and month, four-digit year and 24-hour time with seconds; MM here is the
        /// month, mm the minutes.
        /// </summary>
        public const string GeneralFormatTimeFull = "dd.MM.yyyy HH:mm:ss";

        // Verb, mit dem die Shell den Testausdruck druckt
        public const string RTPDFPrint = "print";

        /// <summary>
        /// The keyword uses "Keine Daten", while every empty field label below uses the separate
        /// "keine Angabe" text.
        /// </summary>
        public const string Einsatzeditor_Stichwort_KeineDaten = "Keine Daten";
        public const string Einsatzeditor_Label_KeineDaten = "keine Angabe";
        public const string Einsatzeditor_Label_Basic = "Einsatzdaten";
        public const string Einsatzeditor_Label_Meldebild = "Meldebild";
        public const string Einsatzeditor_Label_Eingang = "Eingang";
        public const string Einsatzeditor_Label_Bemerkung = "Bemerkung";
        public const string Einsatzeditor_Label_Location = "Einsatzort";
        public const string Einsatzeditor_Label_Ort = "Ort";
        public const string Einsatzeditor_Label_Ortsteil = "Ortsteil";
        public const string Einsatzeditor_Label_Street = "Straße";
        public const string Einsatzeditor_Label_Object = "Objekt";
        public const string Einsatzeditor_Label_Ortshinweiss = "Ortshinweis";
        public const string Einsatzeditor_Label_Resource = "Einsatzmittel";
        public const string Einsatzeditor_Label_Zielgruppen = "Alarmierte Gruppen";
        public const string Einsatzeditor_Label_MapEntryPoint = "Einsatzstelle";
        public const string Einsatzeditor_Label_MapOwn = "Anfahrt von der Wache";

        // Die PDFs liegen unter data/Temp.
        public const string pDirectoryProjectFolder = Settings.dataDir;
        public const string pDirectoryNameTemp = "Temp";

        // Symbole der Einsatzmittel und Zielgruppen, aus dem Icon-Ordner; fehlt das der
        // Einsatzmittel, nimmt ReportBuilder das eingebettete pDirectoryHoldSymbol.
        public static readonly string pDirectoryResourceSymbole = Path.Combine(Settings.Pfad_Alarm_Icons, "Einsatzmittel.png");
        public static readonly string pDirectoryResourceSymbole_Targets = Path.Combine(Settings.Pfad_Alarm_Icons, "Zielgruppe.png");
        /// <summary>
        /// This is a WPF pack URI, so WPF resource loading resolves it inside the Alarmmonitor
        /// assembly rather than on disk.
        /// </summary>
        public const string pDirectoryHoldSymbol = "pack://application:,,,/Alarmmonitor;component/Resources/Einsatzmittel.png";
    }
}
