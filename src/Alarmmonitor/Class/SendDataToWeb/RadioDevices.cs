/*
 * Lets message sending use either radio kind through one interface. The pager is a single instance
 * that forwards every call to the static ComToP8GR. A Motorola device wraps one ComToMotorola
 * object under a chosen display name and forwards to it.
 */
using Alarmmonitor.Class.SerialCom;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Ein Funkgerät, über das SendMessage AT-Befehle und SDS (CMGS) sendet: der P8GR-Pager
    /// (P8GrRadioDevice) oder ein Motorola-Funkgerät (MotorolaRadioDevice).
    /// </summary>
    public interface IRadioDevice
    {
        string DisplayName { get; }
        bool IsOpen { get; }
        Task<List<string>> SendCmdAsync(string text, Func<string, bool> isTerminal, TimeSpan? timeout = null);
        Task<List<string>> SendCmgsAsync(string dest, string pduOrText, bool isPdu, TimeSpan? timeout = null, int? forceLenForCmd = null);
    }

    /// <summary>Der Pager am seriellen Port (ComToP8GR).</summary>
    public sealed class P8GrRadioDevice : IRadioDevice
    {
        public static readonly P8GrRadioDevice Instance = new();
        /// <summary>
        /// The private constructor leaves Instance as the only object; all port state lives in
        /// ComToP8GR.
        /// </summary>
        private P8GrRadioDevice() { }

        public string DisplayName => RadioDeviceResolver.PagerName;
        /// <summary>
        /// Reported as closed while the licence blocks it, even with the port open, and when no
        /// port exists.
        /// </summary>
        public bool IsOpen => !ComToP8GR.LicenseBlocked && (ComToP8GR.SerialPortP8GR?.IsOpen ?? false);

        public Task<List<string>> SendCmdAsync(string text, Func<string, bool> isTerminal, TimeSpan? timeout = null)
            => ComToP8GR.SendCmdAsync(text, isTerminal, timeout);

        public Task<List<string>> SendCmgsAsync(string dest, string pduOrText, bool isPdu, TimeSpan? timeout = null, int? forceLenForCmd = null)
            => ComToP8GR.SendCmgsAsync(dest, pduOrText, isPdu, timeout, forceLenForCmd);
    }

    /// <summary>Ein Motorola-Funkgerät (ComToMotorola, seriell, TCP oder über den Server).</summary>
    public sealed class MotorolaRadioDevice : IRadioDevice
    {
        public ComToMotorola Device { get; }
        public string DisplayName { get; }

        public MotorolaRadioDevice(ComToMotorola device, string displayName)
        {
            Device = device;
            DisplayName = displayName;
        }

        public bool IsOpen => Device.IsOpen;

        public Task<List<string>> SendCmdAsync(string text, Func<string, bool> isTerminal, TimeSpan? timeout = null)
            => Device.SendAtAsync(text, isTerminal, (int)(timeout ?? TimeSpan.FromSeconds(4)).TotalMilliseconds);

        public Task<List<string>> SendCmgsAsync(string dest, string pduOrText, bool isPdu, TimeSpan? timeout = null, int? forceLenForCmd = null)
            => Device.SendCmgsAsync(dest, pduOrText, isPdu, timeout, forceLenForCmd);
    }
}
