/*
 * Describes one step of an ordered alarm-source sequence: whether its source is switched on, and
 * whether it waits some seconds for another source. Availability comes from Settings, Normalize
 * turns a user-edited list into one item per priority source numbered 1 to 4, and the display
 * properties render an item as localized text.
 */
using Localization;
using System.Collections.Generic;
using System.Linq;
using static Alarmmonitor.Class.Alarm.FullAlarmData;

namespace Alarmmonitor.Class.Alarm
{
public class AlarmSequenceItem
{
    public int Order { get; set; }
    public AlarmSource Source { get; set; }
    public bool Active { get; set; }
    public AlarmSource? WaitFor { get; set; }
    public int WaitSeconds { get; set; }

    /// <summary>
    /// Feste Priorität der Quellen: Web > DE-Alarm > Tetra > Brivoza
    /// </summary>
    public static readonly AlarmSource[] PrioritySources =
    {
       AlarmSource.Web,
        AlarmSource.DE_ALARM,
        AlarmSource.Tetra,
        AlarmSource.BrivoZa,
       
    };

    /// <summary>
    /// Manual, and any source not listed here, counts as unavailable; Tetra counts as available
    /// when a pager port is set or any Motorola port is listed.
    /// </summary>
    public static bool IsSourceAvailable(AlarmSource source) => source switch
    {
        AlarmSource.Web => Settings.UseWebServerAlarmData,
        AlarmSource.DE_ALARM => Settings.UseDeAlarm,
        AlarmSource.BrivoZa => Settings.UseBrivoZa,
        AlarmSource.Tetra => !string.IsNullOrWhiteSpace(Settings.ComPortPager)
                             || Settings.ComPortsMotorola.Count > 0,
        _ => false,
    };

    public bool Available => IsSourceAvailable(Source);

    // Normalisierung: statisch, ohne Instanz
  public static void Normalize(List<AlarmSequenceItem> list)
{
    // 1) Liste in feste Priority-Reihenfolge ordnen
    var orderedList = new List<AlarmSequenceItem>();

    foreach (var prioritySource in PrioritySources)
    {
        // Of several items for one source only the one with the smallest positive Order is kept,
        // with Order 0 or below sorting last; sources outside PrioritySources, such as Manual,
        // drop out.
        var item = list
            .Where(x => x.Source == prioritySource)
            .OrderBy(x => x.Order > 0 ? x.Order : int.MaxValue)
            .FirstOrDefault() ?? CreateDefaultItem(prioritySource);

        orderedList.Add(item);
    }

    // 2) Rohfolge der Liste übernehmen, damit User-Änderungen berücksichtigt werden
    var resultList = orderedList.OrderBy(x => x.Order > 0 ? x.Order : int.MaxValue).ToList();

    // 3) Order-Nummern neu setzen
    for (int i = 0; i < resultList.Count; i++)
        resultList[i].Order = i + 1;

    // 4) WaitFor nur zulassen, wenn Quelle existiert und nicht auf sich selbst wartet
    foreach (var item in resultList)
    {
        if (!IsSourceAvailable(item.Source)) item.Active = false;

        if (item.WaitFor == null) continue;

        // A wait on an inactive or unavailable source is kept; only self-waits and waits on
        // sources outside the list are cleared.
        if (item.WaitFor == item.Source || !PrioritySources.Contains(item.WaitFor.Value))
        {
            item.WaitFor = null;
            item.WaitSeconds = 0;
        }
    }

    // 5) Liste direkt überschreiben (mit übergebener List<AlarmSequenceItem>)
    list.Clear();
    // The passed list is refilled in place, so callers holding it see the result; kept items are
    // the caller's own instances, now changed.
    list.AddRange(resultList);
}



    private static AlarmSequenceItem CreateDefaultItem(AlarmSource source)
    {
        // Web starts at once and every other source waits five seconds for Web; Order 0 puts the
        // new item after numbered ones.
        var isWeb = source == AlarmSource.Web;
        return new AlarmSequenceItem
        {
            Order = 0,
            Source = source,
            Active = true,
            WaitFor = isWeb ? null : AlarmSource.Web,
            WaitSeconds = isWeb ? 0 : 5
        };
    }


    public string Description
    {
        get
        {
            // Unavailable is checked before inactive, so an unavailable item always shows the
            // unavailable text.
            if (!Available) 
                return StringTable.GetString5121();

            if (!Active) 
                return StringTable.GetString5122();

            if (WaitFor == null) 
                return StringTable.GetString5123();

            return $"{StringTable.GetString5124()}{WaitSeconds}{StringTable.GetString5125()}{GetSourceDisplay(WaitFor)}";
        }
    }

    public string SourceDisplay => Source switch
    {
        AlarmSource.Web => StringTable.aoZ(),
        AlarmSource.DE_ALARM => StringTable.GetString5126(),
        AlarmSource.Tetra => StringTable.GetString5127(),
        AlarmSource.Manual => StringTable.GetString5128(),
        AlarmSource.BrivoZa => StringTable.pa(),
        _ => Source.ToString()
    };

    public override string ToString() => SourceDisplay;
    public static string GetSourceDisplay(AlarmSource? source) => source switch
    {
        AlarmSource.Web => StringTable.aoZ(),
        AlarmSource.DE_ALARM => StringTable.GetString5126(),
        AlarmSource.Tetra => StringTable.GetString5127(),
        AlarmSource.Manual => StringTable.GetString5128(),
        AlarmSource.BrivoZa => StringTable.pa(),
        _ => source?.ToString() ?? StringTable.GetCachedString20()
    };

}
}
