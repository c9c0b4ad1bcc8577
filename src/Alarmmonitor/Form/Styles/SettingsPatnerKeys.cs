namespace Alarmmonitor.Form.Styles
{
    /// <summary>Benannte Texte des WireGuard-Tunnels (Class/Wireguard.cs): Meldungen, Dateiname, Dienstname und Log-Themen.</summary>
    public static class SettingsPatnerKeys
    {
        public const string NoValue = "";
        public const string ServerConfig960 = "Alarmmonitor.conf";
        public const string WgTunnelServicePrefix528 = "WireGuardTunnel$";
        public const string TunnelNamePattern834 = @"^[a-zA-Z0-9_=+.-]{1,32}$";
        public const string WgNoServerResponse480 = "Der Server antwortet nicht, die Verbindung zum Server wird nicht gestartet.";
        public const string WgAdminRequired447 = "Der VPN-Tunnel kann nur mit Administratorrechten eingerichtet werden. Bitte den Alarmmonitor als Administrator starten.";
        public const string WgConfigNotExist457 = "Die VPN-Konfiguration wurde nicht gefunden: ";
        public const string WgNotInstalled301 = "WireGuard ist nicht installiert.";
        public const string WgInvalidTunnelNamePrefix602 = "Der Name der VPN-Konfiguration \"";
        public const string WgInvalidTunnelNameSuffix602 = "\" ist als Tunnelname ungültig (höchstens 32 Zeichen: Buchstaben, Ziffern und _ = + . -).";
        public const string WgReconnecting = "Keine Verbindung zum Server, der VPN-Tunnel wird neu gestartet.";
        public const string WgTitleAdminRequired458 = "VPN-Tunnel";
        public const string WgLogAdminRequired458 = "Start";
        public const string WgLogNoConnection481 = "Verbindung";
        public const string WgLogReconnect459 = "Wiederverbindung";
        public const string WgLogHiddenDeleteError453 = "Dienst";
        public const string WgLogScTimeout452 = "sc.exe";
        public const string WgLogExceptionSql454 = "WireGuard";
    }

    /// <summary>Benannte Log-Bereiche des WireGuard-Tunnels.</summary>
    public static class SettingsDirs
    {
        public const string LogsServerStateDir473 = "VPN";
    }
}
