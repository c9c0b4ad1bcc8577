/*
 * Parses each line the pager radio modem sends over the serial link and routes it by content.
 * CTSDSR header lines only store the ISSIs and the raw header, which are shared under issiLock and
 * read when the following payload line arrives, so a header has to come before its payload. Device
 * reports (ready, battery, field strength, ISSI, timeslot, alarm count, license check) update the
 * status UI or post warnings. The remaining hex payloads are tried in turn as callout frames,
 * common SDS, error or status codes and text SDS. Callouts go through HandleCalloutRx, which
 * builds at most one alarm per alarm ID under a single-slot semaphore; HandleLipReport and
 * HandleCalloutSds let other devices reuse the position and SDS handling.
 */
using System.Text.RegularExpressions;
using Alarmmonitor.Class.Admin;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Code;
using Alarmmonitor.Class.Helfer;
using Alarmmonitor.Class.Maps;
using Alarmmonitor.Class.MethodExtension;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using AlarmJobs;
using Localization;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Globalization;

namespace Alarmmonitor.Class.SerialCom
{
    [SupportedOSPlatform("windows")]
    public static class PagerRxProcessor
    {
        /// <summary>
        /// Holds the ISSI parsed from field 1 of the most recent CTSDSR header. Payload lines that
        /// carry no sender of their own use it for the subscriber name lookup. It is written and
        /// read only under issiLock.
        /// </summary>
        private static int lastIssi;
        /// <summary>
        /// Holds the ISSI parsed from field 3 of the same header. It is written under issiLock
        /// together with lastIssi.
        /// </summary>
        private static int lastSenderIssi;

        /// <summary>Device label from the settings; falls back to a default label when no pager name is configured.</summary>
        private static string GetDeviceName() => string.IsNullOrWhiteSpace(Settings.PagerName) ? "9990998" : Settings.PagerName;
        /// <summary>
        /// Has a single slot, so only one HandleCalloutRx body runs at a time. This keeps the check
        /// on AlarmedCallOutId and the later Add from interleaving when two frames of the same
        /// callout arrive close together.
        /// </summary>
        private static readonly SemaphoreSlim calloutSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Stays true until the first pager-ready line has been logged, so the "P8GR ready" log
        /// entry is written only once per run.
        /// </summary>
        public static bool Init = true;
        /// <summary>
        /// Set to true on every pager-ready line and to false when the license check of a
        /// DMRCALLOUT sender fails.
        /// </summary>
        public static bool FlagConnectionLost = false;

        /// <summary>
        /// Alarm IDs for which an alarm with the two-tone sound has already been created. This
        /// class only adds to it, and HandleCalloutRx skips any ID already present.
        /// </summary>
        public static readonly List<string> AlarmedCallOutId = new();
        /// <summary>
        /// Guards lastIssi, lastSenderIssi and lastCtsdsrHeader, so a payload line never sees a
        /// header from one line paired with an ISSI from another.
        /// </summary>
        private static readonly object issiLock = new();
        /// <summary>
        /// Serializes the read-compare-write of a subscriber's position fields in HandleLipReport.
        /// </summary>
        private static readonly object positionLock = new();

        /// <summary>
        /// The full text of the last CTSDSR header line. It is empty until the first header
        /// arrives, and in that state HandleCalloutRx refuses callouts because the sender cannot be
        /// identified.
        /// </summary>
        private static string lastCtsdsrHeader = "";

        /// <summary>
        /// Latch for the no-signal warning. A battery reading other than the no-signal case re-arms
        /// it, and the first no-signal reading disarms it, so one run of consecutive no-signal
        /// readings can post at most once.
        /// </summary>
        private static bool noSignalArmed = true;
        /// <summary>
        /// The alarm count that was last posted. Null means any count up to 25 is treated as a new
        /// level; it is reset to null whenever the count rises above 25.
        /// </summary>
        private static int? lastAlarmCountLevel = null;

        /// <summary>
        /// Time of the last alarm-count warning - used for the 15-minute dedup.
        /// </summary>
        private static DateTime lastAlarmCountPost = DateTime.MinValue;

        /// <summary>
        /// Starts at MinValue so the 30-minute spacing check lets the very first no-signal warning
        /// through.
        /// </summary>
        private static DateTime lastNoSignalPost = DateTime.MinValue;

        /// <summary>
        /// Short form of the last DMRCALLOUT sender ID. The sender and license-OK lines are logged
        /// only when this value changes.
        /// </summary>
        private static string lastTetraIdSender = "";

