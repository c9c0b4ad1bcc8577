/*
 * Form-side sending and lookup logic for a call window. Button clicks pass the selected alarm job
 * to sending; per-job senders pick GSSI or subscriber targets and return whether delivery
 * succeeded. Coordinates resolve from stored data, then a location lookup, then a geocoder, and
 * the result is written back into the shared current alarm. Report refresh rebuilds a report for
 * the selected alarm and opens it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Alarmmonitor.Class;
using Alarmmonitor.Form.Styles;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Maps;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Telephony;
using Alarmmonitor.Class.Tetra;
using SipPhone = Alarmmonitor.Class.Telephony.SipPhone;

namespace Alarmmonitor.Form.Call
{
    public partial class FrmCall : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private async void OnSendJobClick(object sender, RoutedEventArgs e)
        {
            // The handler stops here when CheckBusy(true) returns true, so no second send starts
            // from this click.
            if (CheckBusy(true))
                return;
            // Only an AlarmJobData row can be sent; an empty selection or another row type does
            // nothing.
            if (JobsDataGrid.SelectedItem is not AlarmJobData jobData)
                return;
            await SendJobAsync(jobData);
        }

        /// <summary>
        /// Yields the same 15 input boxes every time, lazily and in this fixed order, so callers
        /// can handle all form fields in one loop.
        /// </summary>
        private IEnumerable<TextBox> GetFormTextBoxes()
        {
            yield return LocationTextBox;
            yield return DistrictBox;
            yield return StreetBox;
            yield return HouseNumberBox;
            yield return ObjectBox;
            yield return InitialTextBox;
            yield return ReportPatternBox;
            yield return CodeWordBox;
            yield return RemarkBox;
            yield return LocationHintBox;
            yield return QueryResultBox;
            yield return ReporterNameBox;
            yield return NumberTextBox;
            yield return CallerNameTextBox;
            yield return CallerPhoneTextBox;
        }

        private async Task RefreshAsync(bool silent)
        {
            if (ResultGrid.SelectedItem is not CallAlarmData selectedAlarm)
                return;

            // Fresh data is reloaded by Einsatznummer so the report uses current values. If the
            // lookup returns null, the grid's copy is used instead.
            CallAlarmData resolvedAlarm = AlarmService.LoadCallAlarmData(selectedAlarm.Einsatznummer) ?? selectedAlarm;
            try
            {
                string filePath = await AlarmJobs.CallReportBuilder.CreateReportAsync(resolvedAlarm, silent);
                // UseShellExecute opens the generated file with the program the system associates
                // with its type.
                Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
            }
            catch (Exception error)
            {
                // Any failure while building or opening the report is logged and then shown in a
                // message box, so it never escapes this method.
                Log.AddLine(Localization.StringTable.Bec() + error, Log.Mode.minimal, Localization.StringTable.GetCachedString82(), null, null, default(TimeSpan), null, Localization.StringTable.BeD(), Localization.StringTable.su());
                DarkMessageBox.Show(Localization.StringTable.BEx(), Localization.StringTable.ty(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, null);
            }
        }

        private async Task<(double, double)?> ResolveCoordinatesAsync()
        {
            // Both Lat and Lng must be set; a half-filled address falls through to the lookups
            // below.
            if (currentAlarm.Adresse?.Lat.HasValue == true && currentAlarm.Adresse?.Lng.HasValue == true)
                return (currentAlarm.Adresse.Lat.Value, currentAlarm.Adresse.Lng.Value);

            (double, double)? cachedCoordinates = LocationService.GetCoordinates(DistrictBox.Text, StreetBox.Text, HouseNumberBox.Text);
            if (cachedCoordinates.HasValue)
                return cachedCoordinates;

            string[] addressParts =
            {
                (StreetBox.Text + Localization.StringTable.GetCachedString94() + HouseNumberBox.Text).Trim(),
                DistrictBox.Text,
                LocationTextBox.Text
            };
            // Blank parts are dropped before joining, so a missing district or location adds no
            // empty segment.
            string query = string.Join(Localization.StringTable.GetCachedString59(), addressParts.Where(part => !string.IsNullOrWhiteSpace(part)));
            if (string.IsNullOrWhiteSpace(query))
                return null;

            (double, double)? result = await GeoCoder.GetCoordinatesAsync(query);
            if (!result.HasValue)
                return null;

            // Only geocoder results are stored on the alarm and saved, so the next call returns at
            // the first check without a network request.
            currentAlarm.Adresse ??= new AddressData();
            currentAlarm.Adresse.Lat = result.Value.Item1;
            currentAlarm.Adresse.Lng = result.Value.Item2;
            SaveAlarm();
            return (result.Value.Item1, result.Value.Item2);
        }

        private async Task<bool> SendBrivoZaAsync(AlarmJobData jobData, CallJobContext context)
        {
            // A null job severity falls back to Settings.CalloutSeverity. Any value above 0 counts
            // as high severity, e.g. 1 gives true and 0 gives false.
            bool isHighSeverity = (jobData.SeverityId ?? Settings.CalloutSeverity) > 0;
            string title = string.IsNullOrWhiteSpace(context.Stichwort) ? Settings.BrivoZaAlarmTitle : context.Stichwort;
            FullAlarmData alarmData = BuildFullAlarmData(context);

            BrivoZaAlarming.Result sendResult;
            // A GSSI job is sent to a single group; other jobs go to the resolved subscriber list.
            if (jobData.IsGssi)
            {
                Gssi gssi = new Gssi
                {
                    _GSSI = jobData.Gssi.GetValueOrDefault(),
                    _SubAdresse = jobData.Sub ?? Localization.StringTable.GetCachedString20(),
                    _NameGSSI = jobData.SubscriberName ?? jobData.Gssi?.ToString() ?? Localization.StringTable.GetCachedString20()
                };
                sendResult = await BrivoZaAlarming.SendAsync(context.SendText, title, null, new[] { gssi }, isHighSeverity, alarmData);
            }
            else
            {
                List<Subscriber> subscribers = ResolveSubscribers(jobData);
                // An empty subscriber list counts as a failed send, and nothing is sent.
                if (subscribers.Count == 0)
                    return false;
                sendResult = await BrivoZaAlarming.SendAsync(context.SendText, title, subscribers, null, isHighSeverity, alarmData);
            }

            foreach (string message in sendResult.Meldungen)
            {
                Log.AddLine(Localization.StringTable.Bed() + message, Log.Mode.most, Localization.StringTable.GetCachedString77(), null, null, default(TimeSpan), null, Localization.StringTable.xs(), Localization.StringTable.su());
            }

            // Success needs at least one successful delivery and no error flag; partial errors
            // count as failure.
            return sendResult.Erfolgreich > 0 && !sendResult.HatFehler;
        }

        private async Task<bool> AnnounceBySubscriberCallAsync(AlarmJobData jobData, CallJobContext context)
        {
            // Without a configured SIP phone no call is attempted, and the job is logged and
            // reported as failed.
            if (!SipPhone.IsConfigured)
            {
                Log.AddLine(Localization.StringTable.BeE(), Log.Mode.minimal, Localization.StringTable.GetCachedString65(), null, null, default(TimeSpan), null, Localization.StringTable.Bee(), Localization.StringTable.su());
                return false;
            }

            List<Subscriber> subscribers = ResolveSubscribers(jobData);
            if (subscribers.Count == 0)
                return false;

            // Repeat count defaults to 2 and is kept within 1..5, e.g. null gives 2, 0 gives 1 and
            // 9 gives 5.
            int repeatCount = Math.Clamp(jobData.Repeat.GetValueOrDefault(2), 1, 5);
            bool anyAnswered = true;
            // Subscribers are called one after another, each awaited. The result stays true only
            // if every call returns answered.
            foreach (Subscriber subscriber in subscribers)
            {
                bool answered = await Announcement.CallAndSpeakAsync(subscriber._telephone, subscriber.DisplayName, BuildAnnouncementText(subscriber.DisplayName, context), repeatCount, false);
                if (!answered)
                    anyAnswered = false;
            }
            return anyAnswered;
        }

        private async Task<bool> SendCalloutMessageAsync(AlarmJobData jobData, CallJobContext context)
        {
            // The semaphore lets only one callout send run at a time. The finally block releases
            // it on every exit, including early returns and exceptions.
            await calloutLock.WaitAsync();
            try
            {
                // Job values override the settings defaults for response request and severity.
                bool response = jobData.UserAnswer ?? Settings.CalloutResponse;
                int severity = jobData.SeverityId ?? Settings.CalloutSeverity;

                if (jobData.IsGssi)
                {
                    List<Gssi> gssiList = new List<Gssi>
                    {
                        new Gssi
                        {
                            _GSSI = jobData.Gssi.GetValueOrDefault(),
                            _SubAdresse = jobData.Sub ?? Localization.StringTable.GetCachedString20()
                        }
                    };
                    // The radio device comes from the job's DeviceKey, so different jobs can send
                    // through different devices.
                    return await SendMessage.Send(context.SendText, SendMessage.SendType.CallOut, null, gssiList, false, response, severity, RadioDeviceResolver.Resolve(jobData.DeviceKey), false);
                }

                List<Subscriber> subscribers = ResolveSubscribers(jobData);
                if (subscribers.Count == 0)
                    return false;
                return await SendMessage.Send(context.SendText, SendMessage.SendType.CallOut, subscribers, null, false, response, severity, RadioDeviceResolver.Resolve(jobData.DeviceKey), false);
            }
            finally
            {
                calloutLock.Release();
            }
        }
    }
}
