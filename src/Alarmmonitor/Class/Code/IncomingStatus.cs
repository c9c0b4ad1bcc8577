using System.Globalization;
using System.Windows;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.SettingsUI;

namespace Alarmmonitor.Class.Code
{
    /// <summary>
    /// Eingehende Statusmeldungen (4 Hex-Zeichen) vom Pager. Der Status aus Settings.SwStatusValue ist der
    /// Sprechwunsch: er landet in der Liste der Sprechwünsche (FormSpeechRequest).
    /// </summary>
    public static class IncomingStatus
    {
        public static bool IsSituationValue(int value) =>
            int.TryParse(Settings.SwStatusValue?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int sw) && sw == value;

        /// <summary>Sprechwunsch eines bekannten Teilnehmers in die Liste eintragen.</summary>
        public static void RaiseSituation(int issi, int value, string deviceName)
        {
            Subscriber sub = Subscriber.GetSubscriberFromIssi(issi);
            if (sub == null) return;
            Log.AddLine($"Sprechwunsch {sub.DisplayName} ({issi}, Status {value}) über {deviceName}", Log.Mode.minimal);
            Application.Current?.Dispatcher.BeginInvoke(() => FormSpeechRequest.GetThis().Add(sub));
        }

        /// <summary>Ein 4-stelliger Statuswert; true, wenn er als Sprechwunsch oder bekannter Status verarbeitet wurde.</summary>
        public static bool Handle(int issi, string hex, string deviceName)
        {
            if (string.IsNullOrWhiteSpace(hex) || !StatusChangeProcessor.IsSenderAllowed(issi)) return false;

            if (string.Equals(Settings.SwStatusValue?.Trim(), hex, StringComparison.OrdinalIgnoreCase))
            {
                RaiseSituation(issi, int.Parse(hex, NumberStyles.HexNumber), deviceName);
                return true;
            }

            var status = Status.StatusList.FirstOrDefault(s => string.Equals(s._status, hex, StringComparison.OrdinalIgnoreCase));
            if (status == null) return false;

            Subscriber.SaveAvailability(issi, status._status);
            PagerRxProcessor.ShowTetraStatus(hex, Subscriber.GetNameFromIssi(issi) ?? issi.ToString(), issi);
            return true;
        }
    }
}
