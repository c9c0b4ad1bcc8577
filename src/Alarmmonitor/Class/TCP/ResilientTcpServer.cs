/*
 * Accepts TCP clients on a port, wraps each socket in TLS through TlsHelper and reads
 * length-prefixed frames on one task per client, raising events for connects, disconnects, count
 * changes and each message. Live connections are kept in a dictionary keyed by the remote endpoint
 * text, which SendToAsync, BroadcastAsync and DisconnectClient look up. Writes to one connection
 * are serialized by its own lock. Closing a socket from any side makes that client's reader fail,
 * and the reader's cleanup is the one place that removes the entry and raises the disconnect
 * events.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlarmJobs;
using Localization;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// Server side of ResilientTcpClient: accepts client monitors on a port, wraps each connection
    /// in TLS and exchanges the same frames (4 byte length prefix, little endian, then UTF-8 text).
    /// A client is addressed by its remote endpoint text ("address:port").
    /// </summary>
    public sealed class ResilientTcpServer
    {
        /// <summary>
        /// Per-client state; SendLock is needed because prefix and body are two separate writes
        /// that must not interleave with another sender's frame.
        /// </summary>
        private sealed class Connection
        {
            public TcpClient Client = null!;
            public Stream Stream = null!;
            public readonly SemaphoreSlim SendLock = new(1, 1);
        }

        private readonly int _port;
        /// <summary>
        /// An entry is added only after the TLS handshake succeeds and is removed only by that
        /// client's reader.
        /// </summary>
        private readonly ConcurrentDictionary<string, Connection> _connections = new();
        private TcpListener? _listener;

        public event EventHandler<string>? ClientConnected;
        public event EventHandler<string>? ClientDisconnected;
        public event EventHandler<int>? ClientCountChanged;
        /// <summary>
        /// Raised with (remote, message) for every frame, keep-alives included.
        /// </summary>
        public event EventHandler<(string, string)>? MessageReceived;

        public ResilientTcpServer(int port)
        {
            _port = port;
        }

        public int ConnectedClients => _connections.Count;

        public IEnumerable<string> ConnectedRemotes => _connections.Keys;

        /// <summary>Listens until the token is cancelled; each accepted client runs on its own task.</summary>
        public async Task StartAsync(CancellationToken ct)
        {
            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // With the token cancelled the accept throws OperationCanceledException, which
                    // ends the loop; the listener is stopped in finally.
                    TcpClient client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                    // Not awaited: the client task catches its own failures and cleans up after
                    // itself.
                    _ = Task.Run(() => RunClientAsync(client, ct));
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                _listener.Stop();
            }
        }

        private async Task RunClientAsync(TcpClient client, CancellationToken ct)
        {
            // Without a remote endpoint a random GUID keeps the key unique.
            string remote = client.Client.RemoteEndPoint?.ToString() ?? Guid.NewGuid().ToString("N");
            Connection connection = new() { Client = client };
            try
            {
                client.NoDelay = true;
                // The handshake comes before registration, so no send ever reaches an unwrapped
                // stream; a failed handshake only closes the socket, with no events.
                connection.Stream = await TlsHelper.WrapServerStreamAsync(client.GetStream(), ct).ConfigureAwait(false);
                _connections[remote] = connection;
                ClientConnected?.Invoke(this, remote);
                ClientCountChanged?.Invoke(this, _connections.Count);

                byte[] header = new byte[4];
                while (!ct.IsCancellationRequested)
                {
                    await ReadExactAsync(connection.Stream, header, ct).ConfigureAwait(false);
                    // Bytes 05 00 00 00 give a length of 5.
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    // An empty frame is a keep-alive whose hidden text is empty: it keeps the session.
                    if (length < 0 || length > 10_000_000) break;
                    byte[] body = new byte[length];
                    await ReadExactAsync(connection.Stream, body, ct).ConfigureAwait(false);
                    string message = Encoding.UTF8.GetString(body);
                    // The client's keep-alive gets the heartbeat reply it counts as activity.
                    if (message == StringTable.GetString6135()) await SendToAsync(remote, StringTable.GetString6307(), ct).ConfigureAwait(false);
                    MessageReceived?.Invoke(this, (remote, message));
                }
            }
            catch { /* the connection is closed below */ }
            finally
            {
                try { client.Close(); } catch { }
                // Removes by key and connection together, so an ending reader never removes a
                // newer connection registered under the same key.
                if (_connections.TryRemove(new KeyValuePair<string, Connection>(remote, connection)))
                {
                    ClientDisconnected?.Invoke(this, remote);
                    ClientCountChanged?.Invoke(this, _connections.Count);
                }
            }
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked, so this loops; 0 bytes means the peer
        /// closed, and the exception ends the reader loop.
        /// </summary>
        private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
        }

        /// <summary>Sends one frame to the client (an empty text as an empty frame); false when it is unknown or the write fails.</summary>
        public async Task<bool> SendToAsync(string remote, string message, CancellationToken ct = default)
        {
            // An empty message becomes a 4-byte prefix of zero with no body.
            if (message == null || remote == null || !_connections.TryGetValue(remote, out Connection? connection)) return false;
            byte[] body = Encoding.UTF8.GetBytes(message);
            byte[] prefix = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(prefix, body.Length);
            // The heartbeat reply from the reader and broadcasts can send to the same client at
            // once.
            await connection.SendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await connection.Stream.WriteAsync(prefix, ct).ConfigureAwait(false);
                await connection.Stream.WriteAsync(body, ct).ConfigureAwait(false);
                await connection.Stream.FlushAsync(ct).ConfigureAwait(false);
                return true;
            }
            catch
            {
                // A failed write ends the connection; its reader then reports the disconnect.
                try { connection.Client.Close(); } catch { }
                return false;
            }
            finally
            {
                connection.SendLock.Release();
            }
        }

        public async Task BroadcastAsync(string message, CancellationToken ct = default)
        {
            List<Task<bool>> sends = new();
            // All sends run concurrently; a client gone mid-broadcast just yields false, and the
            // results are not checked.
            foreach (string remote in _connections.Keys) sends.Add(SendToAsync(remote, message, ct));
            await Task.WhenAll(sends).ConfigureAwait(false);
        }

        /// <summary>
        /// Only closes the socket; removal and events follow from the reader's cleanup.
        /// </summary>
        public void DisconnectClient(string remote)
        {
            if (remote != null && _connections.TryGetValue(remote, out Connection? connection))
            {
                try { connection.Client.Close(); } catch { }
            }
        }
    }
}
