/*
 * Builds a multi-line text summary of the current alarm from the shared alarm manager on the
 * monitor form, the static AlarmTimerStatistic.AtsList and Subscriber.SubscriberList. Both lists
 * are filtered to the window from the alarm's start time up to the moment of the call, bounds
 * included. Status entries give a per-ISSI funnel with first, average and last times. Subscriber
 * replies give a confirmation ratio and first, median and last responders. Nothing is written
 * back; every label comes from StringTable and the lines are joined in a StringBuilder.
 */
using System.Runtime.Versioning;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using Localization;

namespace Alarmmonitor.Class.Alarm;

/// <summary>
/// Holds only one static method, so callers need no instance; all its input comes from static lists
/// and the form returned by FormMonitor.GetThis.
/// </summary>
[SupportedOSPlatform("windows")]
public class AlarmStatistic
{
    public static string GetSendTextAlarmStatistic()
    {
        // If the form or its alarm manager is null, the null-conditional chain leaves alarmStart
        // null and the method returns early.
        var alarmManager = FormMonitor.GetThis()?._alarmManager;
        // Guid.Empty is only a fallback; with no current alarm the start is also null, so the
        // early return is taken before this ID is used.
        var currentID     = alarmManager?.CurrentAlarm?.AlarmId ?? Guid.Empty;
        var alarmStart    = alarmManager?.CurrentAlarm?.DateTimeAlarm;
        var alarmEnd      = DateTime.Now;

        // Without a start time no window exists, so a fixed StringTable text is returned instead
        // of a report.
        if (alarmStart == null) return StringTable.GetString5129();

        // -----------------------------------------------------------------------
        // 1. Status timeline of the current alarm
        // -----------------------------------------------------------------------
        var allStatusesInWindow = AlarmTimerStatistic.AtsList
            .Where(x =>
                x.DateTimeValue >= alarmStart &&
                x.DateTimeValue <= alarmEnd &&
                x.AlarmId == currentID)
            .OrderBy(x => x.DateTimeValue)
            .ToList();

        // -----------------------------------------------------------------------
        // 2. Counted subscribers with a confirming reply in the window
        // -----------------------------------------------------------------------
        var subsConfirmed = Subscriber.SubscriberList
            .Where(x => x.count_or_not && x.response != null && x.response.Count > 0)
            .Select(x => new
            {
                Issi          = x._Issi,
                FirstTsiReply = x.response
                    .Where(r => (r.status == StringTable.acB() || r.status == StringTable.amu()) &&
                                r.timestamp >= alarmStart &&
                                r.timestamp <= alarmEnd)
                    .OrderBy(r => r.timestamp)
                    .FirstOrDefault()
            })
            .Where(x => x.FirstTsiReply != null)
            .Select(x => x.Issi)
            .Distinct()
            .ToList();

        // Counts distinct ISSIs of counted subscribers whose earliest reply in the window has one
        // of the two StringTable status values; this is the numerator of the percentage.
        int receivedCount = subsConfirmed.Count;

        var countedSubscribers = Subscriber.SubscriberList
            .Where(x => x.count_or_not)
            .ToList();

        // -----------------------------------------------------------------------
        // 3. Every counted subscriber with a reply in the window
        // -----------------------------------------------------------------------
        var allResponsesInWindow = countedSubscribers
            .Select(x => new
            {
                Issi        = x._Issi,
                SubName     = x.DisplayName,
                FirstStatus = x.response?
                    .Where(r => Status.CountsInAlarm(r.status) &&
                                r.timestamp >= alarmStart &&
                                r.timestamp <= alarmEnd)
                    .OrderBy(r => r.timestamp)
                    .FirstOrDefault()
            })
            .Where(x => x.FirstStatus != null)
            .Select(x => new
            {
                x.Issi,
                x.SubName,
                TimeArrived = x.FirstStatus!.timestamp,
                TimeDiff    = x.FirstStatus.timestamp - alarmStart.Value
            })
            .OrderBy(x => x.TimeArrived)
            .ToList();

        // The denominator counts every subscriber with count_or_not set, whether it replied or
        // not.
        int final      = countedSubscribers.Count;
        // A zero denominator yields 0 instead of a division by zero; for example 3 confirmed of 8
        // counted gives 37.5.
        double percent = final == 0 ? 0 : 100.0 * receivedCount / final;

        var numberFormat = StringTable.apn();

        // -----------------------------------------------------------------------
        // 4. First, last and median responder
        // -----------------------------------------------------------------------
        var firstResponder     = StringTable.GetCachedString268();
        // These defaults from GetCachedString268 stay in the report when no reply falls in the
        // window.
        var firstResponderTime = StringTable.GetCachedString268();
        var lastResponder      = StringTable.GetCachedString268();
        var lastResponderTime  = StringTable.GetCachedString268();
        var medianTime         = StringTable.GetCachedString268();

        if (allResponsesInWindow.Count > 0)
        {
            // The list is sorted by arrival, so First and Last are the earliest and latest
            // responders.
            var first = allResponsesInWindow.First();
            firstResponder     = first.SubName;
            // Durations print as whole minutes from TotalMinutes, truncated, then the
            // GetCachedString90 separator, then the Seconds component; 125 seconds prints 2 and 5.
            // Times are never negative because replies before alarmStart are filtered out.
            firstResponderTime = $"{((int)first.TimeDiff.TotalMinutes).ToString(numberFormat)}{StringTable.GetCachedString90()}{first.TimeDiff.Seconds.ToString(numberFormat)}";

            var last = allResponsesInWindow.Last();
            lastResponder      = last.SubName;
            lastResponderTime  = $"{((int)last.TimeDiff.TotalMinutes).ToString(numberFormat)}{StringTable.GetCachedString90()}{last.TimeDiff.Seconds.ToString(numberFormat)}";

            var sortedTimes = allResponsesInWindow
                .Select(x => x.TimeDiff)
                .OrderBy(x => x)
                .ToList();
            // Index Count/2 picks the middle of an odd count and the upper of the two middle
            // values for an even count; with 4 times it takes the third.
            var median = sortedTimes[sortedTimes.Count / 2];
            medianTime = $"{((int)median.TotalMinutes).ToString(numberFormat)}{StringTable.GetCachedString90()}{median.Seconds.ToString(numberFormat)}";
        }

        // First 5 responders with their reply times
        var listOfFirstFiveResponders = allResponsesInWindow
            .Take(5)
            .Select(x => $"{StringTable.BME()}{x.SubName}{StringTable.GetString5145()}{((int)x.TimeDiff.TotalMinutes).ToString(numberFormat)}{StringTable.GetCachedString90()}{x.TimeDiff.Seconds.ToString(numberFormat)}")
            .ToList();

        // -----------------------------------------------------------------------
        // 5. Status reports -- first report per ISSI only
        // -----------------------------------------------------------------------
        var statusFunnel = allStatusesInWindow
            .Where(x => string.Equals(x.StatusValue, StringTable.aND(), StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.ISSI)
            .Select(group => group.OrderBy(x => x.DateTimeValue).First())
            .OrderBy(x => x.DateTimeValue)
            .ToList();

        // The start time is formatted with the pattern from GetCachedString92.
        var isoFormat = StringTable.GetCachedString92();

        var start           = alarmStart.Value.ToString(isoFormat);
        var firstStatus     = StringTable.GetCachedString268();
        var firstStatusTime = StringTable.GetCachedString268();

        if (statusFunnel.Count > 0)
        {
            // statusFunnel is ordered by time, so this is the earliest first-report of any ISSI.
            var first     = statusFunnel.First();
            var firstDiff = first.DateTimeValue - alarmStart.Value;
            firstStatus     = first.Name;
            firstStatusTime = $"{((int)firstDiff.TotalMinutes).ToString(numberFormat)}{StringTable.GetCachedString90()}{firstDiff.Seconds.ToString(numberFormat)}";
        }

        var averageTime    = StringTable.GetCachedString268();
        var lastStatus     = StringTable.GetCachedString268();
        var lastStatusTime = StringTable.GetCachedString268();

        // Uses the same guard as the block above; Average would throw on an empty list.
        if (statusFunnel.Count > 0)
        {
            var statusTimes = statusFunnel
                .Select(x => x.DateTimeValue - alarmStart.Value)
                .ToList();
            // Ticks are averaged as a double and truncated to long; first reports at 60 and 120
            // seconds average to 90 seconds, printed as 1 and 30.
            var total = TimeSpan.FromTicks((long)statusTimes.Average(t => t.Ticks));
            averageTime = $"{((int)total.TotalMinutes).ToString(numberFormat)}{StringTable.GetCachedString90()}{total.Seconds.ToString(numberFormat)}";
            // Latest first-report among the ISSIs, which gives the last status line.
            var last2    = statusFunnel.Last();
            var lastDiff = last2.DateTimeValue - alarmStart.Value;
            lastStatus     = last2.Name;
            lastStatusTime = $"{((int)lastDiff.TotalMinutes).ToString(numberFormat)}{StringTable.GetCachedString90()}{lastDiff.Seconds.ToString(numberFormat)}";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(StringTable.GetString5130() + start);
        // This count is the number of distinct ISSIs with a matching status, since statusFunnel
        // keeps one entry per ISSI.
        sb.AppendLine(StringTable.GetString5131() + statusFunnel.Count);
        sb.AppendLine(StringTable.GetString5132() + firstStatus + StringTable.GetString5133() + firstStatusTime);
        sb.AppendLine(StringTable.GetString5134() + averageTime);
        sb.AppendLine(StringTable.GetString5135() + lastStatus + StringTable.GetString5133() + lastStatusTime);
        sb.AppendLine(StringTable.GetCachedString20());
        // The percentage format string comes from GetCachedString14.
        sb.AppendLine(StringTable.GetString5136() + receivedCount + StringTable.GetCachedString160() + final + StringTable.GetCachedString284() + percent.ToString(StringTable.GetCachedString14()) + StringTable.GetString5137());
        sb.AppendLine(StringTable.GetString5138() + firstResponder + StringTable.GetString5133() + firstResponderTime);
        sb.AppendLine(StringTable.GetString5139() + medianTime);
        sb.AppendLine(StringTable.GetString5140() + lastResponder + StringTable.GetString5133() + lastResponderTime);

        // The heading for the top-five block is written only when there is at least one responder.
        if (listOfFirstFiveResponders.Count > 0)
        {
            sb.AppendLine(StringTable.GetString5141());
            foreach (var str in listOfFirstFiveResponders)
                sb.AppendLine(StringTable.GetString5142() + str);
        }

        if (statusFunnel.Count > 0)
        {
            sb.AppendLine(StringTable.GetString5143());
            foreach (var item in statusFunnel)
            {
                // Each funnel entry shows its clock time using the GetCachedString320 pattern and
                // its offset from alarm start in the same minute and second form.
                var timeDiff  = item.DateTimeValue - alarmStart.Value;
                var timeStr   = $"{((int)timeDiff.TotalMinutes).ToString(numberFormat)}{StringTable.GetCachedString90()}{timeDiff.Seconds.ToString(numberFormat)}";
                var statusStr = item.DateTimeValue.ToString(StringTable.GetCachedString320());
                sb.AppendLine($"{StringTable.GetString5144()}{statusStr}{StringTable.GetCachedString64()}{item.Name}{StringTable.GetString5145()}{timeStr}");
            }
        }

        // TrimEnd drops the trailing line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
