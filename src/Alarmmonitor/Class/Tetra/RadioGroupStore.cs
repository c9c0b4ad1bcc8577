using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Alarmmonitor.Class.SendDataToWeb;
using Localization;

namespace Alarmmonitor.Class.Tetra
{
    // One group as it is kept for a radio

    public class RadioGroupEntry
    {
        public string Folder { get; set; } = StringTable.GetCachedString20();
        public string Gssi { get; set; } = StringTable.GetCachedString20();
        public string Name { get; set; } = StringTable.GetCachedString20();
        public string Mode { get; set; } = StringTable.GetCachedString20();
        public bool Favorite { get; set; } = false;
        public List<AddressBundle> AddressBundles { get; set; } = new();

        // when the address bundles were last read
        public DateTime? AddressBundlesRead { get; set; } = null;

        // the addresses of all bundles of type 0 and 1, without blanks and duplicates
        public List<string> StatusAddresses => AddressBundles
            .Where(c => c.Type is 0 or 1)
            .SelectMany(c => c.Addresses)
            .Where(c => !string.IsNullOrWhiteSpace(c) && c != StringTable.GetCachedString14())
            .Distinct()
            .ToList();
    }

    // One radio, keyed on its radio key, with its groups, scan groups and window placement
    public class RadioGroupSection
    {
        public string RadioKey { get; set; } = StringTable.GetCachedString20();
        public string RadioName { get; set; } = StringTable.GetCachedString20();
        public List<RadioGroupEntry> Groups { get; set; } = new();
        public List<string> ScanGroups { get; set; } = new();

        public string SelectedGroup { get; set; } = StringTable.GetCachedString20();
        public string WindowLocation { get; set; } = StringTable.GetCachedString20();
        public string WindowSize { get; set; } = StringTable.GetCachedString20();
    }

    // The stored tree: one RadioGroupSection per radio key
    public static class RadioGroupStore
    {
        private static readonly string groupsFilePath = Path.Combine(StringTable.GetCachedString232(), StringTable.RadioGroupsFileName());

        /// <summary>
        /// Loaded lazily on first access. Reload sets this to null again, and any changes not saved
        /// are lost.
        /// </summary>
        private static List<RadioGroupSection> sections;

        // True when the groups file exists but could not be read on the last load
        private static bool loadFailed;

        public static List<RadioGroupSection> Sections
        {
            get
            {
                // A missing, unreadable or null-deserialising file gives an empty list. That list
                // is then kept; a later Save writes it only if the file was missing.
                if (sections == null) sections = Load();
                return sections;
            }
        }

        // Discard the tree and re-read it on the next use
        public static void Reload() => sections = null;

        // Get the section for a radio key, creating it if the key is new
        public static RadioGroupSection GetSection(string radioKey, string radioName = "")
        {
            // Keys are trimmed and compared ignoring case. A blank key maps to the default radio
            // key.
            var key = NormalizeRadioKey(radioKey);
            var section = Sections.FirstOrDefault(c => string.Equals(c.RadioKey, key, StringComparison.OrdinalIgnoreCase));
            if (section == null)
            {
                section = new RadioGroupSection { RadioKey = key, RadioName = radioName };
                // The new section is added to the in-memory tree only. It reaches disk only
                // through Save.
                Sections.Add(section);
            }
            // A blank name never overwrites a stored one, so lookups without a name keep the known
            // radio name.
            if (!string.IsNullOrWhiteSpace(radioName)) section.RadioName = radioName;
            return section;
        }

        // All group records held for a radio key
        public static List<RadioGroupEntry> GetGroups(string radioKey) => GetSection(radioKey).Groups;

        // The group record a key is holding for a GSSI, if any
        public static RadioGroupEntry FindGroup(string radioKey, string gssi) => GetGroups(radioKey).FirstOrDefault(c => SameGroupNr(c.Gssi, gssi));

        // The first named record for a GSSI under any radio
        public static RadioGroupEntry FindGroupAnyRadio(string gssi)
        {
            // A GSSI with no digits other than zeroes gives no match at all, so it never pairs
            // with another empty number.
            if (GroupNr(gssi).Length == 0)
                return null;

            foreach (var section in Sections)
            {
                var entry = section.Groups.FirstOrDefault(c => SameGroupNr(c.Gssi, gssi) && !string.IsNullOrWhiteSpace(c.Name));
                if (entry != null) return entry;
            }
            return null;
        }

