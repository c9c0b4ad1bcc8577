/*
 * Builds a phone window entirely in code and keeps it in step with the static SipPhone, Intercom,
 * Conference, CallHistory and PhoneOrigin. Their Changed events queue a full Refresh, which clears
 * and rebuilds the call, station and history panels. A one-second timer updates only the status
 * line, the incident box and the running times held in _durations. Buttons hand their work to
 * those services, mostly starting async calls without awaiting them. The handlers are removed
 * again when the window closes.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Telephony;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// The phone window: dials and answers SIP and intercom calls, shows the conference on the
    /// active group and the rounds set aside, the intercom stations, and the call history with
    /// its recordings. <see cref="PhoneWindowManager"/> opens it on dialling and on ringing.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class FormPhone : Window
    {
        private static readonly Brush TextBrush = new SolidColorBrush(Colors.White);
        private static readonly Brush DimBrush = new SolidColorBrush(Color.FromRgb(160, 160, 160));

        private readonly TextBlock _status = Text(string.Empty, 14, TextBrush);
        /// <summary>
        /// Describes where the typed number comes from. It is updated on every edit and again when
        /// PhoneOrigin reports a resolved prefix.
        /// </summary>
        private readonly TextBlock _origin = Text(string.Empty, 12, DimBrush);
        private readonly TextBox _number = new() { FontSize = 18, Margin = new Thickness(0, 6, 0, 6) };
        private readonly TextBox _incident = new() { Margin = new Thickness(0, 0, 0, 6) };
        private readonly StackPanel _calls = new();
        private readonly StackPanel _stations = new();
        private readonly StackPanel _history = new();
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>The texts of the call rows that show a running time, refreshed on the timer.</summary>
        private readonly List<(TextBlock Block, Func<string> Text)> _durations = new();
        /// <summary>
        /// The Conference incident last copied into the box, kept to notice when Conference's value
        /// changes.
        /// </summary>
        private string _shownIncident = string.Empty;

        public FormPhone()
        {
            Title = Lp.T("Telefon");
            Width = 480;
            Height = 760;
            Background = new SolidColorBrush(Color.FromRgb(45, 45, 48));
            WindowPlacement.Apply(this, Settings.LocationPhone, Settings.SizePhone);

            var keypad = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 6) };
            // Twelve keys in three columns give the usual four-row phone layout.
            foreach (char digit in "123456789*0#") keypad.Children.Add(Key(digit));

            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The returned task is discarded, so the click handler does not wait for the call to
            // be set up.
            actions.Children.Add(Button(Lp.T("Wählen"), () => _ = SipPhone.CallAsync(_number.Text, string.Empty, _incident.Text)));
            actions.Children.Add(Button(Lp.T("Dazuholen"), () => _ = SipPhone.CallAsync(_number.Text, string.Empty, _incident.Text, true)));
            // Hangs up on both channels, because the running call may be a SIP call or an intercom
            // call.
            actions.Children.Add(Button(Lp.T("Auflegen"), () => { SipPhone.Hangup(); Intercom.Hangup(); }));
            actions.Children.Add(Button(Lp.T("Halten"), Conference.ToggleHoldAll));
            actions.Children.Add(Button(Lp.T("Übergeben"), () => _ = SipPhone.TransferAsync(_number.Text)));
            actions.Children.Add(Button(Lp.T("Aufnahme"), () => Conference.SetRecording(!Conference.IsRecording)));
            actions.Children.Add(Button(Lp.T("Beiseitelegen"), Conference.Abandon));

            // Text typed into the incident box reaches Conference only when the box loses focus.
            _incident.LostFocus += (_, _) => Conference.SetIncident(_incident.Text);
            _number.TextChanged += (_, _) => _origin.Text = PhoneOrigin.Describe(_number.Text);

            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel
                {
                    Margin = new Thickness(12),
                    Children =
                    {
                        _status, _number, _origin, Text(Lp.T("Einsatz"), 12, DimBrush), _incident, keypad, actions,
                        Header(Lp.T("Gespräche")), _calls,
                        Header(Lp.T("Stationen")), Button(Lp.T("Aktualisieren"), Intercom.RefreshPeers), _stations,
                        Header(Lp.T("Anrufliste")), Button(Lp.T("Liste leeren"), CallHistory.Clear), _history
                    }
                }
            };

            // These events are static, so the Closed handler removes all five again; otherwise the
            // closed window would keep being rebuilt.
            SipPhone.Changed += OnChanged;
            Intercom.Changed += OnChanged;
            Conference.Changed += OnChanged;
            CallHistory.Changed += OnChanged;
            PhoneOrigin.Resolved += OnOriginResolved;
            // Only the light per-second update runs here; the panels are rebuilt on the Changed
            // events.
            _timer.Tick += (_, _) => RefreshStatus();
            _timer.Start();
            Closing += (_, _) =>
            {
                Settings.LocationPhone = WindowPlacement.FormatPair(Left, Top);
                Settings.SizePhone = WindowPlacement.FormatPair(Width, Height);
            };
            Closed += (_, _) =>
            {
                _timer.Stop();
                SipPhone.Changed -= OnChanged;
                Intercom.Changed -= OnChanged;
                Conference.Changed -= OnChanged;
                CallHistory.Changed -= OnChanged;
                PhoneOrigin.Resolved -= OnOriginResolved;
            };
            Refresh();
        }

        /// <summary>Puts the number in the window and dials it through the SIP phone.</summary>
        public void Dial(string number, string displayName = "", string incident = "")
        {
            _number.Text = number ?? string.Empty;
            _incident.Text = incident ?? string.Empty;
            _ = SipPhone.CallAsync(_number.Text, displayName, _incident.Text);
        }

        /// <summary>
        /// BeginInvoke runs the rebuild on the window's dispatcher, whichever thread raised the
        /// event.
        /// </summary>
        private void OnChanged() => Dispatcher.BeginInvoke(Refresh);

        /// <summary>
        /// Describes the whole current number again instead of using the prefix passed in.
        /// </summary>
        private void OnOriginResolved(string prefix) => Dispatcher.BeginInvoke(() => _origin.Text = PhoneOrigin.Describe(_number.Text));

        private void Refresh()
        {
            RefreshCalls();
            RefreshStations();
            RefreshHistory();
        }

        /// <summary>
        /// State line, the active round's incident when it changes (a number typed in before dialling stays)
        /// and the running times of the call rows.
        /// </summary>
        private void RefreshStatus()
        {
            // LastError is shown only while the SIP state is Fehler.
            string error = SipPhone.State == SipState.Fehler ? " — " + SipPhone.LastError : string.Empty;
            _status.Text = $"SIP: {SipPhone.State}{error}   {Lp.T("Gegensprechen")}: {Intercom.State}"
                           + (Conference.IsRecording ? "   ● " + Lp.T("Aufnahme") : string.Empty);
            string incident = Conference.Einsatz;
            // Because the check compares against _shownIncident and not the box text, an unchanged
            // Conference value never overwrites the user's edit. While the box has keyboard focus,
            // the copy waits until focus leaves.
            if (incident != _shownIncident && !_incident.IsKeyboardFocused) _incident.Text = _shownIncident = incident;
            // Each timed row runs its text function again, so durations advance every second
            // without rebuilding the rows.
            foreach (var (block, text) in _durations) block.Text = text();
        }

        /// <summary>Ringing and dialled calls, the conference, the rounds set aside and the calls just ended: rebuilt when they change.</summary>
        private void RefreshCalls()
        {
            // _durations is cleared together with the panel, so no timer update reaches rows that
            // were removed.
            _calls.Children.Clear();
            _durations.Clear();
            // Rows follow a fixed order: ringing SIP calls, ringing intercom calls, dialled calls,
            // the conference, remote participants, inactive rounds, then calls just ended. Each
            // button lambda captures its own loop variable, so it acts on the call in its own row.
            foreach (var call in SipPhone.Incoming)
                _calls.Children.Add(Row($"{call.Party} {PhoneOrigin.Describe(call.Number)} — {Lp.T("klingelt")}",
                    Button(Lp.T("Annehmen"), () => _ = SipPhone.AnswerAsync(call.Id)), Button(Lp.T("Ablehnen"), () => SipPhone.Reject(call.Id)),
                    Button(Lp.T("Notruf anlegen"), () => StartIncident(call.Number, call.Party))));
            foreach (var call in Intercom.Incoming)
                _calls.Children.Add(Row($"{call.Name} — {Lp.T("klingelt")}",
                    Button(Lp.T("Annehmen"), () => Intercom.Answer(call.Endpoint)), Button(Lp.T("Ablehnen"), () => Intercom.Reject(call.Endpoint))));
            foreach (var call in SipPhone.Dialing)
                _calls.Children.Add(Row($"{call.Party} — {(call.Ringing ? Lp.T("klingelt") : Lp.T("wählt"))}",
                    Button(Lp.T("Auflegen"), () => SipPhone.HangupLeg(call.Id))));
            foreach (var call in Intercom.Outgoing)
                _calls.Children.Add(Row($"{call.Name} — {Lp.T("ruft")}", Button(Lp.T("Auflegen"), () => Intercom.Hangup(call.Endpoint))));
            foreach (var participant in Conference.Participants)
            {
                // The text function reads Duration and Held again on each tick, but the hold
                // button's label stays fixed until the next rebuild.
                var row = TimedRow(() => $"{participant.Name} {Duration(participant.Duration)}{(participant.Held ? " — " + Lp.T("gehalten") : string.Empty)}",
                    Button(participant.Held ? Lp.T("Fortsetzen") : Lp.T("Halten"), () => Conference.ToggleHeld(participant.Id)),
                    Button(Lp.T("Auflegen"), () => Conference.Kick(participant.Id)));
                // Only SIP participants get the button that starts an incident from their number.
                if (participant.Kind == ParticipantKind.Sip)
                    AddButton(row, Button(Lp.T("Notruf anlegen"), () => StartIncident(participant.Number, participant.Name)));
                _calls.Children.Add(row);
            }
            foreach (var remote in Conference.RemoteParticipants)
                _calls.Children.Add(TimedRow(() => $"{remote.Name} ({remote.Via}) {Duration(remote.Duration)}"));
            // Only inactive rounds are listed. Holen switches to the round's group, and
            // Zusammenführen merges it.
            foreach (var round in Conference.Rounds.Where(r => !r.Active))
                _calls.Children.Add(TimedRow(() => $"{round.Names} ({round.Count}) {Duration(round.Duration)}",
                    Button(Lp.T("Holen"), () => Conference.Switch(round.Group)), Button(Lp.T("Zusammenführen"), () => Conference.Merge(round.Group))));
            foreach (var ended in Conference.RecentlyEnded)
                _calls.Children.Add(Row($"{ended.Name} — {Lp.T("beendet")} {Duration(ended.Duration)}"));
            // Brings the status line and incident box up to date right after the rebuild, without
            // waiting for the next tick.
            RefreshStatus();
        }

        /// <summary>The monitor stations reachable over the intercom.</summary>
        private void RefreshStations()
        {
            _stations.Children.Clear();
            // The section stays empty while the intercom is unavailable or disabled on this
            // station.
            if (!Intercom.IsAvailable || !Intercom.IsEnabledHere) return;
            foreach (var peer in Intercom.Peers)
                _stations.Children.Add(Row(peer.Display,
                    Button(Lp.T("Rufen"), () => Intercom.Call(peer.Endpoint, peer.Name)),
                    Button(Lp.T("Dazuholen"), () => Intercom.Call(peer.Endpoint, peer.Name, true))));
        }

        /// <summary>The call history; a call with a recording opens in the recording player.</summary>
        private void RefreshHistory()
        {
            _history.Children.Clear();
            foreach (var entry in CallHistory.Entries.Where(e => !e.Archived))
            {
                var row = Row(entry.Display, Button(Lp.T("Rückruf"), () => Dial(entry.Number, entry.Name, entry.Einsatz)),
                    Button(Lp.T("Entfernen"), () => CallHistory.Remove(entry)));
                // Without a recording the path is empty. The play button is added only for a
                // non-empty path that FormRecordingPlayer.CanPlay accepts.
                string info = entry.HasRecording ? RecordingInfo.PathFor(entry.Recording) : string.Empty;
                if (info.Length > 0 && FormRecordingPlayer.CanPlay(info))
                    AddButton(row, Button(Lp.T("Abspielen"), () => new FormRecordingPlayer(info) { Owner = this }.Show()));
                _history.Children.Add(row);
            }
        }

        /// <summary>Opens the call window with the caller's number and name for a new incident.</summary>
        private static void StartIncident(string number, string name)
        {
            // Uses the monitor's call window, brings it to the front and starts a new alarm with
            // the caller's number and name.
            var call = FormMonitor.FormCall!;
            call.Show();
            call.Activate();
            call.StartAlarmWithNumber(number, name);
        }

        /// <summary>
        /// Hours appear only from one hour on: 65 minutes 9 seconds gives 1:05:09, and 4 minutes 7
        /// seconds gives 4:07.
        /// </summary>
        private static string Duration(TimeSpan duration) => duration.ToString(duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");

        private static TextBlock Text(string text, double size, Brush brush) =>
            new() { Text = text, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        private static TextBlock Header(string text)
        {
            var header = Text(text, 15, TextBrush);
            header.FontWeight = FontWeights.Bold;
            header.Margin = new Thickness(0, 10, 0, 4);
            return header;
        }

        private static Button Button(string text, Action click)
        {
            var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 4) };
            button.Click += (_, _) => click();
            return button;
        }

        /// <summary>A keypad key: appends its digit to the number and sends it as DTMF while pressed.</summary>
        private Button Key(char digit)
        {
            // Clicking appends the digit. The tone follows the left mouse button, starting on
            // press and stopping on release.
            var key = Button(digit.ToString(), () => _number.AppendText(digit.ToString()));
            key.FontSize = 18;
            key.PreviewMouseLeftButtonDown += (_, _) => SipPhone.StartDtmf(digit);
            key.PreviewMouseLeftButtonUp += (_, _) => SipPhone.StopDtmf();
            return key;
        }

        /// <summary>
        /// Builds a rounded row whose WrapPanel holds the text first and the buttons after it.
        /// </summary>
        private static Border Row(string text, params Button[] buttons)
        {
            var panel = new WrapPanel();
            panel.Children.Add(Text(text, 13, TextBrush));
            var row = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(58, 58, 58)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 4),
                Child = panel
            };
            foreach (var button in buttons) AddButton(row, button);
            return row;
        }

        /// <summary>A call row whose text shows a running time.</summary>
        private Border TimedRow(Func<string> text, params Button[] buttons)
        {
            var row = Row(text(), buttons);
            // Relies on Row putting the TextBlock first in the WrapPanel. That block is paired
            // with its text function for RefreshStatus.
            _durations.Add(((TextBlock)((Panel)row.Child).Children[0], text));
            return row;
        }

        private static void AddButton(Border row, Button button)
        {
            // Replaces the margin set by Button, leaving a gap to the left of each button in a
            // row.
            button.Margin = new Thickness(8, 0, 0, 0);
            ((Panel)row.Child).Children.Add(button);
        }
    }
}
