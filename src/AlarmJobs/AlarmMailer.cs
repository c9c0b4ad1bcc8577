/*
 * Builds and sends the alarm or change notification email for one alarm. SendAsync-side work
 * starts only after SendAlarmEmail passes its early exits (an empty change list, no internet, no
 * usable recipients), turns recipient keys into checked, de-duplicated addresses and builds a
 * subject and a body through BuildAlarmBody. A null change list produces an "#Einsatz" mail, while
 * a filled list produces an "#Änderung" mail with the changes placed before the body. The message
 * is then passed to Mail.SendAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace AlarmJobs
{
    class AlarmMailer
    {
        public static void SendAlarmEmail(
            string attachmentPath,
            Alarmmonitor.Class.Alarm.FullAlarmData alarm,
            List<string> recipients,
            List<string> changes = null
           )
        {
            // A null list means a new alarm, and a non-empty list means a change mail; an empty
            // list means nothing changed, so no mail is sent.
            if (changes != null && changes.Count == 0) return;

            if (!Alarmmonitor.Class.SendDataToWeb.Internet.IsAvailable())
            {
                return;
            }

            if (recipients == null || recipients.Count == 0)
                return;

            var emailRecipients = recipients
    .Select(x => Alarmmonitor.Class.Tetra.Subscriber.Resolve(x, x))
    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.email))
    .Select(x => x.email.Trim())
    .Where(IsValidEmail)
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .ToList();

            if (emailRecipients.Count == 0)
                return;

            // The location suffix is added only when Ortsteil is set; for example Ortsteil "Nord",
            // Strasse "Hauptstr" and Hausnummer "5" give " Nord, Hauptstr 5".
            string display_subject = string.IsNullOrWhiteSpace(alarm.Ortsteil) ? ""
                   : " " + alarm.Ortsteil + ", " + alarm.Strasse + " " + alarm.Hausnummer;
            string subject;
            if (changes != null)
            {
                subject = $"#Änderung {alarm.Stichwort}{display_subject} - {alarm.Einsatznummer}"+"#lahis#muc#group";
            }
            else
            {
                subject = $"#Einsatz {alarm.Stichwort}{display_subject} - {alarm.Einsatznummer}" + "#lahis#muc#group";
            }
            
            // Basisinhalt
            string display_body = BuildAlarmBody(alarm);

            // Änderungen (Changes) ganz oben einfügen, falls vorhanden
            if (changes != null && changes.Count > 0)
            {
                // For changes ["Strasse", "Objekt"] this yields "#Strasse|#Objekt".
                string changeSection = String.Join("|", changes.Select(x => $"#{x}"));
                display_body = $"Mail was SEND because of following Chages :{changeSection}" + "#lahis#muc#group" + display_body;
            }
            // The returned task is not awaited here; the outcome is shown through the status entry
            // and log written by Mail.SendAsync.
            Alarmmonitor.Class.SendDataToWeb.Mail.SendAsync(emailRecipients, subject, display_body, MailPriority.High, Alarmmonitor.Class.Settings.EmailDisplayName, attachmentPath);
        }

        /// <summary>
        /// An address counts as valid when the MailAddress constructor accepts it; any exception it
        /// throws yields false.
        /// </summary>
        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                _ = new MailAddress(email);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Produces plain text with CRLF breaks: timestamp, keyword and Meldebild, address, object,
        /// location hint, remark, then one line per resource, the assigned sub names and the
        /// Einsatznummer. Null fields concatenate as empty text.
        /// </summary>
        public static string BuildAlarmBody(Alarmmonitor.Class.Alarm.FullAlarmData alarm)
        {
            //Container
            string display_body = "";

            //Vorspann stichwort
            display_body = alarm.DateTimeAlarm.ToString("dd.MM.yyyy HH:mm:ss")+"\r\n\r\n"+ alarm.Stichwort + ": " + alarm.Meldebild + "\r\n\r\n" +

            //Vorspann Ortsteil, Straße
             alarm.Ortsteil + ", " + alarm.Strasse + " " + alarm.Hausnummer + "\r\n"
            + alarm.Objekt + "\r\n"
            + alarm.Ortshinweiss + "\r\n"
            + alarm.Bemerkung + "\r\n\r\n"
            + "Alarmierte Einheiten:" + "\r\n";

            foreach (var resource in alarm.Resource)
            {
                display_body = display_body + resource + "\r\n";
            }

            // Each sub entry yields at most one name. A blank Sub resolves the Gssi as a
            // subscriber, and otherwise the name comes from SubGroups. Entries without a name are
            // dropped, and Distinct removes exact duplicates.
            var subAddressNames = alarm.SubAdressList
             .SelectMany(sub =>
             {
                 if (string.IsNullOrWhiteSpace(sub.Sub))
                 {
                     // 🔹 0.0 → Gruppe im SDS erkennen
                     var subber = Alarmmonitor.Class.Tetra.Subscriber.GetSubscriberFromIssi(sub.Gssi);
                     if (subber != null && !string.IsNullOrWhiteSpace(subber._Name))
                         return new[] { subber._Name };

                     return Array.Empty<string>();
                 }

                 // 🔹 normaler Sub-Eintrag
                 var name = Alarmmonitor.Class.Tetra.SubGroups.GetSubNamebyGssiAndSub(sub.Gssi, sub.Sub);
                 if (!string.IsNullOrWhiteSpace(name))
                     return new[] { name };

                 return Array.Empty<string>();
             })
             .Distinct()
             .ToList();

            // Vorspann Folgendes wurde zugewiesen:
            display_body = display_body + "\r\n" + "Folgendes wurde zugewiesen: " + string.Join(", ", subAddressNames) + "\r\n";
            display_body = display_body + "Einsatznummer: " + alarm.Einsatznummer + "\r\n";

            return display_body;
        }
    }
}
