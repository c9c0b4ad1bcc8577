/*
 * Drives Motorola radios over AT command lines. AddDevice registers each device once, hooks its
 * line and connection events, and starts a 30-second poll loop for local devices only. Every
 * received line goes through OnLine, which dispatches on its prefix and updates the device's
 * fields. A +CTSDSR header is parked per device in pendingSds until the next line arrives, and
 * that line is handled as the SDS payload when it is hex. Opening a connection triggers the
 * identity queries, whose +CNUMF answer feeds the license check. The call methods send AT
 * sequences and track the press time in pttHeld. UI updates are posted to the dispatcher.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using AlarmJobs;
using Alarmmonitor.Class.Code;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Form;
using Localization;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>
    /// Verarbeitet die Meldungen der Motorola-Funkgeräte (ComToMotorola) nach TETRA-PEI (ETSI EN 300 392-5):
    /// Kennung und Lizenz (+CNUMF), Feldstärke (+CSQ), Gruppe (+CTGS), Betriebsart (+CTOM), Geräteangaben
    /// (+GMI/+GMM/+GSN/+GMR), eingehende SDS (+CTSDSR mit folgender Hex-Zeile: Status, LIP, Text, Callout)
    /// und Rufe (+CTICN, +CTCC, +CTXG, +CTCR). Lokale Geräte fragt er beim Verbinden und alle 30 s ab;
    /// Netz-Geräte bekommen die Zeilen des Servers (FeedRemoteLine) und werden nicht abgefragt.
    /// </summary>
    public class HandleMotorola
    {
        /// <summary>
        /// A reply ends at a line that is exactly "OK" or at any line containing "ERROR" (see
        /// IsTerminal).
        /// </summary>
        private const string Ok = "OK";
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Holds a +CTSDSR header between its line and the payload line that follows it: AI service
        /// from field 0 and the calling party from field 1 as a number, which is 0 when the header
        /// has only one field.
        /// </summary>
        private sealed class SdsHeader
        {
            public string Line = "";
            public int AiService;
            public int Issi;
        }

        /// <summary>
        /// Registered devices; the list is its own lock and is used for de-duplication and by the
        /// Simulate methods, which take its first entry.
        /// </summary>
        private readonly List<ComToMotorola> devices = new();
        /// <summary>
        /// At most one waiting header per device; a second header replaces the first, and the next
        /// line from that device consumes it.
        /// </summary>
        private readonly ConcurrentDictionary<ComToMotorola, SdsHeader> pendingSds = new();
        /// <summary>
        /// Time when the talk key was pressed or last reported held. StartGroupCall and NotePttHeld
        /// set it; EndGroupCall and HangUpCall remove it.
        /// </summary>
        private readonly ConcurrentDictionary<ComToMotorola, DateTime> pttHeld = new();

        /// <summary>
        /// The same instance is added only once. The early return also keeps its event handlers
        /// from being attached twice, and they are attached after the lock is released.
        /// </summary>
        public void AddDevice(ComToMotorola dev)
        {
            lock (devices)
            {
                if (devices.Contains(dev)) return;
                devices.Add(dev);
            }
            // The lambda captures dev, so OnLine knows which device a line came from.
            dev.OnRawLineReceived += line => OnLine(dev, line);
            dev.OnConnectionChanged += OnConnectionChanged;
            // Network devices get their lines from the server and are never polled.
            if (!dev.IsNetworkDevice)
                BackgroundWork.Run("Motorola-Abfrage " + dev.Id, () => PollLoopAsync(dev), StringTable.GetCachedString74());
        }

        /// <summary>
        /// The index passed to the name resolver is -1 when the device is not in
        /// FormMonitor.ComToMotorolaList.
        /// </summary>
        private static string NameOf(ComToMotorola dev) =>
            RadioDeviceResolver.GetDeviceName(dev, FormMonitor.ComToMotorolaList.IndexOf(dev));

        // ---------------------------------------------------------------
        // Abfragen
        // ---------------------------------------------------------------

        private static bool IsTerminal(string line) =>
            line.Trim() == Ok || line.Contains("ERROR", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sends one command and gathers its reply lines until IsTerminal matches, with 4000 passed
        /// to SendAtAsync as its limit.
        /// </summary>
        private static Task<List<string>> AskAsync(ComToMotorola dev, string cmd) => dev.SendAtAsync(cmd, IsTerminal, 4000);

        private void OnConnectionChanged(ComToMotorola dev, bool open)
        {
            // A repeated open event keeps the earlier ConnectedSince because of the ??; a close
            // clears it.
            dev.ConnectedSince = open ? dev.ConnectedSince ?? DateTime.Now : null;
            // Skipped when there is no Application; otherwise the UI update is posted to the
            // dispatcher instead of being run on the calling thread.
            Application.Current?.Dispatcher.BeginInvoke(() => RadioControlManager.UpdateDeviceState(dev, open));
            if (open && !dev.IsNetworkDevice)
                _ = QueryIdentityAsync(dev);
        }

        /// <summary>
        /// Asks for identity, device data, mode, group and signal in this order. The returned lines
        /// are not read here; the prefixes they carry are parsed in OnLine.
        /// </summary>
        private static async Task QueryIdentityAsync(ComToMotorola dev)
        {
            try
            {
                foreach (string cmd in new[] { "AT+CNUMF?", "AT+GMI?", "AT+GMM?", "AT+GSN?", "AT+GMR?", "AT+CTOM?", "AT+CTGS?", "AT+CSQ?" })
                {
                    // If the port closes partway through, the remaining queries are dropped.
                    if (!dev.IsOpen) return;
                    await AskAsync(dev, cmd);
                }
            }
            catch (Exception ex)
            {
                Log.AddLine("Motorola " + dev.Id + ": " + ex.Message, Log.Mode.most, StringTable.GetCachedString74());
            }
        }

        /// <summary>
        /// Runs for the life of the program with no cancellation. The first poll comes 30 s after
        /// start. A closed port or an active call only skips that round, so polling resumes once
        /// the port reopens or the call ends.
        /// </summary>
        private static async Task PollLoopAsync(ComToMotorola dev)
        {
            while (true)
            {
                await Task.Delay(PollInterval);
                if (!dev.IsOpen || dev.ActiveCallInstance != 0) continue;
                await AskAsync(dev, "AT+CSQ?");
                await AskAsync(dev, "AT+CTGS?");
                await AskAsync(dev, "AT+CTOM?");
            }
        }

        // ---------------------------------------------------------------
        // Empfangene Zeilen
        // ---------------------------------------------------------------

        private static string[] Fields(string line)
        {
            // Without a colon, the whole line is split. Fields are trimmed of blanks and quotes,
            // so "+CTGS: 1,\"1001\"" gives ["1", "1001"]. Split always yields at least one
            // element, so f[0] exists.
            int colon = line.IndexOf(':');
            return line.Substring(colon + 1).Split(',').Select(f => f.Trim().Trim('"')).ToArray();
        }

        /// <summary>
        /// Gives -1 for a missing or non-numeric field; callers clamp it with Math.Max or test it
        /// with &gt;= 0.
        /// </summary>
        private static int Int(string[] f, int i) =>
            i < f.Length && int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : -1;

        /// <summary>
        /// Needs at least two characters, all of them hex digits; a decimal-only line such as "12"
        /// also passes.
        /// </summary>
        private static bool IsHex(string line) => line.Length >= 2 && line.All(Uri.IsHexDigit);

        private void OnLine(ComToMotorola dev, string raw)
        {
            string line = (raw ?? "").Trim();
            if (line.Length == 0) return;
            try
            {
                // The header is removed before the hex test, so a non-hex line drops the waiting
                // header and is then parsed as an ordinary line below.
                if (pendingSds.TryRemove(dev, out SdsHeader? header) && IsHex(line))
                {
                    HandleSds(dev, header, line);
                    return;
                }

                string[] f = Fields(line);
                // Only stores the header; the SDS is handled when the following hex line arrives.
                if (line.StartsWith("+CTSDSR:", StringComparison.OrdinalIgnoreCase))
                    pendingSds[dev] = new SdsHeader { Line = line, AiService = Int(f, 0), Issi = f.Length > 1 ? TetraId.Number(f[1]) : 0 };
                else if (line.StartsWith("+CNUMF:", StringComparison.OrdinalIgnoreCase))
                    CheckIdentity(dev, f.Length > 1 ? f[1] : f[0]);
                else if (line.StartsWith("+CSQ:", StringComparison.OrdinalIgnoreCase))
                    dev.Rssi = Int(f, 0);
                else if (line.StartsWith("+CTGS:", StringComparison.OrdinalIgnoreCase))
                {
                    // The group is taken from the second field when present; RadioSwitchState is
                    // told only after dev.Group is set.
                    dev.Group = f.Length > 1 ? f[1] : f[0];
                    RadioSwitchState.NoteGroupAnswer(dev);
                }
                else if (line.StartsWith("+CTOM:", StringComparison.OrdinalIgnoreCase) && Int(f, 0) >= 0)
                {
                    // The parsed number is cast to Mode as it is, without checking it against the
                    // enum's members.
                    dev.AiMode = (ComToMotorola.Mode)Int(f, 0);
                    RadioSwitchState.NoteModeAnswer(dev);
                    Application.Current?.Dispatcher.BeginInvoke(() => RadioControlManager.UpdateDeviceMode(dev));
                }
                else if (line.StartsWith("+GMI:", StringComparison.OrdinalIgnoreCase)) dev.Manufacturer = f[0];
                else if (line.StartsWith("+GMM:", StringComparison.OrdinalIgnoreCase)) dev.Opta = f[0];
                else if (line.StartsWith("+GSN:", StringComparison.OrdinalIgnoreCase)) dev.SerialNumber = f[0];
                else if (line.StartsWith("+GMR:", StringComparison.OrdinalIgnoreCase)) dev.FirmwareVersion = f[0];
                else if (line.StartsWith("+CTICN:", StringComparison.OrdinalIgnoreCase))
                {
                    // <CC instance>,<call status>,<AI service>,<calling party type>,<calling party>, …
                    dev.ActiveCallInstance = Math.Max(Int(f, 0), 0);
                    // The caller is field 4. The subscriber name is used when one is found,
                    // otherwise the raw caller text.
                    string caller = f.Length > 4 ? f[4] : "";
                    dev.PrivateCallWith = Subscriber.GetNameFromIssi(TetraId.Number(caller)) ?? caller;
                    dev.RaiseUserInfo("Ruf von " + dev.PrivateCallWith, TetraId.Short(caller));
                }
                else if (line.StartsWith("+CTCC:", StringComparison.OrdinalIgnoreCase))
                    dev.ActiveCallInstance = Math.Max(Int(f, 0), 0);
                else if (line.StartsWith("+CTXG:", StringComparison.OrdinalIgnoreCase))
                    OnTransmitGrant(f);
                else if (line.StartsWith("+CTCR:", StringComparison.OrdinalIgnoreCase))
                {
                    // Call release clears both call fields.
                    dev.ActiveCallInstance = 0;
                    dev.PrivateCallWith = "";
                }
            }
            catch (Exception ex)
            {
                // An exception here is logged and affects only this line; later lines are still
                // processed.
                Log.AddLine("HandleMotorola " + dev.Id + ": " + ex.Message, Log.Mode.most, StringTable.GetCachedString74());
            }
        }

        /// <summary>Sprecher in der Gruppe (+CTXG: …, TPI am Ende): sein Sprechwunsch ist erledigt, wenn so eingestellt.</summary>
        private static void OnTransmitGrant(string[] f)
        {
            // Works only when SwRemoveOnTalk is on. The talker is the last field, shortened with
            // TetraId.Short; an empty result removes nothing.
            if (!Settings.SwRemoveOnTalk || f.Length == 0) return;
            string talker = TetraId.Short(f[^1]);
            if (talker.Length > 0) SpeechRequest.RemoveSpeakRequest(talker);
        }

        /// <summary>
        /// Steps in order: sender check, 16-bit status, callout frames, common SDS handling, and
        /// HandleCalloutSds as the last fallback. Each step that handles the SDS ends it. For
        /// example, AI service 13 with a four-character payload goes to IncomingStatus.Handle only.
        /// </summary>
        private static void HandleSds(ComToMotorola dev, SdsHeader header, string hex)
        {
            string name = NameOf(dev);
            // A sender that StatusChangeProcessor rejects stops the SDS before any of the handlers
            // run.
            if (!StatusChangeProcessorAllows(header.Issi)) return;

            // AI-Dienst 13: Status (16 Bit)
            if (header.AiService == 13 && hex.Length == 4)
            {
                IncomingStatus.Handle(header.Issi, hex, name);
                return;
            }

            // Callout frames first, then the common SDS handling, as on the pager
            if (PagerRxProcessor.TryHandleCallout(hex, header.Line, header.Issi, name))
                return;
            // The wrapper and the callback let the common handler post text lines to this device's
            // UI entry through the dispatcher.
            var device = new MotorolaRadioDevice(dev, name);
            if (SdsIncoming.TryHandleCommon(device, dev.Id, name, header.Issi, hex,
                    (text, issi) => Application.Current?.Dispatcher.BeginInvoke(() => RadioControlManager.AddLineRemote(dev.Id, text, issi))))
                return;
            PagerRxProcessor.HandleCalloutSds(hex, header.Issi, name);
        }

        private static bool StatusChangeProcessorAllows(int issi) => Alarm.StatusChangeProcessor.IsSenderAllowed(issi);

        // ---------------------------------------------------------------
        // Lizenz
        // ---------------------------------------------------------------

        /// <summary>Die eigene ISSI des Funkgeräts muss in der Lizenz stehen, sonst wird es gesperrt.</summary>
        private void CheckIdentity(ComToMotorola dev, string itsi)
        {
            // An identity that shortens to empty is ignored. Otherwise ISSI is stored before the
            // license check, so it is set even on a blocked device.
            string issi = TetraId.Short(itsi);
            if (issi.Length == 0) return;
            dev.ISSI = issi;
            if (License.HasIssi(issi))
            {
                License.NotifyIssiSeen(issi);
                return;
            }
            // An unlicensed ISSI is logged and the device is blocked. In server mode the block is
            // also broadcast with the device's list index (clamped to 0 when not found) and the
            // ISSI, separated by "|".
            Log.AddLine($"License check failed {issi} ({dev.Id}) was not found in approved list", Log.Mode.most, StringTable.GetCachedString74());
            ApplyLicenseBlock(dev, issi);
            if (Settings.UseServerClient && Settings.Server)
            {
                int index = FormMonitor.ComToMotorolaList.IndexOf(dev);
                FormMonitor.TryBroadcast(StringTable.RadioLicensePrefix() + StringTable.ServerClientKeyPrefix() + Math.Max(index, 0) + "|" + issi);
            }
        }

        /// <summary>
        /// Public so a block can be applied from outside this class. A null device is ignored, and
        /// the UI is updated only when BlockForLicense returns true.
        /// </summary>
        public void ApplyLicenseBlock(ComToMotorola dev, string issi)
        {
            if (dev == null) return;
            if (dev.BlockForLicense(issi))
                Application.Current?.Dispatcher.BeginInvoke(() => RadioControlManager.UpdateDeviceState(dev, false));
        }

        // ---------------------------------------------------------------
        // Rufe
        // ---------------------------------------------------------------

        /// <summary>Gruppenruf in der eingestellten Gruppe; läuft schon ein Ruf, wird nur Senderecht angefordert.</summary>
        public void StartGroupCall(ComToMotorola dev)
        {
            // Runs on the thread pool, so the caller does not wait for the radio. The press time
            // is recorded first, even when no call follows. With an active call, AT+CTXD asks for
            // transmit rights on that instance. Otherwise a non-empty group is dialled after the
            // call setup.
            _ = Task.Run(async () =>
            {
                pttHeld[dev] = DateTime.Now;
                if (dev.ActiveCallInstance != 0)
                {
                    await AskAsync(dev, "AT+CTXD=" + dev.ActiveCallInstance + ",0");
                    return;
                }
                string group = TetraId.Short(dev.Group);
                if (group.Length == 0) return;
                // Gruppenruf, simplex, Priorität 0
                await AskAsync(dev, "AT+CTSDC=0,0,0,1,1,0,1,1,0,0");
                await AskAsync(dev, "ATD" + group);
            });
        }

        /// <summary>Die Sprechtaste wird weiter gehalten (Fernbedienung vom Client).</summary>
        public void NotePttHeld(ComToMotorola dev) => pttHeld[dev] = DateTime.Now;

        /// <summary>Sprechtaste losgelassen: Senden beenden, der Ruf bleibt bestehen.</summary>
        public void EndGroupCall(ComToMotorola dev)
        {
            // The press record is removed in every case. AT+CUTXC is sent only when a call
            // instance is known, and the reply is not awaited.
            pttHeld.TryRemove(dev, out _);
            if (dev.ActiveCallInstance != 0)
                _ = AskAsync(dev, "AT+CUTXC=" + dev.ActiveCallInstance);
        }

        public void HangUpCall(ComToMotorola dev)
        {
            // ATH is sent without waiting, and the call fields are cleared at once instead of
            // waiting for +CTCR.
            pttHeld.TryRemove(dev, out _);
            _ = AskAsync(dev, "ATH");
            dev.ActiveCallInstance = 0;
            dev.PrivateCallWith = "";
        }

        /// <summary>Einzelruf (Halbduplex) an eine ISSI; true, wenn das Funkgerät den Ruf annimmt.</summary>
        public async Task<bool> StartPrivateCallAsync(ComToMotorola dev, string issi, string name)
        {
            // Returns false without sending anything for a closed device or an empty target.
            if (dev == null || !dev.IsOpen) return false;
            string target = TetraId.Short(issi);
            if (target.Length == 0) return false;
            await AskAsync(dev, "AT+CTSDC=0,0,0,1,0,0,1,0,0,0");
            List<string> answer = await AskAsync(dev, "ATD" + target);
            // Success needs a reply line that is exactly "OK" or starts with "+CTOCP"; a reply
            // ending in ERROR without either gives false. PrivateCallWith takes the given name, or
            // the target when the name is blank.
            bool ok = answer.Any(l => l.Trim() == Ok || l.StartsWith("+CTOCP", StringComparison.OrdinalIgnoreCase));
            if (ok) dev.PrivateCallWith = string.IsNullOrWhiteSpace(name) ? target : name;
            return ok;
        }

        // ---------------------------------------------------------------
        // Notruf
        // ---------------------------------------------------------------

        /// <summary>Markiert das Funkgerät (Anzeigename oder Id), über das ein Notruf kam.</summary>
        public static void MarkEmergencyOnDevice(string deviceLabel, string sender)
        {
            // Matches the display name or the Id without regard to case, and flags every matching
            // device, not just the first; with no match nothing changes.
            foreach (ComToMotorola dev in FormMonitor.ComToMotorolaList)
            {
                if (!string.Equals(NameOf(dev), deviceLabel, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(dev.Id, deviceLabel, StringComparison.OrdinalIgnoreCase)) continue;
                dev.EmergencyActive = true;
                dev.EmergencyFrom = sender;
                // The UI refresh passes the device's current open state.
                Application.Current?.Dispatcher.BeginInvoke(() => RadioControlManager.UpdateDeviceState(dev, dev.IsOpen));
            }
        }

        public static void PlayEmergencySound()
        {
            // The emergency sound plays only when audio for emergencies is enabled in Settings.
            if (Settings.UseAudioEmergency) AudioPlayer.Play(Settings.AudioEmergencyPath);
        }

        // ---------------------------------------------------------------
        // Fehlertexte und Test (PagerRxDebugWindow)
        // ---------------------------------------------------------------

        public static string DescribeCmeError(int code) => code switch
        {
            0 => "Ungültige Anfrage",
            1 => "Nicht unterstützt",
            2 => "Funkgerät nicht bereit",
            3 => "Nicht erlaubt",
            4 => "Nicht unterstützt",
            30 => "Kein Netz",
            _ => "Fehler " + code
        };

        /// <summary>Spielt Kopf- und Datenzeile einer SDS durch das erste Funkgerät, als wären sie empfangen.</summary>
        public string SimulateCallout(string headerLine, string payloadHex)
        {
            // Takes the first registered device. Feeding both lines through OnLine means the
            // payload follows the same path as a received SDS, so it must pass IsHex to be handled
            // as the payload.
            ComToMotorola? dev;
            lock (devices) dev = devices.FirstOrDefault();
            if (dev == null) return "kein Funkgerät";
            OnLine(dev, headerLine);
            OnLine(dev, payloadHex);
            return NameOf(dev);
        }

        /// <summary>Startet oder beendet einen Test-Notruf der ISSI.</summary>
        public void SimulateEmergency(string subscriber, bool enable)
        {
            // The sender is the subscriber's name, or the given text when no name is found. The
            // label is empty when no device is registered.
            int issi = TetraId.Number(subscriber);
            string sender = Subscriber.GetNameFromIssi(issi) ?? subscriber;
            ComToMotorola? dev;
            lock (devices) dev = devices.FirstOrDefault();
            string label = dev == null ? "" : NameOf(dev);
            if (!enable)
            {
                // Stopping clears the emergency flag only on the first device.
                EmergencyState.Stop(issi);
                if (dev != null) dev.EmergencyActive = false;
                return;
            }
            // The sound plays only when Start returns true, but devices are marked on every
            // enable.
            if (EmergencyState.Start(issi, sender, label))
                PlayEmergencySound();
            MarkEmergencyOnDevice(label, sender);
        }
    }
}
