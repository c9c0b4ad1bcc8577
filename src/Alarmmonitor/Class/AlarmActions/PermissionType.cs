namespace Alarmmonitor.Class.AlarmActions
{
    /// <summary>Which rights set FormActionPermissions edits for an action.</summary>
    public enum PermissionType
    {
        /// <summary>Subscribers who may trigger the action (Subscriber.ActionPermissions).</summary>
        ActionPermissions,
        /// <summary>Subscribers who receive it (Subscriber.ActionPermissions2).</summary>
        ActionPermissions2,
        /// <summary>API access keys that may trigger it (API.ActionPermissions).</summary>
        ApiActionPermissions
    }
}
