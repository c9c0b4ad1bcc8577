/*
 * Loads a semicolon-separated location file into a shared static list and appends new locations to
 * it. LoadLocationData fills the list, and EnsureLoaded runs that load only once, before Exists,
 * Append and GetCoordinates read or extend the list. Each row holds Gemeinde, Ort, Straße,
 * Hausnummer, then longitude, then latitude, and an optional Objekt. Append writes that same
 * column order, so a saved entry reads back the same way. LocationData carries one row and builds
 * a lowercased search text and a display string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Alarmmonitor.Class;

namespace Alarmmonitor.Form.Call
{
    public class LocationData
    {
        public string? Gemeinde { get; set; } = null;
        public string? Ort { get; set; } = null;
        /// <summary>Der Ortsteil steht in Ort.</summary>
        public string? Ortsteil => Ort;
        public string? Straße { get; set; } = null;
        public string? Hausnummer { get; set; } = null;
        public double Lat { get; set; }
        public double Lng { get; set; }
        public string? Objekt { get; set; } = null;
        /// <summary>
        /// Null parts become empty text, so the result always has four separating spaces, e.g.
        /// "musterstadt nord hauptstraße 5 ".
        /// </summary>
        public string Suchtext => $"{Gemeinde} {Ort} {Straße} {Hausnummer} {Objekt}".ToLower();

        /// <summary>
        /// Example: "A - B/C 5 (Halle)". A blank Hausnummer or Objekt is left out, but the dash and
        /// slash are always written.
        /// </summary>
        public override string ToString()
	    {
	        string text = $"{Gemeinde} - {Ort}/{Straße}";
	
	        if (!string.IsNullOrWhiteSpace(Hausnummer))
	            text += " " + Hausnummer;
	
	        if (!string.IsNullOrWhiteSpace(Objekt))
	            text += $" ({Objekt})";
	
	        return text;
	    }
    }
    public static class LocationService
    {
        private static readonly List<LocationData> _locations = new();
        public static IReadOnlyList<LocationData> Locations => _locations;
        /// <summary>
        /// Built from the same two parts as the path in LoadLocationData, so reading and appending
        /// use one file.
        /// </summary>
        private static readonly string _filePath = Path.Combine(Constants.StrPath, Constants.StrLocations);

        /// <summary>
        /// Set at the start of every load, so a missing or unreadable file is not tried again by
        /// EnsureLoaded.
        /// </summary>
        private static bool _loaded = false;

	    public static void EnsureLoaded()
	    {
	        if (_loaded) return;
	
	        LoadLocationData();
	    }

        /// <summary>
        /// Replaces the list on each call. If the file is missing, the list stays empty.
        /// </summary>
        public static void LoadLocationData()
        {
	        _loaded = true;
	        _locations.Clear();
	
	        string path = Path.Combine(Constants.StrPath, Constants.StrLocations);
	
	        if (!File.Exists(path))
	            return;
	
	        // The first line is the header and is skipped.
	        foreach (string line in File.ReadAllLines(path).Skip(1))
	        {
	            string[] tokens = line.Split(';');
	
	            // Rows with fewer than six fields lack coordinates and are ignored. A seventh
	            // field, if present, becomes Objekt.
	            if (tokens.Length < 6)
	                continue;
	
	            _locations.Add(new LocationData
	            {
	                Gemeinde = tokens[0],
	                Ort = tokens[1],
	                Straße = tokens[2],
	                Hausnummer = tokens[3],
	                Lat = ParseCoordinate(tokens[5]),
	                Lng = ParseCoordinate(tokens[4]),
	                Objekt = tokens.Length > 6 ? tokens[6] : Constants.StrEmpty
	            });
	        }
        }

	    /// <summary>
	    /// Tries invariant format first, e.g. "8.5", then the current culture, which may accept
	    /// "8,5". Empty or unparseable text gives 0.
	    /// </summary>
	    private static double ParseCoordinate(string text)
	        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
	            || double.TryParse(text, out value) ? value : 0;

        /// <summary>
        /// Matches on all four fields, ignoring case and surrounding spaces. A null argument or
        /// field counts as empty text.
        /// </summary>
        public static bool Exists(string gemeinde, string ort, string strasse, string hausnummer)
	    {
	        EnsureLoaded();
	
	        return _locations.Any(c =>
	            Equals(c.Gemeinde, gemeinde) &&
	            Equals(c.Ort, ort) &&
	            Equals(c.Straße, strasse) &&
	            Equals(c.Hausnummer, hausnummer));
	    }

	    private static bool Equals(string? a, string? b)
    	    => string.Equals((a ?? Constants.StrEmpty).Trim(), (b ?? Constants.StrEmpty).Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false for null input or any exception. The entry joins the in-memory list only
        /// after the file write succeeded.
        /// </summary>
        public static bool Append(LocationData eintrag)
	    {
	        if (eintrag == null)
	            return false;
	
	        try
	        {
	            EnsureLoaded();
	            Directory.CreateDirectory(Constants.StrPath);
	
	            // Checked before writing, so the header line is written only when the file is
	            // first created.
	            bool createHeader = !File.Exists(_filePath);
	
	            CultureInfo culture = CultureInfo.InvariantCulture;
	
	            string[] fields =
	            [
	                Safe(eintrag.Gemeinde),
	                Safe(eintrag.Ort),
	                Safe(eintrag.Straße),
	                Safe(eintrag.Hausnummer),
	                eintrag.Lng == 0 ? Constants.StrEmpty : eintrag.Lng.ToString(culture),
	                eintrag.Lat == 0 ? Constants.StrEmpty : eintrag.Lat.ToString(culture),
	                Safe(eintrag.Objekt)
	            ];
	
	            string line = string.Join(Constants.chrDelimiterSemicolon, fields);
	
	            if (createHeader)
	            {
	                File.WriteAllText(
	                    _filePath,
	                    Constants.StrLocationHeader + Environment.NewLine,
	                    System.Text.Encoding.UTF8);
	            }
	
	            File.AppendAllText(
	                _filePath,
	                line + Environment.NewLine,
	                System.Text.Encoding.UTF8);
	
	            _locations.Add(eintrag);
	            
	            Log.AddLine($"Erkannter Ort: {eintrag.Gemeinde};{eintrag.Ort};{eintrag.Straße} {eintrag.Hausnummer}", Log.Mode.most);
	
	            return true;
	        }
	        catch (Exception ex)
	        {
	            Log.AddLine("Fehler beim Speichern des Ortsbereichs: " + ex.Message, Log.Mode.minimal);
	            return false;
	        }
	    }
	
	    /// <summary>
	    /// Turns ';' into ',' and line breaks into spaces, so a value cannot add columns or split
	    /// the record over two lines.
	    /// </summary>
	    private static string Safe(string? wert)
	        => (wert ?? Constants.StrEmpty)
	            .Replace(";", ",")
	            .Replace("\r", " ")
	            .Replace("\n", " ")
	            .Trim();

        /// <summary>
        /// Unlike Exists, this comparison does not trim values, and a null field matches only a
        /// null argument. It returns the first match, or null when there is none.
        /// </summary>
        public static (double lat, double lng)? GetCoordinates(string ort, string straße, string houseNumber)
	    {
	        EnsureLoaded();
	
	        LocationData? location = _locations.FirstOrDefault(c =>
	            string.Equals(c.Ort, ort, StringComparison.OrdinalIgnoreCase) &&
	            string.Equals(c.Straße, straße, StringComparison.OrdinalIgnoreCase) &&
	            string.Equals(c.Hausnummer, houseNumber, StringComparison.OrdinalIgnoreCase));
	
	        if (location != null)
	            return (location.Lat, location.Lng);
	
	        return null;
	    }
    }
}
