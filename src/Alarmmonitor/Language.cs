/*
 * Keeps the German texts and formats of the main window, messages, pre-planning and licence check
 * as compile-time constants, and reaches keyed texts in TranslationSource through GetLangString.
 * Many entries are fragments with their own spaces or punctuation, meant to be joined with a
 * number, a name or an address. The empty subclass in Alarmmonitor.Class adds nothing: through
 * inheritance, code there reaches every constant and both methods under the same class name.
 */
using Alarmmonitor.Global;

namespace Alarmmonitor
{
    /// <summary>
    /// Benannte Texte und Formate der Oberflaeche und der Lizenzpruefung; jeder Name sagt seinen
    /// Wert. Texte mit Schluessel kommen aus der <see cref="TranslationSource"/>.
    /// </summary>
    public class Language
    {
        /// <summary>
        /// The indexer returns the stored text for the key, matched ignoring case, or the key
        /// itself when no text is stored; a null key makes the dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public static string GetLangString(string key) => TranslationSource.Instance[key];
        /// <summary>
        /// Returns fixed text without consulting TranslationSource, so a stored translation never
        /// replaces it.
        /// </summary>
        public static string method_vorplanung() => "Vorplanung";

        /// <summary>
        /// Empty and Leer hold the same value under two names; Unknown and Unbekannt, and
        /// DateFormat, dd_MM_yyyy and Format9, are duplicates in the same way, so changing one name
        /// of a pair leaves the others as they were.
        /// </summary>
        public const string Empty = "";
        public const string Leer = "";
        public const string Space = " ";
        public const string Komma = ",";
        public const string Delimiter = "|";
        public const string Ok = "OK";
        public const string Unknown = "Unbekannt";
        public const string Unbekannt = "Unbekannt";
        public const string Culture = "de-DE";
        public const string DateFormat = "dd.MM.yyyy";
        public const string dd_MM_yyyy = "dd.MM.yyyy";
        public const string Format9 = "dd.MM.yyyy";
        /// <summary>
        /// HH is the 24-hour hour with a leading zero, so five past three in the afternoon with
        /// seven seconds gives 15:05:07 here and 15:05 with TimeHMM.
        /// </summary>
        public const string HH_mm_ss = "HH:mm:ss";
        public const string TimeHMM = "HH:mm";
        /// <summary>Zeitspanne mit oder ohne Sekunden (h:mm[:ss]).</summary>
        public const string TimeHMMSS = "g";
        /// <summary>
        /// Uhr and um_str start with a space, so they can be appended straight to a value: "15:05"
        /// + Uhr gives "15:05 Uhr".
        /// </summary>
        public const string Uhr = " Uhr";
        public const string um_str = " um ";
        /// <summary>
        /// This is a file-dialog filter: the label before the bar is shown, and the
        /// semicolon-separated patterns after it select which files are listed.
        /// </summary>
        public const string AllImageFiles = "Alle Bilddateien|*.png;*.jpg;*.jpeg;*.bmp;*.gif";

        // Lizenz
        public const string LicenseCheckTitle = "Lizenzpruefung";
        public const string LicenseError = "Lizenz abgelaufen";
        public const string LicenseError2 = "Lizenz ungueltig";
        public const string LicenseError3 = "Die Lizenz ist abgelaufen.";
        /// <summary>
        /// TextError ends in "am " so that the expiry date can be appended directly.
        /// </summary>
        public const string TextError = "Die Lizenz ist abgelaufen am ";
        public const string LicenseFelisstNotFilled = "Es ist keine Lizenz eingetragen.";
        public const string LicenseLicenseInvalid = "Die Lizenz ist ungueltig.";
        public const string LicenseHardwareMismatchAsk = "Die Lizenz gehoert zu einem anderen Rechner.";
        public const string LicenseCheckLicensedSeriNumberExpiredAfterGracePeriod = "Kein lizenziertes Funkgeraet im Netz: die Kulanzzeit ist abgelaufen.";
        /// <summary>
        /// The three parts form one sentence when a number goes after the first and after the
        /// second: 30 and 60 give "Seit 30 Minuten wurde kein lizenziertes Funkgeraet gesehen. In
        /// 60 Sekunden greifen die Einschraenkungen."
        /// </summary>
        public const string LicenseMessageFeleHa1 = "Seit ";
        public const string LicenseMessageFeleHa2 = " Minuten wurde kein lizenziertes Funkgeraet gesehen. In ";
        public const string LicenseMessageFeleHa3 = " Sekunden greifen die Einschraenkungen.";
        public const string RestrictionsActivated = "Einschraenkungen aktiviert";
        /// <summary>
        /// A feature name goes between the two parts, and the escaped quotes enclose it: Die
        /// Funktion "Name" ist in dieser Lizenz nicht enthalten.
        /// </summary>
        public const string SConfigLicenseSimulationModePro = "Die Funktion \"";
        public const string SConfigLicenseSimulationModePro2 = "\" ist in dieser Lizenz nicht enthalten.";
        public const string SConfigLicenseSimulationModeProText = "Lizenz";
        public const string CoreName = "Core";
        public const string PrimeName = "Prime";
        public const string ApexName = "Apex";

