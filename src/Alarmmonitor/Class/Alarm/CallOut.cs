/*
 * Turns alarm input from several sources into text and data for the monitor. ReadCsv fills the
 * static CallOutTexteList from the alarm data file. AlarmtextParser builds a multi-line display
 * text from a FullAlarmData. GetSubGroups extracts two-character subgroup codes from an alarm
 * text. AlarmData decodes a raw SDS hex payload together with its comma-separated header into
 * sender, receiver and text. ReadAlarmFromJson maps the web server's JSON fields onto a
 * FullAlarmData.
 */
using Alarmmonitor.Class.Other;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Xml.Serialization;

namespace Alarmmonitor.Class.Alarm
{
    /// <summary>Teilsystem, unter dem Callout-Meldungen ins Log gehen.</summary>
    public enum SubSys { dsk }

    [SupportedOSPlatform("windows")]

    public class CallOut
    {
        #region CallOut CSV read and write

        public static List<string> CallOutTexteList = new List<string>();
        public static string CallOutTextePath => Functions.GetAlarmDatafile();

        public static void ReadCsv()
        {
            if (File.Exists(Functions.GetAlarmDatafile()))
            {
                try
                {
                    var content = File.ReadAllText(Functions.GetAlarmDatafile(), Encoding.UTF8);
                    // In the file, "||" separates entries and a single "|" marks a line break
                    // inside one; carriage returns are dropped first, so "A|B||C" yields two
                    // entries, "A" newline "B" and "C".
                    var lines = content.Replace("\r", string.Empty)
                                       .Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries);

                    // Clearing only after the read and split succeed means a failed read keeps the
                    // previous list.
                    CallOutTexteList.Clear();

                    foreach (var line in lines)
                    {
                        // TrimEnd removes line feeds left over from the file's own line endings at
                        // the end of an entry.
                        var item = line.Replace("|", Environment.NewLine).TrimEnd('\n');
                        CallOutTexteList.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    Log.AddLine(Convert.ToString(ex), Log.Mode.most, SubSys.dsk);
                }
            }
            else
            {
                Log.AddLine("CallOut.ReadCsv(): Alarmfile existiert nicht!!", Log.Mode.most, SubSys.dsk);
            }
        }

        #region "Alarmtext"

        /// <summary>
        /// The fields are copied once at construction and stay public, so they can be changed
        /// before Parse; _Ort is taken from Ortsteil, not Ort.
        /// </summary>
        public class AlarmtextParser(FullAlarmData atfs)
        {
            public string _Keyword = atfs.Stichwort;
            public string _Meldebild = atfs.Meldebild;
            public string _Ort = atfs.Ortsteil;
            public string _Straße = atfs.Strasse;
            public string _Hausnummer = atfs.Hausnummer;
            public string _Objekt = atfs.Objekt;
            public string _Ortshinweiss = atfs.Ortshinweiss;
            public string _Bemerkung = atfs.Bemerkung;

            /// <summary>
            /// Blank parts are skipped and the rest trimmed, e.g. keyword "B2", empty Meldebild,
            /// Ort "Nord", street "Hauptstr", number "5" gives "B2" and "Nord-Hauptstr 5" on two
            /// lines; if only one of a pair is present, it stands alone without a separator.
            /// </summary>
            public string Parse()
            {
                var parts = new List<string>();
                Add(parts, _Keyword);
                Add(parts, _Meldebild);

                // Straße und Hausnummer mit Leerzeichen verbinden, aber nur wenn beide vorhanden
                var strasseHausnummer = string.Join(" ", new[] { _Straße, _Hausnummer }
                                        .Where(v => !string.IsNullOrWhiteSpace(v)));

                // Ort und Straße/Hausnummer mit Strich verbinden, aber nur wenn beide vorhanden
                var ortStrasse = string.Join("-", new[] { _Ort, strasseHausnummer }
                                        .Where(v => !string.IsNullOrWhiteSpace(v)));

                Add(parts, ortStrasse);
                Add(parts, _Objekt);
                Add(parts, _Ortshinweiss);
                Add(parts, _Bemerkung);

                return string.Join(Environment.NewLine, parts);
            }

            private static void Add(List<string> list, string value)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    list.Add(value.Trim());
            }
        }
        #endregion
        #endregion

