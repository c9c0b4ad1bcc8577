using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.TCP;

namespace Alarmmonitor.Class.TMO
{
    /// <summary>
    /// The monitor's clients window: the monitors this station may manage (on the server the
    /// connected client monitors, on a client those of the server's roster it may manage), with
    /// remote settings editing and the remote commands for the selected one.
    /// </summary>
    public class FormClientsWindow : Window
    {
        private readonly ListBox _list = new ListBox { DisplayMemberPath = "Item2" };
        private ResilientTcpServer? _server;

        public FormClientsWindow()
        {
            Title = "Monitore im Netzwerk";
            Width = 420;
            Height = 420;
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            buttons.Children.Add(CommandButton("PC-Einstellungen", (id, label) => RemoteSettingsSession.RequestEdit(id, label)));
            buttons.Children.Add(CommandButton("Neustart", RemoteSettingsSession.RequestRestart));
            buttons.Children.Add(CommandButton("Update", (id, label) => RemoteSettingsSession.RequestCommand(id, label, RemoteSettingsSession.MonitorCommand.Update)));
            buttons.Children.Add(CommandButton("Herunterfahren", (id, label) => RemoteSettingsSession.RequestCommand(id, label, RemoteSettingsSession.MonitorCommand.Shutdown)));
            DockPanel panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(_list);
            Content = panel;
            ClientRoster.Changed += () => Dispatcher.BeginInvoke(Refresh);
            IsVisibleChanged += (s, e) => Refresh();
            Refresh();
        }

        /// <summary>Follows the connects and disconnects of the server's clients; a licensed client joins the list with the roster.</summary>
        public void BindToServer(ResilientTcpServer server)
        {
            if (_server != null) _server.ClientCountChanged -= OnClientCountChanged;
            _server = server;
            _server.ClientCountChanged += OnClientCountChanged;
            Dispatcher.BeginInvoke(Refresh);
        }

        private void OnClientCountChanged(object? sender, int count) => Dispatcher.BeginInvoke(Refresh);

        private void Refresh() => _list.ItemsSource = SettingsItemPush.GetAvailableTargets().Select(t => Tuple.Create(t.MachineId, t.Label)).ToList();

        private Button CommandButton(string text, Action<string, string> run)
        {
            Button button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += (s, e) =>
            {
                if (_list.SelectedItem is Tuple<string, string> target) run(target.Item1, target.Item2);
            };
            return button;
        }
    }
}
