using System;
using System.Collections.Generic;
using System.Linq;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Class.Security
{
    /// <summary>What a server-client client may do; the server grants it with the licence acceptance.</summary>
    public enum ClientPermission
    {
        SendMessages,
        RadioControl
    }

    /// <summary>
    /// The permissions this client holds. A server or a stand-alone monitor holds all of them; a client
    /// holds those that the server last sent (none before the server accepted its licence).
    /// </summary>
    public static class ClientPermissions
    {
        private static HashSet<ClientPermission> granted = new();

        public static event Action? Changed;

        public static void ApplyFromServer(IEnumerable<string> permissions)
        {
            granted = permissions.Select(p => Enum.TryParse(p, true, out ClientPermission cp) ? (ClientPermission?)cp : null)
                                 .Where(p => p != null).Select(p => p!.Value).ToHashSet();
            Changed?.Invoke();
        }

        public static bool HasPermission(ClientPermission permission) =>
            !(Settings.UseServerClient && Settings.Client) || granted.Contains(permission);

        /// <summary>Tells the user when the permission is missing; true when the action may go ahead.</summary>
        public static bool RequirePermission(ClientPermission permission, string action)
        {
            if (HasPermission(permission)) return true;
            DarkMessageBox.Show("Dieser Client hat keine Berechtigung für: " + action, action, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>Topics of log lines written from the send window.</summary>
    public static class Origin
    {
        public const string Bug = "Bug";
    }
}
