/*
 * Drives the alarm jobs of the current call and the map, geocoding and report actions tied to it,
 * all working on the shared currentAlarm and currentEmergencyNumber fields. Most entry points call
 * SaveAlarm before doing work, and call it again after results change the form. Job execution runs
 * through ExecuteJobAsync, which records success or failure on the matching job of currentAlarm.
 * DispatchJobsAsync either hands pending jobs to the call network when server suggestions are on,
 * or runs the three task sources and local jobs concurrently. A status-change click reruns every
 * open job one after another, with a flag blocking overlapping clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alarmmonitor.Class.Call;
using System.Windows.Controls;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Maps;
using Alarmmonitor.Form.Styles;
using AlarmJobs;
using Localization;
using System.Windows;

namespace Alarmmonitor.Form.Call
{
    public partial class FrmCall : Window
    {
        private async void BtnStatusChange_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so a second click can arrive while the first is still
            // awaiting; the flag makes that click return at once.
            if (statusChangeRunning) return;
            statusChangeRunning = true;

            try
            {
                SaveAlarm();

                foreach (AlarmJobData alarmJobData in currentAlarm.AlarmJobs)
                {
                    // Only jobs whose Status equals StringTable.PO() are switched to
                    // StringTable.Pn(); jobs with any other status keep it.
                    if (alarmJobData.Status == StringTable.PO())
                        SetJobStatus(alarmJobData, StringTable.Pn());
                }

                // Awaited inside the try, so the flag stays set until every open job has finished,
                // and the finally clears it even if one throws.
                await RunOpenJobsAsync();
            }
            finally
            {
                // Auch bei Abbruch/Exception wieder freigeben
                statusChangeRunning = false;
            }
        }

        private async void TxtAdresse_MouseDoubleClick(object sender, EventArgs e)
        {
            // Saves first only when no emergency number is set yet, so the map label below is
            // built after that save.
            if (string.IsNullOrWhiteSpace(currentEmergencyNumber))
                SaveAlarm();

            (double Lat, double Lng)? coordinates = await ResolveAddressCoordinatesAsync();

            // When no coordinates resolve, the user is told and the map window still opens with
            // every argument null, then the handler stops.
            if (!coordinates.HasValue)
            {
                DarkMessageBox.Show(StringTable.BEu(), StringTable.Ii(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, null);
                FormMonitor.GetThis()?.ShowMapWindow(null, null, null, null);
                return;
            }

            // Trim strips spaces and hyphens from both ends of the joined code word and report
            // pattern, so any such characters at the outer ends are dropped, for example when one
            // box is empty.
            string text = string.Concat(CodeWordBox.Text, StringTable.GetCachedString211(), ReportPatternBox.Text).Trim(' ', '-');

            // The label is the number, code word, report pattern, object and location hint, each
            // separated by the same cached separator string.
            string mapLabel = StringTable.PE() + currentEmergencyNumber + StringTable.GetCachedString93() + CodeWordBox.Text + StringTable.GetCachedString93() + ReportPatternBox.Text
                              +  StringTable.GetCachedString93() + ObjectBox.Text + StringTable.GetCachedString93() + LocationHintBox.Text;

            FormMonitor.GetThis()?.ShowMapWindow(coordinates.Value.Lat,
                coordinates.Value.Lng, text, mapLabel);
        }

        private async Task ApplyReverseGeocodeAsync(double lat, double lng, string text, string reporterName, IEnumerable<string>? messages)
        { 
            // The old address is cleared before the new coordinates are set, so fields the lookup
            // does not return stay empty rather than stale.
            ClearAddress();

            currentAlarm.Adresse.Lat = lat;
            currentAlarm.Adresse.Lng = lng;
            RemarkBox.Text = string.IsNullOrWhiteSpace(text) ? StringTable.BEV() : text;

            if (!string.IsNullOrWhiteSpace(reporterName)) 
                ReporterNameBox.Text = reporterName;

            // Saved before the lookup, so the coordinates and remark are kept even if
            // GetAddressAsync returns null.
            SaveAlarm();

            GeoCoder.ReverseAddress? address = await GeoCoder.GetAddressAsync(lat, lng);
            // A second save happens only when an address came back.
            if (address != null)
            {
                LocationTextBox.Text = address.Ort;
                DistrictBox.Text = address.Ortsteil;
                StreetBox.Text = address.Straße;
                HouseNumberBox.Text = address.Hausnummer;
                SaveAlarm();
            }

            if (messages != null)
            {
                // Messages are added in reverse order and blank ones are skipped; a null list adds
                // one fallback message, while an empty list adds none.
                foreach (string message in messages.Reverse())
                {
                    if (!string.IsNullOrWhiteSpace(message)) 
                        AddMessage(message, null, false);
                }
            }
            else
            {
                AddMessage(StringTable.BEV(), null, false);
            }

            Show();
            Activate();
            OnLocationApplied();
        }

        private async Task OpenCallAlarmReportAsync(bool inalarm)
        {
            // The disabled button and its Tag are reset in the finally, so they recover on the
            // early return as well as on errors.
            if (string.IsNullOrWhiteSpace(currentEmergencyNumber)) 
                SaveAlarm();

            ((FrameworkElement)ReportButton).Tag = StringTable.BEv();
            ((UIElement)ReportButton).IsEnabled = false;

            try
            {
                CallAlarmData? alarmData = AlarmService.LoadCallAlarmData(currentEmergencyNumber);
                // Without saved call data no report is built and only a message is added.
                if (alarmData == null)
                {
                    AddMessage(StringTable.BEW(), null, false);
                    return;
                }

                // The builder's result is opened through the shell; disposing the Process object
                // releases only the handle, not the program that was started.
                string str = await CallReportBuilder.CreateReportAsync(alarmData, inalarm);
                using System.Diagnostics.Process process = new System.Diagnostics.Process
                {
                    StartInfo = { FileName = str, UseShellExecute = true }
                };
                process.Start();
            }
            catch (Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine(string.Concat(StringTable.BEw(), ex), Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString82(), null, null, default(TimeSpan), null, StringTable.BEX(), StringTable.su());
                DarkMessageBox.Show(StringTable.BEx(), StringTable.BEY(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
            }
            finally
            {
                ((FrameworkElement)ReportButton).Tag = null;
                ((UIElement)ReportButton).IsEnabled = true;
            }
        }

        public async Task ExecuteJobAsync(AlarmJobData job, CallJobContext context)
        {
            bool succeeded;
            try
            {
                // An exception in the check counts as a failure, so the status below is always
                // set.
                succeeded = await RunJobCheckAsync(job, context);
            }
            catch (Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine(string.Concat(StringTable.BEy(), job.DisplayText,  StringTable.GetString5476(),  ex.Message), Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString65(), null, null, 
                    default(TimeSpan), null, StringTable.BEZ(), StringTable.su());
                succeeded = false;
            }

            var alarm = currentAlarm;
            // The job instance inside currentAlarm with the same Id is preferred; if there is
            // none, the passed job itself is updated.
            var target = alarm?.AlarmJobs?.FirstOrDefault(x => x.Id == job.Id)
                     ?? job;

            target.Status = succeeded ? StringTable.PN() : StringTable.GetCachedString26();
            if (succeeded)
            {
                // Time and operator are written only on success, so a failed run keeps any earlier
                // values.
                target.AusgefuehrtAm = DateTime.Now;
                target.AusgefuehrtVon = Operator.ForProtocol();
            }

            if (!ReferenceEquals(target, job))
            {
                // Copies the result back when target and job are different objects, so both views
                // match before the status is saved.
                job.Status = target.Status;
                job.AusgefuehrtAm = target.AusgefuehrtAm;
                job.AusgefuehrtVon = target.AusgefuehrtVon;
            }

            if (!CallNetwork.UseServerSuggestions)
                AlarmJobUtilities.SaveJobStatus(context.Einsatznummer, job);
        }

        public async Task DispatchJobsAsync()
        {
            var context = BuildCallJobContext();

            // Only jobs whose Status equals StringTable.PQ() are dispatched; ToList fixes the set
            // before statuses change.
            var clientJobs = currentAlarm.AlarmJobs.Where(x => x.Status == StringTable.PQ()).ToList();

            FillSuggestions(clientJobs);

            if (CallNetwork.UseServerSuggestions)
            {
                SaveAlarm();

                foreach (AlarmJobData job in clientJobs)
                    CallNetwork.RequestJob(context.Einsatznummer, job);

                // Sending to the server needs both the checked toggle and at least one job.
                if (SendJobsToggle.IsChecked.GetValueOrDefault() && clientJobs.Count > 0)
                    await SendJobsToServerAsync(context);

                RefreshJobsView();
                return;
            }

            Task RunSourceAsync(CallTaskSources source) => RunJobsOfSourceAsync(clientJobs, context, source);

            // Run all tasks at once
            var allTasks = new[]
            {
                RunSourceAsync(CallTaskSources.Primary),
                RunSourceAsync(CallTaskSources.Secondary),
                RunSourceAsync(CallTaskSources.Tertiary),
                Task.WhenAll(clientJobs.Where(x => IsLocalJob(x)).Select(x => ExecuteJobAsync(x, context)))
            };

            // If any of the four tasks throws, WhenAll rethrows after all of them end, and the
            // save and refresh below are skipped.
            await Task.WhenAll(allTasks);

            SaveAlarm();
            RefreshJobsView();
        }

        private async Task RunOpenJobsAsync()
        {
            // The open jobs are copied into a list first and then run one at a time, each awaited
            // before the next.
            List<AlarmJobData> jobs = currentAlarm.AlarmJobs.Where(x => IsOpenJob(x)).ToList();

            foreach (AlarmJobData job in jobs)
                await RunJobAsync(job);
        }
    }
}
