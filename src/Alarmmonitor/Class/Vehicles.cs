using System.Windows;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class
{
    /// <summary>The vehicle (subscriber) cards of the alarm screens.</summary>
    public static class Vehicles
    {
        /// <summary>
        /// A new alarm starts with empty vehicle cards: the responses of the last alarm are cleared
        /// and the cards hidden until a vehicle answers.
        /// </summary>
        public static async void ShowVehicleToUI()
        {
            Action hide = await Subscriber.UnVisibleAllSubscriber();
            Application.Current?.Dispatcher.BeginInvoke(hide);
        }
    }
}
