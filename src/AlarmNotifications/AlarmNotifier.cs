/*
 * Pushes alarm data to storage, the open callout window and e-mail. RegisterNewAlarm and
 * UpdateAlarm both save the alarm through AlarmRepository and refresh the callout synchronously on
 * its UI thread. They then hand history logging, report generation and mail sending to a
 * background task that the caller does not await. CompareAlarms builds the German change lines
 * that a caller can pass to UpdateAlarm as its message list, and an empty list makes UpdateAlarm
 * do nothing.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Form;
using Alarmmonitor.Form.Alarm;

namespace AlarmNotifications
{
    internal static class AlarmNotifier
    {
        public static void RegisterNewAlarm(FullAlarmData alarm)
        {
            // Flag setzen
            alarm.IsNew = true;
            // A new alarm is never an update, even if the same object was flagged as one before.
            alarm.IsUpdate = false;

            // Datenbank
            AlarmRepository.AddOrUpdate(alarm);

            // UI Thread
            creatCallout(alarm);

            // The returned task is discarded, so registration returns as soon as storage and the
            // callout are done. The history entry, the report and the mail follow later, in that
            // order.
            _ = BackgroundWork.Run("Holen des Überschrift-Textes", async () =>
            {
                List<string> once = new()
                {
                    "AText-Server anfragen:",
                    "Stichwort: " + alarm.Stichwort,
                    $"Ort: {alarm.Ort}, Strasse: {alarm.Strasse}, HausNr: {alarm.Hausnummer}"
                };
                AlarmHistoryStore.AppendHistory(alarm, once);

                string value = await ReportBuilder.GenerateReportAsync(alarm, false);
                AlarmEmailNotifier.Send(alarm, value);
            }, "", "Fehler beim AText abholen", "");
        }
        /// <summary>
        /// Does nothing when no callout window is open. Dispatcher.Invoke runs UpdateSingle on the
        /// window's thread and blocks the caller until it finishes, so the callout shows the alarm
        /// before the background work is started.
        /// </summary>
        private static void creatCallout(FullAlarmData alarm)
        {
            FormCallout? frmCallout = FormMonitor.FrmCallout;
            if (frmCallout == null) return;

            frmCallout.Dispatcher.Invoke(() =>
            {
                frmCallout.UpdateSingle(alarm);
            });
        }
        public static void UpdateAlarm(FullAlarmData alarm, List<string> messageList)
        {
            if (messageList.Count == 0) return;

            // An alarm still flagged new keeps IsUpdate as it is, so a change that arrives before
            // the new flag is cleared still shows as new.
            if (!alarm.IsNew)
            {
                alarm.IsUpdate = true;
            }

            AlarmRepository.AddOrUpdate(alarm);

            creatCallout(alarm);

            _ = BackgroundWork.Run("Aktualisierung des Alarms durch Funkmeldung", async () =>
            {
                AlarmHistoryStore.AppendHistory(alarm, messageList);

                string value = await ReportBuilder.GenerateReportAsync(alarm, false);
                AlarmEmailNotifier.SendWithRecipients(alarm, value, messageList);
            }, "", "Fehler beim AText abholen", "");
        }
        /// <summary>
        /// Every text field is compared ignoring case, so "B2" against "b2" adds no line. The six
        /// location fields share one change line however many of them differ.
        /// </summary>
        public static List<string> CompareAlarms(
        FullAlarmData newAlarm,
        FullAlarmData existing,
        bool includeResource = false)
        {
            List<string> changes = new();

            if (!string.Equals(newAlarm.Stichwort, existing.Stichwort, StringComparison.OrdinalIgnoreCase))
                changes.Add($"Stichwort: {existing.Stichwort} ➜ {newAlarm.Stichwort}");

            if (!string.Equals(newAlarm.Meldebild, existing.Meldebild, StringComparison.OrdinalIgnoreCase))
                changes.Add($"Meldebild: {existing.Meldebild} ➜ {newAlarm.Meldebild}");

            if (!string.Equals(newAlarm.Ort, existing.Ort, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(newAlarm.Ortsteil, existing.Ortsteil, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(newAlarm.Strasse, existing.Strasse, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(newAlarm.Hausnummer, existing.Hausnummer, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(newAlarm.Ortshinweiss, existing.Ortshinweiss, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(newAlarm.Objekt, existing.Objekt, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add("Ort / Objekt geändert");
            }

            if (includeResource)
            {
                // Null counts as an empty list and both lists are sorted, so ["LF","DLK"] equals
                // ["DLK","LF"]. A duplicated entry still counts as a difference.
                List<string> newResources = (newAlarm.Resource ?? new List<string>()).OrderBy(x => x).ToList();
                List<string> existingResources = (existing.Resource ?? new List<string>()).OrderBy(x => x).ToList();

                if (!newResources.SequenceEqual(existingResources))
                {
                    changes.Add("Ressourcen geändert");
                }
            }

            if (!string.Equals(newAlarm.Bemerkung, existing.Bemerkung, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add("Bemerkung geändert");
            }

            return changes;
        }
    }
}
