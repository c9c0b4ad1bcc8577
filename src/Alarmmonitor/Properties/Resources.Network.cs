/*
 * Holds the German texts of the update and WireGuard tunnel windows as constants of the partial
 * class Resources, whose other part carries the history, report and sending texts. Because both
 * parts form one class, a constant name may appear in only one of them, or the code does not
 * compile.
 */
namespace Alarmmonitor.Properties
{
    /// <summary>Texte der Fenster für Updates und VPN-Tunnel.</summary>
    internal static partial class Resources
    {
        public const string Info = "Info";
        public const string Error = "Fehler";
        public const string User = "Benutzer";
        public const string Unknown = "Tunnelstatus unbekannt";

        public const string FormUpdateSettings_UpdateNotFound = "Es ist kein neueres Update verfügbar.";
        public const string FormUpdateSettings_UpdateNotFoundTitle = "Kein Update";
        /// <summary>
        /// UpdateFound and UpdateFoundContinue enclose the version text: "Version " + version +
        /// UpdateFoundContinue reads as one question.
        /// </summary>
        public const string FormUpdateSettings_UpdateFound = "Version ";
        public const string FormUpdateSettings_UpdateFoundContinue = " ist verfügbar. Jetzt aktualisieren? Der Alarmmonitor wird dazu beendet.";
        public const string FormUpdateSettings_UpdateFoundTitle = "Update verfügbar";
        public const string FormUpdateSettings_CouldNotStart = "Das Update-Programm konnte nicht gestartet werden.";
        public const string FormUpdateSettings_ManualUpdateSearch = "Manuelle Update-Suche";

        /// <summary>Gespeicherter Konfigurationspfad, wenn die mitgelieferte Konfiguration gewählt ist: leer heißt Vorgabe.</summary>
        public const string BundleConfigName = "";
        public const string FormVpnSettings_FileSelection = "WireGuard-Konfiguration wählen";
        /// <summary>
        /// This is a file-dialog filter: the label before the bar is shown, and *.conf after it
        /// limits the choice to tunnel configuration files.
        /// </summary>
        public const string FormVpnSettings_ConfigFilter = "WireGuard-Konfiguration (*.conf)|*.conf";
        /// <summary>
        /// The chosen file name goes between the two parts; the second part states the rule that
        /// the name broke: at most 32 characters, using only letters, digits and _ = + . -.
        /// </summary>
        public const string FormVpnSettings_TunnelTooLongOne = "Der Dateiname \"";
        public const string FormVpnSettings_TunnelTooLongTwo = "\" ist als Tunnelname ungültig (höchstens 32 Zeichen: Buchstaben, Ziffern und _ = + . -).";
        /// <summary>
        /// Texts that end in a colon and space, here and in NotFoundConfig, expect the missing path
        /// to be appended after them.
        /// </summary>
        public const string FormVpnSettings_InvalidConfig = "Die Konfigurationsdatei wurde nicht gefunden: ";
        public const string FormVpnSettings_TunnelService = " · ";
        public const string FormVpnSettings_TunnelOff = "Der Tunnel wird nicht vom Alarmmonitor verwaltet.";
        public const string FormVpnSettings_NotSet = "Nicht verwaltet";
        public const string FormVpnSettings_NotFound = "WireGuard ist nicht installiert.";
        public const string FormVpnSettings_NoRights = "Keine Administratorrechte.";
        public const string FormVpnSettings_NotFoundConfig = "Konfiguration nicht gefunden: ";
        public const string FormVpnSettings_TunnelOn = "Tunnel läuft";
        public const string FormVpnSettings_FailedStopTunnel = "Die Änderungen sind noch nicht übernommen. Bitte zuerst \"Tunnel starten\" wählen.";
    }
}