        public static List<string> GetSubGroups(string alarmText)
        {
            // Each '&'-separated piece is cut to its first two characters, so "12AB&3&&45" gives
            // "12", "3" and "45".
            var testGroups = alarmText
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(SubId => SubId.Length >= 2 ? SubId.Substring(0, 2) : SubId)
                .ToList();

            var groupsString = testGroups.Count > 0 ? string.Join("-", testGroups) : "Keine Meldegruppe gefunden!";
            // The joined string is also the log timeout identifier, paired with a 30-minute
            // timeout.
            Log.AddLine("[CallOut.GetSubGroups()]: Gefundene Subadressen in Alarm: " + groupsString, Log.Mode.all, SubSys.dsk, timeout: TimeSpan.FromMinutes(30), timeoutidentifier: groupsString);

            return testGroups;
        }

        public class AlarmData
        {
            public int ReceiverGSSI;
            public int SenderISSI;
            public string Alarmtext = string.Empty;
            public string AlarmId = null;
            public string AlarmSeverityLevel = null;
            public AlarmData(string RowAlarmData, string CallOutFirstData)
            {
                // For a header like "+CTSDSR: 12,123456789,0,0001234,0,96" this gives sender
                // 123456789, receiver 1234 (leading zeros dropped) and length 96; a sender without
                // exactly nine digits fails the match.
                var m = Regex.Match(CallOutFirstData ?? string.Empty, @"^[^,]*,(?<s>\d{9}),\d*,0*(?<r>\d+),\d*,(?<l>\d+)(?:,.*)?$", RegexOptions.IgnoreCase);   //+CTSDSR: AI-Dienst,Sender,Typ,Empfänger,Typ,Länge; zwingend 9-stellige ISSI im 2. Feld

                // On a failed match all groups are empty, so the parses below fail, the numbers
                // stay 0 and the length of 0 leaves Hex empty.
                if (!m.Success) Log.AddLine("[CallOut-Data] Error: ListEntry =>" + CallOutFirstData + "<=", Log.Mode.minimal, SubSys.dsk);

                // ISSI des Senders
                if (!int.TryParse(m.Groups["s"].Value, out SenderISSI)) Log.AddLine("[CallOut-Data] Error: ProviderISSI =>" + m.Groups["s"].Value + "<=", Log.Mode.minimal, SubSys.dsk);

                // Gruppencall-Empfänger (gesuchte GSSI)
                if (!int.TryParse(m.Groups["r"].Value, out ReceiverGSSI)) Log.AddLine("[CallOut-Data] Error: ReceiverGSSI =>" + m.Groups["r"].Value + "<=", Log.Mode.minimal, SubSys.dsk);

                // Nachrichtenlänge
                if (!int.TryParse(m.Groups["l"].Value, out var AlarmtextLength)) Log.AddLine("[CallOut-Data] Error: AlarmtextLength =>" + m.Groups["l"].Value + "<=", Log.Mode.minimal, SubSys.dsk);

                if (string.IsNullOrEmpty(RowAlarmData) || RowAlarmData.Length < 14) Log.AddLine("[CallOut-Data] Error: RowAlarmData =>" + RowAlarmData + "<=", Log.Mode.minimal, SubSys.dsk);
                // Two hex characters at offset 9 become AlarmId and one at offset 11 becomes
                // AlarmSeverityLevel, both stored as decimal strings.
                if (RowAlarmData.Length >= 13)
                {
                    AlarmId = Convert.ToString(Functions.HexToInt(RowAlarmData.Substring(9, 2)));
                    AlarmSeverityLevel = Convert.ToString(Functions.HexToInt(RowAlarmData.Substring(11, 1)));
                }

                // The text starts after the first 14 hex characters; the header length caps how
                // far it runs. With a 40-character payload and length 96: td 40, d 26, so
                // characters 14 to 39 become 13 bytes; with length 30, d is 16.
                int td = Math.Min(RowAlarmData.Length, AlarmtextLength);
                const int cf = 14; //Konstant feste Länge
                int d = Math.Max(0, td - cf);
                // Keeps the slice inside the payload when it is shorter than the fixed part.
                if (cf + d > RowAlarmData.Length) d = Math.Max(0, RowAlarmData.Length - cf);
                // A trailing odd hex digit is dropped so each remaining pair forms one byte.
                if ((d & 1) == 1) d--; //Byte bedingt stetig

                var Hex = d > 0 ? RowAlarmData.Substring(cf, d) : string.Empty;

                Alarmtext = Functions.HexToString(Hex) ?? string.Empty;
            }
        }

