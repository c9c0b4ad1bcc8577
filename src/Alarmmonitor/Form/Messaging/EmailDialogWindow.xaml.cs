/*
 * Builds the recipient list once in the constructor from subscribers whose email is not blank,
 * trims the addresses and binds the list to RecipientList. SendAsync merges the ticked rows with
 * the addresses typed in and refuses to send when there is none. It passes everything, with the
 * attachment path, to Mail.SendAsync. Success closes the window; failure keeps it open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.Messaging
{
    /// <summary>
    /// Sends a text or report by e-mail: recipients are the ticked subscribers with an address and
    /// any typed in; the file goes along as attachment.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class EmailDialogWindow : Window
    {
        public sealed class RecipientRow
        {
            public string Name { get; init; } = string.Empty;
            public string Address { get; init; } = string.Empty;
            /// <summary>
            /// The only settable member, while the other two are init-only; SendAsync picks rows by
            /// it.
            /// </summary>
            public bool Selected { get; set; }
        }

        private readonly string fromDisplayName;
        private readonly string attachmentPath;
        private readonly List<RecipientRow> recipients;

        public EmailDialogWindow(string subject, string body, string fromDisplayName, string attachmentPath)
        {
            InitializeComponent();
            this.fromDisplayName = fromDisplayName;
            // A null path becomes empty, so the file-name label stays blank.
            this.attachmentPath = attachmentPath ?? string.Empty;
            SubjectBox.Text = subject;
            BodyBox.Text = body;
            AttachmentText.Text = Path.GetFileName(this.attachmentPath);

            recipients = Subscriber.SubscriberList
                .Where(s => !string.IsNullOrWhiteSpace(s.email))
                .Select(s => new RecipientRow { Name = s.DisplayName + " <" + s.email.Trim() + ">", Address = s.email.Trim() })
                .ToList();
            RecipientList.ItemsSource = recipients;

            SendButton.Click += async (_, _) => await SendAsync();
            CancelButton.Click += (_, _) => Close();
        }

        private async Task SendAsync()
        {
            // Typed text is split at commas, semicolons, spaces and line breaks, and empty pieces
            // are dropped. Duplicates are removed ignoring case, so a ticked address typed again
            // in other letter case is sent only once.
            List<string> to = recipients.Where(r => r.Selected).Select(r => r.Address)
                .Concat(FurtherBox.Text.Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (to.Count == 0)
            {
                DarkMessageBox.Show("Bitte mindestens einen Empfänger wählen oder eingeben.", Title, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                return;
            }

            // The button stays disabled while the mail is in flight, so a second click cannot
            // start a parallel send.
            SendButton.IsEnabled = false;
            bool ok = await Mail.SendAsync(to, SubjectBox.Text, BodyBox.Text, MailPriority.Normal, fromDisplayName, attachmentPath);
            SendButton.IsEnabled = true;

            // Mail logs the reason of a failure; the dialog stays open for another try.
            if (ok) Close();
            else DarkMessageBox.Show("Die E-Mail konnte nicht gesendet werden.", Title, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
        }
    }
}
