using System.Runtime.Versioning;
using System.Threading.Tasks;
using AlarmNotifications;
using Alarmmonitor.Class.Alarm;

namespace Alarmmonitor.Form.SettingsUI
{
    /// <summary>Der Einsatzausdruck eines Alarms als PDF, für Drucken und Versand.</summary>
    [SupportedOSPlatform("windows")]
    internal static class AlarmReportGenerator
    {
        /// <summary>
        /// Erzeugt (oder findet) das PDF des Alarms und gibt seinen Pfad zurück. Läuft auf einem
        /// Pool-Thread, damit ein Aufruf aus dem UI-Thread nicht auf sich selbst wartet.
        /// </summary>
        public static string GenerateAlarmReport(FullAlarmData alarm) =>
            Task.Run(() => ReportBuilder.GenerateReportAsync(alarm, false)).GetAwaiter().GetResult();
    }
}
