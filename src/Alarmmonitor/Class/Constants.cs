/*
 * Shared characters, texts and data file names for building text, splitting semicolon-separated
 * lines and locating CSV files.
 */
namespace Alarmmonitor.Class
{
    /// <summary>Feste Zeichen, Texte und Dateinamen.</summary>
    public static class Constants
    {
        public const string StrEmpty = "";
        public const string vbNullString = "";
        public const string vbCrLf = "\r\n";
        public const string vbTab = "\t";
        public const char chrDelimiterSemicolon = ';';

        public const string StrPath = "data";
        public const string StrLocations = "Locations.csv";
        /// <summary>
        /// The column order of the locations file, separated by the same semicolon as
        /// chrDelimiterSemicolon.
        /// </summary>
        public const string StrLocationHeader = "Gemeinde;Ort;Strasse;Hausnummer;Lng;Lat;Objekt";
        public const string StrKeywords = "Keywords.csv";

        public const string IndividualCall = "Einzelruf";
        public const string IndividualCall__call = "Anruf";
    }
}
