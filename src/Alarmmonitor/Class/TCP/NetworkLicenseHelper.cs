using System;
using System.Collections.Generic;
using Alarmmonitor.Class.Security;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// The network licence a client monitor shows the server (Settings.LicenseNetwork): a signed
    /// licence key read with LicenseCrypto. Its customer is the client's name, its hardware id
    /// (or, without one, its licence id) the client's machine id in the server's access rules.
    /// </summary>
    public static class NetworkLicenseHelper
    {
        public static string GetRawKey() => Settings.LicenseNetwork;

        /// <summary>
        /// Checks signature and expiry of a client key; the permissions are those the server's
        /// access rules give the machine.
        /// </summary>
        public static bool TryValidate(string key, out string errorText, out string label, out string machineId, out DateTime expiresAt, out HashSet<string> clientPermissions, out HashSet<string> serverPermissions)
        {
            label = machineId = errorText = string.Empty;
            expiresAt = DateTime.MaxValue;
            clientPermissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            serverPermissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!LicenseCrypto.TryReadLicense(key, out LicensePayload? payload))
            {
                errorText = "Netzwerklizenz ungültig";
                return false;
            }
            if (LicenseCrypto.IsExpired(payload))
            {
                errorText = "Netzwerklizenz abgelaufen am " + payload.Expiry!.Value.ToShortDateString();
                return false;
            }
            label = payload.Customer;
            machineId = MachineIdOf(payload);
            expiresAt = payload.Expiry ?? DateTime.MaxValue;
            (clientPermissions, serverPermissions) = AlarmJobs.ClientRegistry.RulesFor(machineId);
            return true;
        }

        /// <summary>This client's machine id; empty without a readable network licence.</summary>
        public static string GetMachineId() =>
            LicenseCrypto.TryReadLicense(GetRawKey(), out LicensePayload? payload) ? MachineIdOf(payload) : string.Empty;

        /// <summary>Customer of the network licence, else of the monitor's own licence.</summary>
        public static string GetCustomerName() =>
            LicenseCrypto.TryReadLicense(GetRawKey(), out LicensePayload? payload) ? payload.Customer : License.Payload?.Customer ?? string.Empty;

        private static string MachineIdOf(LicensePayload payload) =>
            string.IsNullOrEmpty(payload.HardwareId) ? payload.Id.ToString("N") : payload.HardwareId;
    }
}
