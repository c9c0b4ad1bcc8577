/*
 * Keeps the day's status reports of radio subscribers in a static list backed by a per-day CSV
 * file, and decides when an active alarm can end. ReadCSV loads or creates the file and starts a
 * one-second dispatcher timer. Add appends a report and rewrites the file; status "3" reports for
 * CurrentAlarmId also go into ResourcesIn3. Each tick checks ResourcesIn3 against
 * ResourceStatus.ResourceStatusList and resets the alert once every matching entry shows the
 * configured out-status.
 */
using Alarmmonitor.Form;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Windows.Threading;

namespace Alarmmonitor.Class.Alarm
{
    [SupportedOSPlatform("windows")]

    public class AlarmTimerStatistic
    {

        /// <summary>
        /// Holds the reports loaded by ReadCSV plus those added since; it is ordered by time only
        /// after each SaveCSV.
        /// </summary>
        public static List<AlarmTimerStatistic> AtsList = new List<AlarmTimerStatistic>();
        public int ISSI;
        public string Name = null;
        public string StatusValue = null;
        public DateTime DateTimeValue;
        public Guid AlarmId;
       
        
        public static void ReadCSV()
        {
            try
            {
                AtsList.Clear();
                string Path = GetFileName();
                if (!File.Exists(Path))
                {
                    // AtsList was just cleared, so the new file holds only the header line.
                    SaveCSV();
                }
                else using (var sr = new StreamReader(Path))
                {
                    sr.ReadLine();
                    string d;

                    while ((d = sr.ReadLine()) != null)
                    {
                        // Column order follows the SaveCSV header; the date is parsed with the
                        // current culture, the same culture SaveCSV formats it with.
                        string[] sp = d.Split(';');
                        var ats = new AlarmTimerStatistic
                        {
                            ISSI = Convert.ToInt32(sp[0]),
                            Name = sp[1],
                            StatusValue = sp[2],
                            DateTimeValue = Convert.ToDateTime(sp[3])
                        };

                        // Rows without a fifth column keep the default AlarmId.
                        if (sp.Length > 4 && Guid.TryParse(sp[4], out var alarmId))
                        {
                            ats.AlarmId = alarmId;
                        }

                        AtsList.Add(ats);
                    }
                }
                
            }
            catch (Exception ex)
            {
                // The reader is already disposed here, so SaveCSV can rewrite the file from the
                // rows parsed before the error.
                Log.AddLine(Convert.ToString(ex), Log.Mode.most, SubSys.dsk);
                SaveCSV();
            }

            S_DispatcherTimer.Interval = TimeSpan.FromMilliseconds(1000);
            S_DispatcherTimer.IsEnabled = true;
            // Removing before adding keeps a single handler attached when ReadCSV runs more than
            // once.
            S_DispatcherTimer.Tick -= new EventHandler(S_DispatcherTimer_Tick);
            S_DispatcherTimer.Tick += new EventHandler(S_DispatcherTimer_Tick);
        }
        private static DispatcherTimer S_DispatcherTimer = new DispatcherTimer();

        private static void S_DispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!FormMonitor.AlarmIsActive || ResourcesIn3.Count == 0) return;

            bool check = false;

            // erledigt aber nicht angepasste erkennen:
            foreach (var listitem in ResourcesIn3)
            {
                foreach (var ResourceStatus in ResourceStatus.ResourceStatusList)
                {
                    // A vehicle still counts as busy while its linked subscriber's status differs
                    // from SDS_StatusOut; a missing subscriber yields null, which also differs
                    // unless the setting is null.
                    if (listitem.ISSI == ResourceStatus._IssiVehicle
                        && ResourceStatus.GetLinkedSubscriber()?._StatusValue.ToString() != Settings.Default.SDS_StatusOut)
                    {
                        check = true;
                    }
                }
            }

            if (check) // es sind noch welche drin
            {
                return;
            }

            ResourcesIn3.Clear();
            var fm = FormMonitor.GetThis();

            fm?.AddMainListBox(
                "Alarm beendet von BOS MessageObserver, weil alle Fahrzeuge im Status 3 sind",
                    FormMonitor.MessageType.System,
                    FormMonitor.MessageDirection.Send,
                    string.Empty, false, string.Empty, string.Empty, string.Empty, string.Empty);

            fm?.ResetAlert("Alarm beendet von BOS MessageObserver, weil alle Fahrzeuge im Status 3 sind");
        }


        public static void SaveCSV()
        {
            var output = new List<string>();
            output.Add("ISSI;Name;Status;DateTime;AlarmId");
            foreach (AlarmTimerStatistic ats in AtsList)
            {
                output.Add($"{ats.ISSI};{ats.Name};{ats.StatusValue};{ats.DateTimeValue};{ats.AlarmId}");
            }

            System.IO.File.WriteAllLines(GetFileName(), output);
            // The write comes first, so the file keeps insertion order while AtsList ends up
            // sorted by DateTimeValue.
            Sort();
        }

        private static void Sort()
        {
            AtsList.Sort((b, c) => DateTime.Compare(b.DateTimeValue, c.DateTimeValue));
        }

        public static Guid CurrentAlarmId = Guid.Empty;

        public static void Add(AlarmTimerStatistic Ats)
        {
            AtsList.Add(Ats);

            //Noch eventuelle Alarmierung offen
            if (FormMonitor.AlarmIsActive && Ats.StatusValue == "3" && Ats.AlarmId == CurrentAlarmId)
            {
                // Replacing an earlier entry with the same ISSI keeps only the latest report per
                // vehicle among entries added here.
                var Info = ResourcesIn3.FirstOrDefault(b => b.ISSI == Ats.ISSI);
                if (Info != null) ResourcesIn3.Remove(Info);
                ResourcesIn3.Add(Ats);
                // Ende der Alarmierung erfolgt im Timer Tick
            }

            SaveCSV();
        }

        private static string GetFileName()
        {
            // Builds logs/yyyyMM/dd/Resources.csv under the base directory, so every calendar day
            // gets its own file.
            string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", DateTime.Now.ToString("yyyyMM"), DateTime.Now.ToString("dd"));
            System.IO.Directory.CreateDirectory(Path);
            return System.IO.Path.Combine(Path, "Resources.csv");
        }

        public static List<AlarmTimerStatistic> ResourcesIn3 = new List<AlarmTimerStatistic>();

        /// <summary>Bezugszeit des laufenden Alarmtimers: der Beginn des aktuellen Alarms.</summary>
        public static DateTime? RefrashTime => AlarmManager.GetCurrentAlarm()?.DateTimeAlarm;
    }
}
