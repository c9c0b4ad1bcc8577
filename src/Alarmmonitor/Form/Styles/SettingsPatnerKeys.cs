namespace Alarmmonitor.Form.Styles
{
    /// <summary>Benannte Texte des WireGuard-Tunnels (Class/Wireguard.cs): Meldungen, Dateiname, Dienstname und Log-Themen.</summary>
    public static class SettingsPatnerKeys
    {
        public const string NoValue = "";
        public const string ConfigFileName = "Alarmmonitor.conf";
        public const string WgTunnelServicePrefix = "WireGuardTunnel$";
        public const string TunnelNamePattern = @"^[a-zA-Z0-9_=+.-]{1,32}$";
        public const string WgNoServerResponse = "Der Server antwortet nicht, die Verbindung zum Server wird nicht gestartet.";
        public const string WgAdminRequired = "Der VPN-Tunnel kann nur mit Administratorrechten eingerichtet werden. Bitte den Alarmmonitor als Administrator starten.";
        public const string WgConfigNotFound = "Die VPN-Konfiguration wurde nicht gefunden: ";
        public const string WgNotInstalled = "WireGuard ist nicht installiert.";
        public const string WgInvalidTunnelNamePrefix = "Der Name der VPN-Konfiguration \"";
        public const string WgInvalidTunnelNameSuffix = "\" ist als Tunnelname ungültig (höchstens 32 Zeichen: Buchstaben, Ziffern und _ = + . -).";
        public const string WgReconnecting = "Keine Verbindung zum Server, der VPN-Tunnel wird neu gestartet.";
        public const string WgMessageTitle = "VPN-Tunnel";
        public const string WgLogStart = "Start";
        public const string WgLogConnection = "Verbindung";
        public const string WgLogReconnect = "Wiederverbindung";
        public const string WgLogService = "Dienst";
        public const string WgLogScExe = "sc.exe";
        public const string WgLogComponent = "WireGuard";
    }

    /// <summary>Benannte Log-Bereiche des WireGuard-Tunnels.</summary>
    public static class SettingsDirs
    {
        public const string VpnLogArea = "VPN";
    }
}
