/*
 * Keeps a single window that lists incoming speech requests from radio subscribers, one entry per
 * ISSI, and lets the operator flash-acknowledge, remove or open a matching radio for the selected
 * entry. Add, Remove, Contains and Clear marshal onto the window's dispatcher, so other threads
 * can call them. Changes to Items drive the count text and button state through CollectionChanged.
 * When enabled, Add also starts a background talkgroup query over the first suitable Motorola node
 * and writes the result back onto the entry. With server/client mode on, removals are also sent to
 * connected peers as a remove command carrying the ISSI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AlarmJobs;
using Alarmmonitor.Class;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.SettingsUI.Command;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.SettingsUI
{
    // Liste der eingegangenen Sprechwünsche.
    [SupportedOSPlatform("windows")]
    public partial class FormSpeechRequest : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared instance returned by GetThis; the constructor also assigns it, so a window
        /// created directly becomes the shared one.
        /// </summary>
        private static FormSpeechRequest _this;
        public static FormSpeechRequest GetThis()
        {
            if (_this == null) _this = new FormSpeechRequest();
            return _this;
        }

        #region Data

        public ObservableCollection<SpeechRequestItem> Items { get; }
            = new ObservableCollection<SpeechRequestItem>();

        public event PropertyChangedEventHandler PropertyChanged;

        public string CountText
        {
            get => _countText;
            set
            {
                _countText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Refreshes the list view once per second so item bindings are redrawn even without
        /// collection changes.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// Starts with the zero-count text because CollectionChanged has not fired yet when the
        /// window opens.
        /// </summary>
        private string _countText = "Keine Sprechwünsche vorhanden";

        #region Highlight-Timer

        public int Count => Items.Count;

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Closing is cancelled and the window only hidden, so the single instance and its entries
        /// survive until the process ends.
        /// </summary>
        public FormSpeechRequest()
        {
            InitializeComponent();
            _this = this;
            WindowPlacement.Apply(this, Settings.LocationSprechwunsch, Settings.SizeSprechwunsch);

            DataContext = this;
            requestList.ItemsSource = Items;

            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += (_, _) => requestList.Items.Refresh();
            _timer.Start();

            Items.CollectionChanged += (_, _) => UpdateCount();
            Closing += (_, e) => { e.Cancel = true; Hide(); };

            // Both action buttons start disabled because the list is empty; UpdateCount and the
            // selection handler enable them later.
            flashButton.IsEnabled = false;
            acknowledgeButton.IsEnabled = false;
        }

        #endregion

        #region Window state

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public void ShowWindow()
        {
            if (!IsVisible) Show();
            Activate();
        }


        #endregion

        #region Add/Remove

        // Neuen Sprechwunsch hinzufügen. Existiert für diesen Subscriber schon ein
        // Eintrag, wird er ersetzt.
        public void Add(Subscriber sub)
        {
            // Invoke blocks the caller until the entry is in the list, so calls from non-UI
            // threads see the updated collection on return.
            Dispatcher.Invoke(() =>
            {
                if (Settings.UseAudioSW) AudioPlayer.Play(Settings.AudioSWPath);

                // An earlier entry for the same ISSI is removed first, so the new one goes to the
                // end with a fresh time.
                var existing = Items.FirstOrDefault(i => i.Subscriber._Issi == sub._Issi);
                if (existing != null) Items.Remove(existing);

                var item = new SpeechRequestItem
                {
                    Subscriber = sub,
                    Time = DateTime.Now
                };
                Items.Add(item);
                // Selects the first entry in the list, which is the oldest still-present request,
                // not the one just added.
                requestList.SelectedIndex = 0;
                ShowWindow();

                // Je nach Einstellung die Talkgroup des Teilnehmers abfragen.
                if (Settings.SwAutoGroupQuery)
                    _ = FetchTalkGroupAsync(item);
            });
        }

        // Talkgroup des Teilnehmers über das Funkgerät abfragen und am Eintrag hinterlegen.
        private async Task FetchTalkGroupAsync(SpeechRequestItem item)
        {
            // Set before the first await, so when called from Add this runs on the UI thread; the
            // finally block clears it through the dispatcher in every outcome.
            item.GroupPending = true;
            try
            {
                try
                {
                    // Prefers the first node whose index is flagged in MotorolaDataOnly (indices
                    // beyond that list count as unflagged) and falls back to the first node of any
                    // kind.
                    var node = FormMonitor.ComToMotorolaList
                        .Select((c, i) => new { Com = c, Index = i })
                        .Where(x => x.Index < Settings.MotorolaDataOnly.Count
                                 && Settings.MotorolaDataOnly[x.Index])
                        .Select(x => x.Com)
                        .FirstOrDefault()
                        ?? FormMonitor.ComToMotorolaList.FirstOrDefault();

                    if (node == null)
                    {
                        Log.AddLine("Sprechwunsch-Abfrage: Kein Netz/Node vorhanden", Log.Mode.most, LogColors.responsesFromRadio);
                        return;
                    }

                    int nodeIndex = FormMonitor.ComToMotorolaList.IndexOf(node);
                    var dev = new Class.SendDataToWeb.MotorolaRadioDevice(node, node.Port);
                    var login = await RemoteControl.LoginAsync(dev, nodeIndex);
                    if (!login.Success)
                    {
                        Log.AddLine("Sprechwunsch-Abfrage Login: " + login.Error, Log.Mode.most, LogColors.responsesFromRadio);
                        return;
                    }

                    // Sends the configured query command with the subscriber's ISSI as target; the
                    // reply text is parsed by ExtractTalkgroup.
                    var qr = await RemoteControl.SendCommandAsync(dev, item.Subscriber._Issi.ToString(), Settings.MtsQueryPerson);
                    if (!qr.Success)
                    {
                        Log.AddLine("Sprechwunsch-Abfrage " + item.Name + ": " + qr.Error, Log.Mode.most, LogColors.responsesFromRadio);
                        return;
                    }

                    string tg = ExtractTalkgroup(qr.Text);
                    // An empty result leaves the entry's talkgroup unchanged.
                    if (string.IsNullOrWhiteSpace(tg)) return;

                    // The entry is bound to the list, so its talkgroup and the subscriber's last
                    // group are set on the UI thread.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        item.TalkGroup = RadioGroupStore.ResolveDisplayName(tg);
                        item.Subscriber._LastSprechgruppe = item.TalkGroup;
                    });
                }
                catch (Exception ex)
                {
                    // Any failure is only logged; the fire-and-forget call in Add never observes
                    // an exception.
                    Log.AddLine(ex.Message, Log.Mode.most, LogColors.responsesFromRadio);
                }
            }
            finally
            {
                await Dispatcher.InvokeAsync(() => item.GroupPending = false);
            }
        }

        // Aus der Antwort die Zeile mit der Talkgroup suchen und den zweiten
        // kommagetrennten Wert nach dem Doppelpunkt liefern.
        private static string ExtractTalkgroup(string text)
        {
            // For a line "Second_Line: A, B, C" the part after the colon is "A, B, C" and the
            // result is "B". Without a colon IndexOf gives -1, so the whole line is split. The
            // first matching line with at least two values wins; otherwise an empty string is
            // returned.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (!line.StartsWith("Second_Line", StringComparison.OrdinalIgnoreCase)) continue;
                string value = line.Substring(line.IndexOf(':') + 1).Trim();
                var parts = value.Split(',');
                if (parts.Length >= 2) return parts[1].Trim();
            }
            return "";
        }

        public void Remove(string issi)
        {
            Dispatcher.Invoke(() =>
            {
                // Matches either the ISSI's exact string form or, if the text parses as a number,
                // any ISSI the subscriber reports through HasIssi; only the first match is
                // removed.
                var item = Items.FirstOrDefault(i =>
                    i.Subscriber._Issi.ToString() == issi ||
                    (int.TryParse(issi, out var v) && i.Subscriber.HasIssi(v)));
                if (item != null) Items.Remove(item);
                // Keeps a selection after removal so the buttons stay usable.
                if (Items.Count > 0) requestList.SelectedIndex = 0;
            });
        }

        #endregion

        #region Selected item

        /// <summary>
        /// Null when nothing is selected, which every button handler checks first.
        /// </summary>
        private SpeechRequestItem SelectedItem => requestList.SelectedItem as SpeechRequestItem;

        #endregion

        #region Button events

        // Blitz-SDS an den Teilnehmer senden und den Sprechwunsch entfernen.
        private void FlashSelected()
        {
            var item = SelectedItem;
            if (item == null) return;
            var recipients = new List<Subscriber> { item.Subscriber };
            // Sends the configured status text as a flash SDS to this one subscriber.
            SendMessage.Send(Settings.SwStatusText, SendMessage.SendType.FlashSDS, recipients, null, false, false, 0, null, false);
            if (Settings.UseServerClient)
            {
                // The command key is the remove identifier followed by the ISSI, the same form
                // Remove accepts on the receiving side as a string.
                var key = CommandIdentifier.SpeechRequestRemove + item.Subscriber._Issi;
                if (Settings.Client) SessionManager.Client?.SendAsync(key);
                // As server the key goes to every connected remote; as client it goes to the
                // session's server. Both flags may apply.
                if (Settings.Server) foreach (var remote in ClientRegistry.Server?.ConnectedRemotes ?? Enumerable.Empty<string>()) ClientRegistry.Server?.SendToAsync(remote, key);
            }
            // Removal raises CollectionChanged, which updates the count text and button state.
            Items.Remove(item);
            if (Items.Count > 0) requestList.SelectedIndex = 0;
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Same as FlashSelected but without sending the flash SDS.
            var item = SelectedItem;
            if (item == null) return;
            if (Settings.UseServerClient)
            {
                var key = CommandIdentifier.SpeechRequestRemove + item.Subscriber._Issi;
                if (Settings.Client) SessionManager.Client?.SendAsync(key);
                if (Settings.Server) foreach (var remote in ClientRegistry.Server?.ConnectedRemotes ?? Enumerable.Empty<string>()) ClientRegistry.Server?.SendToAsync(remote, key);
            }
            Items.Remove(item);
            if (Items.Count > 0) requestList.SelectedIndex = 0;

        }

        #endregion

        #region Helper

        private void UpdateCount()
        {
            // Example: three entries give "3 Sprechwünsche"; exactly one uses the singular form.
            CountText = Items.Count switch
            {
                0 => "Keine Sprechwünsche vorhanden",
                1 => "1 Sprechwunsch",
                _ => $"{Items.Count} Sprechwünsche"
            };
            flashButton.IsEnabled = Items.Count > 0;
            acknowledgeButton.IsEnabled = Items.Count > 0;
        }

        // Das Funkgerät zur Talkgroup des gewählten Sprechwunsches: erster Knoten, dessen
        // Gruppe oder eine seiner Suchgruppen passt; sonst null.
        private Class.SerialCom.ComToMotorola ResolveRadio()
        {
            // Without a known talkgroup for the selection no radio can match, so null is returned
            // at once.
            string tg = SelectedItem?.TalkGroup ?? "";
            if (string.IsNullOrWhiteSpace(tg)) return null;
            foreach (var com in FormMonitor.ComToMotorolaList)
            {
                if (MatchesTalkgroup(com.Group, tg)) return com;
                // A node's own group is checked before its scan groups, and nodes are tried in
                // list order.
                if (com.ScanGroups.Any(g => MatchesTalkgroup(g, tg))) return com;
            }
            return null;
        }

        // Kanonischer Vergleichsschlüssel: reine Ziffern, führende Nullen abgeschnitten, auf
        // die letzten 7 Stellen gekappt.
        private static bool MatchesTalkgroup(string candidate, string tg)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            // First compares display names, so a stored number and an already resolved name can
            // still match.
            if (string.Equals(RadioGroupStore.ResolveDisplayName(candidate), tg, StringComparison.OrdinalIgnoreCase)) return true;
            return CanonicalDigits(candidate) == CanonicalDigits(tg);
        }

        private static string CanonicalDigits(string s)
        {
            // Example: "TG 0001234567890" gives "1234567890" after the zeros are trimmed, then its
            // last seven digits "4567890".
            string digits = new string((s ?? "").Where(char.IsDigit).ToArray()).TrimStart('0');
            return digits.Length > 7 ? digits.Substring(digits.Length - 7) : digits;
        }

        // Bedienung des passenden Funkgeräts öffnen; ohne Treffer eine Meldung, außer im stillen Modus.
        private void OpenRadio(bool silent)
        {
            var com = ResolveRadio();
            if (com == null)
            {
                if (!silent)
                {
                    DarkMessageBox.Show("Kein passendes Funkgerät für diesen Sprechwunsch gefunden.", "Funkgerät", DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
                }
            }
            else RadioControlManager.ShowForDevice(com);
        }

        private void RetryRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Shows the radio menu entry only while a radio matches the selected entry's
            // talkgroup.
            radioMenuItem.Visibility = ResolveRadio() != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Not silent, so a missing match is reported to the operator.
        /// </summary>
        private void ConnectRadioButton_Click(object sender, RoutedEventArgs e) => OpenRadio(false);

        // Blitz-SDS senden und das Funkgerät öffnen.
        private void NextMenuButton_Click(object sender, RoutedEventArgs e)
        {
            // The radio is opened first, because flashing removes the selected entry and selects
            // index 0.
            OpenRadio(true);
            FlashSelected();
        }

        private void Speechlist_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click acts only on an existing selection and then flashes it like the flash
            // button.
            if (SelectedItem != null) FlashSelected();
        }

        private void SprechwunschList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection state overrides the count-based enabling done in UpdateCount.
            flashButton.IsEnabled = SelectedItem != null;
            acknowledgeButton.IsEnabled = SelectedItem != null;
        }
        #endregion
        #region Event handlers

        public void Clear()
        {
            // Clearing raises CollectionChanged, so the count text and buttons are reset too.
            Dispatcher.Invoke(ClearHelper);
        }

        public bool Contains(int issi)
        {
            // Invoke returns the lambda's result, so the lookup runs on the UI thread and the bool
            // comes back to any caller.
            return Dispatcher.Invoke(() => Items.Any(i => i.Subscriber.HasIssi(issi)));
        }

        private void ClearHelper()
        {
            Items.Clear();
        }

        #endregion
    }
}
