using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using static Localization.StringTable;

namespace Alarmmonitor.Class.SerialCom;

/// <summary>
/// The status words sent to the radios, stored in an XML file. Values — the word that
/// goes on the wire — are edited; keys — what they mean — are fixed.
/// </summary>
public static class RadioStatusValues
{
	private const string file = "data/RadioStatusValues.xml";
	private static Dictionary<string, string>? values;
	private static bool readFailed;

	/// <summary>Key → value, as edited — the shipped words until something is changed.</summary>
	public static Dictionary<string, string> Values { get { Load(); return values!; } }

	/// <summary>The word for a key, or null when it is missing or blank.</summary>
	public static string? GetValue(string key)
	{
		Load();
		return values!.TryGetValue(key, out string? v) && !string.IsNullOrWhiteSpace(v) ? v : null;
	}

	private static void Load()
	{
		// Loaded once; later edits to the file are not seen until restart.
		if (values != null) return;
		try
		{
			// A missing file is first written with the shipped words, so the first run reads the
			// same defaults as any later run.
			if (!File.Exists(file)) CreateDefault();
			XDocument doc = XDocument.Load(file);
			// Entries with a blank key are skipped; a missing value becomes the empty string. For a
			// duplicate key, the later entry wins.
			values = (doc.Root?.Elements(GetCachedString182()) ?? Enumerable.Empty<XElement>())
				.Select(e => (key: e.Attribute(GetCachedString4075())?.Value, value: e.Attribute(GetCachedString4076())?.Value ?? GetCachedString20()))
				.Where(p => !string.IsNullOrWhiteSpace(p.key))
				.GroupBy(p => p.key!).ToDictionary(g => g.Key, g => g.Last().value);
		}
		catch (Exception ex)
		{
			Log.AddLine(ex.Message, Log.Mode.minimal, GetCachedString74(), null, null, default, null, GetCachedString4056(), GetCachedString4057());
			// After any read failure the table is empty rather than null, so Load does not retry
			// and GetValue returns null for every key.
			values = new Dictionary<string, string>();
			// The unreadable file is kept as it is rather than written over from the empty table.
			readFailed = true;
		}
	}

	/// <summary>Changes one value and writes the file back.</summary>
	public static void SetValue(string key, string value)
	{
		Load();
		// Adds the key if it is new; every change rewrites the whole file at once.
		values![key] = value ?? GetCachedString20();
		Save();
	}

	public static void Save()
	{
		if (readFailed) return;
		try
		{
			Directory.CreateDirectory(GetCachedString232());
			// The whole file is rebuilt from memory, so any hand edits made in it since loading
			// are overwritten.
			XDocument doc = new(
				new XComment(GetCachedString4058()),
				new XComment(GetCachedString4059()),
				new XElement(GetCachedString4060(),
					values!.Select(kv => new XElement(GetCachedString182(),
						new XAttribute(GetCachedString4075(), kv.Key),
						new XAttribute(GetCachedString4076(), kv.Value ?? GetCachedString20())))));
			doc.Save(file);
		}
		catch (Exception ex) { Log.AddLine(ex.Message, Log.Mode.minimal, GetCachedString74(), null, null, default, null, GetCachedString476(), GetCachedString4057()); }
	}

	private static void CreateDefault()
	{
		Directory.CreateDirectory(GetCachedString232());
		(string key, string value)[] initial =
		[
			(GetCachedString310(), GetCachedString4061()),
			(GetCachedString521(), GetCachedString4062()),
			(GetCachedString522(), GetCachedString4063()),
			(GetCachedString523(), GetCachedString4064()),
			(GetCachedString524(), GetCachedString4065()),
			(GetCachedString525(), GetCachedString4066()),
			(GetCachedString526(), GetCachedString4067()),
			(GetCachedString527(), GetCachedString4068()),
			(GetCachedString528(), GetCachedString4069()),
			(GetCachedString14(), GetCachedString4070()),
			(GetCachedString529(), GetCachedString20()),
			(GetCachedString530(), GetCachedString20()),
		];
		XDocument doc = new(
			new XComment(GetCachedString4058()),
			new XComment(GetCachedString4071()),
			new XElement(GetCachedString4060(),
				initial.Select(p => new XElement(GetCachedString182(),
					new XAttribute(GetCachedString4075(), p.key),
					new XAttribute(GetCachedString4076(), p.value)))));
		doc.Save(file);
	}
}

/// <summary>The status this monitor last sent to each radio, under the key, the value and the time.</summary>
public static class RadioLastStatusStore
{
	private const string file = "data/RadioLastStatus.xml";
	private static Dictionary<string, Entry>? entries;

	private static void Load()
	{
		if (entries != null) return;
		// Set before reading, so a broken file leaves an empty store and is not read again.
		entries = new Dictionary<string, Entry>();
		try
		{
			if (!File.Exists(file)) return;
			foreach (XElement e in XDocument.Load(file).Root?.Elements(GetCachedString4073()) ?? Enumerable.Empty<XElement>())
			{
				string? id = e.Attribute(GetCachedString4074())?.Value;
				// Elements without a radio id are skipped; for the same id, the later element
				// wins.
				if (string.IsNullOrWhiteSpace(id)) continue;
				string key = e.Attribute(GetCachedString4075())?.Value ?? GetCachedString20(), value = e.Attribute(GetCachedString4076())?.Value ?? GetCachedString20();
				// An unreadable time leaves SentAt at DateTime.MinValue instead of dropping the
				// entry.
				DateTime.TryParse(e.Attribute(GetCachedString4077())?.Value, System.Globalization.CultureInfo.InvariantCulture,
					DateTimeStyles.RoundtripKind, out DateTime sent);
				entries[id] = new Entry { Key = key, Value = value, SentAt = sent };
			}
		}
		catch (Exception ex) { Log.AddLine(ex.Message, Log.Mode.minimal, GetCachedString74(), null, null, default, null, GetCachedString4056(), GetCachedString4057()); }
	}

	public static Entry? GetLast(string deviceId)
	{
		Load();
		return string.IsNullOrWhiteSpace(deviceId) || !entries!.TryGetValue(deviceId, out Entry? e) ? null : e;
	}

	public static void SetLast(string deviceId, string key, string value)
	{
		// A blank radio id is neither stored nor saved.
		if (string.IsNullOrWhiteSpace(deviceId)) return;
		Load();
		entries![deviceId] = new Entry { Key = key, Value = value, SentAt = DateTime.Now };
		Save();
	}

	private static void Save()
	{
		try
		{
			Directory.CreateDirectory(GetCachedString232());
			XDocument doc = new(new XElement(GetCachedString4078(),
				entries!.Select(kv => new XElement(GetCachedString4073(),
					new XAttribute(GetCachedString4074(), kv.Key),
					new XAttribute(GetCachedString4075(), kv.Value.Key ?? GetCachedString20()),
					new XAttribute(GetCachedString4076(), kv.Value.Value ?? GetCachedString20()),
					new XAttribute(GetCachedString4077(), kv.Value.SentAt.ToString(GetCachedString2374()))))));
			doc.Save(file);
		}
		catch (Exception ex) { Log.AddLine(ex.Message, Log.Mode.minimal, GetCachedString74(), null, null, default, null, GetCachedString476(), GetCachedString4057()); }
	}

	public sealed class Entry
	{
		public string? Key = null;
		public string? Value = null;
		public DateTime SentAt;
	}
}
