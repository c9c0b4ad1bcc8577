namespace Alarmmonitor.Class.SerialCom;

/// <summary>
/// Zentrales Gate fuer AT-Kommandos an <b>ein</b> physisches Tetra-Modem.
/// Es darf immer nur ein Aufrufer gleichzeitig mit dem Modem sprechen.
/// </summary>
public static class ModemGate
{
    /// <summary>
    /// Initial and maximum count one, so every caller must release after its command.
    /// </summary>
    public static readonly SemaphoreSlim Gate = new(1, 1);
}
