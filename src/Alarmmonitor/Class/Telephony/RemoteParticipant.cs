/*
 * Holds init-only details of one remote participant, with a duration measured from its join time;
 * ToString yields its name.
 */
using System.Runtime.Versioning;

namespace Alarmmonitor.Class.Telephony;

[SupportedOSPlatform("windows")]
public sealed class RemoteParticipant
{
    public string Id { get; init; } = Localization.StringTable.GetCachedString20();
    public string Name { get; init; } = Localization.StringTable.GetCachedString20();
    public string Number { get; init; } = Localization.StringTable.GetCachedString20();
    public ParticipantKind Kind { get; init; }
    public bool Outgoing { get; init; }
    public DateTime Joined { get; init; }
    public string? Via { get; init; } = Localization.StringTable.GetCachedString20();
    /// <summary>
    /// Recomputed against the local clock on every read, so the value keeps growing, and an unset
    /// Joined counts from DateTime.MinValue.
    /// </summary>
    public TimeSpan Duration => DateTime.Now - Joined;
    public override string ToString() => Name;
}