        /// <summary>
        /// Handles one received line. The branches are tested in order and the first matching
        /// prefix or keyword wins, so a CTSDSR header is never examined as a payload. Exceptions
        /// are caught only inside the header branch and in ProcessSdsPayload.
        /// </summary>
        public static void ProcessRxLine(string rxData)
        {
            // Null, empty and whitespace-only lines are dropped before any Contains or StartsWith
            // call.
            if (string.IsNullOrWhiteSpace(rxData))
                return;

            // Filter out unwanted characters and strings; the modem's reports ('+') and the hex
            // payload lines pass
            if ((!rxData.Contains('*') && !rxData.Contains(';') && !rxData.Contains('>') && !rxData.StartsWith('+') && !rxData.All(Uri.IsHexDigit)) ||
                 rxData.Contains("Msg ACK"))
                return;

            // CTSDSR headers only remember the ISSIs of the following payload line
            if (rxData.Contains(Schluesselwort.CTSDSR) ||
                rxData.Contains(Schluesselwort.CTSDSRWRITE))
            {
                // A malformed header is logged and otherwise ignored. The line is not handled any
                // further in either case.
                try
                {
                    // 1) Präfix & Payload per IndexOf trennen (robuster als erstes ':' überall zu splitten)
                    int colon = rxData.IndexOf(':');
                    // Without a colon the whole line is split, so the prefix text becomes part of
                    // parts[0]. The field indexes below then stay the same only if the prefix
                    // carried no commas.
                    string payload = (colon >= 0) ? rxData.Substring(colon + 1) : rxData;

                    // 2) Payload splitten (ohne zusätzliche TrimEntries auf dem String-Split)
                    var parts = payload.Split(',');

                    // A header with fewer than six fields changes nothing. The next payload line
                    // is then still attributed to the ISSIs and header stored earlier.
                    if (parts.Length >= 6)
                    {
                        string issiNumber = parts[1];      // Index 1: ISSI
                        string issiNumberSender = parts[3]; // Index 3: Sender
                        
                        // Header and ISSIs are replaced inside one lock, which is the same lock
                        // the payload path takes when it copies them.
                        lock (issiLock)
                        {
                            // The header text is stored before the ISSIs are parsed. If a field
                            // fails to parse, the new header ends up paired with the older ISSI
                            // value for that field.
                            lastCtsdsrHeader = rxData;
                            // On parse failure the previous lastIssi is kept and no error is
                            // logged.
                            if (Functions.TryParseIssiLast7(issiNumber, out var issiResult))
                            {
                                lastIssi = issiResult;
                            }
                            if (Functions.TryParseIssiLast7(issiNumberSender, out var issiResultSender))
                            {
                                lastSenderIssi = issiResultSender;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged with its full text at the "most" log level.
                    Log.AddLine("PagerRxProcessor.ProcessRxLine CTSDSR/CTSDSRWRITE: " + e,Log.Mode.most);
                }

            }
            // Handle specific message types
            else if (rxData.Contains(Schluesselwort.TIMESLOT, StringComparison.OrdinalIgnoreCase))
            {
                // Pager timeslot change: forward to the pager status UI.
                PagerStatus.SetDeviceInfo(timeslot: null, issi: null, task: StringTable.aMz());
            }
            else if (rxData.Contains(Schluesselwort.FUNKSPRECHGERAETP8GR))
            {
                // The ready line can repeat, but only the first one after start is logged.
                if (Init)
                {
                    string functext8 = "P8GR ready";
                    Log.AddLine(FormMonitor.BuildLogLine(functext8, FormMonitor.MessageType.P8Gr, FormMonitor.MessageDirection.Receive, Schluesselwort.EmptyString),Log.Mode.most);
                    Init = false;
                }
                // The pager is reported as connected on every ready line, including after a failed
                // license check has set the flag to false.
                FlagConnectionLost = true;
                // The status window and the overview both show the connection. The overview is
                // optional and is skipped when null.
                PagerStatus.SetConnected(true);
                FormMonitor.FrmOverview?.SetPagerConnectionState(true);

            }
            else if (rxData.StartsWith(Schluesselwort.DISPLAY, StringComparison.OrdinalIgnoreCase))
            {
                // Only the text between the first and second colon is used. For example
                // "DISPLAY:a,b:c" yields infos "a,b", and infoParts[1] is "b".
                var parts = rxData.Split(':');
                string infos = parts.Skip(1).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(infos))
                {
                    var infoParts = infos.Split(',', StringSplitOptions.TrimEntries);

                    if (infoParts.Length >= 2)
                    {
                        string issiText = infoParts[1]; // 2nd parameter is what we need
                        // The second comma field, trimmed, is handed to the external display
                        // bridge. A line with a single field does nothing.
                        ExternalDisplayBridge.ProcessIssiText(issiText);
                    }
                }
            }
            else if (rxData.StartsWith(Schluesselwort.DMRCALLOUT, StringComparison.OrdinalIgnoreCase))
            {
                // IndexOf returns -1 when there is no colon, so +1 gives 0 and the whole line is
                // taken as the payload.
                string payload = rxData.Substring(rxData.IndexOf(':') + 1);
                string[] parts = payload.Split(',');

                // Check if we have at least OwnID and SenderID
                if (parts.Length >= 2 && parts[0].Trim().Trim('"') == StringTable.GetCachedString14())
                {
                    // Surrounding spaces and double quotes are removed before the ID is shortened
                    // and compared.
                    string senderId = parts[1].Trim().Trim('"');
                    // Log only once per new sender, not on every line
                    string shortSenderId = TetraId.Short(senderId);
                    // The first DMRCALLOUT after start counts as a new sender, because the stored
                    // value starts empty.
                    bool newSender = lastTetraIdSender != shortSenderId;
                    lastTetraIdSender = shortSenderId;
                    // This log entry is written only when the short sender ID differs from the
                    // previous line's.
                    if (newSender) Log.AddLine(FormMonitor.BuildLogLine("SetTetraId_" + shortSenderId, FormMonitor.MessageType.P8Gr, FormMonitor.MessageDirection.Receive, Schluesselwort.EmptyString), Log.Mode.most);

                    // -- HIER GREIFT UNSER LICENSE CHECK --
                    // Wir prüfen, ob der Sender (Pager) im Array steht.
                    // Auch bei kurzen ISSIs (z.B. 12111 statt 91012111).
                    if (License.HasIssi(shortSenderId))
                    {
                        // NotifyIssiSeen is called on every matching line, while the "License OK"
                        // log entry is written only when the sender changes.
                        License.NotifyIssiSeen(shortSenderId);
                        if (newSender) Log.AddLine(FormMonitor.BuildLogLine("License OK " + shortSenderId, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, Schluesselwort.EmptyString), Log.Mode.most, StringTable.amC());
                    }
                    else
                    {
                        // License nicht gefunden -> Alarm/Abbruch
                        string licenseMsg = $"License check failed {shortSenderId} was not found in approved list";
                        // A failed check is written to the log and to the main list on every line,
                        // unlike the OK case.
                        Log.AddLine(FormMonitor.BuildLogLine(licenseMsg, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, Schluesselwort.EmptyString), Log.Mode.most);
                        FormMonitor.AddMainListBoxStatic(licenseMsg, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, Schluesselwort.EmptyString, true);
                        // The overview shows the pager as disconnected while the license is
                        // unresolved.
                        FormMonitor.FrmOverview?.SetPagerConnectionState(false);
                        FlagConnectionLost = false;//connection will be reestablished after license check
                        // A server instance and a standalone instance both block the pager
                        // connection. A client instance of the server/client setup shows a fatal
                        // error instead.
                        if (Settings.UseServerClient)
                        {
                            if (Settings.Server)
                            {
                                ComToP8GR.BlockForLicense();
                            }
                            else
                            {
                                SessionManager.ShowFatalError(Schluesselwort.ERRORMESSAGEPOCSAG, licenseMsg);
                            }
                        }
                        else
                        {
                            ComToP8GR.BlockForLicense();
                        }
                    }
                }
            }
            else if (rxData.StartsWith(Schluesselwort.ANZAHLALARME, StringComparison.OrdinalIgnoreCase))
            {
                // Split string by ',' and get the number of Alarms
                var parts = rxData.Split(',', StringSplitOptions.RemoveEmptyEntries);
                // The count is the second comma field. For a line "<keyword>,7", parts is
                // ["<keyword>","7"] and alarmCount is 7. A non-numeric second field skips the
                // whole branch.
                if (parts.Length >= 2 && int.TryParse(parts[1], out var alarmCount))
                {
                    // Only the count bar is updated. The -1 for the other bar is the same pattern
                    // the battery branch uses with the count.
                    FormMonitor.FrmOverview?.SetProgressbars(alarmCount, -1);

                    // Counts up to 25 can post a warning. Higher counts only clear the dedup level
                    // further down.
                    if (alarmCount <= 25)
                    {
                        // 23.01.2026 - Dedup wie C# 40.0: gleicher Level ODER innerhalb 15 Min. → kein erneutes Posten
                        DateTime now = DateTime.Now;
                        // Both conditions must fail before a post goes out. Example: 20 is posted
                        // at 10:00. A reading of 18 at 10:05 is skipped because it falls within 15
                        // minutes. A reading of 18 at 10:20 is posted. A later reading of 18 is
                        // skipped as the same level however much time has passed.
                        bool sameLevel = lastAlarmCountLevel == alarmCount;
                        // The window is measured from the last actual post, not from the last
                        // reading.
                        bool within15Min = now - lastAlarmCountPost < TimeSpan.FromMinutes(15);

                        if (!sameLevel && !within15Min)
                        {
                            // msg is sent to Telegram. msgMsg, the longer text with the hint to
                            // clear the stack, goes to the log and the main list.
                            string msg = $"Alarmanzahl ist {alarmCount} von 25. Alarmstack wird geleert.";
                            string msgMsg = $"Alarmanzahl ist {alarmCount} von 25. Wenn noch Alarme nicht angekommen sind, bitte den Alarmstack leeren.. https://wiki.example/wiki/Alarmstack_leeren";
                            Log.AddLine(FormMonitor.BuildLogLine(msgMsg,FormMonitor.MessageType.System,FormMonitor.MessageDirection.Send, Schluesselwort.EmptyString),Log.Mode.minimal);
                            FormMonitor.GetThis()?.AddMainListBox(msgMsg, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send,
                                Schluesselwort.EmptyString, WriteAll: false);
                            // Make Telegram Call...
                            SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Request,
                                                                    SendMsgToTelegram.TextPicture.Text, msg, Schluesselwort.EmptyString,
                                                                    manual: false);
                            // The level and the time are recorded only when a post was made, so a
                            // skipped reading does not restart the 15-minute window.
                            lastAlarmCountLevel = alarmCount;
                            lastAlarmCountPost = now;
                        }
                    }
                    if (alarmCount > 25)
                    {
                        // Only the level is cleared. lastAlarmCountPost is kept, so a drop back to
                        // 25 or lower within 15 minutes of the last post still stays silent.
                        lastAlarmCountLevel = null; // erledigt: beim nächsten <=25-Wechsel darf wieder gepostet werden
                    }

                }
            }
            else
            {
                // This check stands on its own and does not end the chain, so a line matching it
                // is still tested against the battery and later branches.
                if (rxData.StartsWith(StringTable.amG()))
                {
                    Cell.ParseFromCinet(rxData, StringTable.nF(), Schluesselwort.EmptyString);
                }

                if (rxData.StartsWith(Schluesselwort.BATTERIE, StringComparison.OrdinalIgnoreCase))
                {
                    // For a line "<keyword> 80,…", parts[0] with the keyword removed and trimmed
                    // is "80", so the battery level is 80.
                    var parts = rxData.Split(',', StringSplitOptions.RemoveEmptyEntries);

                    if (parts.Length >= 1 && int.TryParse(parts[0].Replace(Schluesselwort.BATTERIE, "").Trim(), out var batteryLevel))
                    {
                        DateTime now = DateTime.Now;
                        // A reading of 99 counts as no signal only in TMO mode or while a debugger
                        // is attached. Otherwise 99 is shown as a normal battery level.
                        if (batteryLevel == 99 && (FormMonitor.GetThis()?.IsTMO == true || Debugger.IsAttached))
                        {
                            // 99 means no pager signal; the hint is posted at most every 30 minutes.
                            batteryLevel = 0;
                            // Only an armed latch can post. The latch is disarmed even when the
                            // 30-minute spacing blocks the post.
                            if (noSignalArmed)
                            {
                                TimeSpan timeDiff = now - lastNoSignalPost;
                                // Example: a post at 10:00, then battery 80 at 10:05 re-arms the
                                // latch, then 99 at 10:10 is blocked by the 30-minute spacing and
                                // disarms the latch. The next warning needs another re-arm and a
                                // reading after 10:30.
                                if (timeDiff >= TimeSpan.FromMinutes(30))
                                {
                                    string s = $"⚡ Kein Pagersignal";
                                    Log.AddLine(FormMonitor.BuildLogLine(s,FormMonitor.MessageType.System,FormMonitor.MessageDirection.Send,Schluesselwort.EmptyString),Log.Mode.minimal);
                                    // 15.02.2026 - Trigger-Engine auf reale Pager-Stoerung (99)
                                    Trigger.TriggerEngine.Process(Trigger.TriggerEventType.PagerNoSignal);
                                    // The spacing is measured from this post. Lines that are
                                    // blocked do not move it.
                                    lastNoSignalPost = now;
                                }
                                noSignalArmed = false;
                            }
                        }
                        else
                        {
                            // Any reading that is not treated as no signal re-arms the warning.
                            noSignalArmed = true;
                        }
                        // In the no-signal case the UI receives 0 instead of 99.
                        PagerStatus.SetBattery(batteryLevel);
                        FormMonitor.FrmOverview?.SetProgressbars(-1, batteryLevel);
                    }
                }
                // Field strength (+CSQ: rssi,ber) for the device-status window
                else if (rxData.StartsWith(Schluesselwort.FELDSTAERKE, StringComparison.OrdinalIgnoreCase))
                {
                    // Both separators are used, so "+CSQ: 20,99" splits into "+CSQ", " 20" and
                    // "99". Field 1 trimmed gives 20.
                    if (int.TryParse(rxData.Split(':', ',')[1].Trim(), out var fieldStrength))
                        PagerStatus.SetFieldStrength(fieldStrength);
                }
                // Handle SETDEVICE messages (ISSI)
                else if (rxData.StartsWith(Schluesselwort.SETDEVICE2, StringComparison.OrdinalIgnoreCase))
                {
                    // Extract ISSI part after ':'
                    var parts = rxData.Split(':');
                    // The text after the first colon, trimmed, is the ISSI. A line without a colon
                    // gives null and is ignored.
                    var issiSetting = parts.Skip(1).FirstOrDefault()?.Trim();
                    if (!string.IsNullOrEmpty(issiSetting))
                    {
                        // Inform p8gr status window about issi
                        Alarmmonitor.Class.SerialCom.PagerStatus.SetDeviceInfo(timeslot: null, issi: issiSetting, task: null);
                        string t = $"Setting ISSI {issiSetting}";
                        Log.AddLine(FormMonitor.BuildLogLine(t,FormMonitor.MessageType.P8Gr,FormMonitor.MessageDirection.Receive,Schluesselwort.EmptyString),Log.Mode.most);
                    }

                }
                // Handle TIMESLOT response (e.g., TIMESLOT0)
                else if (rxData.StartsWith(Schluesselwort.SETDEVICE3))
                {
                    // Without a colon, timeslotSetting is null and SetDeviceInfo still receives
                    // the call.
                    var parts = rxData.Split(':');
                    var timeslotSetting = parts.Skip(1).FirstOrDefault()?.Trim();
                    Alarmmonitor.Class.SerialCom.PagerStatus.SetDeviceInfo(timeslot: timeslotSetting, issi: null, task: null);
                }
                // The remaining types are the payload lines of SDS messages; a report of the modem ('+')
                // that no branch above took is none
                else if (!rxData.StartsWith('+'))
                {
                    // The ISSI and header are copied under the lock once, so every handler below
                    // sees the same consistent pair even if a new header arrives meanwhile.
                    int lastssi;
                    string lastHeader;
                    lock (issiLock)
                    {
                        lastssi = lastIssi;
                        lastHeader = lastCtsdsrHeader;
                    }

                    // Callout frames first, then the common SDS handling
                    if (TryHandleCallout(rxData, lastHeader, lastssi, Schluesselwort.EmptyString))
                        return;

                    // Common SDS handling needs at least six characters, all of them hex, and no
                    // error prefix. The line stops here only when TryHandleCommon reports that it
                    // handled it; otherwise the checks below still run.
                    if (rxData.Length >= 6 &&
                                rxData.All(Uri.IsHexDigit) &&
                                !rxData.StartsWith(Schluesselwort.ERROR5400, StringComparison.OrdinalIgnoreCase) &&
                                SdsIncoming.TryHandleCommon(P8GrRadioDevice.Instance, StringTable.nF(), GetDeviceName(), lastssi, rxData, null)
                                )
                        return;

                    // Handle messages starting with the error prefix
                    if (rxData.StartsWith(Schluesselwort.ERROR5400, StringComparison.OrdinalIgnoreCase) && rxData.Length >= 8)
                    {
                        // The two characters at positions 6 and 7 are read as a hex number. For
                        // example "1F" gives 31, which appears in the message. The length check
                        // above guarantees that these characters exist.
                        string pagerCommand = rxData.Substring(6, 2);

                        int senderDecimal;

                        // If those two characters are not valid hex, nothing is shown.
                        if ((int.TryParse(pagerCommand, NumberStyles.HexNumber, null, out senderDecimal)))
                        {
                            string pagercommand = $"Invalid 13614 Message from Subscriber {senderDecimal} -- Please check console logs";
                            Log.AddLine(FormMonitor.BuildLogLine(pagercommand,FormMonitor.MessageType.System,FormMonitor.MessageDirection.Send,Schluesselwort.EmptyString),Log.Mode.most);
                            FormMonitor.GetThis()?.AddMainListBox(
                                pagercommand,
                                FormMonitor.MessageType.System,
                                FormMonitor.MessageDirection.Send,
                                Schluesselwort.EmptyString
                            );
                        }
                    }
                    // Handle 4-digit hex messages invalid 13614 command
                    else if (rxData.Length == 4 && rxData.StartsWith(Schluesselwort.INVALID13614))
                    {
                        // An unknown ISSI gives an empty sender name rather than null.
                        string logsender = Subscriber.GetNameFromIssi(lastssi) ?? ""; // extract sender name from issi
                        string statusLabel = "Invalid 13614 Message from Subscriber --- Please check console logs";
                        Log.AddLine(FormMonitor.BuildLogLine(statusLabel,FormMonitor.MessageType.SdsMessage,FormMonitor.MessageDirection.Receive,logsender),Log.Mode.most);

                        // Type: CTSDS-MESSAGE
                        FormMonitor.GetThis()?.AddMainListBox(
                            statusLabel,
                            FormMonitor.MessageType.SdsMessage,
                            FormMonitor.MessageDirection.Receive,
                            logsender, //Sender
                            WriteAll: false,
                            source: GetDeviceName()
                        );
                    }
                    // Handle 8-digit hex messages starting with "81820" and matching 4-digit messages as status messages
                    else if ((rxData.Length == 8 && (rxData.StartsWith(Schluesselwort.INVALID81820Mono) || rxData.StartsWith(Schluesselwort.INVALID81820))) ||
                             (rxData.Length == 4 && StringTable.aml().Length > 0 && rxData.Contains(StringTable.aml())))
                    {
                        // This branch covers 8-character lines with either prefix, and 4-character
                        // lines containing the configured table value. The table value must be
                        // non-empty, because an empty value would match every line.
                        string logsender = Subscriber.GetNameFromIssi(lastssi) ?? ""; // extract sender name from issi
                        string statusLabel = "Invalid 13614 Message from Subscriber --- Please check console logs";
                        Log.AddLine(FormMonitor.BuildLogLine(statusLabel,FormMonitor.MessageType.Status,FormMonitor.MessageDirection.Receive,logsender),Log.Mode.most);

                        //Type: ISSI ACK
                        FormMonitor.GetThis()?.AddMainListBox(
                            statusLabel,
                            FormMonitor.MessageType.Status,
                            FormMonitor.MessageDirection.Receive,
                            logsender, //Sender
                            false,
                            source: GetDeviceName()
                            );
                    }
                    else if (rxData.Length == 4 && rxData.Contains(Schluesselwort.ISSIZINE))
                    {
                        // Shown as a status entry, the same way as the branch above.
                        string logsender = Subscriber.GetNameFromIssi(lastssi) ?? ""; // extract sender name from issi
                        string infoText = "Invalid 13614 Message from Subscriber --- Please check console logs";
                        Log.AddLine(FormMonitor.BuildLogLine(infoText,FormMonitor.MessageType.Status,FormMonitor.MessageDirection.Receive,logsender),Log.Mode.most);
                        // Type: ISSI ACK
                        FormMonitor.GetThis()?.AddMainListBox(
                            infoText,
                            FormMonitor.MessageType.Status,
                            FormMonitor.MessageDirection.Receive,
                            logsender, //Sender
                            false,
                            source: GetDeviceName());
                    }
                    else
                    {
                        // 4-digit status messages
                        if (rxData.Length == 4 && IncomingStatus.Handle(lastssi, rxData, GetDeviceName()))
                        {
                            // A 4-character code that IncomingStatus handles ends processing.
                            // Unhandled 4-character codes fall through to the text and status
                            // checks.
                            return;
                        }

                        // Text and status SDS payloads
                        if ((rxData.Contains(StringTable.aCM()) && rxData.Contains(StringTable.aCm())) ||
                                    rxData.Contains(Schluesselwort.SIMPLEMSG) ||
                                    rxData.Contains(Schluesselwort.TEXTSDS8A) ||
                                    rxData.Contains(Schluesselwort.CTSDSRRAW))
                        {
                            // Payloads that contain both the alarm-pager and the start-command
                            // markers are skipped here, and so are payloads of 4 characters or
                            // fewer.
                            if (!(rxData.Contains(Schluesselwort.ALARMPAGER) && rxData.Contains(Schluesselwort.STARTCOMMANDSDS)) && rxData.Length > 4)
                            {
                                string n = Subscriber.GetNameFromIssi(lastssi) ?? "";
                                // The sender name comes from the header ISSI, and the empty device
                                // label makes ProcessSdsPayload use the pager's device name.
                                ProcessSdsPayload(rxData, n, lastssi, Schluesselwort.EmptyString);
                            }
                        }
                        else if (rxData.Contains(StringTable.amQ()))
                        {
                            // The sender name is looked up from the header ISSI, as in the other
                            // error branches.
                            string logsender = Subscriber.GetNameFromIssi(lastssi) ?? ""; // extract sender name from issi
                            string statusLabel = "Invalid 13614 Message from Subscriber --- Please check console logs";
                            
                            Log.AddLine(FormMonitor.BuildLogLine(statusLabel,FormMonitor.MessageType.SdsMessage,FormMonitor.MessageDirection.Receive,logsender),Log.Mode.most);
                            // Type: CTSDS-MESSAGE
                            FormMonitor.GetThis()?.AddMainListBox(
                                statusLabel,
                                FormMonitor.MessageType.SdsMessage,
                                FormMonitor.MessageDirection.Receive,
                                logsender, //Sender
                                WriteAll: false,
                                source: GetDeviceName()
                            );
                        }
                        else if (rxData.Contains(StringTable.amR()))
                        {
                            // Shown as an SDS message entry, like the branch above.
                            string logsender = Subscriber.GetNameFromIssi(lastssi) ?? ""; // extract sender name from issi
                            string statusLabel = "Invalid 13614 Message from Subscriber --- Please check console logs";

                            Log.AddLine(FormMonitor.BuildLogLine(statusLabel,FormMonitor.MessageType.SdsMessage,FormMonitor.MessageDirection.Receive,logsender),Log.Mode.most);
                            // Type: CTSDS-MESSAGE
                            FormMonitor.GetThis()?.AddMainListBox(
                                statusLabel,
                                FormMonitor.MessageType.SdsMessage,
                                FormMonitor.MessageDirection.Receive,
                                logsender, //Sender
                                WriteAll: false,
                                source: GetDeviceName()
                            );
                        }
                        else if (rxData.Contains(Schluesselwort.SIMPLEMSG2))
                        {
                            // Lines containing this keyword are taken as radio mode reports.
                            AlarmTypeFallback(rxData);
                        }
                    }
                }
            }
        }

        // deviceLabel identifies the slot that delivered the LIP report
        public static void HandleLipReport(string rxData, int issi, string deviceLabel = "")
        {
            // An unknown ISSI gives an empty name, and senderRef below then falls back to the
            // number.
            string name = Subscriber.GetNameFromIssi(issi) ?? "";
            // Parse can return null for an unreadable report. Later code checks for null before
            // reading any field.
            LipReport lip = LipParser.Parse(rxData);

            // Emergency state tracking
            bool emergencyGated = lip != null && lip.ReasonForSending == 2;
            // A reason-for-sending value of 2 is handled as an emergency. Such reports skip the
            // sender whitelist below.
            if (emergencyGated && lip != null)
            {
                // The state is read before Start, so started && !wasActive is true only at the
                // rising edge of an emergency.
                bool wasActive = EmergencyState.IsActive(issi);
                // For example, an unknown ISSI 1234567 is referred to as "1234567" in the list
                // entry and the device marker.
                string senderRef = string.IsNullOrWhiteSpace(name) ? issi.ToString() : name;
                // The device is marked on every emergency report, whether or not Start reports a
                // new start.
                bool started = EmergencyState.Start(issi, senderRef, deviceLabel);
                // sticky per-device emergency marker
                HandleMotorola.MarkEmergencyOnDevice(deviceLabel, senderRef);
                // Only the start edge fires the tone + list entry, not every refresh of an already-running emergency
                if (started && !wasActive)
                {
                    // The sound and the list entry fire once per emergency start, not on repeated
                    // reports.
                    HandleMotorola.PlayEmergencySound();
                    FormMonitor.AddMainListBoxStatic($"Statusmeldung {senderRef}", FormMonitor.MessageType.Funk,
                        FormMonitor.MessageDirection.Receive, senderRef, WriteAll: true,
                        source: deviceLabel);
                }
                // mirror the LIP position straight into the emergency state
                if (started && lip.HasFix)
                {
                    // HasFix is taken to mean both coordinates are present, which is why the
                    // values are read with the null-forgiving operator.
                    EmergencyState.SetPosition(issi, lip.Latitude!.Value, lip.Longitude!.Value);
                }
                else if (started)
                {
                    // Without an own fix the last known position of the subscriber is used.
                    Subscriber lastSub = Subscriber.GetSubscriberFromIssi(issi);
                    // A stored 0/0 pair counts as no known position, so nothing is seeded from it.
                    if (lastSub != null && (lastSub._LastLat != 0 || lastSub._LastLng != 0))
                    {
                        EmergencyState.SetPosition(issi, lastSub._LastLat, lastSub._LastLng);
                        Log.AddLine("EmergencyLipTrigger " + senderRef + ": keine fuer-SDS-taugliche Position, SDS-State-Seed genutzt" +
                            (lastSub._LastPositionTimestamp.HasValue ? $"{StringTable.GetCachedString406()}{lastSub._LastPositionTimestamp:dd.MM.yyyy HH:mm:ss}" : Schluesselwort.EmptyString) +
                            StringTable.GetCachedString108(), Log.Mode.minimal, StringTable.GetCachedString74(), deviceName: deviceLabel);
                    }
                }
                // The emergency is logged here at "minimal" level. If the sender also passes the
                // whitelist, it is logged again at "most" level below.
                Log.AddLine(FormMonitor.BuildLogLine(lip.BuildText(name),FormMonitor.MessageType.System,FormMonitor.MessageDirection.Receive,name),Log.Mode.minimal);
            }

            // Events (emergency) are not gated by the alarm-sender whitelist; position and plain
            // status reports are
            if (!emergencyGated && !StatusChangeProcessor.IsSenderAllowed(issi)) return;

            // A report that cannot be parsed is logged as raw text and goes no further.
            if (lip == null)
                Log.AddLine(FormMonitor.BuildLogLine($"LIP {rxData}",FormMonitor.MessageType.System,FormMonitor.MessageDirection.Receive,name),Log.Mode.most);
            else
                Log.AddLine(FormMonitor.BuildLogLine(lip.BuildText(name),FormMonitor.MessageType.System,FormMonitor.MessageDirection.Receive,name),Log.Mode.most);
            // Reports without a position fix stop after logging and leave the subscriber
            // unchanged.
            if (lip == null || !lip.HasFix) return;

            // Only known subscribers get position updates and forwarding.
            Subscriber sub = Subscriber.GetSubscriberFromIssi(issi);
            if (sub == null) return;

            double newLat = lip.Latitude.Value;
            double newLng = lip.Longitude.Value;

            bool distChanged;
            // The change test and all position fields are updated as one step under positionLock.
            lock (positionLock)
            {
                // Exact double comparison is used, so any difference in either coordinate counts
                // as a change.
                distChanged = sub._LastLat != newLat || sub._LastLng != newLng;
                sub._LastLat = newLat;
                sub._LastLng = newLng;
                // The timestamp, speed, direction and accuracy are refreshed even when the
                // coordinates are unchanged.
                sub._LastPositionTimestamp = DateTime.Now;
                // A speed that cannot be converted is stored as -1.
                sub._LastSpeedKmh = LipParser.VelocityKmh(lip.Velocity) ?? -1;
                sub._LastDirection = lip.Direction;
                sub._LastPositionAccuracy = lip.UncertaintyMeters;
            }
            // An unchanged position raises no event, saves nothing and forwards nothing.
            if (!distChanged) return;

            Subscriber.RaisePositionChanged(sub);
            // The subscriber data is written after the event handlers have run.
            Subscriber.WriteUser();

            // 1. DIVERA 24/7 position update
            foreach (var alarm in DIVERAAlarm.alarm_list)
            {
                // Only alarm entries with an access key receive the position.
                if (!string.IsNullOrEmpty(alarm._acceskey))
                {
                    // Task wird nicht awaited
                    _ = DiveraDispatcher.SendLocationAsync(alarm._acceskey, sub._LastLat, sub._LastLng, sub._Issi.ToString(), CancellationToken.None);
                }
            }

            // 2. BrivoZa server position update
            foreach (var ap in BrivoZaAlarm.alarm_list)
            {
                if (!string.IsNullOrEmpty(ap._acceskey))
                {
                    // The returned task is discarded, so this method does not wait for the server.
                    _ = BrivoZaClient.UpdatePositionAsync(ap._acceskey, sub._LastLat, sub._LastLng, sub._Issi.ToString());
                }
            }

            // 3. Fireboard position update
            if (Settings.UseFireboardStatus && Settings.UseFireboardPos &&
                Settings.FireboardStatusAuthKey != Schluesselwort.EmptyString)
            {
                // The Fireboard update needs the subscriber's current status in the status list.
                // If there is no match, the position is not sent.
                var sc = Status.FindByValue(sub._StatusValue);
                if (sc != null)
                {
                    // The status decimal is passed as a string together with the ISSI and the new
                    // coordinates.
                    FireboardClient.SetPosAsync(sc._statusDecimal.ToString(), sub._Issi, sub._LastLat, sub._LastLng,
                        null);
                }
            }
        }

        /// <summary>
        /// Finds the status entry whose hex value matches exactly, then logs it, lists it and sends
        /// it to Telegram. If no entry matches, nothing happens.
        /// </summary>
        public static void ShowTetraStatus(string tetraStatusValueHex, string senderName, int issi = 0)
        {
            // Decimal status nach Text auflösen
            foreach (var sc in Status.StatusList)
            {
                if (sc._status == tetraStatusValueHex)
                {
                    string conv_status = sc._statusName;

                    // An ISSI of 0, or a vehicle ISSI, is sent as an alarm-type message and gets
                    // the alarm icon. Any other ISSI is sent as information.
                    bool isFiremanAlarm = issi == 0 || ResourceStatus.IsVehicle(issi);
                    string msgForSend =
                        $"{Status.Icon(isFiremanAlarm)} {senderName}{Environment.NewLine}{conv_status}";

                    Log.AddLine(FormMonitor.BuildLogLine(conv_status,FormMonitor.MessageType.Status,FormMonitor.MessageDirection.Receive,senderName),Log.Mode.most);

                    FormMonitor.GetThis()?.AddMainListBox(conv_status, FormMonitor.MessageType.Status,
                        FormMonitor.MessageDirection.Receive, senderName, WriteAll: false, source: GetDeviceName());
                    SendMsgToTelegram.Send(isFiremanAlarm ? SendMsgToTelegram.MsgType.Alarm : SendMsgToTelegram.MsgType.Information, SendMsgToTelegram.TextPicture.Text, msgForSend, Schluesselwort.EmptyString,
                        false);
                    // Only the first matching status entry is used.
                    break;
                }
            }

        }

        /// <summary>Text/status SDS received from any device, handled the same way as the pager path.</summary>
        public static void HandleCalloutSds(string hex, int issi, string deviceLabel = "")
        {
            // Payloads of four characters or fewer are rejected, the same limit the pager path
            // applies before ProcessSdsPayload.
            if (string.IsNullOrWhiteSpace(hex) || hex.Length <= 4) return;
            // Unlike the pager path, the whitelist is checked before any handling, including plain
            // text SDS.
            if (!StatusChangeProcessor.IsSenderAllowed(issi)) return;
            string n = Subscriber.GetNameFromIssi(issi) ?? "";
            // The payload is trimmed and upper-cased, so the hex comparisons in ProcessSdsPayload
            // see the same case as on the pager path.
            ProcessSdsPayload(hex.Trim().ToUpperInvariant(), n, issi, deviceLabel);
        }

        // Handles text SDS, status responses and status changes of a sender
        private static void ProcessSdsPayload(string hex, string senderName, int issi, string deviceLabel = "")
        {
            // The fixed-position Substring calls throw on payloads that are too short. The catch
            // turns that into a log entry instead of letting it reach the caller.
            try
            {
                // Callers from other devices pass their own label. The pager path leaves it empty
                // and gets the pager's device name.
                string device = string.IsNullOrWhiteSpace(deviceLabel) ? GetDeviceName() : deviceLabel;

                // Plain text SDS
                if ((!hex.Contains(StringTable.aCM()) && hex.Substring(0, 3) == Schluesselwort.CTSDSRRAW) ||
                    hex.Substring(0, 3) == Schluesselwort.TEXTSDS8A)
                {
                    // The text starts at character 8. Everything before it is treated as the SDS
                    // header and is not shown.
                    SdsIncoming.HandleTextSds(SdsIncoming.HexToText(hex.Substring(8)), issi, senderName, device, Lip.ProcessorLogTopic);
                }

                // Response to a sent status request
                if (hex != null && hex.Length >= 16 &&
                    ((StringTable.acB().Length > 0 && hex.EndsWith(StringTable.acB(), StringComparison.OrdinalIgnoreCase)) ||
                     (StringTable.amu().Length > 0 && hex.EndsWith(StringTable.amu(), StringComparison.OrdinalIgnoreCase))))
                {
                    // Characters 9–10 are the response as hex and 12–15 the status. For example, a
                    // response of "0A" reaches ChangeResponse as "10".
                    string responseHex = hex.Substring(9, 2);
                    string statusValue = hex.Substring(12, 4);
                    Trigger.TriggerEngine.Process(Trigger.TriggerEventType.TetraStatus,
                        new Trigger.TriggerContext { Status = statusValue, SenderName = senderName, IsTetra = true, Issi = issi });
                    if (int.TryParse(responseHex, NumberStyles.HexNumber, null, out int response))
                    {
                        FormMonitor.GetThis()?.ChangeResponse(issi, statusValue, response.ToString(), false, null, device);
                    }
                }

                // Status change
                if (hex.Substring(7, 2) == StringTable.aCm())
                {
                    // Payloads starting with either of these two prefixes are not treated as
                    // status changes.
                    if (hex.Substring(0, 2) != StringTable.amV() && hex.Substring(0, 2) != StringTable.amv())
                    {
                        // Only the single hex digit at index 9 is used. For example "B" gives
                        // status 11.
                        int statusNumber = Convert.ToInt32(hex.Substring(9, 1), 16);
                        // Returning here also ends the method for senders that are not allowed,
                        // but only after the text and response handling above has run.
                        if (!StatusChangeProcessor.IsSenderAllowed(issi)) return;
                        if (IncomingStatus.IsSituationValue(statusNumber))
                        {
                            // Situation values are raised before the suppression check, so they
                            // fire even when the status change itself is suppressed.
                            IncomingStatus.RaiseSituation(issi, statusNumber, GetDeviceName());
                        }
                        // ShouldProcess is asked once per payload, not once per matching list
                        // entry.
                        bool suppressed = !StatusChangeProcessor.ShouldProcess(issi, statusNumber);
                        foreach (var st in Status.StatusList)
                        {
                            // Entries are compared by decimal text, so status 11 matches an entry
                            // whose _status is "11".
                            if (st._status != Convert.ToString(statusNumber)) continue;

                            if (!suppressed)
                                Trigger.TriggerEngine.Process(Trigger.TriggerEventType.TetraStatus,
                                    new Trigger.TriggerContext { Status = statusNumber.ToString(), SenderName = senderName, IsTetra = true, Issi = issi });
                            // Availability is saved even for suppressed changes. Only the trigger,
                            // log, list, Telegram and server output are held back.
                            Subscriber.SaveAvailability(issi, st._status);
                            if (suppressed) continue;

                            string statusName = st._statusName;
                            Log.AddLine(FormMonitor.BuildLogLine(statusName, FormMonitor.MessageType.Status, FormMonitor.MessageDirection.Receive, senderName), Log.Mode.minimal);
                            // With ShowOnlyAuthorisedSenders enabled, only known subscribers are
                            // shown and forwarded. The log entry above is written either way.
                            if (!Settings.ShowOnlyAuthorisedSenders || Subscriber.GetSubscriberFromIssi(issi) != null)
                            {
                                FormMonitor.GetThis()?.AddMainListBox(statusName, FormMonitor.MessageType.Status, FormMonitor.MessageDirection.Receive,
                                    senderName, false, Schluesselwort.EmptyString, device, StringTable.GetCachedString96());
                                string icon = Status.IconForIssi(issi);
                                SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Information, SendMsgToTelegram.TextPicture.Text,
                                    $"{icon} {senderName}{Environment.NewLine}{st._statusName}", Schluesselwort.EmptyString, false);
                                _ = BrivoZaClient.CheckStatusAsync(StringTable.GetCachedString100(),
                                    $"{icon} {senderName}{StringTable.pk()}{st._statusName}");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while handling the payload is logged in full at "most" level.
                Log.AddLine(Convert.ToString(e), Log.Mode.most);
            }
        }

        /// <summary>
        /// Builds an alarm from a callout frame, at most once per alarm ID. Alarm IDs whose
        /// subgroups never request the two-tone sound are not recorded, so a repeat of such a
        /// callout is processed again.
        /// </summary>
        private static async Task HandleCalloutRx(string hexconfigured, string senderName, string ctsdsrHeader, int gssi, string deviceLabel = "")
        {
            // Without a header the sender of the callout cannot be identified
            if (String.IsNullOrWhiteSpace(ctsdsrHeader))
            {
                // Without a header the sender is unknown, so the callout is dropped before the
                // semaphore is taken.
                Log.AddLine(
                    "Sendersidentifikaktion fehlgeschlagen. Sendetelefon hat keinen bekannten Namen." + Environment.NewLine +
                    "Der DigiPager kann eventuell keine Daten senden.",Log.Mode.minimal);
                return;
            }

            // The matching Release is in the finally block, so an exception or an early exit
            // cannot leave the semaphore held.
            await calloutSemaphore.WaitAsync();
            try
            {
                List<string> ListAlarmsubGroup = new List<string>();
                bool ShouldPlaySD2_TwoToneAlarmSound = false;
                // The alarm data is parsed from both the hex frame and the header text.
                CallOut.AlarmData calloutdata = new CallOut.AlarmData(hexconfigured, ctsdsrHeader);
                string LogText = "Alarm " + calloutdata.Alarmtext + StringTable.GetCachedString205();
                Log.AddLine(FormMonitor.BuildLogLine(LogText,FormMonitor.MessageType.Callout,FormMonitor.MessageDirection.Receive,senderName),Log.Mode.minimal,
                    StringTable.GetCachedString65(), deviceName: string.IsNullOrWhiteSpace(deviceLabel) ? GetDeviceName() : deviceLabel);

                // An ID already in the list only logs that the tone was played before.
                if (!AlarmedCallOutId.Contains(calloutdata.AlarmId))
                {
                    // The 30-minute timespan and the ID are passed to the logger along with the
                    // message.
                    Log.AddLine($"AlarmId {calloutdata.AlarmId} empfangen",Log.Mode.minimal, StringTable.GetCachedString65(), timespan:TimeSpan.FromMinutes(30), id:calloutdata.AlarmId);
                    // Subgroups are read from the text before the regexes remove the bracketed
                    // markers.
                    ListAlarmsubGroup = CallOut.GetSubGroups(calloutdata.Alarmtext);
                    // This removes markers such as " (+3)", and the next regex removes markers
                    // such as " (12)". For example "Brand (+3) Halle (12)" becomes "Brand Halle".
                    calloutdata.Alarmtext = Regex.Replace(calloutdata.Alarmtext, @"\s*\(\+\d+\)", Schluesselwort.EmptyString);
                    calloutdata.Alarmtext = Regex.Replace(calloutdata.Alarmtext, @"\s*\(\d+\)", Schluesselwort.EmptyString);
                    // For later alarm progress
                    string textalarmanf= calloutdata.Alarmtext;
                    // Leading commas and spaces are trimmed, so ", Brand" becomes "Brand". If
                    // nothing is left, the text becomes "ALARM".
                    calloutdata.Alarmtext = calloutdata.Alarmtext.TrimStart(',', ' ');
                    if (string.IsNullOrWhiteSpace(calloutdata.Alarmtext))
                    {
                        calloutdata.Alarmtext = "ALARM";
                    }
                    // For later alarm progress
                    textalarmanf = calloutdata.Alarmtext;

                    // Iterate over the result list
                    foreach (var ListAlarmgroup_Item in ListAlarmsubGroup.Where(subAdresse => !string.IsNullOrWhiteSpace(subAdresse)))
                    {
                        // The first two characters of the sub address form the subgroup name. For
                        // example "05…" looks up SGSSI plus "05". The sub address must have at
                        // least two characters.
                        var nameSubGroup = Schluesselwort.SGSSI + ListAlarmgroup_Item.Substring(0, 2);
                        var subGSSIItem =
                            SubGroups.SubGroupsList.FirstOrDefault(c => c._GSSI == gssi && c._SubGroup == nameSubGroup);

                        // Subgroups not configured for this GSSI are skipped, and their timestamps
                        // are not touched.
                        if (subGSSIItem == null) continue;

                        // The alarm time is stamped on every matched subgroup, whatever its
                        // display mode.
                        subGSSIItem._TimeStampAlarm = DateTime.Now;
                        int showalarm = subGSSIItem._ShowAlarm;

                        // Mode 0 only marks the subgroup, mode 1 marks it and requests the sound,
                        // and mode 2 clears the mark. Any other value changes nothing beyond the
                        // timestamp.
                        switch (showalarm)
                        {
                            case 0:
                                subGSSIItem._IsAlarmed = true;
                                Log.AddLine($"SGSSI {subGSSIItem._NameSubGroup} nur TemplateLog",Log.Mode.minimal);
                                break;
                            case 1:
                                ShouldPlaySD2_TwoToneAlarmSound = true;
                                subGSSIItem._IsAlarmed = true;
                                Log.AddLine($"SGSSI {subGSSIItem._NameSubGroup} Log und SD2 Alarmton", Log.Mode.minimal);
                                break;
                            case 2:
                                subGSSIItem._IsAlarmed = false;
                                break;
                            default:
                                break;
                        }
                    }

                    // An alarm is created and the ID recorded only when at least one matched
                    // subgroup uses mode 1.
                    if (ShouldPlaySD2_TwoToneAlarmSound)
                    {
                        Log.AddLine($"Alarm über SD2 Alarmton auf allen Kanalen freigegeben",Log.Mode.most);
                        
                        AlarmedCallOutId.Add(calloutdata.AlarmId);
                        
                        // A running alarm that is at least 5 minutes old is reset before the new
                        // one is added.
                        if (FormMonitor.AlarmIsActive && FormMonitor.GetThis()?.IncidentElapsedMinutes >= 5)
                        {
                            FormMonitor.GetThis()?.ResetAlert("Die letzten 5 min Alarme ignorieren");
                        }
                        // Create alarmdata
                        FullAlarmData fullalarmdata =
                            FullAlarmData.ConvertP8GRTextToServerData(textalarmanf, calloutdata.AlarmId);
                        // The callout ID is stored on the alarm so it can be matched with later
                        // frames.
                        fullalarmdata.TetraCallOutIds.Add(calloutdata.AlarmId);
                        fullalarmdata.Einsatznummer = Schluesselwort.EmptyString;
                        fullalarmdata.Source = FullAlarmData.AlarmSource.Tetra;
                        fullalarmdata.Sender = senderName;
                        fullalarmdata.Severity = Severity.GetSeverity(calloutdata.AlarmSeverityLevel);
                        fullalarmdata.DateTimeAlarm = DateTime.Now;
                        fullalarmdata.SenderISSI = calloutdata.SenderISSI;

                        // Every extracted sub address becomes a SubAddress under this GSSI,
                        // including those skipped above.
                        fullalarmdata.SubAdressList = ListAlarmsubGroup.Select(a => new SubAddress(gssi, a))
                            .ToList();
                        fullalarmdata.SoSi = Severity.GetSeverity(calloutdata.AlarmSeverityLevel).Sosi;
                        fullalarmdata.Source = FullAlarmData.AlarmSource.Tetra;
                        fullalarmdata.SenderISSI = calloutdata.SenderISSI;

                        // The alarm is added before geocoding. The coordinates are set afterwards
                        // on the same object.
                        FormMonitor.GetThis()?._alarmManager.AddAlarm(fullalarmdata);

                        if (!string.IsNullOrWhiteSpace(fullalarmdata.Strasse))
                        {
                            // The street and the town are joined with a space for the lookup. If
                            // nothing is found, the coordinates stay unset.
                            var coord = await GeoCoder.GetCoordinatesAsync(fullalarmdata.Strasse + " "+ fullalarmdata.Ort);
                            if (coord.HasValue)
                            {
                                fullalarmdata.Latitude = coord.Value.Item1;
                                fullalarmdata.Longitude = coord.Value.Item2;
                            }
                        }                        
                    }
                }
                else
                {
                    // The repeat of an already alarmed ID is only logged.
                    Log.AddLine($"Ton wurde schon gespielt für AlarmID {calloutdata.AlarmId}",Log.Mode.most);
                }
            }
            finally
            {
                calloutSemaphore.Release();
            }
        }

        // Switches the radio mode between DMO and TMO
        private static void AlarmTypeFallback(string Rxdata)
        {
            // Both checks are independent. A line containing both '1' and '0' runs both, and the
            // second one decides IsTMO.
            if (Rxdata.Contains('1'))
            {
                string tetramodeterm = "RadioModeChangeTMO";
                Log.AddLine(FormMonitor.BuildLogLine(tetramodeterm, FormMonitor.MessageType.P8Gr, FormMonitor.MessageDirection.Receive, Schluesselwort.EmptyString),Log.Mode.most);
                // Invoke runs the change on the send window's UI thread and waits for it to
                // finish.
                FormMonitor.FrmSend.Dispatcher.Invoke(() => FormMonitor.FrmSend.SetDmoActive());
                FormMonitor.GetThis()?.IsTMO = false;
            }

            if (Rxdata.Contains('0'))
            {
                string tetramodedmo = "RadioModeChangeDMO";
                Log.AddLine(FormMonitor.BuildLogLine(tetramodedmo, FormMonitor.MessageType.P8Gr, FormMonitor.MessageDirection.Receive, Schluesselwort.EmptyString),Log.Mode.most);
                FormMonitor.FrmSend.Dispatcher.Invoke(() => FormMonitor.FrmSend.SetTmoActive());
                FormMonitor.GetThis()?.IsTMO = true;
            }
        }

        // Detects whether a hex string is a callout frame
        public static bool IsCalloutFrame(string hex)
        {
            // Frames of 15 characters or fewer are never callouts, which also ensures the
            // substring at index 6 exists.
            if (string.IsNullOrWhiteSpace(hex) || hex.Length <= 15) //less makes no sense could also be only command frame
                return false;

            // RXCTSDSR: 6-char prefix + command
            if (hex.StartsWith(Schluesselwort.RXCTSDSR, StringComparison.OrdinalIgnoreCase))
                return hex.Substring(6, 3) == Schluesselwort.STARTCOMMANDSDS || hex.Substring(6, 3) == Schluesselwort.ALARMPAGER;

            // Second frame type: only the start command counts
            if (hex.StartsWith(StringTable.amy(), StringComparison.OrdinalIgnoreCase))
                return hex.Substring(6, 3) == Schluesselwort.STARTCOMMANDSDS;

            // Any other prefix is not a callout frame.
            return false;
        }

        // 14.01.2026 - Check and route Callout message through HandleCalloutRx
        public static bool TryHandleCallout(string hex, string ctsdsrHeader, int senderIssi, string deviceLabel = "")
        {
            if (!IsCalloutFrame(hex))      
                return false;

            // An unknown sender ISSI gives an empty name.
            string senderName = Subscriber.GetNameFromIssi(senderIssi) ?? "";
            // Extract GSSI from the header
            int aktuellegssiremote = ExtractGssiFromHeader(ctsdsrHeader);
            // The returned task is not awaited, so the caller goes on while the alarm waits on the
            // semaphore.
            HandleCalloutRx(hex, senderName, ctsdsrHeader, aktuellegssiremote, deviceLabel);

            return true;
        }

        /// <summary>
        /// Returns the group ISSI from field 3 of the header, or 0 when there is no header or the
        /// field is missing or cannot be parsed.
        /// </summary>
        private static int ExtractGssiFromHeader(string ctsdsrHeader)
        {
            if (string.IsNullOrWhiteSpace(ctsdsrHeader))
                return 0;

            // RXCTSDSR Header Format: "Message, ISSI1, ISSI2, GSSI, GroupName"
            // e.g.: RXCTSDSR:,26100800,26408201,26100800,TMO-GSSI

            int colonIndex = ctsdsrHeader.IndexOf(':');
            // With the documented example, content is ",26100800,26408201,26100800,TMO-GSSI". It
            // splits into five parts with an empty first one, so index 3 is the third number in
            // the list.
            string content = colonIndex >= 0 ? ctsdsrHeader.Substring(colonIndex + 1) : ctsdsrHeader;

            // Splitting is done without trimming, so surrounding spaces reach TryParseIssiLast7
            // unchanged.
            string[] parts = content.Split(',');

            // Get GSSI from Index 3 (0-based)
            if (parts.Length >= 4 && Functions.TryParseIssiLast7(parts[3], out var gssi))
            {
                return gssi;
            }

            // A GSSI of 0 only matches subgroups configured with _GSSI 0 in HandleCalloutRx.
            return 0;
        }
    }
}
