namespace Alarmmonitor.Class.Telephony;

/// <summary>State of the internal SIP phone (<see cref="SipPhone.State"/>).</summary>
public enum SipState
{
    Aus,
    Anmelden,
    Bereit,
    Registriert,
    Waehlt,
    Klingelt,
    Eingehend,
    ImGespraech,
    Fehler,

    // The same states under the names the status report reads.
    Registered = Registriert,
    Calling = Waehlt,
    Ringing = Klingelt,
    Connecting = Eingehend,
    Connected = ImGespraech
}
