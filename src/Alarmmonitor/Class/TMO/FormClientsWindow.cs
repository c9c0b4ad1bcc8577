using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.TCP;

namespace Alarmmonitor.Class.TMO
{
    /// <summary>The monitor server's window of connected client monitors (remote endpoints).</summary>
    public class FormClientsWindow : Window
    {
        private readonly ListBox _list = new ListBox();
        private ResilientTcpServer? _server;

        public FormClientsWindow()
        {
            Title = "Verbundene Monitore";
            Width = 360;
            Height = 400;
            Content = _list;
        }

        /// <summary>Shows the clients of the server and follows its connects and disconnects.</summary>
        public void BindToServer(ResilientTcpServer server)
        {
            if (_server != null) _server.ClientCountChanged -= OnClientCountChanged;
            _server = server;
            _server.ClientCountChanged += OnClientCountChanged;
            Dispatcher.BeginInvoke(Refresh);
        }

        private void OnClientCountChanged(object? sender, int count) => Dispatcher.BeginInvoke(Refresh);

        private void Refresh() => _list.ItemsSource = _server?.ConnectedRemotes.OrderBy(remote => remote).ToList();
    }
}
