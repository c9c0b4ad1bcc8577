namespace Alarmmonitor.Class.AlarmActions;

/// <summary>
/// Placeholder metadata for ActionText templates.
/// Each entry: Group (category header), Token (without braces), Description, Example.
/// </summary>
public sealed class PlaceholderInfo
{
    /// <summary>
    /// Token is stored without braces; all fields default to empty, never null.
    /// </summary>
    public string Group       { get; init; } = string.Empty;
    public string Token       { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Example     { get; init; } = string.Empty;
}
