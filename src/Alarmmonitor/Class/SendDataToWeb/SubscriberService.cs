/*
 * Simple display items pairing a name with an ISSI or a GSSI; ToString returns Name, so list
 * controls show the name.
 */
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.SendDataToWeb
{
    internal class ReceiverItem
    {
        public string? Name { get; init; }
        public int Issi { get; init; }

        public override string? ToString() => Name;
    }
    internal class GssiItem
    {
        public string? Name { get; init; }
        public int Gssi { get; init; }
        public string? Sub { get; init; }

        public override string? ToString() => Name;
    }
}
