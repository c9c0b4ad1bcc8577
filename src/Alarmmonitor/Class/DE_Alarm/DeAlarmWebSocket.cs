/*
 * Maintains a client WebSocket connection and raises events when it connects, drops or receives a
 * text message. StartAsync stores a URL supplier and runs a retry loop: it asks the supplier for a
 * URL, opens a fresh socket, and on failure reports the exception and waits longer each time.
 * ConnectAsync makes one attempt without that loop. Each successful open starts a background
 * receive loop that assembles message fragments and, after a close frame or an error, may restart
 * the retry loop. StopAsync cancels the shared token source and replaces it, so the object can be
 * started again.
 */
using Alarmmonitor.Initialization;
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using SkiaSharp;
using System.Linq;
using Alarmmonitor.Absende;
using Alarmmonitor.Class;
using System.Net.WebSockets;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Media.Effects;
using Alarmmonitor.Class.NA_Alarm;
using Alarmmonitor.Class.RD_SichtungMsg;
#nullable enable
namespace Alarmmonitor.Class.DE_Alarm
{
    internal class DeAlarmWebSocket
    {
        public event Action Connected;
        public event Action<Exception> Disconnected;
        public event Action<string> MessageReceived;
        private ClientWebSocket socket;
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Set only by StartAsync; when true, the receive loop restarts the retry loop after a
        /// close or a failure, unless cancellation was requested.
        /// </summary>
        private bool autoReconnect;
        /// <summary>
        /// Guards only the swap of the socket field in OpenAsync; other reads of socket do not take
        /// this lock.
        /// </summary>
        private readonly object syncRoot = new object();

        public DeAlarmWebSocket()
        {
            socket = new ClientWebSocket();
            cancellation = new CancellationTokenSource();
        }

        // The monitor registers its handlers through AddFaulted; each overload joins one event.
        public void AddFaulted(Action handler) => Connected += handler;
        public void AddFaulted(Action<Exception> handler) => Disconnected += handler;
        public void AddFaulted(Action<string> handler) => MessageReceived += handler;

        public async Task ConnectAsync(string url)
        {
            // Keeps a supplier that returns this fixed URL, so any later reconnect reuses the same
            // address.
            urlSupplier = () => Task.FromResult(url);
            await OpenAsync(url, CancellationToken.None);
        }

        private Func<Task<string>>? urlSupplier = null;

        public Task StartAsync(Func<Task<string>> urlProvider, bool reconnect = true)
        {
            urlSupplier = urlProvider;
            autoReconnect = reconnect;
            // The returned task completes after the first successful open, not when the connection
            // later ends.
            return ReconnectLoopAsync();
        }

        private async Task ReconnectLoopAsync()
        {
            // Doubles after each failed attempt and is capped at one minute: 2, 4, 8, 16, 32, 60,
            // 60 seconds.
            TimeSpan delay = TimeSpan.FromSeconds(2);
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    string url = await urlSupplier!();
                    await OpenAsync(url, cancellation.Token);
                    return;
                }
                catch (Exception ex)
                {
                    Disconnected?.Invoke(ex);
                }
                // This wait is outside the try, so a cancellation during it throws out of the loop
                // to whoever awaits it.
                await Task.Delay(delay, cancellation.Token);
                delay = TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * 2, TimeSpan.FromMinutes(1).TotalMilliseconds));
            }
        }

        private async Task OpenAsync(string url, CancellationToken cancellationToken)
        {
            lock (syncRoot)
            {
                // A ClientWebSocket can connect only once, so every attempt disposes the old
                // instance and makes a new one.
                socket.Dispose();
                socket = new ClientWebSocket();
            }
            // The given url is appended to the value of StringTable.BQC().
            Uri uri = new Uri(Localization.StringTable.BQC() + url);
            await socket.ConnectAsync(uri, cancellationToken);
            Connected?.Invoke();
            // Not awaited, so receive errors come back only through the Disconnected event.
            _ = ReceiveLoopAsync();
        }

        private async Task ReceiveLoopAsync()
        {
            // Doubles whenever a fragmented message fills it: a 20000-byte message grows it to
            // 16384 and then 32768 bytes, and the larger buffer is kept for later messages.
            byte[] buffer = new byte[8192];
            while (socket.State == WebSocketState.Open && !cancellation.IsCancellationRequested)
            {
                int received = 0;
                try
                {
                    while (true)
                    {
                        if (received >= buffer.Length)
                            Array.Resize(ref buffer, buffer.Length * 2);
                        var segment = new ArraySegment<byte>(buffer, received, buffer.Length - received);
                        var result = await socket.ReceiveAsync(segment, cancellation.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await CloseSocketAsync();
                            // A null argument marks an orderly close by the peer, unlike the
                            // exception passed on failure.
                            Disconnected?.Invoke(null);
                            if (autoReconnect && !cancellation.IsCancellationRequested) _ = ReconnectLoopAsync();
                            return;
                        }
                        received += result.Count;
                        if (result.EndOfMessage)
                        {
                            // Binary messages and empty text messages are read but not raised.
                            if (result.MessageType == WebSocketMessageType.Text && received > 0)
                            {
                                // Decoding waits for EndOfMessage, so a multibyte character split
                                // across fragments is still decoded whole.
                                string s = System.Text.Encoding.UTF8.GetString(buffer, 0, received);
                                MessageReceived?.Invoke(s);
                            }
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Disconnected?.Invoke(ex);
                    await CloseSocketAsync();
                    if (autoReconnect && !cancellation.IsCancellationRequested) _ = ReconnectLoopAsync();
                    return;
                }
            }
        }

        public async Task StopAsync()
        {
            // Cancelling first stops the receive and retry loops from starting another reconnect.
            cancellation.Cancel();
            await CloseSocketAsync();
            socket.Dispose();
            cancellation.Dispose();
            cancellation = new CancellationTokenSource();
        }

        private async Task CloseSocketAsync()
        {
            try
            {
                // Only these states permit CloseAsync; any error while closing is swallowed so
                // that shutdown and reconnect go on.
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, Localization.StringTable.BQc(), CancellationToken.None);
                }
            }
            catch { /* ignore */ }
        }
    }
}
// Namespaces imported above that hold no types of their own.
namespace Alarmmonitor.Initialization { }
namespace Alarmmonitor.Absende { }
namespace Alarmmonitor.Class.NA_Alarm { }
namespace Alarmmonitor.Class.RD_SichtungMsg { }
