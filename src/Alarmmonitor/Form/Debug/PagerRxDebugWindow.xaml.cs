/*
 * A WPF debug window that injects simulated alarms into the application's receive paths and logs
 * every outcome in its own log box. Each handler reads keyword, message type and remarks from text
 * boxes, falling back to defaults, and always targets the fixed GSSI and subgroup. The handlers
 * write alarm JSON into the web server folder, send a DE alarm through DeAlarmRelay in the
 * background, or build a hex pager payload for PagerRxProcessor or the Motorola handler. Typed RX
 * lines and an emergency toggle are also supported. The static counter is shared by all instances
 * and rises with each test-number, file name or alarm action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alarmmonitor.Class.DE_Alarm;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using AlarmNotifications;
using Localization;

namespace Alarmmonitor.Form.Debug
{
    public partial class PagerRxDebugWindow : System.Windows.Window
    {
        /// <summary>
        /// Quick-select pairs: the first and third strings become button captions, and the second
        /// and fourth are the RX lines those buttons copy into the RX box.
        /// </summary>
        private const string TxtMeldebild1 = "TEST Funktionsprüfung";
        private const string TxtMeldebild2 = "Funktionsprüfung - kein Einsatz";

        private const string TxtMeldebild3 = "TEST - Funktionsprüfung, kein Einsatz";

        private const string TxtMeldebild4 = "TEST-Simulation - kein Einsatz";

        // Sequential counter appended to the test mission numbers
        private static int _testNumberCounter;

        // Fixed target for the test buttons
        private const int FixedGssi = 1234567;
        /// <summary>
        /// The leading '&amp;' is trimmed for the web JSON and pager payload but kept in the DE
        /// alarm's sub_groups list.
        /// </summary>
        private const string FixedSubGroup = "&01";

        // Fallback subscriber of the emergency toggle when the textbox holds no digits
        private const string EmergencyTestSubscriber = "5679543";

        // (button caption, RX line) per quick-select button
        private static readonly (string Stichwort, string RawMsg)[] s_quickTemplates =
        {
            (TxtMeldebild1, TxtMeldebild2),
            (TxtMeldebild3, TxtMeldebild4)
        };

        /// <summary>
        /// Only used for the 0–255 message number in TrySendAlert.
        /// </summary>
        private static readonly Random s_random = new();
        public PagerRxDebugWindow()
        {
            // Must run first, because BuildQuickButtons adds to SubGroupPanel and the lines below
            // fill XAML-defined boxes.
            this.InitializeComponent();

            BuildQuickButtons();

            // Bumped before the first number is formatted, so the first window's number ends in 1;
            // later windows continue from the shared value.
            _testNumberCounter++;
            this.MissionNumberBox.Text = GetNextTestNumber();
            this.RemarksBox.Text = StringTable.DefaultRemarksText();
            this.KeywordBox.Text = StringTable.DefaultKeywordText();
            this.MessageTypeBox.Text = StringTable.DefaultMessageTypeText();
            // Same text the first quick button would copy in.
            this.RxLineBox.Text = s_quickTemplates[0].RawMsg;
        }

        /// <summary>
        /// Prefix, current time in the timestamp format, a separator and the counter; with the
        /// counter at 3 the number ends in 3. It does not bump the counter itself; callers do.
        /// </summary>
        private static string GetNextTestNumber() =>
            $"{StringTable.TestNumberPrefix()}{DateTime.Now.ToString(StringTable.TimestampFormat())}{StringTable.GetCachedString268()}{_testNumberCounter}";

        /// <summary>
        /// Empty or whitespace-only input yields the default, otherwise the trimmed text; the two
        /// helpers below apply the same rule to message type and remarks.
        /// </summary>
        private string GetStichwortText() => string.IsNullOrWhiteSpace(this.KeywordBox.Text)
            ? StringTable.DefaultKeywordText()
            : this.KeywordBox.Text.Trim();

        private string GetMeldebildText() => string.IsNullOrWhiteSpace(this.MessageTypeBox.Text)
            ? StringTable.DefaultMessageTypeText()
            : this.MessageTypeBox.Text.Trim();

        private string GetRemarksText() => string.IsNullOrWhiteSpace(this.RemarksBox.Text)
            ? StringTable.DefaultRemarksText()
            : this.RemarksBox.Text.Trim();

        // Generates a quick-select button per template that copies its RX line into the RX textbox
        private void BuildQuickButtons()
        {
            foreach ((string Stichwort, string RawMsg) template in s_quickTemplates)
            {
                // TryFindResource returns null when the style key is absent, so the button then
                // keeps its default look.
                Button btn = new Button
                {
                    Content = template.Stichwort,
                    Style = (Style)TryFindResource(StringTable.ButtonStyleKey()),
                    Width = 120,
                    Height = 32,
                    Margin = new Thickness(0, 0, 8, 8)
                };
                // The foreach variable is fresh per iteration, so each button copies its own
                // template's RX line.
                btn.Click += (_, _) => this.RxLineBox.Text = template.RawMsg;
                this.SubGroupPanel.Children.Add(btn);
            }
        }

        // Builds the target info from the fixed GSSI/subgroup constants
        private static SubGroups? BuildTargetInfo() => new SubGroups { _GSSI = FixedGssi, _SubGroup = FixedSubGroup };

        // Writes a simulated alarm as JSON into the web server's alarm data folder
        private void OnSimulateEmergency(Object sender, RoutedEventArgs e)
        {
            // Bumped before the folder check, so the counter advances even when no file gets
            // written.
            _testNumberCounter++;

            String number = this.MissionNumberBox.Text;
            // An emptied mission box gets a fresh test number instead of an empty mission number.
            if (String.IsNullOrWhiteSpace(number)) number = GetNextTestNumber();

            String remarks = GetRemarksText();
            SubGroups? target = BuildTargetInfo();

            WebServerJsonData data = new WebServerJsonData
            {
                client = StringTable.SourceClientName(),
                datetime = DateTime.Now.ToString(StringTable.DateTimeFormat()),
                subadresse = target == null ? StringTable.NoRecipientText() : $"{target._GSSI}{StringTable.SeparatorText()}{target._SubGroup.TrimStart('&')}",
                einsatzmittel = StringTable.NoResourceText(),
                einsatznummer = number,
                stichwort = GetStichwortText(),
                meldebild = GetMeldebildText(),
                ort = StringTable.DefaultPlace(),
                ortsteil = StringTable.DefaultDistrict(),
                strasse = StringTable.DefaultStreet(),
                hausnummer = StringTable.GetCachedString20(),
                objekt = StringTable.DefaultRemarksText(),
                ortshinweiss = StringTable.DefaultRemarksText(),
                latitude = StringTable.DefaultLatitude(),
                longitude = StringTable.DefaultLongitude(),
                bemerkung = remarks,
                SoSi = StringTable.SignalingCode()
            };

            String json = Alarmmonitor.Class.Json.WriteIndented(data);

            String jsonDir = Alarmmonitor.Class.Settings.WebServerAlarmDataPath;
            // A missing setting or nonexistent folder only logs; the built JSON is discarded and
            // the mission box keeps its number.
            if (String.IsNullOrWhiteSpace(jsonDir) || !System.IO.Directory.Exists(jsonDir))
            {
                Log(StringTable.NoOutputDirectoryPrefix() + jsonDir + StringTable.NoOutputDirectorySuffix());
                return;
            }

            // The counter in the name keeps two clicks within the same timestamp from producing
            // the same file name.
            String fileName = $"{StringTable.AlarmFilePrefix()}{DateTime.Now.ToString(StringTable.TimestampFormat())}{StringTable.SeparatorText()}{_testNumberCounter}{StringTable.TextAt1218()}";
            String filePath = System.IO.Path.Combine(jsonDir, fileName);
            System.IO.File.WriteAllText(filePath, json, Encoding.UTF8);

            Log($"{StringTable.WebAlarmWrittenPrefix()}{filePath}{StringTable.WebAlarmMissionInfix()}{number}{StringTable.WebAlarmSuffix()}");
            // Refreshed only after a successful write, so the next click uses a new mission number
            // unless the user edits it.
            this.MissionNumberBox.Text = GetNextTestNumber();
        }

        // Sends a simulated DE alarm through the alarm relay
        private void OnSimulateAlarmDEx200(Object sender, RoutedEventArgs e)
        {
            SubGroups? target = BuildTargetInfo();
            if (target == null)
            {
                Log(StringTable.NoTargetDeAlarmText());
                return;
            }

            // Incremented only after the target check, unlike the web JSON path.
            _testNumberCounter++;
            String id = Guid.NewGuid().ToString();
            // Alarm id and mission id are separate GUIDs; both are logged once sending succeeds.
            String missionId = Guid.NewGuid().ToString();
            DateTimeOffset now = DateTimeOffset.Now;
            String gssi = target._GSSI.ToString();
            String subGroup = target._SubGroup;
            var root = new Root
            {
                id = id,
                type = StringTable.DeAlarmType(),
                hierarchical_level = DeAlarmRelay.LoggedInUserId ?? StringTable.DefaultHierarchicalLevel(),
                event_code = StringTable.DeAlarmEventCode(),
                mission_id = missionId,
                sent = (int)now.ToUnixTimeSeconds(),
                onset = (int)now.ToUnixTimeSeconds(),
                expires = (int)now.AddHours(1).ToUnixTimeSeconds(),
                default_language = StringTable.DefaultLanguage(),
                languages = new Languages
                {
                    de = new De
                    {
                        headline = StringTable.TestHeadlinePrefix() + GetMeldebildText(),
                        description = $"{StringTable.DefaultRemarksText()}{StringTable.GetCachedString211()}{GetStichwortText()}{StringTable.GetCachedString59()}{GetMeldebildText()}{StringTable.DescriptionSeparator()}{GetRemarksText()}"
                    }
                },
                sending_organization = new SendingOrganization { id = StringTable.SendingOrganizationId(), name = StringTable.SendingOrganizationName() },
                location = new Location { geohash = StringTable.DefaultGeohash(), address = StringTable.DefaultAddress() },
                recipients = new Recipients { @group = new Group { address = string.Concat(StringTable.GroupAddressPrefix(), gssi), sub_groups = new List<String> { subGroup } }, number_of_recipients = 1 },
                sender = new Sender { instance = StringTable.SenderInstance(), author = StringTable.SourceClientName() },
                responses = new List<Response>()
            };

            Log($"{StringTable.DeAlarmSendPrefix()}{gssi}{StringTable.DeAlarmSubGroupInfix()}{subGroup}{StringTable.DeAlarmIdInfix()}{id}");
            // Runs off the UI thread so the window stays responsive; Log touches LogBox, so both
            // the success and error messages go back through the Dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    await DeAlarmRelay.ProcessAlarmAsync(root, true);
                    this.Dispatcher.BeginInvoke(() => Log(string.Concat(StringTable.DeAlarmSentPrefix(), id, StringTable.DeAlarmMissionInfix(), missionId)));
                }
                catch (Exception ex)
                {
                    this.Dispatcher.BeginInvoke(() => Log(string.Concat(StringTable.DeAlarmErrorPrefix(), ex.Message)));
                }
            });
        }

        // Builds the simulated pager payload (type line and hex-encoded data line) for the given target
        private (String PayloadType, String PayloadData, String Gssi, String SubGroup, Int32 Number)? TrySendAlert(String stichwort,
                                                                                                                    String meldebild,
                                                                                                                    SubGroups? target)
        {
            // Despite its name, this only builds the payload; a null target logs and returns null,
            // which callers treat as "do nothing".
            if (target == null)
            {
                Log(StringTable.NoTargetText());
                return null;
            }

            _testNumberCounter++;
            // Next's upper bound is exclusive, so the value is 0–255, written into the data line
            // with HexFormat.
            Int32 number = s_random.Next(0, 256);
            String gssi = target._GSSI.ToString();
            String subGroup = target._SubGroup.TrimStart('&');

            // Built from the subgroup, keyword and message type plus the default remarks; the
            // remarks box is not used on this path.
            String altAlarmierungText = $"{StringTable.CalloutTextPrefix()}{subGroup}{StringTable.GetCachedString59()}{stichwort}{StringTable.GetCachedString59()}{meldebild}{StringTable.DescriptionSeparator()}{StringTable.DefaultRemarksText()}";
            String payloadData = $"{StringTable.PayloadDataPrefix()}{number.ToString(StringTable.HexFormat())}{StringTable.PayloadDataInfix()}{HexEncode(altAlarmierungText)}";
            // The type line carries the GSSI and the length of the complete data line, so it has
            // to be built after payloadData.
            String payloadType = $"{StringTable.PayloadTypePrefix()}{StringTable.PayloadTypeCode()}{StringTable.PayloadTypeGssiInfix()}{gssi}{StringTable.PayloadTypeLengthInfix()}{payloadData.Length}";

            return (payloadType, payloadData, gssi, subGroup, number);
        }

        // Feeds the simulated payload into the pager RX processor: type line first, data line 500 ms later
        private void OnSimulateCallout(Object sender, RoutedEventArgs e)
        {
            (String PayloadType, String PayloadData, String Gssi, String SubGroup, Int32 Number)? alert = TrySendAlert(GetStichwortText(), GetMeldebildText(), BuildTargetInfo());
            if (alert == null) return;

            String payloadData = alert.Value.PayloadData;
            Log($"{StringTable.CalloutLogPrefix()}{alert.Value.Gssi}{StringTable.SubGroupLogInfix()}{alert.Value.SubGroup}{StringTable.NumberLogInfix()}{alert.Value.Number}");
            // Type line goes in immediately; the data line follows after 500 ms, matching the
            // order the processor receives them.
            PagerRxProcessor.ProcessRxLine(alert.Value.PayloadType);
            // ContinueWith runs on a pool thread, so BeginInvoke brings the processor call and Log
            // back to the UI thread; payloadData is copied to a local first for the closure.
            _ = Task.Delay(500).ContinueWith(_ => this.Dispatcher.BeginInvoke(() =>
            {
                PagerRxProcessor.ProcessRxLine(payloadData);
                // Only the first 60 characters of the data line are logged; Math.Min keeps
                // Substring from failing on shorter lines.
                Log(string.Concat(StringTable.DelayedRxLogPrefix(), payloadData.Substring(0, Math.Min(60, payloadData.Length)), StringTable.TextAt978()));
            }));
        }

        // Passes the simulated payload to the Motorola handler
        private void OnSimulateMotorola(Object sender, RoutedEventArgs e)
        {
            (String PayloadType, String PayloadData, String Gssi, String SubGroup, Int32 Number)? alert = TrySendAlert(GetStichwortText(), GetMeldebildText(), BuildTargetInfo());
            if (alert == null) return;

            // Without a handler from FormMonitor the payload is only logged as missing and nothing
            // is sent.
            HandleMotorola? handler = FormMonitor.MotorolaHandler;
            if (handler == null)
            {
                Log(StringTable.NoMotorolaHandlerText());
                return;
            }

            Log($"{StringTable.MotorolaLogPrefix()}{alert.Value.Gssi}{StringTable.SubGroupLogInfix()}{alert.Value.SubGroup}{StringTable.NumberLogInfix()}{alert.Value.Number}");
            // Called synchronously on the UI thread; its returned string is logged with the
            // truncated data line.
            String result = handler.SimulateCallout(alert.Value.PayloadType, alert.Value.PayloadData);
            Log($"{StringTable.MotorolaResultPrefix()}{result}{StringTable.MotorolaPayloadInfix()}{alert.Value.PayloadData.Substring(0, Math.Min(60, alert.Value.PayloadData.Length))}{StringTable.TextAt978()}");
        }

        // Encodes each character code of a string as hex digits
        private static String HexEncode(String text)
        {
            // No separator is placed between codes; for example 'A' (code 65) is appended as hex
            // 41.
            StringBuilder sb = new StringBuilder();
            foreach (Char c in text)
                sb.Append(((Int32)c).ToString(StringTable.HexFormat()));
            return sb.ToString();
        }

        private void OnRxLineKeyDown(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ProcessRxLine();
                // Marks Enter as handled so the key is not processed further after the line is
                // submitted.
                e.Handled = true;
            }
        }

        private void OnProcessRxLine(Object sender, RoutedEventArgs e) => ProcessRxLine();

        // Hands the entered RX line to the pager RX processor
        private void ProcessRxLine()
        {
            String line = this.RxLineBox.Text;
            // Blank input is ignored without a log entry.
            if (String.IsNullOrWhiteSpace(line)) return;
            Log(StringTable.RxLineLogPrefix() + line);
            PagerRxProcessor.ProcessRxLine(line);
        }

        // Toggles a simulated emergency for the entered subscriber: starts it unless it is already active
        private void OnStartEmergency(Object sender, RoutedEventArgs e)
        {
            // Non-digits are stripped, so "56-79 543" becomes 5679543; a null Text falls back to
            // the cached string before filtering.
            String subscriber = new String((this.EmergencyNumberBox.Text ?? StringTable.GetCachedString20()).Where(Char.IsDigit).ToArray());
            if (String.IsNullOrWhiteSpace(subscriber))
            {
                // Written back to the box so the next click toggles the same subscriber.
                subscriber = EmergencyTestSubscriber;
                this.EmergencyNumberBox.Text = subscriber;
            }

            // Starts the emergency when the digits don't fit an Int32 or the subscriber isn't
            // active yet; otherwise it ends it, making the button a toggle.
            Boolean enable = !Int32.TryParse(subscriber, out Int32 subscriberNumber) || !EmergencyState.IsActive(subscriberNumber);
            HandleMotorola? handler = FormMonitor.MotorolaHandler;
            // Checked after the state is read, so without a handler neither the caption nor the
            // emergency state changes.
            if (handler == null)
            {
                Log(StringTable.NoMotorolaHandlerText());
                return;
            }
            handler.SimulateEmergency(subscriber, enable);

            // The caption shows the state just requested, not one read back from EmergencyState.
            this.ToggleEmergencyButton.Content = enable ? StringTable.EmergencyActiveCaption() : StringTable.EmergencyIdleCaption();
            Log(enable
                ? StringTable.EmergencyLogPrefix() + subscriber + StringTable.EmergencyStartedSuffix()
                : StringTable.EmergencyLogPrefix() + subscriber + StringTable.EmergencyEndedSuffix());
        }

        // Appends a timestamped line to the log TextBox (kept at the end so the newest line is always visible)
        private void Log(String message)
        {
            // Each entry is the current time in the cached format, a cached separator, the
            // message, and a newline.
            this.LogBox.AppendText($"{DateTime.Now.ToString(StringTable.GetCachedString320())}{StringTable.GetCachedString94()}{message}{Environment.NewLine}");
            this.LogBox.ScrollToEnd();
        }    }
}
