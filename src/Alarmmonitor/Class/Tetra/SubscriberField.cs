namespace Alarmmonitor
{
    /// <summary>
    /// Felder eines Kontakts, denen eine Import-Spalte zugeordnet werden kann.
    /// Ignorieren muss 0 sein: die Spaltenauswahl nutzt den Index der ComboBox als Wert.
    /// </summary>
    public enum SubscriberField
    {
        Ignorieren,
        Issi,
        Name,
        Vorname,
        Nachname,
        Gruppe,
        Telefon,
        Email,
        Geburtsdatum,
        ShowOnMonitor,
        InSenderliste,
        Mitzaehlen,
        EingehendeVerarbeiten,
        Schwellenwerte,
        IstFahrzeug,
        IstSirene,
        Bild,
        Qualifikationen,
        LetzteSprechgruppe,
        DiveraKey,
        BrivoZaKey,
        DeAlarmUserId,
        FlorixId,
        WeitereIssis,
        Permissions,
        Permissions2,
        Guid
    }
}
