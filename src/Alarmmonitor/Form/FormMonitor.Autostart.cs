/*
 * Starts the monitor's background services in a fixed order when the form loads, then logs how
 * long the whole sequence took. Each step hands RunStep a settings flag, a display text and a
 * start method. The steps are awaited one after another, so the order of the calls is also the
 * start order. Siren and radio steps additionally depend on licensed features.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Form.Aktionen.AlarmEingang;
using Alarmmonitor.Form.Aktionen.Einstellung;
using Alarmmonitor.Form.Anzeige;
using Alarmmonitor.Form.Aussendung;
using Alarmmonitor.Form.Uberwachung;
using Alarmmonitor.Models.Email;
using Alarmmonitor.Models.Radio;
using Alarmmonitor.Models.Security;
using Alarmmonitor.Models.Serial;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Alarmmonitor.Models.RemoteServer;

namespace Alarmmonitor.Form
{
    /// <summary>
    /// Interaktionslogik für FormMonitor.xaml
    /// </summary>
    public partial class FormMonitor : UserControl
    {
        static async Task FormMonitorLoaded()
        {
            // The stopwatch starts before the first step, so the logged total covers every awaited
            // RunStep call below.
            var total = System.Diagnostics.Stopwatch.StartNew();

            // Each await finishes before the next RunStep begins, so reordering these lines
            // changes the order in which services start.
            await RunStep(Settings.AutostartHouseControl, Texts.AutostartHouseControl, HouseControlManager.RequestAutostartAsync);
            await RunStep(Settings.AutostartPegel, Texts.AutostartPegel, PegelManager.RequestAutostart);
            await RunStep(Settings.AutostartSprechwunsch, Texts.AutostartSprechwunsch, SprechwunschManager.RequestAutostart);
            await RunStep(Settings.AutostartWeatherData, Texts.AutostartWeatherData, WeatherMangager.RequestAutostart);
            await RunStep(Settings.AutostartSend, Texts.AutostartSend, DeviceManager.RequestAutostart);
            await RunStep(Settings.AutostartCall, Texts.AutostartCall, TelefonManager.RequestAutostart);
            await RunStep(Settings.AutostartStatusTableau, Texts.AutostartStatusTableau, WindowStatusTableau.StartTimer);
            await RunStep(Settings.AutostartMap, Texts.AutostartMap, MapManager.RequestAutostart);
            await RunStep(Settings.AutostartCells, Texts.AutostartCells, LoadDataManager.RequestAutostart);
            await RunStep(Settings.AutostartDeviceStatus, Texts.AutostartDeviceStatus, DeviceStatusManager.RequestAutostart);
            await RunStep(Settings.AutostartAlarmverwaltung, Texts.AutostartAlarmverwaltung, ReminderManager.RequestAutostart);
            // The flag passed is the setting ANDed with a license check. If the setting is off, &&
            // skips the license check, and an unlicensed feature yields false even when the
            // setting is on.
            await RunStep(Settings.AutostartSiren && Alarmmonitor.Class.Security.License.HasFeature(Alarmmonitor.Class.Security.License.LicenseFeature.SirenMonitoring), Texts.AutostartSiren, SirenManager.RequestAutostart);
            await RunStep(Settings.AutostartRadio && Alarmmonitor.Class.Security.License.HasFeature(Alarmmonitor.Class.Security.License.LicenseFeature.RadioControl), Texts.AutostartRadio, RadioControlManager.RequestAutostartAsync);

            // The total is logged as text, then the elapsed milliseconds, then the suffix, at log
            // mode most.
            Log.AddLine(Texts.AutostartDoneAfter + total.ElapsedMilliseconds + Texts.MillisecondsSuffix, Log.Mode.most);
        }
    }
}
