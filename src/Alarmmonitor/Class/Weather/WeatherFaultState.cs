/*
 * Exposes the weather fault flag, last detection time and fault counter as static views onto the
 * matching Settings fields. The setters do not call SaveXML; PersistFaultState writes the settings
 * through Settings.SaveXML.
 */
using System;
using Alarmmonitor;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Trigger;

namespace Alarmmonitor.Class.Weather
{
    internal static class WeatherFaultState
    {
        public static bool IsFaulty
        {
            get => Settings.WeatherFaultIsFaulty;
            set => Settings.WeatherFaultIsFaulty = value;
        }

        public static DateTime LastDetected
        {
            get => Settings.WeatherFaultLastDetected;
            set => Settings.WeatherFaultLastDetected = value;
        }

        public static int FaultCounter
        {
            get => Settings.WeatherFaultCounter;
            set => Settings.WeatherFaultCounter = value;
        }

        public static void PersistFaultState()
        {
            Settings.SaveXML();
        }
    }
}
