/*
 * Loads a calibration table of input/output pairs from a semicolon-separated file and maps
 * measured values to corrected ones. LoadAsync fills the shared Entries list on a thread-pool
 * task, and Lookup then reads that list, so lookups made before the task finishes see old or
 * partial data. If the file is missing, the task completes without changing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Alarmmonitor.Class;

namespace AlarmJobs
{
    internal class Calibration
    {
        public double Input;
        public double Output;

        public Task LoadAsync(string filePath)
        {
            return Task.Run(() => {
                if (File.Exists(filePath))
                {
                    try
                    {
                        // ReadWrite statt nur Read, damit andere Schreiber nicht blockiert werden
                        using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            // A bad line throws and ends the loop, so the entries parsed before it
                            // stay in the list and the error is logged.
                            Entries.Clear();
                            // Discards the first line as a header.
                            reader.ReadLine();

                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                string[] parts = line.Split(';');

                                Calibration entry = new Calibration
                                {
                                    Input = Convert.ToDouble(parts[0]),
                                    Output = Convert.ToDouble(parts[1])
                                };
                                Entries.Add(entry);
                            }
                            reader.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.AddLine(Convert.ToString(e), Log.Mode.most, Localization.StringTable.GetCachedString15(), null, null, default, null, Localization.StringTable.BoM(), Localization.StringTable.GetCachedString17());
                    }
                }
            });
        }

        public double Lookup(double value)
        {
            foreach (Calibration items in Entries)
            {
                // Both sides are rounded to the nearest integer, with halves going to even: 11.6
                // and 12.4 both give 12, and 2.5 gives 2.
                if (Convert.ToInt32(items.Input) == Convert.ToInt32(value))
                {
                    return items.Output;
                }
            }
            // Also returned when the list is empty.
            return 0;
        }

        public List<Calibration> Entries = new List<Calibration>();
        /// <summary>
        /// Returns the same list instance as Entries, not a copy.
        /// </summary>
        public List<Calibration> Points => Entries;
    }
}
