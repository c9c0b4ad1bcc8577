using System.Runtime.Versioning;

namespace Alarmmonitor.Class.Telephony;

/// <summary>What kind of line a conference participant is on.</summary>
public enum ParticipantKind
{
    /// <summary>A call through the internal SIP phone.</summary>
    Sip,
    /// <summary>Another monitor station over the intercom.</summary>
    Monitor,
    /// <summary>A phone party that another station carries into the round.</summary>
    Telefon,
    /// <summary>The station legs that report their round (<see cref="Conference.ApplyRemoteRound"/>): the monitors.</summary>
    Muster = Monitor
}

/// <summary>One caller on the switchboard: who it is, which group it is on, its leg and its hold state.</summary>
[SupportedOSPlatform("windows")]
public sealed class Participant
{
    private DateTime? _remoteStarted;
    private IReadOnlyList<RemoteParticipant> _remotes = [];

    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Number { get; init; } = string.Empty;
    public ParticipantKind Kind { get; init; }
    public bool Outgoing { get; init; }
    public int Group { get; set; }

    /// <summary>Ends the line.</summary>
    public Action? Hangup { get; init; }

    /// <summary>Puts the line on hold (true) or takes it back.</summary>
    public Action<bool>? Hold { get; init; }

    public AudioMixer.Leg? Leg { get; set; }
    public bool Held { get; set; }
    public bool HeldByPeer { get; set; }
    public bool Muted { get; set; }
    public DateTime Joined { get; } = DateTime.Now;
    public TimeSpan Duration => DateTime.Now - Joined;

    /// <summary>When the round this participant's station reports began, if it reported one.</summary>
    public DateTime? GetRemoteStarted() => _remoteStarted;

    public void SetRemoteStarted(DateTime started) => _remoteStarted = started;

    /// <summary>The people on other computers this participant carries into the round.</summary>
    public IReadOnlyList<RemoteParticipant> GetRemotes() => _remotes;

    public void SetRemotes(IReadOnlyList<RemoteParticipant> remotes) => _remotes = remotes;
}
