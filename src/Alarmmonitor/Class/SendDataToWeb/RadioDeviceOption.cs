/*
 * Pairs a key with a display name, and ToString returns the name so that lists and combo boxes
 * show it.
 */
using System.Diagnostics;

namespace Alarmmonitor.Class.SendDataToWeb;

public sealed class RadioDeviceOption
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string _Key = "";
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string _Name = "";

    public string Key { get => _Key; set => _Key = value; }
    public string Name { get => _Name; set => _Name = value; }

    public override string ToString() => Name;
}
