/*
 * Sends an alarm-action notice by mail to the distinct, non-blank email addresses of the given
 * subscribers. SendMails gathers the addresses, builds the body with BuildActionMailBody and
 * passes everything to Mail.SendAsync at high priority; any exception is logged and reported as
 * false.
 */
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Localization;
using System.Text;

namespace Alarmmonitor.Class.AlarmActions
{
    public class ActionMail
    {
        public static async Task<bool> SendMails(List<Subscriber>? subs, string? text, string? AlarmAction)
        {
            try
            {
                // A null subscriber list throws here and ends in the catch below, which returns
                // false; Distinct runs before the null and whitespace filter.
                var includedAdresses = subs!.Select(b => b.email).Distinct().OfType<string>()
                    .Where(b => !string.IsNullOrWhiteSpace(b)).ToList();

                // Returns false without sending when no usable address is left.
                if (includedAdresses.Count == 0) return false;

                var receiver = includedAdresses;

                var subject = AlarmAction;
                var body = BuildActionMailBody(AlarmAction!, text);

                bool result = await Mail.SendAsync(receiver, subject, body, System.Net.Mail.MailPriority.High, Settings.EmailDisplayName, StringTable.GetCachedString20(), true);

                return result;
            }
            #pragma warning disable CA1031
            catch (Exception ex)
            {
                Log.AddLine(StringTable.GetMailFailedText() + ex.Message, Log.Mode.minimal);

                return false;
            }
            #pragma warning restore CA1031
        }

        private static string BuildActionMailBody(string action, string? text)
        {
            var stb = new StringBuilder();
            stb.Append(StringTable.GetString5247());
            stb.Append($"{StringTable.GetString5248()}{action}{StringTable.GetString5249()}");

            // The text block is added only when the text has non-whitespace content; the action
            // line is always present.
            if (!string.IsNullOrWhiteSpace(text))
                stb.Append($"{StringTable.GetString5250()}{text}{StringTable.GetString5249()}");

            stb.Append(StringTable.GetString5251());
            return stb.ToString();
        }
    }
}
