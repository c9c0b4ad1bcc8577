/*
 * Sends the alarm email when alarm email is switched on in Settings. The alarm's sub-addresses are
 * reduced to GSSI and sub pairs, mapped to mail recipients by SubGroups, and passed to
 * AlarmJobs.AlarmMailer with the subject text; nothing is sent when no recipient maps.
 */
using System.Linq;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;

namespace AlarmNotifications;

internal static class AlarmEmailNotifier
{
    public static void Send(FullAlarmData data, string doneBySubject)
    {
        if (!Settings.UseAlarmEmail) return;

        var recipients = GetRecipients(data);
        if (recipients.Count == 0) return;

        AlarmJobs.AlarmMailer.SendAlarmEmail(doneBySubject, data, recipients, null);
    }

    public static void SendWithRecipients(FullAlarmData data, string doneBySubject, List<string> onlyRecipients)
    {
        if (!Settings.UseAlarmEmail) return;
        // A null or empty filter list returns without calling the mailer at all, unlike Send,
        // which calls it with no filter.
        if (onlyRecipients == null || onlyRecipients.Count == 0) return;

        var recipients = GetRecipients(data);
        if (recipients.Count == 0) return;

        AlarmJobs.AlarmMailer.SendAlarmEmail(doneBySubject, data, recipients, onlyRecipients);
    }

    private static List<string> GetRecipients(FullAlarmData data)
    {
        var subAddresses = data.SubAdressList.Select(a => (a.Gssi, a.Sub)).ToList();
        return SubGroups.GetMailRecipients(subAddresses);
    }
}
