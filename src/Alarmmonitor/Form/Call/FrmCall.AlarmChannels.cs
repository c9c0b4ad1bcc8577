/*
 * Runs the individual alarm channels of the call window: each method takes the job and its call
 * context, finds an access key, subscribers or a stored entry, hands the text to one sending
 * service and returns true only when that send reports success. Missing keys, subscribers or data
 * give false instead of an error, and the key-based and email senders also log exceptions and
 * return false. Both Tetra senders share _tetraSendLock, so their sends run one at a time.
 * PlaceCall starts a session through EmergencyEye and records its session id against the current
 * emergency number.
 */
using AlarmJobs;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Globalization;
using System.Threading.Tasks;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using static Alarmmonitor.Class.SendDataToWeb.SendMessage;
using Style = System.Windows.Style;
using Alarmmonitor.Class.Fuenfton;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Interaktionslogik für FrmCall.xaml
    /// </summary>
    public partial class FrmCall : Window
    {
        /// <summary>
        /// The explicit values keep each member's number fixed even if members are reordered, so
        /// stored or cast integers keep their meaning.
        /// </summary>
        private enum CallTaskSources
        {
            Primary = 0,
            Secondary = 1,
            Tertiary = 2,
            Quaternary = 3
        }

        /// <summary>
        /// Uses the global access key and falls back to the key of the first active entry in
        /// alarm_list. Without any key it returns false and sends nothing, and any exception is
        /// logged at minimal level and becomes false.
        /// </summary>
        private static async Task<bool> ExecuteWhatsAppAlarmAsync(CallJobContext ctx)
        {
            try
            {
                string accessKey = DIVERAAlarm.GlobalAccessKey;
                if (string.IsNullOrWhiteSpace(accessKey))
                    accessKey = DIVERAAlarm.alarm_list.FirstOrDefault(a => a.IsActive)?._acceskey;

                if (string.IsNullOrWhiteSpace(accessKey)) return false;

                return await DiveraDispatcher.SendMessageAsync(accessKey, ctx.SendText);
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.Message, Log.Mode.minimal, LocalizationService.CurrentLanguage);
                return false;
            }
        }

        /// <summary>
        /// Uses the same key lookup as the send above, then posts a news item with a new GUID in
        /// "N" format (32 hex digits, no hyphens) as its id and "Dringend: " plus the mission
        /// number as its title.
        /// </summary>
        private async Task<bool> ExecutePushOverAlarmAsync(CallJobContext ctx)
        {
            try
            {
                string accessKey = DIVERAAlarm.GlobalAccessKey;
                if (string.IsNullOrWhiteSpace(accessKey))
                    accessKey = DIVERAAlarm.alarm_list.FirstOrDefault(a => a.IsActive)?._acceskey;

                if (string.IsNullOrWhiteSpace(accessKey)) return false;
                return await DiveraDispatcher.PostNewsAsync(accessKey, Guid.NewGuid().ToString("N"), "Dringend: " + ctx.Einsatznummer, ctx.SendText);
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.Message, Log.Mode.minimal, LocalizationService.CurrentLanguage);
                return false;
            }
        }
        /// <summary>
        /// Sends empty strings for lat and lon when geocoding finds nothing. Exceptions here are
        /// not caught and reach the caller.
        /// </summary>
        private async Task<bool> ExecuteMonitorAlarmAsync(CallJobContext ctx)
        {
            var lat = "";
            var lon = "";

            var coordinates = LocationService.GetCoordinates(ctx.Ortsteil, ctx.Strasse, ctx.Hausnummer);
            if (coordinates.HasValue)
            {
                // Invariant culture keeps a decimal point, so 49.5 stays "49.5" rather than "49,5"
                // under a German culture.
                lat = coordinates.Value.Item1.ToString(CultureInfo.InvariantCulture);
                lon = coordinates.Value.Item2.ToString(CultureInfo.InvariantCulture);
            }
            // Adds the query result on a new line after the remark, so "A" and "B" become
            // "A\r\nB". An empty remark gives only "B".
            string bemerkungFull = ctx.Bemerkung;
            if (!string.IsNullOrWhiteSpace(ctx.QueryResult))
            {
                if (!string.IsNullOrWhiteSpace(bemerkungFull)) bemerkungFull += "\r\n";
                bemerkungFull += ctx.QueryResult;
            }

            return await FireboardClient.SendAlarmAsync(ctx.Einsatznummer, ctx.Stichwort, ctx.Meldebild, ctx.Ortsteil, ctx.Strasse, ctx.Hausnummer, lat, lon, ctx.Ortshinweis, bemerkungFull, ctx.Meldender1Name, ctx.Meldender1Telefon, ctx.Objekt);
        }

        private static async Task<bool> ExecuteFuenftonAsync(AlarmJobData job)
        {
            var data = job;
            // The id lookup runs first. Only when it finds nothing does a case-insensitive name
            // match over active entries follow, and that fallback is logged at the "most" level.
            var eintrag = FuenftonStore.Find(data.FuenftonId);
            if (eintrag == null && !string.IsNullOrWhiteSpace(data.SubscriberName))
            {
                eintrag = FuenftonStore.Eintraege.FirstOrDefault(e =>
                    e.Aktiv && e.Teilnehmername.Equals(data.SubscriberName, StringComparison.OrdinalIgnoreCase));
                if (eintrag != null)
                    Log.AddLine($"5-Ton '{data.SubscriberName}' nach Name gematcht (ID nicht gefunden)", Log.Mode.most, LocalizationService.CurrentLanguage);
            }

            if (eintrag == null)
            {
                Log.AddLine($"5-Ton nicht gefunden: Name='{data.SubscriberName}'", Log.Mode.minimal, LocalizationService.CurrentLanguage);
                return false;
            }

            return await FuenftonPlayer.PlayAsync(eintrag);
        }
        /// <summary>
        /// The lock is taken before the subscribers are resolved, and the finally block releases it
        /// on every path, including the early return for zero subscribers and any thrown exception.
        /// </summary>
        private async Task<bool> ExecuteTetraAlarmAsync(AlarmJobData job, CallJobContext ctx)
        {
            await _tetraSendLock.WaitAsync();
            try
            {
                var subscribers = ResolveSubscribersForJob(job);
                if (subscribers.Count == 0)
                    return false;

                // Sends as mSDS with timeout 0, passing the job's confirmation flag and the
                // resolved radio device.
                return await SendMessage.Send(ctx.SendText, SendMessage.SendType.mSDS, subscribers, confirmation: job.Confirmation, notidy: false, timeOut: 0, deviceKey: RadioDeviceResolver.Resolve(job.DeviceKey));
            }
            finally
            {
                _tetraSendLock.Release();
            }
        }
        /// <summary>
        /// Email needs no radio, so no lock is taken. An empty subscriber list returns false before
        /// any mail work starts.
        /// </summary>
        private async Task<bool> ExecuteEmailJobAsync(AlarmJobData job, CallJobContext ctx)
        {
            var subscribers = ResolveSubscribersForJob(job);
            if (subscribers.Count == 0)
                return false;

            return await ExecuteEmailAlarmAsync(subscribers, ctx);
        }
        /// <summary>
        /// Same locking and flow as the mSDS sender, but sends with type FlashSDS.
        /// </summary>
        private async Task<bool> ExecuteTetraFlashAsync(AlarmJobData job, CallJobContext ctx)
        {
            await _tetraSendLock.WaitAsync();
            try
            {
                var subscribers = ResolveSubscribersForJob(job);
                if (subscribers.Count == 0)
                    return false;

                return await SendMessage.Send(ctx.SendText, SendMessage.SendType.FlashSDS, subscribers, confirmation: job.Confirmation, notidy: false, timeOut: 0, deviceKey: RadioDeviceResolver.Resolve(job.DeviceKey));
            }
            finally
            {
                _tetraSendLock.Release();
            }
        }
        private async Task<bool> ExecuteEmailAlarmAsync(IEnumerable<Subscriber> subscribers, CallJobContext ctx)
        {
            try
            {
                // OfType drops null addresses, the Where removes blank ones and Distinct removes
                // exact duplicates, so "a@x", "a@x" and "" give one recipient.
                var mail = subscribers
                    .Select(s => s.Mail)
                    .OfType<string>()
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Distinct()
                    .ToList();

                if (mail.Count == 0) return false;

                // The mission must be found by its number, because the report is built from that
                // record. If it is missing, nothing is sent.
                var einsatzData = GetEinsatzDataByNumber(ctx.Einsatznummer);
                if (einsatzData == null) return false;
                var report = await CallReportBuilder.CreateReportAsync(einsatzData, false);

                return await Mail.SendAsync(
                    mail,
                    "Dringend: " + ctx.Einsatznummer,
                    ctx.SendText,
                    MailPriority.High,
                    Alarmmonitor.Class.Settings.EmailDisplayName,
                    report,
                    true);
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.Message, Log.Mode.minimal, LocalizationService.CurrentLanguage);
                return false;
            }
        }

        /// <summary>
        /// Without the licensed feature it returns silently. If no emergency number exists yet, the
        /// alarm is saved first so the new session can be mapped to it.
        /// </summary>
        private async void PlaceCall(string key, Button button)
        {
            if (!License.RequireFeature(License.LicenseFeature.EmergencyEye, "Emergency Eye"))
                return;

            if (string.IsNullOrWhiteSpace(currentEmergencyNumber)) SaveAlarm();

            if (button != null)
            {
                // The button is marked busy and disabled while the session starts, and the finally
                // block restores it whether or not the start worked.
                button.Tag = "busy";
                button.IsEnabled = false;
            }

            try
            {
                // Handlers are removed before they are added, so repeated calls keep one
                // subscription each. Removing a handler that is not attached does nothing.
                EmergencyEye.OnMessage -= NotifySessionActive;
                EmergencyEye.OnEmergencyEyeSessionEnded -= ClearEmergencyEyeSession;
                EmergencyEye.OnMessage += NotifySessionActive;
                EmergencyEye.OnEmergencyEyeSessionEnded += ClearEmergencyEyeSession;

                bool started = await EmergencyEye.StartEmergencyEyeSession(key);
                if (started && EmergencyEye.LastSession?.logSessionId != null)
                {
                    // The session id maps to the current emergency number, or "" when it is null.
                    // An existing id is overwritten.
                    emergencyEyeSessions[EmergencyEye.LastSession.logSessionId] = currentEmergencyNumber ?? "";
                    AddMessage("Emergency Eye Sitzung gestartet.", null, false);
                }
                else
                {
                    AddMessage("Emergency Eye Sitzung konnte nicht gestartet werden.", null, false);
                }
            }
            finally
            {
                if (button != null)
                {
                    button.Tag = null;
                    button.IsEnabled = true;
                }
            }
        }
    }
}
