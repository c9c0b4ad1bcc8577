namespace Alarmmonitor.Class.SerialCom;

/// <summary>
/// Description of a pager request.
/// </summary>
internal record PagerRequest(
    string Kind,
    string Remote,
    string Id,
    string Dest,
    bool IsPdu,
    string Payload,
    int? ForceLen,
    int TimeoutMs);

/// <summary>
/// Result of a pager request.
/// </summary>
internal record PagerResult(
    string Id,
    bool Ok,
    string[] Lines);
