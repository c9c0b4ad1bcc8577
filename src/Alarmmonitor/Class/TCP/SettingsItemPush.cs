/*
 * Sends a serialized settings item to one machine or to all machines. The UTF-8 JSON is
 * Base64-encoded so it fits in a delimited text message. In server mode it sends directly through
 * ClientRegistry, using one background job per machine, and logs failed deliveries. In client mode
 * it sends one message with the target, type and payload through the session client.
 * GetAvailableTargets follows the same server/client split to supply the menu targets.
 */
using System.Text;
using Alarmmonitor.Class.Tetra;
using AlarmJobs;
using Localization;

namespace Alarmmonitor.Class.TCP;

public static class SettingsItemPush
{
    public const string AllTargets = "*";

    public static void Send(string targetMachineId, string dataType, string json)
    {
        // Base64 output contains only letters, digits, '+', '/' and '=', so the payload cannot
        // contain the message delimiters.
        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

        if (Settings.Server)
        {
            // When the registry has no server, nothing is sent and nothing is logged.
            if (ClientRegistry.Server == null) return;
            // The Fe() value expands to every remote machine; any other id is sent only to that
            // machine.
            IEnumerable<string> targets = targetMachineId == StringTable.Fe()
                ? ClientRegistry.GetRemoteMachinePairs().Select(t => t.Item1)
                : [targetMachineId];

            foreach (string mac in targets)
            {
                BackgroundWork.Run(StringTable.aKF() + dataType + StringTable.aKf(), async () =>
                    {
                        // A false result from SendToMachineAsync is logged with the data type and
                        // machine id.
                        bool sent = await ClientRegistry.SendToMachineAsync(mac,
                            $"{StringTable.BHl()}{dataType}{StringTable.GetCachedString159()}{b64}");
                        if (!sent)
                            Log.AddLine(StringTable.aKF() + dataType + StringTable.BHM() + mac + StringTable.BHm(),
                                Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null,
                                StringTable.aFu(), StringTable.aKG());
                    },
                    StringTable.TextAt955(), StringTable.aFu(), StringTable.aKG());
            }
        }
        else
        {
            // Client mode forwards the target id unchanged, including the all-targets value. If
            // there is no session client, nothing is sent.
            SessionManager.Client?.SendAsync($"{StringTable.aKg()}{targetMachineId}{StringTable.GetCachedString159()}{dataType}{StringTable.GetCachedString159()}{b64}", default);
        }
    }

    public static List<(string MachineId, string Label)> GetAvailableTargets()
    {
        if (Settings.Server)
            return ClientRegistry.GetRemoteMachinePairs();

        // Clients are offered only roster entries with CanManage. The entry whose id equals Hk()
        // gets a fixed label instead of its customer name.
        return ClientRoster.Entries
            .Where(b => b.CanManage)
            .Select(b => (b.MachineId,
                label: b.MachineId == StringTable.Hk() ? StringTable.GetCachedString99() : b.CustomerName))
            .ToList();
    }
}
