/*
 * Builds its whole layout in code and binds itself to one ComToMotorola. The device's OnUserInfo
 * and OnConnectionChanged events are re-posted to the window's dispatcher and feed the message
 * list and state line. Buttons either call FormMonitor.MotorolaHandler for calls or send AT
 * commands through device.SendAtAsync, which finishes on a line that is OK or contains ERROR.
 * Closing only hides the window, so the instance and its event subscriptions live on, and each
 * time it becomes visible it reloads the device's groups and mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alarmmonitor.Class;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Form
{
    /// <summary>
    /// Bedienfenster eines Motorola-Funkgeräts (eins je Gerät, RadioControlManager legt sie an):
    /// Zustand, Betriebsart und Gruppe, Gruppenwahl, Sprechtaste (gedrückt halten), Auflegen,
    /// Statustasten (StatusSendWindow), AT-Befehl von Hand und die Meldungen des Geräts.
    /// Schließen blendet das Fenster nur aus.
    /// </summary>
    public class RadioDeviceWindow : Window
    {
        /// <summary>
        /// The cap on the message list; the oldest lines are dropped once it is exceeded.
        /// </summary>
        private const int MaxLines = 500;

        private readonly ComToMotorola device;
        private readonly TextBlock stateText = new() { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
        private readonly TextBlock infoText = new() { Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
        private readonly ComboBox groupBox = new() { MinWidth = 180, Margin = new Thickness(0, 0, 6, 0) };
        private readonly ListBox lines = new() { FontFamily = new FontFamily("Consolas") };
        private readonly TextBox commandBox = new() { MinWidth = 200 };
        private StatusSendWindow? statusWindow;

        public RadioDeviceWindow(ComToMotorola device, int number)
        {
            this.device = device;
            // number counts from 1 in the title and is passed one lower to RadioDeviceResolver, so
            // device 1 is looked up with 0.
            Title = $"Funkgerät {number}: " + RadioDeviceResolver.GetDeviceName(device, number - 1);
            Width = 460;
            Height = 520;

            var select = new Button { Content = "Gruppe wählen", Padding = new Thickness(8, 2, 8, 2) };
            select.Click += (_, _) => SelectGroup();
            var groupRow = Row(groupBox, select);

            var ptt = new Button { Content = "Sprechen (halten)", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 0) };
            // Preview mouse events on the button: pressing starts the group call and releasing
            // ends it, so the call lasts as long as the button is held.
            ptt.PreviewMouseLeftButtonDown += (_, _) => FormMonitor.MotorolaHandler.StartGroupCall(device);
            ptt.PreviewMouseLeftButtonUp += (_, _) => FormMonitor.MotorolaHandler.EndGroupCall(device);
            var hangUp = new Button { Content = "Auflegen", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 0) };
            hangUp.Click += (_, _) => FormMonitor.MotorolaHandler.HangUpCall(device);
            var status = new Button { Content = "Status senden", Padding = new Thickness(8, 4, 8, 4) };
            status.Click += (_, _) => ShowStatusWindow();
            var callRow = Row(ptt, hangUp, status);

            var send = new Button { Content = "Senden", Padding = new Thickness(8, 2, 8, 2), IsDefault = false, Margin = new Thickness(6, 0, 0, 0) };
            send.Click += async (_, _) => await SendCommandAsync();
            // Enter sends the command just like the button; other keys pass through.
            commandBox.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SendCommandAsync(); };
            var commandRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(send, Dock.Right);
            commandRow.Children.Add(send);
            commandRow.Children.Add(commandBox);

            var top = new StackPanel();
            top.Children.Add(stateText);
            top.Children.Add(infoText);
            top.Children.Add(groupRow);
            top.Children.Add(callRow);
            var root = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(commandRow, Dock.Bottom);
            root.Children.Add(top);
            root.Children.Add(commandRow);
            root.Children.Add(lines);
            Content = root;

            device.OnUserInfo += OnUserInfo;
            device.OnConnectionChanged += OnConnectionChanged;
            // Cancelling the close keeps the window object and its subscriptions to the device,
            // and the next Show reuses it.
            Closing += (_, e) => { e.Cancel = true; Hide(); };
            IsVisibleChanged += (_, _) => { if (IsVisible) { LoadGroups(); UpdateDeviceMode(); } };

            UpdateDeviceState(device.IsOpen);
        }

        private static StackPanel Row(params UIElement[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            foreach (var c in children) row.Children.Add(c);
            return row;
        }

        private void OnUserInfo(ComToMotorola dev, string msg, string issi) => Dispatcher.BeginInvoke(() => AddLineRemote(msg, issi));

        private void OnConnectionChanged(ComToMotorola dev, bool open) => Dispatcher.BeginInvoke(() => UpdateDeviceState(open));

        private void LoadGroups()
        {
            groupBox.Items.Clear();
            foreach (RadioGroupEntry g in RadioGroupStore.GetGroups(device.Id))
                groupBox.Items.Add(new ComboBoxItem { Content = string.IsNullOrWhiteSpace(g.Name) ? g.Gssi : g.Name + " (" + g.Gssi + ")", Tag = g.Gssi });
        }

        private void SelectGroup()
        {
            // Does nothing without a selected entry whose Tag is a GSSI string, or when the port
            // is closed.
            if (groupBox.SelectedItem is not ComboBoxItem { Tag: string gssi } || !device.IsOpen) return;
            string target = TetraId.Short(gssi);
            // The switch is registered with RadioSwitchState before the command goes out. The
            // command's task is not awaited and its answer lines are discarded.
            RadioSwitchState.Begin(device, RadioSwitchKind.Group, RadioSwitchState.ShortId(gssi));
            _ = device.SendAtAsync("AT+CTGS=1," + target, l => l.Trim() == "OK" || l.Contains("ERROR", StringComparison.OrdinalIgnoreCase));
        }

        private void ShowStatusWindow()
        {
            // An owned status window is reused while it is loaded. Once it is closed the field is
            // cleared, so the next click builds a new one.
            if (statusWindow == null || !statusWindow.IsLoaded)
            {
                statusWindow = new StatusSendWindow(device) { Owner = this };
                statusWindow.Closed += (_, _) => statusWindow = null;
            }
            statusWindow.Show();
            statusWindow.Activate();
        }

        private async Task SendCommandAsync()
        {
            string cmd = commandBox.Text.Trim();
            if (cmd.Length == 0) return;
            // The box is cleared and the command is echoed with a leading "> " before the answer
            // arrives; each answer line then follows in order.
            commandBox.Clear();
            AddLineRemote("> " + cmd, "");
            List<string> answer = await device.SendAtAsync(cmd, l => l.Trim() == "OK" || l.Contains("ERROR", StringComparison.OrdinalIgnoreCase));
            foreach (string line in answer) AddLineRemote(line, "");
        }

        /// <summary>Eine Zeile in der Meldungsliste (SDS, Status, Rufe, Antworten); mit ISSI steht der Name davor.</summary>
        public void AddLineRemote(string text, string issi)
        {
            // With an ISSI, the subscriber name found for it goes in front, or the raw ISSI when
            // no name is found, giving "14:05:09 Name: text".
            string who = string.IsNullOrWhiteSpace(issi) ? "" : (Subscriber.GetNameFromIssi(TetraId.Number(issi)) ?? issi) + ": ";
            // After each add, the loop below removes lines from the top until at most 500 remain,
            // and the view then scrolls to the newest line.
            lines.Items.Add($"{DateTime.Now:HH:mm:ss} {who}{text}");
            while (lines.Items.Count > MaxLines) lines.Items.RemoveAt(0);
            lines.ScrollIntoView(lines.Items[^1]);
        }

        public void UpdateDeviceMode()
        {
            // An empty group shows a dash; otherwise the store's display name for the group is
            // shown.
            string group = string.IsNullOrWhiteSpace(device.Group) ? "—" : RadioGroupStore.ResolveDisplayName(device.Group);
            string issi = string.IsNullOrWhiteSpace(device.ISSI) ? "" : "   ISSI " + device.ISSI;
            infoText.Text = $"{device.AiModeDisplay}   Gruppe: {group}{issi}";
        }

        public void UpdateDeviceState(bool connected)
        {
            // A licence block overrides everything else in the state line, whatever the connection
            // state.
            if (device.LicenseBlocked)
            {
                stateText.Text = "Nicht lizenziert" + (string.IsNullOrWhiteSpace(device.UnlicensedIssi) ? "" : " (ISSI " + device.UnlicensedIssi + ")");
                stateText.Foreground = Brushes.Red;
            }
            else
            {
                stateText.Text = (connected ? "Verbunden" : "Getrennt") + (device.EmergencyActive ? "   NOTRUF " + device.EmergencyFrom : "");
                // The text is red when an emergency is active or the link is down, and green only
                // when connected without an emergency. For example, connected with an emergency
                // shows "Verbunden   NOTRUF" plus the caller, in red.
                stateText.Foreground = device.EmergencyActive || !connected ? Brushes.Red : Brushes.Green;
            }
            UpdateDeviceMode();
        }
    }
}
