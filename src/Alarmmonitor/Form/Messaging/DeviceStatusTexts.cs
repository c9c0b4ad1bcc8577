/*
 * Holds only compile-time string constants, spread over three static classes: fixed German labels,
 * separators and .NET format patterns, none of them with logic.
 */
namespace Alarmmonitor.Form.Call
{
    /// <summary>Texte des Gerätestatus-Fensters (FormDeviceStatus).</summary>
    public static class Messages
    {
        public const string Pager = "Pager";
        public const string TcpClient = "TCP";
        public const string Connected = "Verbunden";
        public const string Disconnected = "Getrennt";
        public const string Never = "nie";
        public const string DevComma = ", ";
        public const string MsgLineBreak = "  ·  ";
        public const string MsgUpdated = "Aktualisiert";
        public const string MsgNotConfigured = "Nicht konfiguriert";
        public const string MgsSerial = "Seriell ";
        public const string MgsSerialNo = "Seriennummer: ";
        public const string MgsManufacturer = "Hersteller: ";
        public const string MgsDataOnly = "Nur Daten";
        public const string MsgModel = "Modell: ";
        public const string MsgFirmware = "Firmware: ";
        public const string MsgCC = "CC: ";
        public const string MsgCell = "Zelle: ";
        public const string MsgGroup = "Gruppe: ";
        public const string MsgScanGroups = "Scangruppen: ";
        public const string MsgNoGroupConfigured = "Keine Gruppe eingestellt";
        public const string MsgIssiShort = "ISSI ";
        public const string MsgAiMode = "Modus: ";
        public const string MsgConnected = "Verbunden seit ";
        public const string MsgFieldStrength = "Feldstärke: ";
        public const string MsgFieldStrengthUnknown = "📶 Feldstärke unbekannt";
        public const string MsgBatteryUnknown = "🔋 Akku unbekannt";
        /// <summary>
        /// A composite format with five decimals per coordinate: 50.1234567 and 8.7 become
        /// "50.12346, 8.70000".
        /// </summary>
        public const string MsgPosition = "📍 {0:0.00000}, {1:0.00000}";
        public const string MsgUnlicensed = "Nicht lizenziert";
        public const string MsgNoIssiDetected = "Keine ISSI erkannt – das Gerät ist nicht freigeschaltet.";
        /// <summary>
        /// These two halves form one sentence and read correctly only with an ISSI placed between
        /// them.
        /// </summary>
        public const string MsgUnlicensedMessage = "Die ISSI ";
        public const string MsgUnlicensedMessageTwo = " ist nicht in der Lizenz enthalten.";
        /// <summary>
        /// MsgAgo starts with its own comma; the other three age texts start with a space and
        /// expect a number in front.
        /// </summary>
        public const string MsgAgo = ", gerade eben";
        public const string MsgMinutesAgo = " Min. her";
        public const string MsgHoursAgo = " Std. her";
        public const string MsgDaysAgo = " Tage her";
    }

    /// <summary>Zeitformat der Statuszeilen.</summary>
    public static class Logging
    {
        /// <summary>
        /// A custom pattern: two-digit day and month, a four-digit year separated by dots, then the
        /// time on a 24-hour clock.
        /// </summary>
        public const string DateFormatTime = "dd.MM.yyyy HH:mm";
    }

    /// <summary>Zahlenformat der Altersangaben.</summary>
    public static class Devices
    {
        /// <summary>
        /// At most one decimal, dropped when it is zero: 1.26 gives "1.3" and 3.0 gives "3".
        /// </summary>
        public const string FormatMinutes = "0.#";
    }
}
