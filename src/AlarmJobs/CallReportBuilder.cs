/*
 * Builds the PDF mission report for an accepted emergency call and can also print it. The call is
 * turned into a job context and mapped onto the alarm data the report generator takes.
 * Call-specific values then overwrite the defaults, and the generator's task is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Form.Call;

namespace AlarmJobs
{
    /// <summary>
    /// Einsatzbericht (PDF) eines angenommenen Notrufs über den Alarm-Bericht; Patienten und
    /// Meldungen stehen in der Bemerkung.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class CallReportBuilder
    {
        /// <param name="print">Den Bericht zusätzlich drucken.</param>
        public static Task<string> CreateReportAsync(CallAlarmData alarm, bool print)
        {
            // ToFullAlarmData stamps DateTime.Now, and the next line replaces it, so the report
            // shows when the call came in, not when the report was built.
            FullAlarmData data = ToFullAlarmData(CallJobContext.FromAlarm(alarm));
            data.DateTimeAlarm = alarm.Datum;
            // Both coordinates stay null when the call has no address.
            data.Latitude = alarm.Adresse?.Lat;
            data.Longitude = alarm.Adresse?.Lng;
            // Joins remark, query result, patient display and each message one per line, dropping
            // blank or null parts; a null message list counts as empty. Remark "A", empty query
            // result and message "B" give "A", newline, "B".
            data.Bemerkung = string.Join(Environment.NewLine, new[] { alarm.Bemerkung, alarm.AbfrageErgebniss, alarm.PatientenAnzeige }
                .Concat(alarm.Meldungen ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            return AlarmNotifications.ReportBuilder.GenerateReportAsync(data, print);
        }

        /// <summary>Die Angaben eines Notrufs als Alarm für Bericht und Alarmierung.</summary>
        internal static FullAlarmData ToFullAlarmData(CallJobContext ctx) => new FullAlarmData
        {
            Einsatznummer = ctx.Einsatznummer,
            Stichwort = ctx.Stichwort,
            Meldebild = ctx.Meldebild,
            Ort = ctx.Gemeinde,
            Ortsteil = ctx.Ortsteil,
            Strasse = ctx.Strasse,
            Hausnummer = ctx.Hausnummer,
            Objekt = ctx.Objekt,
            Ortshinweiss = ctx.Ortshinweis,
            Bemerkung = ctx.Bemerkung,
            Sender = ctx.Meldender1Name,
            DateTimeAlarm = DateTime.Now
        };
    }
}
