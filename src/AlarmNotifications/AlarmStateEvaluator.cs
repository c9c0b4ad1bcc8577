/*
 * Decides how an incoming alarm is shown by matching each of its sub-addresses against every entry
 * in SubGroups.SubGroupsList. Each match stamps the subgroup's alarm time and sets its alarmed
 * flag from _ShowAlarm. The result is the strongest outcome seen: Alarm over Pending over None.
 */
using System;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;

namespace AlarmNotifications;

internal static class AlarmStateEvaluator
{
    public enum AlarmOutcome
    {
        Alarm = 1,
        Pending = 0,
        None = 2
    }

    public static AlarmOutcome EvaluateAlarm(FullAlarmData alarmData)
    {
        var result = AlarmOutcome.None;

        if (alarmData == null) return result;
        if (alarmData.SubAdressList == null || alarmData.SubAdressList.Count == 0) return result;

        foreach (var addr in alarmData.SubAdressList)
        {
            foreach (var sg in SubGroups.SubGroupsList)
            {
                if (!Matches(addr, sg)) continue;

                sg._TimeStampAlarm = DateTime.Now;

                switch (sg._ShowAlarm)
                {
                    case 1:
                        sg._IsAlarmed = true;
                        result = AlarmOutcome.Alarm;
                        break;
                    case 0:
                        sg._IsAlarmed = true;
                        // Pending never downgrades Alarm, so _ShowAlarm values 0 then 1, or 1 then
                        // 0, both yield Alarm.
                        if (result != AlarmOutcome.Alarm) result = AlarmOutcome.Pending;
                        break;
                    case 2:
                        sg._IsAlarmed = false;
                        break;
                }
            }
        }

        return result;
    }

    private static bool Matches(SubAddress addr, SubGroups sg)
    {
        if (addr.Gssi != sg._GSSI) return false;
        var addrSub = addr.Sub?.Trim();
        // A leading '&' on the configured subgroup is ignored and case is not compared, so "&ab "
        // matches "AB".
        var sgSub = sg._SubGroup?.Trim().TrimStart('&');
        return string.Equals(addrSub, sgSub, StringComparison.OrdinalIgnoreCase);
    }
}