        // Hauptfenster
        public const string Reset_nach_x_Minuten_erfolgt = "Reset nach x Minuten erfolgt";
        public const string Der_Alarm = "Der Alarm";
        public const string Der_Alarm_konnte_nicht_zugewiesen_werden = "Der Alarm konnte nicht zugewiesen werden";
        public const string SendungvonAlbeLor = "Sendung von AlbeLor";
        public const string message = "message";
        public const string UnrealValueNo = "-";
        public const string EmergencyEye = "EmergencyEye";
        public const string RemoteControl = "Fernsteuerung";
        public const string Symbol = "Symbol";
        public const string Navigationsoptionen_anzeigen = "Navigationsoptionen anzeigen";
        public const string Apple_Maps = "Apple Maps";
        public const string Google_Maps = "Google Maps";
        /// <summary>
        /// Both prefixes end in a query parameter, so the appended place text becomes that
        /// parameter's value and needs URL encoding for spaces, &amp; or #.
        /// </summary>
        public const string https_maps_apple_com_q = "https://maps.apple.com/?q=";
        public const string https_maps_google_com_api_1_dir = "https://www.google.com/maps/dir/?api=1&destination=";

        // Nachrichten
        public const string LocalOrganization = "Eigene Organisation";
        public const string AlarmPointsGateway = "Alarmpunkte (Gateway)";
        public const string MsgFormMessageBeideFelderNichtLeer = "Name und Nachricht duerfen nicht leer sein.";
        public const string MsgFormMessageSendenFehlgeschlagen = "Senden fehlgeschlagen: ";
        public const string Warning = "Warnung";
        public const string Hint = "Hinweis";

        // Vorplanung
        public const string Announcement = "Hinweis";
        public const string FormAlarminfoWarningError = "Das Datum ist ungueltig.";
        public const string FormAlarminfoWarningWarning = "Die Uhrzeit ist ungueltig.";
        public const string FrmPreplanningAction = "Aktion";
        public const string FrmPreplanningActions = "Aktionen";
        public const string FrmPreplanningSubs = "Teilnehmer";
        public const string MsgPrioFlash = "[FLASH]";
        public const string FrmTelAlarmidentifier = "Alarm";
        public const string FrmTelEinsatzidentifier = "Einsatz";
        public const string FrmTelStatusidentifier = "Status";
        public const string FrmTelPegelupdateidentifier = "Pegel";
        public const string FormAlarmActionPurpose = "Aktion";
        public const string FrmSendStandardSdsSend = "SDS";
        public const string FrmSendFlashSdsSend = "Flash-SDS";
        public const string FrmSendMsdsSend = "mSDS";
        public const string FrmSendCalloutSend = "Callout";
        public const string FrmFireAlarmAvailabilityRequest = "Verfuegbarkeitsabfrage";
        public const string FormAlarmallFireboardalert = "Fireboard-Alarm";
        public const string Web_PegelUpdate = "Pegeldaten";
        public const string current_weather = "Wetterdaten";
        public const string Web_WeatherUpdate = "Unwetterwarnung";
        public const string Web_AGTSendData = "AGT";
        public const string FrmSendStatusSend = "Status";
        public const string FrmFormProgressCode = "Anruf";
        public const string Web_AlarmButton = "EmergencyEye";
        public const string DIVERA_AlarmAlert_Button = "DIVERA-Alarm";
        public const string Diveramessage = "DIVERA-Nachricht";
        public const string Web_SendTelegramm = "Telegram";
    }
}

namespace Alarmmonitor.Class
{
    /// <summary>Dieselben Texte unter dem Namen, den Aufrufer in Alarmmonitor.Class erwarten.</summary>
    public class Language : Alarmmonitor.Language { }
}
