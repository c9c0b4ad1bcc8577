using System.Threading.Tasks;
using System.Windows;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SendDataToWeb;

namespace Alarmmonitor.Form
{
    /// <summary>The web side of the monitor as the refresh tick names it: the domain of this station.</summary>
    public static class Webserver
    {
        /// <summary>The station the warnings are kept for (WetterWarnungen): this computer.</summary>
        public static string ClientDomain => System.Environment.MachineName;
    }

    /// <summary>Messages of the web portal (BrivoZa message board), reloaded at the day change.</summary>
    public static class WebMessageController
    {
        public static async Task SetMessages()
        {
            if (BrivoZaMessageSync.Configured && await BrivoZaMessageSync.RefreshAsync())
                Application.Current?.Dispatcher.BeginInvoke(ScreenMessage.Renew);
        }
    }
}
