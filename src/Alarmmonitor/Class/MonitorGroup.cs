/*
 * Holds, for each monitor group, the card collections and label states for the main display and
 * the second screen, plus counters, and keeps all groups in one static list. RecountTotals first
 * sets every listed group's count to zero and then walks Subscriber.SubscriberList once. Each
 * subscriber whose count_or_not is set adds one to every listed group it belongs to, matched by
 * _Name, and one to the total stored in CountTotal. A subscriber in two groups therefore raises
 * two group counts but the total only once.
 */
using Alarmmonitor.Class.Tetra;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
namespace Alarmmonitor.Class;
[SupportedOSPlatform("windows")]
public class MonitorGroup
{
    /// <summary>
    /// Only groups in this list are reset and recounted by RecountTotals.
    /// </summary>
    public static List<MonitorGroup> MonitorGroupsList = [];
    public string _Name = null;
    public string _NameShort = null;
    /// <summary>
    /// Holds the result of the last RecountTotals run for this group.
    /// </summary>
    public int count = 0;
    public int count_avail = 0;
    /// <summary>
    /// Counts every counting subscriber, including those that belong to no listed group.
    /// </summary>
    public static int CountTotal = 0;
    public bool InSds = true;

    public ObservableCollection<Form.ScreensUI.SubscriberCardViewModel> FlpGroupMain
    {
        get => _FlpGroupMain;
        set => _FlpGroupMain = value;
    }

    public ObservableCollection<Form.ScreensUI.SubscriberCardViewModel> FlpGroupSScreen
    {
        get => _FlpGroupSScreen;
        set => _FlpGroupSScreen = value;
    }

    public Class.Screens.ScreenLabelState LblGroupMain
    {
        get => _LblGroupMain;
        set => _LblGroupMain = value;
    }

    public Class.Screens.ScreenLabelState LblGroupScreen
    {
        get => _LblGroupScreen;
        set => _LblGroupScreen = value;
    }

    public Class.Screens.ScreenLabelState LblValueMain
    {
        get => LblValueMain_;
        set => LblValueMain_ = value;
    }

    public Class.Screens.ScreenLabelState LblValueSScreen
    {
        get => LblValueSScreen_;
        set => LblValueSScreen_ = value;
    }

    public static bool Counts(Subscriber sub)
    {
        // A null entry counts as not counting, so CountingMembers leaves it out.
        if (sub == null) return false;
        return sub.count_or_not;
    }

    public static List<Subscriber> CountingMembers()
    {
        return Subscriber.SubscriberList.Where<Subscriber>(Counts).ToList();
    }

    /// <summary>
    /// Example: A counts and is in groups X and Y, B counts and is in no group, C does not count
    /// and is in X; afterwards X.count = 1, Y.count = 1 and CountTotal = 2.
    /// </summary>
    public static void RecountTotals()
    {
        // Zeroing first keeps repeated calls from adding onto earlier counts.
        foreach (var mg in MonitorGroupsList) mg.count = 0;
        int total = 0;
        foreach (var sub in Subscriber.SubscriberList)
        {
            if (!sub.count_or_not) continue;
            foreach (var mg in MonitorGroupsList)
            {
                if (sub.IsInGroup(mg._Name)) mg.count++;
            }
            total++;
        }
        CountTotal = total;
    }

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private ObservableCollection<Form.ScreensUI.SubscriberCardViewModel> _FlpGroupMain = [];
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private ObservableCollection<Form.ScreensUI.SubscriberCardViewModel> _FlpGroupSScreen = [];
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private Class.Screens.ScreenLabelState _LblGroupMain = new Class.Screens.ScreenLabelState();
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private Class.Screens.ScreenLabelState _LblGroupScreen = new Class.Screens.ScreenLabelState();
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private Class.Screens.ScreenLabelState LblValueMain_ = new Class.Screens.ScreenLabelState();
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private Class.Screens.ScreenLabelState LblValueSScreen_ = new Class.Screens.ScreenLabelState();
}