        public static FullAlarmData ReadAlarmFromJson(string jsonContent)
        {
            FullAlarmData alarm = new FullAlarmData();
            // Empty or whitespace input returns a FullAlarmData with its default values and no
            // Source set.
            if (!string.IsNullOrWhiteSpace(jsonContent))
            {
                WebServerJsonData webServerJsonData = Json.Read<WebServerJsonData>(jsonContent);
                alarm.Sender = webServerJsonData?.client ?? string.Empty;
                alarm.Source = FullAlarmData.AlarmSource.Web;

                string subAdressString = webServerJsonData?.subadresse ?? string.Empty;

                // Entries are "GSSI" or "GSSI_Sub"; "123;456_A;x;0_B;1_2_3" gives 123 and 456 with
                // sub A, while non-numbers, values below 1 and entries with three parts are
                // dropped.
                var subAdresses = subAdressString
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(entry =>
                {
                    var parts = entry.Split('_', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (parts.Length == 1)
                    {
                        if (!int.TryParse(parts[0], out var parsed)) return (-1, string.Empty);
                        return (parsed, string.Empty);
                    }
                    else if (parts.Length == 2)
                    {
                        if (!int.TryParse(parts[0], out var parsed)) return (-1, string.Empty);
                        return (parsed, parts[1]);
                    }
                    return (-1, string.Empty);
                })
                .Where(x => x.Item1 > 0)
                .ToList();

                // Without any valid entry SubAdressList keeps its default.
                if (subAdresses.Count > 0)
                {
                    alarm.SubAdressList = subAdresses
                        .Select(p => new SubAddress(p.Item1, p.Item2))
                        .ToList();
                }

                // Splitting without removing empties adds a single empty entry when einsatzmittel
                // is missing.
                alarm.Resource.AddRange((webServerJsonData?.einsatzmittel ?? string.Empty).Split(";"));
                alarm.Einsatznummer = webServerJsonData?.einsatznummer ?? string.Empty;
                // A trailing block in braces is removed, so "B3 Brand {X12}" becomes "B3 Brand".
                alarm.Stichwort = Regex.Replace(webServerJsonData?.stichwort ?? string.Empty, @"\s*\{.*?\}\s*$", string.Empty).Trim();
                alarm.Meldebild = webServerJsonData?.meldebild ?? string.Empty;
                alarm.Ort = webServerJsonData?.ort ?? string.Empty;
                alarm.Ortsteil = webServerJsonData?.ortsteil ?? string.Empty;
                alarm.Strasse = webServerJsonData?.strasse ?? string.Empty;
                alarm.Hausnummer = webServerJsonData?.hausnummer ?? string.Empty;
                alarm.Objekt = webServerJsonData?.objekt ?? string.Empty;
                alarm.Ortshinweiss = webServerJsonData?.ortshinweiss ?? string.Empty;
                // Coordinates must use a dot as decimal separator; missing or unreadable values
                // become null.
                alarm.Latitude = double.TryParse(webServerJsonData?.latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ? lat : null;
                alarm.Longitude = double.TryParse(webServerJsonData?.longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) ? lon : null;
                alarm.Bemerkung = webServerJsonData?.bemerkung ?? string.Empty;
                alarm.SoSi = GetSiren(webServerJsonData?.SoSi ?? string.Empty);
                // A missing datetime falls back to the current time formatted and re-parsed in the
                // current culture; an unreadable value throws here.
                alarm.DateTimeAlarm = Convert.ToDateTime(webServerJsonData?.datetime ?? DateTime.Now.ToString());

                return alarm;
            }
            return alarm;
        }

        /// <summary>
        /// "S" or "s" and any non-zero integer mean true; "N", "0", blank and any other text mean
        /// false.
        /// </summary>
        private static bool GetSiren(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (s.Equals("S", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("N", StringComparison.OrdinalIgnoreCase)) return false;

            if (int.TryParse(s, out int v)) return v != 0;

            return false;
        }
    }
}
