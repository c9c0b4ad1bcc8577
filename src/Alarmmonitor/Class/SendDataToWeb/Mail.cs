/*
 * Sends email over SMTP using sender settings held in static fields that SetSender fills.
 * SetSender must run before SendAsync; otherwise the From address is null, the send task faults
 * and the result is false. SendAsync either records a failed list entry at once when there is no
 * internet, or adds a "loading" entry under a new id. It then builds and sends the message on the
 * thread pool, and a continuation sets that entry to "success" or "failed" and returns the same
 * boolean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace Alarmmonitor.Class.SendDataToWeb
{
    public class Mail
    {
        /// <summary>
        /// This value is used both as the SmtpClient timeout (20000 ms) and as the cancellation
        /// delay of the send.
        /// </summary>
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(20);

        private static string _fromEmail;
        private static string _fromEmailDisplayName;
        private static string _smtpHost;
        private static int _port;
        private static string _username;
        private static string _password;
        /// <summary>
        /// The values are stored as given, without checks, and are shared by every later send.
        /// </summary>
        public static void SetSender(
            string _FromEmail,
            string _FromEmailDisplayName,
            string _SmtpClient,
            int _Port,
            string _Username,
            string _Password)
        {
            _fromEmail = _FromEmail;
            _fromEmailDisplayName = _FromEmailDisplayName;
            _smtpHost = _SmtpClient;
            _port = _Port;
            _username = _Username;
            _password = _Password;
        }

        public static Task<bool> SendAsync(
            List<string> toEmail,
            string subject,
            string body,
            MailPriority mailPriority,
            string _FromEmailDisplayName = "",
            string FilePath = "",
            bool isHTML = false)
        {
            // The joined recipient list is only used as display text for the list entry.
            string to = toEmail == null
                ? string.Empty
                : string.Join(", ", toEmail);

            // A blank subject is shown as "E-Mail" in the list.
            string displayText = string.IsNullOrWhiteSpace(subject)
                ? "E-Mail"
                : subject;

            if (!Internet.IsAvailable())
            {
                Log.AddLine(
                    "Mail Senden nicht möglich → Kein Internet",
                    Log.Mode.minimal,
                    StringTable.GetCachedString77());
                Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(displayText.ToString(), Alarmmonitor.Form.FormMonitor.MessageType.System, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, to, true, string.Empty, "E-Mail", "failed");
                return Task.FromResult(false);
            }
            else
            {
                // eindeutige ID für diesen Eintrag
                var entryId = Guid.NewGuid().ToString("N");

                // Eintrag sofort mit Ladezustand anlegen
                Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(displayText.ToString(), Alarmmonitor.Form.FormMonitor.MessageType.System, Alarmmonitor.Form.FormMonitor.MessageDirection.Send, to, true, entryId, "E-Mail", "loading");

                Task<bool> task = Task.Run(async () =>
                 {
                     bool ok = false;

                     // The per-call display name replaces the one stored by SetSender and stays in
                     // the static field after this call.
                     _fromEmailDisplayName = _FromEmailDisplayName;

                     using var mail = new MailMessage();
                     // Exceptions raised before the try block, such as a null sender, an invalid
                     // recipient or an unreadable attachment, are not caught here; they fault the
                     // task, and the continuation turns that into false.
                     mail.From = new MailAddress(_fromEmail ?? throw new ArgumentNullException(StringTable.Brm(), StringTable.BrN()), _fromEmailDisplayName);
                     mail.Subject = subject;
                     mail.Body = body;
                     mail.Priority = mailPriority;
                     mail.IsBodyHtml = isHTML;

                     if (toEmail != null)
                     foreach (string email in toEmail)
                     {
                         mail.To.Add(new MailAddress(email));
                     }

                     // A missing directory of the attachment path is created, but the file is
                     // attached only if it exists; otherwise the mail goes out without it.
                     if (!string.IsNullOrEmpty(FilePath))
                     {
                         string directory = Path.GetDirectoryName(FilePath);

                         if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                         {
                             Directory.CreateDirectory(directory);
                         }

                         if (File.Exists(FilePath))
                         {
                             mail.Attachments.Add(new Attachment(FilePath));
                         }
                     }

                     using var smtp = new SmtpClient(_smtpHost);
                     smtp.Port = _port;
                     smtp.Credentials = new NetworkCredential(_username, _password);
                     smtp.EnableSsl = true;
                     smtp.Timeout = (int)SendTimeout.TotalMilliseconds;

                     try
                     {
                         using var cts = new CancellationTokenSource(SendTimeout);

                         // When the token fires after 20 seconds, the resulting
                         // OperationCanceledException is logged by its own handler, separately
                         // from other errors.
                         await smtp.SendMailAsync(mail, cts.Token);

                         ok = true;
                     }
                     catch (OperationCanceledException)
                     {
                         Log.AddLine(
                             StringTable.Brn() + SendTimeout.TotalSeconds.ToString(StringTable.GetCachedString14()) + StringTable.BrO(),
                             Log.Mode.minimal,
                             StringTable.GetCachedString77());
                         ok = false;
                     }
                     catch (Exception ex)
                     {
                         Log.AddLine(
                             StringTable.BdU() + ex.Message,
                             Log.Mode.minimal,
                             StringTable.GetCachedString77());
                         ok = false;
                     }

                     return ok;
                 });
                // Task beobachten, ohne blockierend zu warten
                return task.ContinueWith(t =>
                {
                    // Checking RanToCompletion first keeps t.Result from rethrowing for a faulted
                    // or canceled task; both of those cases count as false.
                    var ok = t.Status == TaskStatus.RanToCompletion && t.Result;

                    // Eintrag nachträglich updaten
                    Alarmmonitor.Form.FormMonitor.SetMainListBoxStateStatic(entryId, ok ? "success" : "failed", true);

                    return ok;
                });
            }
        }
    }
}
