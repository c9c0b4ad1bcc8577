namespace Alarmmonitor.Class.Telephony;

/// <summary>State of the intercom between monitors (<see cref="Intercom.State"/>).</summary>
public enum IntercomState
{
    Aus,
    Bereit,
    Ruft,
    Klingelt,
    ImGespraech
}
