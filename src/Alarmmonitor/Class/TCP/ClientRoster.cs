/*
 * Keeps a static list of client entries that is replaced whole from JSON sent by the server,
 * raising Changed after each successful replacement.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Alarmmonitor.Class.TCP;

public static class ClientRoster
{
    public const string ServerMachineId = "SERVER";

    public sealed class Entry
    {
        public string MachineId    { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Host          { get; set; } = "";
        public string Version      { get; set; } = "";
        public bool   CanManage    { get; set; }
    }

    public static List<Entry> Entries { get; private set; } = new();

    public static event Action? Changed;

    public static void ApplyFromServer(string json)
    {
        try
        {
            // Malformed JSON throws here and is swallowed below, so Entries keeps its old value
            // and Changed is not raised.
            var list = JsonSerializer.Deserialize<List<Entry>>(json);
            // A JSON null gives an empty list, so Entries is never null.
            Entries = list ?? new();
            Changed?.Invoke();
        }
        catch { }
    }
}
