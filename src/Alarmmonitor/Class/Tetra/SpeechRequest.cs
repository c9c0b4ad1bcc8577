using System.Windows;
using Alarmmonitor.Form.SettingsUI;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>Speech requests shared over the network: another station dealt with a request.</summary>
    public static class SpeechRequest
    {
        /// <summary>Removes the request of the subscriber (ISSI) from the list of speech requests.</summary>
        public static void RemoveSpeakRequest(string issi)
        {
            Application.Current?.Dispatcher.BeginInvoke(() => FormSpeechRequest.GetThis().Remove(issi));
        }
    }
}
