using System.IO;
using System.Runtime.Versioning;


namespace Alarmmonitor.Class.Alarm
{

    /// <summary>
    /// Alarm points loaded from a semicolon CSV: name, access key, numeric GSSI and five
    /// subaddresses.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class BrivoZaAlarm
    {
        //####################### V A R I A B L E N # P U B L I C #########################################
        public static List<BrivoZaAlarm> alarm_list = new();

        public string _name = null;
        public string _acceskey = null;
        public int _gssi = 0;
        public List<String> subadress = null;
        /// <summary>Vehicle of the point; no CSV column fills it, so it stays null.</summary>
        public string Vehicle;
        /// <summary>The point's access key, which the ping client logs in with.</summary>
        public string TicketType => _acceskey;
        public string Bezeichnung => _name;
        public int ID => _gssi;
        /// <summary>The CSV that ReadCsv loads and the settings window writes.</summary>
        public static string csv_path => Config.Alarmprotokoll.Brivozadatei;
        //####################### S T A T I C #####################################################

        public static void ReadCsv()
        {
            // A missing file leaves the list as it was and only logs a hint.
            if (File.Exists(Config.Alarmprotokoll.Brivozadatei))
            {
                try
                {
                    // Each load replaces the whole list; an exception midway leaves only the rows
                    // read so far.
                    alarm_list.Clear();
                    StreamReader sr = new StreamReader(Config.Alarmprotokoll.Brivozadatei);

                    // The first line is a header and is skipped.
                    sr.ReadLine();
                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] sa = line.Split(';');
                        // Rows with fewer than eight fields or a non-numeric GSSI are skipped
                        // silently; extra fields are ignored.
                        if (sa.Length < 8)
                        {
                            continue;
                        }
                        BrivoZaAlarm Alarm = new BrivoZaAlarm();
                        Alarm._name = sa[0];
                        Alarm._acceskey = sa[1];

                        int gssi = 0;
                        if (!int.TryParse(sa[2], out gssi))
                        {
                            continue;
                        }


                        Alarm._gssi = gssi;
                        Alarm.subadress = new List<string>();
                        Alarm.subadress.Add(sa[3]);
                        Alarm.subadress.Add(sa[4]);
                        Alarm.subadress.Add(sa[5]);
                        Alarm.subadress.Add(sa[6]);
                        Alarm.subadress.Add(sa[7]);


                        alarm_list.Add(Alarm);
                    }
                    // An exception jumps past Close, so the reader stays open until collected.
                    sr.Close();
                }
                catch (Exception _e)
                {
                    Log.AddLine(Convert.ToString(_e), Log.Mode.most, "Fehler");
                }
            }
            else
            {
                Log.AddLine("Programm: Datei nicht gefunden. Auf dem Desktop liegt eine Example-Datein.", Log.Mode.most, "Fehler");
            }
        }

    }
}