        // Same number however it is written
        private static bool SameGroupNr(string x, string y)
        {
            string Left = GroupNr(x), Right = GroupNr(y);
            // An empty number never matches, even against another empty one.
            return Left.Length > 0 && Left == Right;
        }

        // The stored group name first (from any radio), then Gssi.GssiList, else the number itself
        public static string ResolveDisplayName(string gssi)
        {
            if (string.IsNullOrWhiteSpace(gssi)) return StringTable.GetCachedString268();
            var digits = gssi.Trim();

            // Named records from any radio win over the global GSSI list. A record without a name
            // is skipped there.
            var tombstone = FindGroupAnyRadio(digits);
            if (tombstone != null && !string.IsNullOrWhiteSpace(tombstone.Name)) return tombstone.Name;

            var norm = GroupNr(digits);
            var gssiEntry = Gssi.GssiList.FirstOrDefault(c => GroupNr(c._GSSI.ToString()) == norm);
            if (gssiEntry != null && !string.IsNullOrWhiteSpace(gssiEntry._NameGSSI)) return gssiEntry._NameGSSI;
            // When nothing matches, the trimmed input is returned unchanged, not the normalised
            // number.
            return digits;
        }

        // Reduce a number to its digits without leading zeroes, at most the last seven
        private static string GroupNr(string value)
        {
            // For example "0012345678" gives "2345678": non-digits and leading zeroes are dropped,
            // then the last seven are kept. Null is treated like the default string.
            string digits = new string((value ?? StringTable.GetCachedString20()).Where(char.IsDigit).ToArray()).TrimStart('0');
            return digits.Length > 7 ? digits[(digits.Length - 7)..] : digits;
        }

        // The status addresses of a radio's group record — an empty list if there is none
        public static List<string> GetStatusAddresses(string radioKey, string gssi)
        {
            var entry = FindGroup(radioKey, gssi);
            if (entry == null) return new List<string>();
            // A fresh filtered list is returned, so changes to it are not stored.
            return entry.StatusAddresses;
        }

        private static string NormalizeRadioKey(string d)
        {
            return string.IsNullOrWhiteSpace(d) ? StringTable.DefaultRadioKey() : d.Trim();
        }

        private static List<RadioGroupSection> Load()
        {
            loadFailed = false;
            try
            {
                if (File.Exists(groupsFilePath))
                {
                    var text = File.ReadAllText(groupsFilePath, Encoding.UTF8);
                    var sections = Json.Read<List<RadioGroupSection>>(text);
                    if (sections != null) return sections;
                    loadFailed = true;
                }
            }
            catch (Exception ex) { loadFailed = true; Log.AddLine(ex.Message, Log.Mode.most, StringTable.GetCachedString74()); }
            return new List<RadioGroupSection>();
        }

        public static void Save()
        {
            if (loadFailed) return;
            try
            {
                var directory = Path.GetDirectoryName(groupsFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
                // Writes the whole tree. Failures are only logged, so the caller cannot tell
                // whether the save worked.
                File.WriteAllText(groupsFilePath, Json.WriteIndented(Sections), Encoding.UTF8);
            }
            catch (Exception ex) { Log.AddLine(ex.Message, Log.Mode.most, StringTable.GetCachedString74()); }
        }

        public static List<AddressBundle> ParseAddressBundles(IEnumerable<string> lines)
        {
            var result = new List<AddressBundle>();
            foreach (var raw in lines)
            {
                var line = raw?.Trim() ?? StringTable.GetCachedString20();
                // Only lines starting with the bundle prefix are read. The body is everything
                // after the first ':'.
                if (!line.StartsWith(StringTable.AddressBundlePrefix(), StringComparison.OrdinalIgnoreCase)) continue;

                var body = line[(line.IndexOf(':') + 1)..].Trim();
                if (string.IsNullOrWhiteSpace(body)) continue;

                var parts = body.Split(',');
                // Type, name and at least one more field are required. A non-integer type drops
                // the line, and the other lines go on.
                if (parts.Length < 3) continue;
                if (!int.TryParse(parts[0].Trim(), out var type)) continue;

                result.Add(new AddressBundle
                {
                    Type = type,
                    Name = parts[1].Trim(),
                    Addresses = parts.Skip(2).Select(c => c.Trim()).Where(c => !string.IsNullOrWhiteSpace(c) && c != StringTable.GetCachedString14()).ToList()
                });
            }
            return result;
        }
    }
}
