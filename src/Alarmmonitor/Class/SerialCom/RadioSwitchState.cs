using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Alarmmonitor.Class.Tetra;
using static Localization.StringTable;

namespace Alarmmonitor.Class.SerialCom;

/// <summary>
/// What a radio is being switched to, set at once so its marker does not jump between
/// icons until the radio answers.
/// </summary>
public enum RadioSwitchKind
{
	None,
	/// <summary>The radio's mode — DMO or TMO.</summary>
	Mode,
	/// <summary>The talk group — the target follows in <see cref="RadioSwitchState.TargetOf"/>.</summary>
	Group,
}

/// <summary>
/// Busy markers per radio while a switch command is on its way. Ends when the answer
/// arrives or after <see cref="Timeout"/> — whichever comes first.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RadioSwitchState
{
	/// <summary>Nobody answered in this time: the switch marker is dropped.</summary>
	public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

	private sealed class SwitchEntry { public RadioSwitchKind Kind; public string Target = GetCachedString20(); public long Sequence; public bool ModeAnswered; }

	private static long generation;
	private static readonly ConcurrentDictionary<ComToMotorola, SwitchEntry> slots = new();

	public static event Action<ComToMotorola>? Changed;

	public static RadioSwitchKind KindOf(ComToMotorola? dev) => dev != null && slots.TryGetValue(dev, out SwitchEntry? s) ? s.Kind : RadioSwitchKind.None;
	public static bool IsBusy(ComToMotorola? dev) => KindOf(dev) != RadioSwitchKind.None;
	public static string TargetOf(ComToMotorola? dev) => dev != null && slots.TryGetValue(dev, out SwitchEntry? s) ? s.Target : GetCachedString20();

	public static void Begin(ComToMotorola dev, RadioSwitchKind kind, string target = "")
	{
		if (dev == null || kind == RadioSwitchKind.None) return;
		// Each Begin gets a new sequence number, so a timer from an earlier switch on the same
		// radio finds a different number and leaves the newer marker alone.
		long g = Interlocked.Increment(ref generation);
		// A new switch replaces any running one for this radio.
		slots[dev] = new SwitchEntry { Kind = kind, Target = target ?? GetCachedString20(), Sequence = g };
		Notify(dev);
		// Fire and forget: the timer runs on its own and logs its own errors.
		_ = Expire(dev, g);
	}

	private static async Task Expire(ComToMotorola dev, long g)
	{
		try
		{
			await Task.Delay(Timeout).ConfigureAwait(false);
			// Only ends the switch this timer belongs to, and only if it is still pending after
			// the timeout.
			if (slots.TryGetValue(dev, out SwitchEntry? s) && s.Sequence == g)
			{
				End(dev);
				Log.AddLine(GetCachedString6465(), Log.Mode.minimal, GetCachedString74(), null, dev.Port, default, null, GetCachedString6466(), GetCachedString4081());
			}
		}
		catch (Exception ex) { Log.AddLine(GetCachedString4079() + ex.Message, Log.Mode.most, GetCachedString74(), null, null, default, null, GetCachedString6466(), GetCachedString4081()); }
	}

	/// <summary>A mode answer arrived: the mode is what <paramref name="dev"/>.<see cref="ComToMotorola.AiMode"/> now says.</summary>
	public static void NoteModeAnswer(ComToMotorola? dev)
	{
		if (dev == null) return;
		if (!slots.TryGetValue(dev, out SwitchEntry? s) || s.Kind != RadioSwitchKind.Mode) return;
		// A mode answer that differs from the target asked for does not count; an empty target
		// accepts any mode.
		if (s.Target.Length > 0 && s.Target != ((int)dev.AiMode).ToString()) return;
		// A mode switch is not ended here: it waits for NoteGroupAnswer to confirm that the group
		// fits the mode.
		s.ModeAnswered = true;
	}

	/// <summary>A group answer arrived: the group is what <paramref name="dev"/>.<see cref="ComToMotorola.Group"/> now says.</summary>
	public static void NoteGroupAnswer(ComToMotorola? dev)
	{
		if (dev == null) return;
		if (!slots.TryGetValue(dev, out SwitchEntry? s)) return;
		if (s.Kind == RadioSwitchKind.Group)
		{
			// A group answer for another group keeps the marker until the right one arrives or the
			// timeout fires.
			if (s.Target.Length > 0 && s.Target != ShortId(dev.Group)) return;
			End(dev);
			return;
		}
		// A mode switch ends only once the mode has answered and the group's own mode agrees with the radio's:
		if (s.Kind == RadioSwitchKind.Mode && s.ModeAnswered && GroupMatchesEffective(dev))
			End(dev);
	}

	/// <summary>Whether the radio's group has the mode the radio is switched to — looked up across all radios.</summary>
	private static bool GroupMatchesEffective(ComToMotorola dev)
	{
		RadioGroupEntry? group = RadioGroupStore.FindGroupAnyRadio(dev.Group);
		string want = (group?.Mode ?? GetCachedString20()).Trim();
		if (want.Length == 0) return true; // the group's mode is unknown — nothing to be right or wrong about
		return dev.AiMode == ComToMotorola.Mode.TMO
			? want.Equals(GetCachedString365(), StringComparison.OrdinalIgnoreCase)
			: want.Equals(GetCachedString366(), StringComparison.OrdinalIgnoreCase);
	}

	public static void End(ComToMotorola? dev)
	{
		// Notifies only when a marker was really removed, so a repeated End or one after the
		// timeout raises no second event.
		if (dev != null && slots.TryRemove(dev, out _)) Notify(dev);
	}

	/// <summary>The SSI the radio reports, compared with the one asked for: digits only, leading zeros off — and only the last seven.</summary>
	public static string ShortId(string? value)
	{
		// Example: "0012345678" becomes "12345678", and then the last seven, "2345678".
		string digits = new(((value ?? GetCachedString20()).Where(char.IsDigit)).ToArray());
		string s = digits.TrimStart('0');
		return s.Length > 7 ? s[^7..] : s;
	}

	private static void Notify(ComToMotorola dev)
	{
		try { Changed?.Invoke(dev); }
		catch (Exception ex) { Log.AddLine(GetCachedString4079() + ex.Message, Log.Mode.most, GetCachedString74(), null, null, default, null, GetCachedString4080(), GetCachedString4081()); }
	}
}
