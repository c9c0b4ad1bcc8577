using System;
using System.Runtime.Versioning;
using static Localization.StringTable;

namespace Alarmmonitor.Class.SerialCom;

/// <summary>
/// Live state of the paging device: whether it is connected and since when, its battery
/// and field strength, and the device information it reported.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PagerStatus
{
	/// <summary>
	/// -1 means no reading has arrived yet; the setters never store a negative value, so -1 stays
	/// until the first real one.
	/// </summary>
	public static int Battery { get; private set; } = -1;
	public static int FieldStrength { get; private set; } = -1;
	public static bool Connected { get; private set; }
	/// <summary>When the link to the device came up; cleared when it goes down.</summary>
	public static DateTime? ConnectedSince { get; private set; }

	/// <summary>Serial number, firmware version and manufacturer of the device itself.</summary>
	public static string SerialNumber { get; private set; } = GetCachedString20();
	public static string FirmwareVersion { get; private set; } = GetCachedString20();
	public static string Manufacturer { get; private set; } = GetCachedString20();

	/// <summary>Timeslot, ISSI and current task the pager reported; null keeps the stored value.</summary>
	public static string? Timeslot { get; private set; }
	public static string? Issi { get; private set; }
	public static string? Task { get; private set; }

	/// <summary>Fires after the values above are updated.</summary>
	public static event Action? Changed;

	/// <summary>
	/// A blank or missing argument keeps the stored value, so a partial report never erases what is
	/// known; Changed fires even when nothing changed.
	/// </summary>
	public static void SetDeviceInfo(string? serial = null, string? firmware = null, string? manufacturer = null,
		string? timeslot = null, string? issi = null, string? task = null)
	{
		if (timeslot != null) Timeslot = timeslot;
		if (issi != null) Issi = issi;
		if (task != null) Task = task;
		if (!string.IsNullOrWhiteSpace(serial)) SerialNumber = serial.Trim();
		if (!string.IsNullOrWhiteSpace(firmware)) FirmwareVersion = firmware.Trim();
		if (!string.IsNullOrWhiteSpace(manufacturer)) Manufacturer = manufacturer.Trim();
		Changed?.Invoke();
	}

	public static void SetBattery(int value)
	{
		// Negative readings are dropped and an unchanged value raises no Changed event.
		if (value < 0 || value == Battery) return;
		Battery = value;
		Changed?.Invoke();
	}

	public static void SetFieldStrength(int value)
	{
		if (value < 0 || value == FieldStrength) return;
		FieldStrength = value;
		Changed?.Invoke();
	}

	public static string BuildStateMessage()
		=> string.Join(GetCachedString159(), GetCachedString4054() + (Connected ? GetCachedString310() : GetCachedString14()),
			Battery.ToString(System.Globalization.CultureInfo.InvariantCulture),
			FieldStrength.ToString(System.Globalization.CultureInfo.InvariantCulture),
			string.Join(GetCachedString94(), Manufacturer.Split(GetCachedString159())),
			string.Join(GetCachedString94(), SerialNumber.Split(GetCachedString159())),
			string.Join(GetCachedString94(), FirmwareVersion.Split(GetCachedString159())));

	public static void ApplyStateMessage(string? payload)
	{
		// Fields are split on '|': connection, battery, field strength, then optional
		// manufacturer, serial and firmware. Fewer than three fields are ignored altogether.
		string[] parts = (payload ?? GetCachedString20()).Split('|');
		if (parts.Length < 3) return;
		SetConnected(parts[0] == GetCachedString310());
		if (int.TryParse(parts[1], out int battery)) SetBattery(battery);
		if (int.TryParse(parts[2], out int field)) SetFieldStrength(field);
		// The order differs from the parameters: part 3 is the manufacturer, part 4 the serial,
		// part 5 the firmware.
		SetDeviceInfo(parts.Length > 4 ? parts[4] : null,
			parts.Length > 5 ? parts[5] : null,
			parts.Length > 3 ? parts[3] : null);
	}

	public static void SetConnected(bool connected)
	{
		if (connected == Connected) return;
		Connected = connected;
		// A repeated connect keeps the earlier start time; a disconnect clears it.
		ConnectedSince = connected ? ConnectedSince ?? DateTime.Now : null;
		Changed?.Invoke();
	}
}
