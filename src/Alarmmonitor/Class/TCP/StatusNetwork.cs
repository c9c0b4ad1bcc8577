/*
 * Spreads subscriber status changes between a server monitor and its clients as single text lines
 * over TCP. Distribute packs a subscriber's id, ISSI, status, timestamp and name into one line and
 * sends it in the background, broadcasting from the server or sending to the server from a client.
 * Process parses such lines, finds the subscriber, applies the status only if it is not older than
 * the stored one, and on the server forwards the line to the other connected remotes. The static
 * connection state set by MonitorVerbunden, MonitorGetrennt and StandErhalten decides when a
 * client may send.
 */
using AlarmJobs;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;
using Localization;
using System;
using System.Globalization;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Alarmmonitor.Class.TCP
{
    [SupportedOSPlatform("windows")]
    public static class StatusNetwork
    {
        public const string SetPrefix = "STATUS_SET:";

        /// <summary>
        /// DateTime.MinValue means no monitor connection. Otherwise it holds the UTC time of the
        /// last connect, which KannSenden compares against.
        /// </summary>
        private static DateTime _monitorVerbundenSeit = DateTime.MinValue;

        // Ob bereits einmal der Gesamtstand empfangen wurde.
        private static bool _standErhalten;

        /// <summary>
        /// Resets the gate on every connect, so a client waits again for the full state or for 30
        /// seconds.
        /// </summary>
        public static void MonitorVerbunden()
        {
            _monitorVerbundenSeit = DateTime.UtcNow;
            _standErhalten = false;
        }

        public static void MonitorGetrennt()
        {
            _monitorVerbundenSeit = DateTime.MinValue;
            _standErhalten = false;
        }

        /// <summary>
        /// Wird aufgerufen, sobald der Gesamtstand vom Server-Monitor kam.
        /// </summary>
        public static void StandErhalten() => _standErhalten = true;

        /// <summary>
        /// The server can always send. A client that has the full state can also send. Otherwise,
        /// if a client connected at time t, a call at t+20s returns false and one at t+31s returns
        /// true. A disconnected client has MinValue and returns false.
        /// </summary>
        private static bool KannSenden()
        {
            if (Settings.Server) return true;
            if (_standErhalten) return true;

            return _monitorVerbundenSeit != DateTime.MinValue
                && DateTime.UtcNow - _monitorVerbundenSeit > TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Numbers use the invariant culture so that receivers parse them the same way regardless
        /// of locale. The name is passed through ID first, so it cannot add extra fields to the
        /// joined line.
        /// </summary>
        private static string PackeNachricht(Subscriber sub, int statusValue, DateTime stamp)
        {
            return StringTable.StatusSetPrefix()
                + string.Join(StringTable.GetCachedString159(),
                              sub.EnsureGuid(),
                              sub._Issi.ToString(CultureInfo.InvariantCulture),
                              statusValue.ToString(CultureInfo.InvariantCulture),
                              stamp.ToString(StringTable.StatusStampFormat()),
                              ID(sub.DisplayName));
        }

        /// <summary>
        /// Replaces every occurrence of the field separator and of a second string in the name with
        /// a substitute. A null name becomes the fallback text.
        /// </summary>
        private static string ID(string text) => string.Join(StringTable.GetCachedString94(), (text ?? StringTable.GetCachedString20()).Split(new[] { StringTable.GetCachedString159(), StringTable.GetCachedString19() }, StringSplitOptions.None));

        public static void Distribute(Subscriber sub, int statusValue, DateTime stamp)
        {
            if (sub == null) return;
            if (!Settings.UseServerClient) return;

            // When sending is not yet allowed, the status is dropped, not queued.
            if (!KannSenden()) return;

            string text = PackeNachricht(sub, statusValue, stamp);

            // The caller does not wait for the send. Send failures are caught and logged here, so
            // they never reach the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (Settings.Server)
                    {
                        ResilientTcpServer server = ClientRegistry.Server;
                        if (server != null)
                            await server.BroadcastAsync(text, default);
                    }
                    else if (Settings.Client)
                    {
                        ResilientTcpClient client = SessionManager.Client;
                        if (client != null)
                            await client.SendAsync(text, default);
                    }
                }
                catch (Exception ex)
                {
                    Log.AddLine(StringTable.StatusSendErrorText() + ex.Message, Log.Mode.most, StringTable.TextAt955(), null, null, default, null,
                                StringTable.StatusNetworkLogSource(), StringTable.StatusNetworkLogTag());
                }
            });
        }

        /// <summary>
        /// Verarbeitet ein einzelnes Status-Paket. Liefert true zurück, wenn die
        /// Zeile als Status-Nachricht erkannt wurde - auch dann, wenn sie danach
        /// nicht übernommen wird.
        /// </summary>
        public static bool Process(string line, string vonRemote = null)
        {
            // False means the line is not a status message. From here on, every line returns true,
            // even if it is malformed and ignored.
            if (!line.StartsWith(StringTable.StatusSetPrefix(), StringComparison.OrdinalIgnoreCase))
                return false;

            string[] parts = line[StringTable.StatusSetPrefix().Length..].Split('|');
            if (parts.Length < 4)
                return true;

            string subscriberId = parts[0].Trim();
            string issiText = parts[1];
            // The name is optional, so a line with only four fields still goes through, using the
            // fallback name.
            string displayName = parts.Length > 4 ? parts[4].Trim() : StringTable.GetCachedString20();

            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int statusValue))
                return true;

            // A stamp that cannot be parsed becomes null. Übernehmen then ignores the value
            // whenever a stamp is already stored.
            DateTime? stamp = DateTime.TryParse(parts[3], CultureInfo.InvariantCulture,
                                                DateTimeStyles.RoundtripKind, out DateTime d) ? d : null;

            Subscriber? sub = Auflösen(subscriberId, issiText, displayName);

            bool changed = sub != null && Übernehmen(sub, statusValue, stamp);

            // Forwarding happens even if the status was not applied. It skips only the sending
            // remote, and with no vonRemote it goes to every remote, one after another.
            ResilientTcpServer server = Settings.Server ? ClientRegistry.Server : null;
            bool imServer = server != null;

            if (imServer)
            {
                _ = Task.Run(async () =>
                {
                    foreach (string remote in server.ConnectedRemotes)
                    {
                        if (string.Equals(remote, vonRemote, StringComparison.OrdinalIgnoreCase))
                            continue;
                        await server.SendToAsync(remote, line, default);
                    }
                });
            }

            if (changed)
            {
                Oberfläche();
            }
            return true;
        }

        /// <summary>
        /// The ISSI is tried only when lookup by id and name finds nothing and the ISSI parses as a
        /// positive integer.
        /// </summary>
        private static Subscriber? Auflösen(string id, string issi, string name)
        {
            Subscriber? sub = Subscriber.Resolve(id, name);
            if (sub != null) return sub;

            if (int.TryParse(issi, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i > 0)
                return Subscriber.GetSubscriberFromIssi(i);

            return null;
        }

        /// <summary>
        /// Example: with a stored stamp of 10:05, an incoming 10:03 is rejected and an equal 10:05
        /// is applied. Returns true only when the value changed, even if only the stamp was
        /// updated.
        /// </summary>
        private static bool Übernehmen(Subscriber sub, int statusValue, DateTime? stamp)
        {
            if (!sub.ProcessIncomingData) return false;

            if (stamp.HasValue && sub._StatusTimeStamp.HasValue && sub._StatusTimeStamp.Value > stamp.Value)
                return false;

            if (!stamp.HasValue && sub._StatusTimeStamp.HasValue)
                return false;

            bool changed = sub._StatusValue != statusValue;

            sub._StatusValue = statusValue;
            if (stamp.HasValue) sub._StatusTimeStamp = stamp;

            return changed;
        }

        /// <summary>
        /// Without an application dispatcher, the refresh runs synchronously on the calling thread.
        /// Otherwise it is queued asynchronously on the UI thread.
        /// </summary>
        private static void Oberfläche()
        {
            Dispatcher? d = Application.Current?.Dispatcher;

            if (d == null)
            {
                RefreshDisplays();
                return;
            }

            d.BeginInvoke(new Action(RefreshDisplays));
        }

        internal static void RefreshDisplays()
        {
            StatusChangeProcessor.RefreshAllDisplays();
            Subscriber.WriteUser();
        }
    }
}
