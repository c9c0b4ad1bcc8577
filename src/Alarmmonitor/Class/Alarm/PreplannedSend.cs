/*
 * Holds the scheduled sends in the static list All and stores it as JSON at
 * GlobalVar.registrySendeplan. Each send has a time, a type, ISSI and GSSI/Sub receivers, text,
 * flags, severity and actions. LoadAll replaces All from the file, and SaveAll first rebuilds each
 * entry's ActionRefs from its action names and then writes the file. LoadAll derives names from
 * the refs and then refs from those names, so both lists stay aligned. The Rename methods edit
 * matching entries in place across all sends and save only when something changed.
 */
using System.Windows;
using Alarmmonitor.Class.SendDataToWeb;
using System.IO;
using System.Text.Json;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.Alarm;

public class PreplannedSend
{
    public DateTime ScheduledTime { get; set; } // when to send
    public SendMessage.SendType Type { get; set; } // TE2, SDS, Triggern, ...
    public List<int> ReceiverIssis { get; set; } = new(); // List of ISSIs
    public List<GssiEntry> ReceiverGssis { get; set; } = new(); // List of Gssi/Sub entries
    public string Text { get; set; } = string.Empty; // for SDS
    public bool TriggerMonitor { get; set; } // send Monitor set on Web
    public bool UserResponse { get; set; } = false;
    public bool Confirmation { get; set; } = false;
    public int Severity { get; set; }
    public List<string> Actions { get; set; } = new();
    /// <summary>Aktionen mit ID (leer = legacy via Actions/Namen)</summary>
    public List<AlarmAction.ActionRef> ActionRefs { get; set; } = new();
    public SendMsgToTelegram.MsgType msgtype { get; set; }

    // The names the monitor tick reads them under.
    [System.Text.Json.Serialization.JsonIgnore] public DateTime _SendTime => ScheduledTime;
    /// <summary>
    /// Returns the same list instance as ReceiverIssis, so edits through it change the stored
    /// receivers. JsonIgnore keeps it out of the file.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public List<int> Issis => ReceiverIssis;

    public class GssiEntry
    {
        public int Gssi { get; set; }
        public string Sub { get; set; } = string.Empty;
    }

    /// <summary>
    /// LoadAll assigns a new list here, so code that still holds the previous instance will not see
    /// the loaded entries.
    /// </summary>
    public static List<PreplannedSend> All = new();

    public static void SaveAll()
    {
        // Aktionen immer auch über ihre stabile ID persistieren
        foreach (var ps in All)
            ps.ActionRefs = AlarmAction.RefsFromNames(ps.Actions, ps.ActionRefs);

        // The JSON uses default serializer options, and the JsonIgnore aliases are skipped. The
        // file is overwritten as a whole, and IO exceptions reach the caller.
        string json = JsonSerializer.Serialize(All);
        File.WriteAllText(GlobalVar.registrySendeplan, json);
    }

    public static void LoadAll()
    {
        // A missing file leaves All as it is rather than clearing it.
        if (!File.Exists(GlobalVar.registrySendeplan))
            return;

        string json = File.ReadAllText(GlobalVar.registrySendeplan);
        // A file containing JSON null yields an empty list.
        All = JsonSerializer.Deserialize<List<PreplannedSend>>(json) ?? new();

        // Namen stabil an die aktuellen Aktionsnamen anpassen (Umbenennung möglich)
        foreach (var ps in All)
        {
            // Names are taken from the refs first, and the refs are then rebuilt from those names,
            // so an entry ends up with matching lists.
            ps.Actions = AlarmAction.NamesFromRefs(ps.ActionRefs, ps.Actions);
            ps.ActionRefs = AlarmAction.RefsFromNames(ps.Actions, ps.ActionRefs);
        }
    }

    public static void RenameAction(string oldName, string newName)
    {
        // A null or empty name on either side makes the call a no-op.
        if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
            return;

        bool changed = false;
        foreach (var ps in All)
        {
            for (int i = 0; i < ps.Actions.Count; i++)
            {
                // The match ignores case and replaces every occurrence, including duplicates
                // within one entry.
                if (ps.Actions[i].Equals(oldName, StringComparison.OrdinalIgnoreCase))
                {
                    ps.Actions[i] = newName;
                    changed = true;
                }
            }
        }
        // SaveAll also rebuilds ActionRefs from the new names.
        if (changed)
            SaveAll();
    }

    public static void RenameSubscriber(string oldName, string newName)
    {
        // The method remaps ISSIs rather than names. Each name resolves to the first
        // case-insensitive match in SubscriberList, and if either is missing nothing changes. For
        // example, if the old subscriber has ISSI 1001 and the new one 2002, every 1001 becomes
        // 2002.
        var oldSub = Subscriber.SubscriberList.FirstOrDefault(s => string.Equals(s._Name, oldName, StringComparison.OrdinalIgnoreCase));
        var newSub = Subscriber.SubscriberList.FirstOrDefault(s => string.Equals(s._Name, newName, StringComparison.OrdinalIgnoreCase));
        if (oldSub == null || newSub == null) return;

        int oldIssi = oldSub._Issi;
        int newIssi = newSub._Issi;
        bool changed = false;

        foreach (var ps in All)
        {
            for (int i = 0; i < ps.ReceiverIssis.Count; i++)
            {
                if (ps.ReceiverIssis[i] == oldIssi)
                {
                    ps.ReceiverIssis[i] = newIssi;
                    changed = true;
                }
            }
        }
        if (changed)
            SaveAll();
    }

    public static void RenameGssi(int oldGssi, string oldSub, int newGssi, string newSub)
    {
        bool changed = false;
        foreach (var ps in All)
        {
            foreach (var gssi in ps.ReceiverGssis)
            {
                // Both GSSI and Sub must match, with Sub compared case-insensitively, and both
                // values are replaced together.
                if (gssi.Gssi == oldGssi && string.Equals(gssi.Sub, oldSub, StringComparison.OrdinalIgnoreCase))
                {
                    gssi.Gssi = newGssi;
                    gssi.Sub = newSub;
                    changed = true;
                }
            }
        }
        if (changed)
            SaveAll();
    }
}
