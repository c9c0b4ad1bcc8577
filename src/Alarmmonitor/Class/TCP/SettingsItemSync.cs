/*
 * Applies settings items received over the network to local storage. Apply dispatches on the data
 * type string to one handler per kind, and it logs and swallows any exception so a bad payload
 * never escapes. The four handlers in this class deserialize the JSON, upsert the item by its key,
 * persist the result and log the change. TypeLabels maps the same type strings to the display
 * labels SendToTargetMenu shows.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Alarmmonitor.Class;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.Trigger;
using Alarmmonitor.Form;
using Alarmmonitor.Form.SettingsUI;
using Localization;

namespace Alarmmonitor.Class.TCP;

public static class SettingsItemSync
{
    public const string TypeSubscriber = "Subscriber";
    public const string TypeSubGroup = "SubGroup";
    public const string TypeAction = "Aktion";
    public const string TypeMonitorGroup = "MonitorGroup";
    public const string TypeTrigger = "Ausloeser";

    /// <summary>
    /// Keys are the type strings Apply dispatches on, and one entry maps to itself.
    /// </summary>
    public static readonly Dictionary<string, string> TypeLabels = new()
    {
        [StringTable.TextAt1245()] = StringTable.adE(),
        [StringTable.TextAt1277()] = StringTable.aKM(),
        [StringTable.GetCachedString241()] = StringTable.GetCachedString241(),
        [StringTable.hJ()] = StringTable.aKm(),
        [StringTable.TextAt1302()] = StringTable.aiZ()
    };

    public static void Apply(string dataType, string json)
    {
        try
        {
            // An unrecognized type does nothing and logs nothing.
            if (dataType == StringTable.TextAt1245())
                Subscriber.ApplyNetworkContact(json);
            else if (dataType == StringTable.TextAt1277())
                ApplySubGroup(json);
            else if (dataType == StringTable.GetCachedString241())
                ApplyAction(json);
            else if (dataType == StringTable.hJ())
                ApplyMonitorGroup(json);
            else if (dataType == StringTable.TextAt1302())
                ApplyTrigger(json);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and changes made before the exception stay in
            // place.
            Log.AddLine(StringTable.aKH() + dataType + StringTable.OU() + ex.Message,
                Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null,
                StringTable.zI(), StringTable.aKh());
        }
    }

    private static void ApplyAction(string json)
    {
        var item = Json.Read<AlarmAction>(json);
        // Items without an Id are ignored, since Id is the upsert key.
        if (item == null || string.IsNullOrWhiteSpace(item.Id)) return;

        // The match on Id is exact and case-sensitive; a match is replaced wholesale, otherwise
        // the item is appended.
        int idx = AlarmAction.ActionList.FindIndex(c => c.Id == item.Id);
        if (idx >= 0) AlarmAction.ActionList[idx] = item;
        else AlarmAction.ActionList.Add(item);
        AlarmAction.SaveJson();

        Log.AddLine(StringTable.Gi() + item._Name + StringTable.aKI(), Log.Mode.most, StringTable.TextAt955(),
            null, null, default, null, StringTable.aKi(), StringTable.aKh());
    }

    private static void ApplyTrigger(string json)
    {
        var item = Json.Read<TriggerItem>(json);
        if (item == null || string.IsNullOrWhiteSpace(item.Name)) return;

        // Names are resolved from the received references first, and references are then
        // regenerated from those names. Both fields are therefore recomputed locally before
        // saving.
        item.Actions = AlarmAction.NamesFromRefs(item.ActionRefs, item.Actions);
        item.ActionRefs = AlarmAction.RefsFromNames(item.Actions, item.ActionRefs);

        // Triggers are keyed by name without regard to case, so an incoming "Fire" replaces an
        // existing "FIRE".
        int idx = TriggerManager.TriggerList.FindIndex(c =>
            string.Equals(c.Name, item.Name, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0) TriggerManager.TriggerList[idx] = item;
        else TriggerManager.TriggerList.Add(item);
        TriggerManager.Save();

        Log.AddLine(StringTable.aKJ() + item.Name + StringTable.aKI(), Log.Mode.most, StringTable.TextAt955(),
            null, null, default, null, StringTable.aKj(), StringTable.aKh());
    }

    private static void ApplyMonitorGroup(string json)
    {
        var item = Json.Read<GroupsOnMonitor>(json);
        if (item == null || string.IsNullOrWhiteSpace(item._GroupName)) return;

        // Lookup by Guid comes first, so a group renamed elsewhere with the same Guid is updated
        // rather than duplicated; name lookup covers groups without a Guid match.
        var target = GroupsOnMonitor.ByGuid(item._Guid)
                     ?? GroupsOnMonitor.ByName(item._GroupName);
        if (target == null)
        {
            GroupsOnMonitor.GroupsOnMonitorList.Add(item);
        }
        else
        {
            // Only these fields are copied, so the existing object keeps its identity and its
            // other fields.
            target._GroupName = item._GroupName;
            target._GroupNameShort = item._GroupNameShort;
            target._ShowOnMonitor = item._ShowOnMonitor;
            target._InSds = item._InSds;
            target._ModifiedUtc = item._ModifiedUtc;
            // A local Guid is never overwritten; the incoming one is adopted only when the local
            // one is blank.
            if (string.IsNullOrWhiteSpace(target._Guid))
                target._Guid = item._Guid;
        }
        GroupsOnMonitor.Write();

        // BeginInvoke queues ReloadGroups on the window's own dispatcher instead of calling it
        // from this thread.
        if (FormMonitor.OffenesKontaktfenster is { } f)
            f.Dispatcher.BeginInvoke(new Action(f.ReloadGroups));

        Log.AddLine(StringTable.aKK() + item._GroupName + StringTable.aKI(), Log.Mode.most,
            StringTable.TextAt955(), null, null, default, null, StringTable.aKk(), StringTable.aKh());
    }

    private static void ApplySubGroup(string json)
    {
        var row = JsonSerializer.Deserialize<EvalRow>(json);
        if (row == null) return;

        // The whole CSV is rebuilt: it is read, the row is upserted, and the file is rewritten.
        string path = Path.Combine(StringTable.GetCachedString232(), StringTable.TextAt1279());
        var rows = new List<EvalRow>();

        if (File.Exists(path))
        {
            var lines = File.ReadAllLines(path);
            // Starting at 1 skips the header line. Rows with fewer than four fields are dropped
            // and will be missing from the rewritten file.
            for (int i = 1; i < lines.Length; i++)
            {
                var p = lines[i].Split(';');
                if (p.Length < 4) continue;
                // Missing or unparsable optional columns default, so "123;A;x;Name" gives Anzeigen
                // 0, both flags false and no mail recipients.
                rows.Add(new EvalRow
                {
                    Gssi = p[0],
                    Subgruppe = p[1],
                    Anzeigen = int.TryParse(p[2], out int a) ? a : 0,
                    Name = p[3],
                    ResetDIVERA = p.Length > 4 && bool.TryParse(p[4], out bool d) && d,
                    Telegram = p.Length > 5 && bool.TryParse(p[5], out bool t) && t,
                    AlarmMailRecipients = p.Length > 6
                        ? p[6].Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
                        : []
                });
            }
        }

        // Rows are keyed by Gssi plus Subgruppe, both compared exactly.
        int idx = rows.FindIndex(c => c.Gssi == row.Gssi && c.Subgruppe == row.Subgruppe);
        if (idx >= 0) rows[idx] = row; else rows.Add(row);

        var sb = new StringBuilder();
        // The header is written again, and every row is written with all seven columns, whatever
        // it had when read.
        sb.AppendLine(StringTable.TextAt1276());
        foreach (var e in rows)
        {
            string mails = string.Join(StringTable.GetCachedString159(), e.AlarmMailRecipients);
            sb.AppendLine($"{e.Gssi};{e.Subgruppe};{e.Anzeigen};{e.Name};{e.ResetDIVERA};{e.Telegram};{mails}");
        }
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        // ReadCsv runs only after the file has been written.
        SubGroups.ReadCsv();

        Log.AddLine(StringTable.aKL() + row.Name + StringTable.aKI(), Log.Mode.most, StringTable.TextAt955(),
            null, null, default, null, StringTable.aKl(), StringTable.aKh());
    }
}
