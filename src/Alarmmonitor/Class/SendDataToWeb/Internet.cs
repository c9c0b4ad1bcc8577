using System.Net.NetworkInformation;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>Ob das Netz erreichbar ist; Init verfolgt danach jede Aenderung des Netzzustands.</summary>
    public static class Internet
    {
        private static bool? online;

        public static void Init()
        {
            online = NetworkInterface.GetIsNetworkAvailable();
            NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
            NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
        }

        private static void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => online = e.IsAvailable;

        public static bool IsAvailable() => online ?? NetworkInterface.GetIsNetworkAvailable();

        /// <summary>Nur true, wenn nach Init sicher bekannt ist, dass kein Netz da ist.</summary>
        public static bool KnownOffline() => online == false;
    }
}
