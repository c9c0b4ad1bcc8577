/*
 * Reports an action's outcome as status flags plus an optional message.
 */
namespace Alarmmonitor.Class.TCP;

public class ActionResult
{
    public bool Executed { get; set; }
    public bool BlockedByRevision { get; set; }
    public bool NotAuthorized { get; set; }
    public string? Message { get; set; }
}
