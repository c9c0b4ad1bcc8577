/*
 * Partial of the FrmSend window that holds its send actions: sending a text through BrivoZa to
 * relay receivers and digit sequences, the Send button, two buttons that write AT commands to the
 * modem, and placing a phone call. Every outgoing action records its outcome in the monitor list
 * through FormMonitor.AddMainListBoxStatic, and the BrivoZa send and a started external call also
 * forward that outcome with FormMonitor.SendTextToServerAndClientAsync. The modem handlers share
 * ModemGate.Gate, so commands from different clicks never interleave on the serial link.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Telephony;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Call;
using Alarmmonitor.Form.Styles;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static Alarmmonitor.Class.Log;

namespace Alarmmonitor.Form
{
    public partial class FrmSend : Window
    {
        /// <summary>
        /// Sendet den Nachrichtentext über BrivoZa an die übergebenen Empfänger und trägt das Ergebnis in die Liste ein.
        /// </summary>
        private async Task<bool> SendMessagesAsync(List<Subscriber> subscribers, List<Gssi> gssis)
        {
            // Without a BrivoZa send token, nothing is sent and the caller gets false, the same as
            // for an empty recipient list.
            if (!BrivoZaAlarming.IsConfigured)
            {
                DarkMessageBox.Show("Dieser Client ist nicht berechtigt, Nachrichten über den BrivoZa zu senden (es ist kein BrivoZa-Sendetoken hinterlegt). Bitte einen Administrator, der ein solches Token besitzt, kontaktieren.",
                    "Senden", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                return false;
            }
            if (subscribers.Count == 0 && gssis.Count == 0)
            {
                DarkMessageBox.Show("Es wurden keine Relaisempfänger/Ziffernfolgen angegeben.", "Senden", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
                return false;
            }
            string text = TextMessage.Text;
            // The last argument is true whenever any entry other than the first is selected in
            // listboxFilter.
            BrivoZaAlarming.Result result = await BrivoZaAlarming.SendAsync(text, Alarmmonitor.Class.Settings.BrivoZaAlarmTitle, subscribers, gssis, listboxFilter.SelectedIndex > 0);
            // Subscriber names come first, then GSSI labels, one per line; this text is the
            // recipient column of the list entry and of the forwarded message.
            string recipients = string.Join(Constants.vbCrLf, subscribers.Select(item => item.Name).Concat(gssis.Select(item => item.Label)));
            // Example: Erfolgreich 3 of Total 5 with HatFehler set gives "teilweise erfolgreich
            // (3/5)". Zero successes always gives "fehlgeschlagen", whatever HatFehler says.
            string status = result.Erfolgreich != 0
                ? (result.HatFehler ? "teilweise erfolgreich (" + result.Erfolgreich + "/" + result.Total + ")" : "erfolgreich")
                : "fehlgeschlagen";
            FormMonitor.AddMainListBoxStatic(text, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, recipients, false, Constants.vbNullString, "Senden", status, Constants.vbNullString);
            await FormMonitor.SendTextToServerAndClientAsync(text, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, recipients, Constants.vbNullString, "Senden", status);
            // The summary dialog also appears on full success when the service returned messages,
            // and then uses the information icon.
            if (result.HatFehler || result.Meldungen.Count > 0)
            {
                DarkMessageBox.Show("Erfolgreich: " + result.Erfolgreich + Constants.vbCrLf + "Fehlgeschlagen: " + result.Fehlgeschlagen + Constants.vbCrLf + Constants.vbCrLf + string.Join(Constants.vbCrLf, result.Meldungen),
                    "Senden", DarkMessageBoxButtons.OK, result.HatFehler ? DarkMessageBoxIcon.Error : DarkMessageBoxIcon.Information, this);
            }
            // Partial success still counts as success for the caller.
            return result.Erfolgreich > 0;
        }

        private async void BtnBerlinFaxSendNow_Click(object? sender, RoutedEventArgs e)
        {
            // Holding the shared gate keeps these three commands together as one sequence. Another
            // modem handler has to wait until the sequence ends.
            await ModemGate.Gate.WaitAsync();
            try
            {
                try
                {
                    // Standard AT commands: set full functionality, turn on registration reports
                    // with location, then query the registration state.
                    await ComToP8GR.Send("AT+CFUN=1");
                    await ComToP8GR.Send("AT+CREG=2");
                    await ComToP8GR.Send("AT+CREG?");
                }
                catch (Exception ex)
                {
                    // Errors are only logged and not shown to the user. The outer finally still
                    // frees the gate.
                    Log.AddLine("TEST | BtnBerlinFaxSendNow failed | " + ex, Mode.most, Origin.Bug, null, null, default, null, "BtnBerlinFaxSendNow", Constants.vbNullString);
                }
            }
            finally
            {
                ModemGate.Gate.Release();
            }
        }

        private async void OnSendClick(object? sender, RoutedEventArgs e)
        {
            if (!ClientPermissions.RequirePermission(ClientPermission.SendMessages, "Nachricht senden"))
            {
                return;
            }
            // In client mode, when the chosen send type needs receivers and none are selected, the
            // client only logs that the server sends the message. It returns before the controls
            // are disabled or anything is saved.
            if (Alarmmonitor.Class.Settings.UseServerClient && Alarmmonitor.Class.Settings.Client)
            {
                var mode = GetSelectedSendType();
                if (RequiresReceiver(mode) && ListSelectedReceivers.Items.Count == 0)
                {
                    FormMonitor.AddMainListBoxStatic("Nachricht wird vom Server gesendet: " + mode.ToString(), FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, Constants.vbNullString, true, Constants.vbNullString, Constants.vbNullString, Constants.vbNullString, Constants.vbNullString);
                    return;
                }
            }
            DisableSendControls();
            // Clearing every subscriber's status timestamp means that replies to this availability
            // query are not mixed with earlier ones.
            if (GetSelectedSendType() == SendMessage.SendType.AskAvailability)
            {
                foreach (var item in Subscriber.SubscriberList)
                {
                    item._StatusTimeStamp = null;
                }
                // Time parts are not zero-padded. At 9:05:07 the suffix holds "9:5:7" between the
                // date and a trailing tab.
                AlarmNotifications.ReportGenerator.VersionSuffix = DateTime.Now.ToShortDateString() + Constants.vbTab + string.Format("{0}:{1}:{2}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second) + Constants.vbTab;
            }
            try
            {
                await SaveAsync();
            }
            finally
            {
                // The finally turns the controls back on even when SaveAsync throws.
                EnableSendControls();
            }
        }

        private async void BtnModemStatus_Click(object? sender, RoutedEventArgs e)
        {
            // Uses the same gate and error handling as the Berlin fax button. Only the first
            // command differs.
            await ModemGate.Gate.WaitAsync();
            try
            {
                try
                {
                    await ComToP8GR.Send(StringTable.BBW());
                    await ComToP8GR.Send("AT+CREG=2");
                    await ComToP8GR.Send("AT+CREG?");
                }
                catch (Exception ex)
                {
                    Log.AddLine(StringTable.BBw() + ex, Mode.most, Origin.Bug, null, null, default, null, StringTable.BBX(), Constants.vbNullString);
                }
            }
            finally
            {
                ModemGate.Gate.Release();
            }
        }

        private async Task<bool> CallNumberAsync(string phoneNumber)
        {
            string resolvedNumber = Functions.NormalizePhoneNumber(phoneNumber);
            // A subscriber that matches any of its names replaces the normalized number with its
            // stored telephone, even when that number is empty. The empty case is then rejected
            // below.
            Subscriber subscriber = Subscriber.ByAnyName(phoneNumber);
            if (subscriber != null)
            {
                resolvedNumber = subscriber._telephone;
            }
            if (string.IsNullOrWhiteSpace(resolvedNumber))
            {
                DarkMessageBox.Show(StringTable.TY(), "Anruf fehlgeschlagen", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
                FormMonitor.AddMainListBoxStatic(StringTable.BBx(), FormMonitor.MessageType.Anruf, FormMonitor.MessageDirection.Send, phoneNumber, false, Constants.vbNullString, Constants.vbNullString, StringTable.BBY(), Constants.vbNullString);
                return false;
            }
            // The internal SIP path only opens the phone window and logs. It adds no list entry
            // and forwards nothing, unlike the external dialer path.
            if (Alarmmonitor.Class.Settings.UseInternalSip)
            {
                PhoneWindowManager.Dial(resolvedNumber, phoneNumber, Constants.vbNullString);
                Log.AddLine(StringTable.TZ(), Mode.minimal, Origin.Bug, StringTable.GetCachedString80(), phoneNumber, default, null, StringTable.sH(), Constants.vbNullString);
                return true;
            }
            ExternalDialer.Result dialResult = ExternalDialer.Dial(resolvedNumber, out string dialError);
            // Only a started external dialer counts as a placed call. That call is listed locally
            // and forwarded to the server and clients.
            if (dialResult == ExternalDialer.Result.Started)
            {
                Log.AddLine(StringTable.TZ(), Mode.minimal, Origin.Bug, null, null, default, null, StringTable.sH(), Constants.vbNullString);
                FormMonitor.AddMainListBoxStatic(Constants.IndividualCall, FormMonitor.MessageType.Anruf, FormMonitor.MessageDirection.Send, phoneNumber, false, Constants.vbNullString, Constants.IndividualCall__call, StringTable.GetCachedString154(), Constants.vbNullString);
                await FormMonitor.SendTextToServerAndClientAsync(Constants.IndividualCall, FormMonitor.MessageType.Anruf, FormMonitor.MessageDirection.Send, phoneNumber, Constants.vbNullString, Constants.IndividualCall__call, StringTable.GetCachedString154());
                return true;
            }
            DarkMessageBox.Show(ExternalDialer.Describe(dialResult, dialError), "Anruf fehlgeschlagen", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, this);
            // The list entry's status depends on the failure: NotFound gets the same status as an
            // unresolved number, and every other failure gets a different one.
            FormMonitor.AddMainListBoxStatic(Constants.IndividualCall, FormMonitor.MessageType.Anruf, FormMonitor.MessageDirection.Send, phoneNumber, false, Constants.vbNullString, Constants.IndividualCall__call, dialResult == ExternalDialer.Result.NotFound ? StringTable.BBY() : StringTable.BBZ(), Constants.vbNullString);
            return false;
        }
    }
}
