/*
 * Holds the list entries for subscribers and talk groups, and the FrmSend handlers that send a
 * command to the selected recipients and start a private call. HandleSendContentAsync runs as a
 * guarded pipeline. It checks the send target and radio device first, logs in over the selected
 * Motorola COM entry if there is one, and then sends to each collected recipient in turn. It
 * writes each result to the status text box, the log and the main monitor list.
 * StartRemotePrivateCallAsync passes the first selected receiver to the Motorola handler and
 * reports the outcome through the same log and list.
 */
#nullable disable
using Alarmmonitor.Form.Styles;
using Localization;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alarmmonitor.Form
{
    /// <summary>
    /// One subscriber entry in the receiver lists; ToString returns Name so list controls display
    /// the name.
    /// </summary>
    public class ReceiverItem
    {
        public string Name { get; set; } = StringTable.GetCachedString20();
        public int Issi { get; set; }
        public string Group { get; set; } = StringTable.GetCachedString20();
        /// <summary>
        /// The ISSI is shown only when it is positive; for example, an Issi of 0 or -5 falls back
        /// to the cached string instead of the number.
        /// </summary>
        public string Detail => Issi > 0 ? Issi.ToString() : StringTable.GetCachedString20();
        public override string ToString() => Name;
    }

    /// <summary>
    /// One talk group entry; Number just mirrors Gssi so the item can be read through the same
    /// property name as other numbered entries.
    /// </summary>
    public class GssiItem
    {
        public string Name { get; set; } = null!;
        public int Gssi { get; set; }
        public string Sub { get; set; } = null!;
        public int Number => Gssi;

        /// <summary>
        /// Copies only Gssi and Sub into the preplanned-send entry; Name is not carried over.
        /// </summary>
        public Alarmmonitor.Class.Alarm.PreplannedSend.GssiEntry ToEntry() => new() { Gssi = Gssi, Sub = Sub };

        public override string ToString() => Name;
    }

    public partial class FrmSend : Window
    {

        // ── SendContent ──────────────────────────────────────────────────────
        private async Task HandleSendContentAsync()
        {
            // A null target stops the send before any radio device is touched or any login is
            // tried.
            string? message = BuildSendTarget();
            if (message == null)
            {
                TxbLoadSend.Text = StringTable.GetString5569(); return;
            }

            var radioDevice = GetSelectedRadioDevice();
            if (radioDevice == null)
            {
                TxbLoadSend.Text = StringTable.GetString5570(); return;
            }

            // Login is attempted only when a Motorola COM entry is selected; its position in
            // ComToMotorolaList is the index LoginAsync receives. A failed login is shown in the
            // text box and the main list, and nothing is sent.
            var parentCom = GetSelectedMotorola();
            if (parentCom != null)
            {
                int comIdx = FormMonitor.ComToMotorolaList.IndexOf(parentCom);
                var post = await Alarmmonitor.Class.Tetra.RemoteControl.LoginAsync(radioDevice, comIdx);
                if (!post.Success)
                {
                    string errMsg = post.Error ?? StringTable.GetString5571();
                    TxbLoadSend.Text = errMsg;
                    FormMonitor.AddMainListBoxStatic(StringTable.GetString5572() + errMsg,
                        FormMonitor.MessageType.Funk, FormMonitor.MessageDirection.Send,
                        StringTable.GetCachedString20(), false, StringTable.GetCachedString20(), radioDevice?.DisplayName ?? StringTable.GetCachedString20(), StringTable.GetCachedString20(), StringTable.GetCachedString20());
                    return;
                }
            }
            // Each recipient is a tuple of the id sent to the radio, the text the user typed, and
            // a flag marking an action rather than a message.
            var rawRecipients = CollectRecipients();
            if (rawRecipients.Count == 0)
            {
                TxbLoadSend.Text = StringTable.GetString5573(); return;
            }
            if (radioDevice == null)
            {
                TxbLoadSend.Text = StringTable.GetString5570(); return;
            }

            var dispatchResult = new StringBuilder();

            // The title is used only for status, log and list text, while the raw message is what
            // SendCommandAsync transmits.
            var messageText = GetActionTitle(message);

            // Recipients are sent one after another, each awaited before the next, and the text
            // box shows which one is in progress.
            foreach (var (id, typed, isAction) in rawRecipients)
            {
                TxbLoadSend.Text = $"{typed}{StringTable.GetString1633()}{messageText}{StringTable.GetString5574()}";
                var res = await Alarmmonitor.Class.Tetra.RemoteControl.SendCommandAsync(
                    radioDevice, id, message, isAction, null);

                // On success the summary gets the typed name, then every line of the formatted
                // response with a prefix; on failure it gets one line with the error. A blank line
                // follows either case.
                if (res.Success)
                {
                    dispatchResult.AppendLine(typed);
                    string[] formattedText = Alarmmonitor.Class.Tetra.RemoteControl
                        .FormatResponse(res.Text, ResolveDisplayName)
                        .Split(Environment.NewLine);
                    foreach (var line in formattedText)
                        dispatchResult.AppendLine($"{StringTable.GetString5142()}{line}");
                }
                else
                    dispatchResult.AppendLine($"{typed}{StringTable.GetString1633()}{res.Error}");
                dispatchResult.AppendLine();

                var radioDeviceDisplayName = radioDevice.DisplayName;
                // Line breaks in the response are replaced so the log entry stays on one line; a
                // failure without an error text falls back to a fixed string.
                string finalStatus = res.Success
                    ? Alarmmonitor.Class.Tetra.RemoteControl.FormatResponse(res.Text, ResolveDisplayName).Replace(Environment.NewLine, StringTable.GetCachedString64())
                    : (res.Error ?? StringTable.GetString5575());

                Alarmmonitor.Class.Log.AddLine(FormMonitor.BuildLogLine($"{StringTable.GetString5576()}{messageText}{StringTable.GetString1627()}{typed}{StringTable.GetString1633()}{finalStatus}",
                    FormMonitor.MessageType.Funk, FormMonitor.MessageDirection.Send, typed), Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default, null, StringTable.GetString5577(), StringTable.GetCachedString275());

                // Two list entries are added per recipient: a Send entry with the action title,
                // then a Receive entry with the full response or the error.
                FormMonitor.AddMainListBoxStatic($"{StringTable.GetString5572()}{messageText}",
                    FormMonitor.MessageType.Funk, FormMonitor.MessageDirection.Send,
                    typed, false, StringTable.GetCachedString20(), radioDeviceDisplayName, StringTable.GetCachedString20(), StringTable.GetCachedString20());
                FormMonitor.AddMainListBoxStatic(
                    res.Success
                        ? (Alarmmonitor.Class.Tetra.RemoteControl.FormatResponse(res.Text, ResolveDisplayName))
                        : (res.Error ?? StringTable.GetString5575()),
                    FormMonitor.MessageType.Funk, FormMonitor.MessageDirection.Receive,
                    typed, false, StringTable.GetCachedString20(), radioDeviceDisplayName, StringTable.GetCachedString20(), StringTable.GetCachedString20());
            }

            // After the loop the progress text is replaced by the whole summary, with surrounding
            // whitespace trimmed.
            TxbLoadSend.Text = dispatchResult.ToString().Trim();
        }

        // ── Private call ─────────────────────────────────────────────────────

        private async Task StartRemotePrivateCallAsync()
        {
            // Needs both a selected Motorola COM entry and at least one receiver, and warns and
            // stops otherwise. Only the first entry in ListSelectedReceivers is called; any others
            // are ignored.
            var parentCom = GetSelectedMotorola();
            if (parentCom == null)
            { DarkMessageBox.Show(StringTable.GetString5578(), StringTable.GetCachedString286(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this); return; }
            var recipient = ListSelectedReceivers.Items.OfType<ReceiverItem>().FirstOrDefault();
            if (recipient == null)
            { DarkMessageBox.Show(StringTable.GetString5579(), StringTable.GetCachedString286(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this); return; }
            // A blank device name falls back to a cached label so the list entry always names a
            // device.
            string radioDeviceDisplayName = string.IsNullOrWhiteSpace(parentCom.DisplayName) ? StringTable.GetCachedString446() : parentCom.DisplayName;
            bool ok = await FormMonitor.MotorolaHandler.StartPrivateCallAsync(parentCom, recipient.Issi.ToString(), recipient.Name);
            // The status line is built and recorded for both outcomes; the failure text also
            // appends a closing string after the name.
            string statusLine = ok
                ? StringTable.GetString5581() + recipient.Name
                : StringTable.GetString5580() + recipient.Name + StringTable.GetCachedString126();
            Alarmmonitor.Class.Log.AddLine(FormMonitor.BuildLogLine(statusLine,
                FormMonitor.MessageType.Funk, FormMonitor.MessageDirection.Send, recipient.Name), Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default, null, StringTable.GetString5582(), StringTable.GetCachedString275());
            FormMonitor.AddMainListBoxStatic(statusLine,
                FormMonitor.MessageType.Funk, FormMonitor.MessageDirection.Send,
                recipient.Name, false, StringTable.GetCachedString20(), radioDeviceDisplayName, StringTable.GetCachedString20(), StringTable.GetCachedString20());
        }

        // ── ReceiverKind ─────────────────────────────────────────────────────

        public enum ReceiverKind { Subscriber, Gssi, Action }

        /// <summary>
        /// Value type pairing a sequence number with two ids.
        /// </summary>
        public struct CalloutSeq
        {
            public int Sequence;
            public int FirstId, SecondId;
        }
    }
}
