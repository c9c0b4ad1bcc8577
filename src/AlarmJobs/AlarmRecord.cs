/*
 * Keeps a process-wide list of timed alarm records in the static Records list and mirrors it to a
 * delimited text file. LoadRecords clears the list and refills it from the file, skipping its
 * header line. SaveRecords writes a header plus one line per record and then calls LoadRecords.
 * After every save the list therefore holds freshly parsed copies, not the objects that were
 * saved.
 */
namespace AlarmJobs
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class AlarmRecord
    {
        public System.DateTime StartTime; // Gueltig von
        public System.DateTime EndTime; //Gueltig bis

        public static void LoadRecords()
        {
            try
            {
                // Clearing first means a read that fails partway leaves only the records parsed
                // before the exception, not the previous contents.
                Records.Clear();

                using (var streamReader = new System.IO.StreamReader(Localization.StringTable.WE()))
                {
                    // Erste Zeile lesen
                    streamReader.ReadLine();
                    string line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        string[] values = line.Split(';');
                        // Lines with fewer than four fields are dropped silently; a fifth field is
                        // optional and any further fields are ignored.
                        if (values.Length < 4) { continue; }
                        AlarmRecord neueEinsatzstelle = new AlarmRecord();
                        neueEinsatzstelle.Topic = values[0];
                        neueEinsatzstelle.Message = values[1].Replace(Localization.StringTable.TextAt1139(), System.Environment.NewLine);
                        // Unparseable dates fall back to the current time instead of rejecting the
                        // line, so an empty third field yields a StartTime equal to the moment of
                        // loading.
                        if (System.DateTime.TryParse(values[2], out var vg)) neueEinsatzstelle.StartTime = vg;
                        else neueEinsatzstelle.StartTime = System.DateTime.Now;
                        if (System.DateTime.TryParse(values[3], out var vb)) neueEinsatzstelle.EndTime = vb;
                        else neueEinsatzstelle.EndTime = System.DateTime.Now;
                        neueEinsatzstelle.Note = values.Length > 4 ? values[4] : Localization.StringTable.GetCachedString20(); // Kommentar

                        Records.Add(neueEinsatzstelle);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine(ex.ToString(), Alarmmonitor.Class.Log.Mode.most, Localization.StringTable.GetCachedString78(), null,
                                                                                    null, default, null, Localization.StringTable.We(), Localization.StringTable.WF());
                // Any exception is logged; if the file is absent, saving writes the current list,
                // which gives a file with at least its header line.
                if (!System.IO.File.Exists(Localization.StringTable.WE())) SaveRecords();
            }
        }

        public static void SaveRecords()
        {
            // Without its (hidden) file name the list stays in memory: no write, no reload.
            if (Localization.StringTable.WE().Length == 0) return;
            var lines = new System.Collections.Generic.List<string>();
            lines.Add(Localization.StringTable.Wf());
            foreach (AlarmRecord newEinsatzstelle in Records)
            {
                // Newlines in Message are replaced by the same token that LoadRecords turns back
                // into newlines, keeping each record on a single line.
                lines.Add(newEinsatzstelle.Topic + Localization.StringTable.GetCachedString19() +
                          newEinsatzstelle.Message?.Replace(System.Environment.NewLine, Localization.StringTable.TextAt1139()) + Localization.StringTable.GetCachedString19() +
                          System.Convert.ToString(newEinsatzstelle.StartTime) + Localization.StringTable.GetCachedString19()
                          + System.Convert.ToString(newEinsatzstelle.EndTime) + Localization.StringTable.GetCachedString19() + newEinsatzstelle.Note);
            }

            System.IO.File.WriteAllLines(Localization.StringTable.WE(), lines);
            // Reloading replaces every object in Records with new parsed instances, so references
            // held elsewhere to earlier items no longer belong to the list.
            LoadRecords();
        }

        public string Topic = null;
        public string Message = null;
        public string Note = Localization.StringTable.GetCachedString20();

        public AlarmRecord() { }

        public static System.Collections.Generic.List<AlarmRecord> Records = new System.Collections.Generic.List<AlarmRecord>();
    }
}
