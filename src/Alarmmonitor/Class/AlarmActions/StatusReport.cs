/*
 * Builds a text report of device and connection health, then sends it to the log, optionally to
 * the main list and Telegram, and always to BrivoZaClient. BuildStatusText walks the configured
 * radio ports, pager, SIP phone and server-client link. AppendStatus writes one line per item and
 * clears a shared ok flag when any item is down, and Send uses that flag to pick the log and list
 * texts.
 */
using AlarmJobs;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form;
using Localization;
using System.Runtime.Versioning;
using System.Text;

namespace Alarmmonitor.Class.AlarmActions
{
    [SupportedOSPlatform("windows")]
    public static class StatusReport
    {
        /// <summary>
        /// The report is built once, and the same text goes to every target.
        /// BrivoZaClient.CheckStatusAsync receives it on every call, regardless of sendTelegram and
        /// the two display flags.
        /// </summary>
        public static void Send(string senderName, bool sendTelegram, bool suppressNotifications, bool showMessage)
        {
            var md = BuildStatusText(out bool ok);
            Log.AddLine(StringTable.GetString5460(), Log.Mode.minimal, StringTable.GetCachedString45(), null,
                ok ? StringTable.GetString5462() : StringTable.GetString5461(), default, null,
                StringTable.GetString3265(), StringTable.GetString5463());

            // The list entry appears only when notifications are not suppressed and showMessage is
            // set. Both operands are plain bools, so the non-short-circuit & gives the same result
            // as &&.
            if (!suppressNotifications & showMessage)
            {
                FormMonitor.AddMainListBoxStatic(
                    StringTable.GetCachedString2137(), FormMonitor.MessageType.Aktion, FormMonitor.MessageDirection.Send,
                    senderName, true, StringTable.GetCachedString20(), StringTable.GetCachedString20(),
                    ok ? StringTable.GetString5462() : StringTable.GetString5464(), StringTable.GetCachedString20());
            }


            if (sendTelegram)
            {
                SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Request, SendMsgToTelegram.TextPicture.Text, md,
                                       StringTable.GetCachedString20(), false);
            }
            BrivoZaClient.CheckStatusAsync(StringTable.GetCachedString100(), md);
        }

        /// <summary>
        /// Sections are appended only for configured parts: radio ports by position (idx feeds the
        /// name resolver), the pager when a port is set or client mode is on, the SIP phone when
        /// configured, and client health in client mode. The server line with the client count is
        /// informational and never clears allOk.
        /// </summary>
        private static string BuildStatusText(out bool allOk)
        {
            allOk = true;
            var sb = new StringBuilder();
            sb.Append(StringTable.GetString5465()).AppendLine();

            int idx = 0;
            foreach (var com in FormMonitor.ComToMotorolaList)
            {
                string label = RadioDeviceResolver.GetDeviceName(com, idx);
                AppendStatus(sb, label, com.IsOpen, StringTable.GetCachedString155(), StringTable.GetCachedString518(), ref allOk);
                idx++;
            }

            bool pagerConfigured = !string.IsNullOrWhiteSpace(Settings.ComPortPager)
                                   || (Settings.UseServerClient && Settings.Client);
            if (pagerConfigured)
                AppendStatus(sb, RadioDeviceResolver.PagerName, SerialCom.PagerStatus.Connected, StringTable.GetCachedString152(), StringTable.GetCachedString518(), ref allOk);

            if (Telephony.SipPhone.IsConfigured)
            {
                // Calling, ringing, connecting and connected states count as up, not only
                // Registered. In the error state with a stored message, that message replaces the
                // generic off text.
                bool sipOk = Telephony.SipPhone.State is Telephony.SipState.Registered or Telephony.SipState.Calling
                                                      or Telephony.SipState.Ringing or Telephony.SipState.Connected
                                                      or Telephony.SipState.Connecting;
                string disp = Telephony.SipPhone.State == Telephony.SipState.Fehler && !string.IsNullOrWhiteSpace(Telephony.SipPhone.LastError)
                              ? StringTable.GetString2892() + Telephony.SipPhone.LastError : StringTable.GetString5466();
                AppendStatus(sb, StringTable.GetString5467(), sipOk, StringTable.GetString5468(), disp, ref allOk);
            }

            if (Settings.UseServerClient && Settings.Client)
                AppendStatus(sb, StringTable.GetCachedString99(), SessionManager.Client?.IsHealthy ?? false, StringTable.GetCachedString155(), StringTable.GetCachedString518(), ref allOk);

            if (Settings.UseServerClient && Settings.Server)
            {
                int n = ClientRoster.Entries.Count;
                sb.Append(StringTable.GetString5469()).Append(n).Append(StringTable.GetString5470()).AppendLine();
            }

            // If nothing was appended after the header, a fallback line is added so the report is
            // not a bare header; allOk stays true in that case.
            if (sb.ToString().TrimEnd().Equals(StringTable.GetString5465()))
                sb.Append(StringTable.GetString5471()).AppendLine();

            sb.AppendLine();
            sb.Append(allOk ? StringTable.GetString5473() : StringTable.GetString5472());
            return sb.ToString();
        }

        /// <summary>
        /// Writes a marker, the label, a separator and then onTxt or offTxt. allOk is only ever
        /// cleared here and never set back, so one failing item marks the whole report as failed.
        /// </summary>
        private static void AppendStatus(StringBuilder sb, string label, bool ok, string onTxt, string offTxt, ref bool allOk)
        {
            sb.Append(ok ? StringTable.TextAt903() : StringTable.GetString5474())
              .Append(label)
              .Append(StringTable.GetCachedString1633())
              .Append(ok ? onTxt : offTxt)
              .AppendLine();
            if (!ok) allOk = false;
        }
    }
}
