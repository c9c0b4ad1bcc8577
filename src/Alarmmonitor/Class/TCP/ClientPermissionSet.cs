using System;
using System.Collections.Generic;
using System.Linq;
using Alarmmonitor.Class.Security;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>The permission list the server sends to a client with the licence acceptance.</summary>
    public static class ClientPermissionSet
    {
        /// <summary>Comma list of the permissions; "*" stands for every client permission.</summary>
        public static string Expand(IEnumerable<string> permissions)
        {
            IEnumerable<string> names = permissions.Contains("*") ? Enum.GetNames<ClientPermission>() : permissions;
            return string.Join(",", names);
        }
    }
}
