using AlarmJobs;
using Localization;
using System;
using System.Collections.Generic;

namespace Alarmmonitor.Class.TCP
{
    public static class SettingsTemplatePush
    {
        /// <summary>
        /// Liefert alle Ziele, an die eine Einstellungsvorlage geschickt werden
        /// kann - delegiert an SettingsItemPush, damit es nur eine Quelle für
        /// die Zielliste gibt.
        /// </summary>
        public static List<(string MachineId, string DisplayName)> GetAvailableTargets() => SettingsItemPush.GetAvailableTargets();

        /// <summary>
        /// Sendet ein Einstellungspaket an die Maschine mit <paramref name="targetMachineId"/>
        /// und registriert zugleich, auf welches <paramref name="targetLabel"/> sich die
        /// Rückmeldung des Ziels später bezieht.
        /// </summary>
        /// <returns>True wenn das Paket zugestellt werden konnte.</returns>
        public static bool Send(string targetMachineId, string targetLabel, byte[] packageBytes)
        {
            // A blank target id returns false before the package is encoded or any result
            // expectation is registered.
            if (string.IsNullOrWhiteSpace(targetMachineId)) return false;
            string base64 = Convert.ToBase64String(packageBytes);
            if (Settings.Server)
            {
                if (!ClientRegistry.IsMachineOnline(targetMachineId)) return false;

                // The pending request and the expected result are registered before sending, so an
                // early reply from the target already finds them. The send is not awaited, so true
                // only means the machine was online and the send was started.
                ClientRegistry.RecordPendingRequest(targetMachineId);
                RemoteSettingsSession.ExpectResult(targetMachineId, targetLabel);
                ClientRegistry.SendToMachineAsync(targetMachineId, StringTable.SettingsPushCommand() + base64);
            }
            else
            {
                // A client cannot reach the target directly. It sends a relay command that carries
                // the target id in front of the payload.
                ResilientTcpClient client = SessionManager.Client;
                if (client == null) return false;

                RemoteSettingsSession.ExpectResult(targetMachineId, targetLabel);
                _ = client.SendAsync(StringTable.SettingsPushRelayCommand() + targetMachineId + StringTable.GetCachedString159() + base64, default);
            }

            // The log names the label and the package size, not the machine id.
            Log.AddLine(StringTable.SettingsPushLogPrefix() + targetLabel + StringTable.SettingsPushLogSize() + RemoteSettingsBundle.DescribeSize(packageBytes.Length) + StringTable.SettingsPushLogSuffix(),
                        Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.SettingsPushLogSource(), StringTable.SettingsPushLogTag());
            return true;
        }
    }
}
