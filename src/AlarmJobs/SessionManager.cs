/*
 * Keeps this client's session with a central server over one ResilientTcpClient and turns each
 * line the server sends into local actions. Start wires the connect, disconnect and message
 * events, queues incoming text into a single-reader channel, and runs a 10-second timer that sends
 * license probes while connected and not yet accepted. One background loop drains the channel into
 * HandleServerMessageAsync, which normalizes line breaks and offers each line to a fixed chain of
 * TryHandle methods; the first one that claims a line ends the chain for it. License progress is
 * shared through static fields (IsConnected, IsStandby, _licenseConfirmed, _readySignal), which
 * connect, disconnect, accept, recheck and reject messages reset or complete. Replies such as
 * command results, settings packages and client info go back through the same Client, so Start
 * must run before anything sends.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Fuenfton;
using Alarmmonitor.Class.Security;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Telephony;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using Alarmmonitor.Form.Styles;
using AlarmNotifications;
using Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace AlarmJobs
{
	internal class SessionManager
	{
		/// <summary>
		/// Holds the delayed task from the latest connect (the 15-second license watchdog) or
		/// disconnect (the 1-second grace period). A disconnect cancels the previous source before
		/// installing its own.
		/// </summary>
		private static CancellationTokenSource _internalCts;
		/// <summary>
		/// Set true on connect and false in HandleDisconnectAsync. OnServerConnected returns early
		/// when it is already true, so the connect setup runs once per connection.
		/// </summary>
		internal static bool IsConnected;
		/// <summary>
		/// True once the server has accepted the license. The timer stops probing while it is set,
		/// and WaitForReadyAsync returns at once. It is volatile because the timer thread reads it
		/// while the reader loop writes it.
		/// </summary>
		internal static volatile bool IsStandby;
		private static System.Timers.Timer pollTimer;
		/// <summary>
		/// Created in Start. Every send path reads it through a null check or a null-conditional
		/// call.
		/// </summary>
		public static ResilientTcpClient Client;
		/// <summary>
		/// Non-null once the reader loop is running. StartPollingLoop uses it to keep a single
		/// reader on the channel, which SingleReader requires.
		/// </summary>
		private static Task _pollingLoopTask;

		/// <summary>
		/// RunContinuationsAsynchronously makes TrySetResult on the reader loop schedule a waiter's
		/// continuation instead of running it inline and stalling message processing.
		/// </summary>
		private static TaskCompletionSource<bool> LicenseResultTcs() => new(TaskCreationOptions.RunContinuationsAsynchronously);

		/// <summary>
		/// Completed with true when the license is accepted. It is swapped for a fresh, incomplete
		/// source on connect, disconnect, recheck and rejection, so later waiters see a pending
		/// state again.
		/// </summary>
		private static TaskCompletionSource<bool> _readySignal = LicenseResultTcs();
		/// <summary>
		/// Read by the connect watchdog 15 seconds after connecting to decide whether to raise the
		/// license timeout error.
		/// </summary>
		private static bool _licenseConfirmed = false;
		/// <summary>
		/// Captured once at type initialization. ShowFatalError uses it only to choose between
		/// showing its message box through the dispatcher or directly.
		/// </summary>
		private static FormMonitor _monitor = FormMonitor.GetThis();
		/// <summary>
		/// A 0/1 flag claimed with Interlocked.Exchange in SendLicenseProbe and reset to 0 1.5
		/// seconds after each claim.
		/// </summary>
		private static int _probeInFlight = 0;
		/// <summary>
		/// Starts at MinValue so the first probe always passes the 2-second spacing check.
		/// </summary>
		private static DateTime _lastProbe = DateTime.MinValue;

		/// <summary>
		/// SingleWriter holds because only the MessageReceived handler writes to it. SingleReader
		/// holds because only ReadIncomingAsync reads from it. Messages leave in the order they
		/// arrived.
		/// </summary>
		private static readonly Channel<string> Incoming = Channel.CreateUnbounded<string>(
			new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

		/// <summary>
		/// UTC time of the last MarkActivity call. MinValue means activity was never marked.
		/// </summary>
		private static DateTime _lastActivity = DateTime.MinValue;

		/// <summary>
		/// Called from OnServerConnected when a connection is set up.
		/// </summary>
		public static void MarkActivity() => _lastActivity = DateTime.UtcNow;

		public static void SendClientInfo()
		{
			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			string versionText = version != null
				? $"{StringTable.GetCachedString410()}{version.Major}{StringTable.GetCachedString108()}{version.Minor}{StringTable.GetCachedString108()}{version.Build}"
				: StringTable.TextAt1031();
			string customer = NetworkLicenseHelper.GetCustomerName();
			string intercom = Intercom.IsEnabledHere ? StringTable.GetCachedString310() : StringTable.GetCachedString14();

			// Copies the field into a local, so the null check and the send use the same instance
			// even if Start replaces Client meanwhile.
			ResilientTcpClient client = Client;
			if (client != null)
			{
				string separator = StringTable.GetCachedString159();
				// SendAsync is not awaited; the send completes in the background.
				client.SendAsync(
					$"{StringTable.ClientInfoPrefix()}{customer}{separator}{Environment.MachineName}{separator}{versionText}{separator}{Settings.ClientResyncMaxAgeMinutes}{separator}{intercom}",
					CancellationToken.None);
			}
		}

		/// <summary>
		/// Returns -1 while activity was never marked. Otherwise it returns whole elapsed
		/// milliseconds, for example 250 when the mark was 250 ms ago.
		/// </summary>
		private static long MillisSinceActivity =>
			_lastActivity == DateTime.MinValue ? -1L : (long)(DateTime.UtcNow - _lastActivity).TotalMilliseconds;

		/// <summary>
		/// Only reads the activity timestamp and does not refresh it, so the logged age counts from
		/// the last MarkActivity call.
		/// </summary>
		public static void LogActivity(string reason)
		{
			Log.AddLine(
				$"{StringTable.ActivityLogPrefix()}{reason}{StringTable.ActivityAgeLabel()}{MillisSinceActivity}{StringTable.MillisecondsSuffix()}",
				Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.SessionLogSource(), StringTable.SessionComponent());
		}

		/// <summary>
		/// Reports a remote command's outcome as prefix, commandId, a success token
		/// (GetCachedString310 or GetCachedString14) and detail. SendNowAsync is given 5 seconds; a
		/// false return and any exception are only logged, never rethrown, so the awaiting command
		/// handler always continues.
		/// </summary>
		private static async Task SendCommandResultAsync(string commandId, bool success, string detail)
		{
			try
			{
				ResilientTcpClient client = Client;
				if (client == null)
				{
					return;
				}

				string separator = StringTable.GetCachedString159();
				bool sent = await client.SendNowAsync(
					$"{StringTable.CommandResultPrefix()}{commandId}{separator}{(success ? StringTable.GetCachedString310() : StringTable.GetCachedString14())}{separator}{detail}",
					TimeSpan.FromSeconds(5));
				if (!sent)
				{
					Log.AddLine(StringTable.CommandResultNotSentPrefix() + commandId + StringTable.CommandResultNotSentSuffix(),
						Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.CommandResultLogSource(), StringTable.SessionComponent());
				}
			}
			catch (Exception ex)
			{
				Log.AddLine(StringTable.CommandResultError() + ex.Message,
					Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.CommandResultLogSource(), StringTable.SessionComponent());
			}
		}

		/// <summary>
		/// Runs until the channel is completed. Each message is awaited before the next one is
		/// read, so lines are handled one at a time in arrival order. The per-message catch keeps
		/// one failing message from ending the loop.
		/// </summary>
		private static async Task ReadIncomingAsync()
		{
			await foreach (var data in Incoming.Reader.ReadAllAsync())
			{
				try
				{
					await HandleServerMessageAsync(data);
				}
				catch (Exception ex)
				{
					Log.AddLine(StringTable.IncomingProcessingError() + ex.Message,
						Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.IncomingLogSource(), StringTable.SessionComponent());
				}
			}
		}

		/// <summary>
		/// Idempotent: a second call finds the task already set and does nothing.
		/// </summary>
		private static void StartPollingLoop()
		{
			if (_pollingLoopTask != null)
			{
				return;
			}

			_pollingLoopTask = Task.Run(ReadIncomingAsync);
		}

		/// <summary>
		/// Each call builds a new client and timer. Handlers are attached before StartAsync is
		/// queued, so the first connect and the first message are not missed.
		/// </summary>
		public static void Start()
		{
			Client = new ResilientTcpClient(
				Settings.ServerIp,
				Settings.Port);

			Client.Connected += (s, e) =>
			{
				// Runs while IsConnected may still be false, because OnServerConnected skips its
				// setup when the flag is already true.
				OnServerConnected();
				IsConnected = true;
				_internalCts?.Cancel();
				StatusNetwork.MonitorVerbunden();
				CallNetwork.OnConnected();
				RemoteSettingsSession.NoteServerBack();
			};

			// The disconnect handling is started without being awaited, so the client's event
			// thread is not held during its 1-second grace delay.
			Client.Disconnected += (s, e) => _ = HandleDisconnectAsync(s, e);

			// Starts the reader before the client starts, so a consumer is waiting when the first
			// message is queued.
			StartPollingLoop();

			Client.MessageReceived += (s, msg) =>
			{
				// Intercom audio lines skip the queue and are handled on the receiving thread, so
				// they never wait behind queued messages.
				if (Intercom.IsAudioLine(msg))
				{
					SetIntercomAudioState(msg);
				}
				else
				{
					// TryWrite on an unbounded channel does not block and succeeds as long as the
					// writer has not been completed.
					Incoming.Writer.TryWrite(msg);
				}
			};

			// Starts the client's connection loop as named background work with no cancellation
			// token.
			BackgroundWork.Run(
				StringTable.KeepAliveTaskName(),
				async () => await Client.StartAsync(CancellationToken.None),
				null,
				StringTable.KeepAliveTaskTitle(),
				StringTable.SessionComponent());

			// The interval is 10,000 ms. AutoReset repeats it, and Elapsed runs on a thread-pool
			// thread, hence the volatile IsStandby.
			pollTimer = new System.Timers.Timer(10000);
			pollTimer.AutoReset = true;
			pollTimer.Elapsed += (s, e) =>
			{
				// Probes only while connected and while the license has not been accepted.
				if (!IsStandby && IsConnected)
					SendLicenseProbe();
			};
			pollTimer.Start();
		}

		/// <summary>
		/// Normalizes the text the same way HandleServerMessageAsync does. It splits on
		/// LineSeparatorToken, rejoins with GetCachedString95, turns CR into LF, then splits on LF
		/// while dropping blank entries and trimming. Errors are logged and not rethrown.
		/// </summary>
		private static void SetIntercomAudioState(String raw)
		{
			try
			{
				foreach (String line in string.Join(StringTable.GetCachedString95(), raw.Split(StringTable.LineSeparatorToken()))
					.Replace('\r', '\n')
					.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				{
					if (!line.StartsWith(StringTable.IntercomAudioStatePrefix(), StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}

					// The split limit of 3 keeps extra pipes in the last field: "prefix a|b|c|d"
					// gives a, b and "c|d". Lines with fewer than three fields are ignored.
					String[] parts = line[StringTable.IntercomAudioStatePrefix().Length..].Split('|', 3);
					if (parts.Length >= 3)
					{
						Intercom.Handle(parts[0], parts[1], parts[2]);
					}
				}
			}
			catch (Exception fx)
			{
				Log.AddLine(StringTable.IntercomAudioStateError() + fx.Message,
					Log.Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.IntercomLogSource(), StringTable.SessionComponent());
			}
		}

		/// <summary>
		/// Two gates stop bursts of probes. A call less than 2 seconds after the last sent probe is
		/// dropped, and so is a call while the in-flight flag is held. For example, a timer probe
		/// at t=0 causes a WaitForReadyAsync probe at t=1 to be dropped.
		/// </summary>
		private static void SendLicenseProbe()
		{
			DateTime now = DateTime.UtcNow;
			if ((now - _lastProbe).TotalSeconds < 2d)
			{
				return;
			}

			if (Interlocked.Exchange(ref _probeInFlight, 1) == 1)
			{
				return;
			}

			// Updated only after the flag is claimed, so a call dropped by the flag does not move
			// the spacing window.
			_lastProbe = now;
			try
			{
				// The StringTable fallback replaces a null key so the probe line is still built.
				string key = NetworkLicenseHelper.GetRawKey() ?? StringTable.GetCachedString20();
				Client?.SendAsync(StringTable.LicenseProbePrefix() + key, CancellationToken.None);
			}
			finally
			{
				// Releases the flag 1,500 ms later on a timer continuation, whether or not the
				// send succeeded.
				Task.Delay(1500).ContinueWith(_ => _probeInFlight = 0);
			}
		}

		/// <summary>
		/// Returns true at once when the license is already accepted. Otherwise it probes and waits
		/// up to timeoutMs for the current signal. With the default 10,000 ms, an acceptance after
		/// 3 seconds returns true at 3 seconds, and no acceptance returns false after 10 seconds.
		/// </summary>
		public static async Task<bool> WaitForReadyAsync(int timeoutMs = 10000)
		{
			if (IsStandby)
			{
				return true;
			}

			SendLicenseProbe();
			// Captures the current source before waiting. If a disconnect or rejection swaps in a
			// new one, this waiter keeps watching the old source and times out with false.
			TaskCompletionSource<bool> signal = _readySignal;
			Task finished = await Task.WhenAny(signal.Task, Task.Delay(timeoutMs));
			return finished == signal.Task && signal.Task.IsCompleted;
		}

		/// <summary>
		/// Resets license state for a new connection and sends a probe straight through Client
		/// rather than through SendLicenseProbe's spacing checks. It then updates the UI through
		/// each form's dispatcher, sends client info and arms a 15-second license watchdog.
		/// </summary>
		private static void OnServerConnected()
		{
			if (IsConnected)
			{
				return;
			}

			// A fresh signal is installed before the probe goes out, so the acceptance reply
			// completes the new source and not a stale one.
			Interlocked.Exchange(ref _readySignal, LicenseResultTcs());
			IsStandby = false;
			_licenseConfirmed = false;
			IsConnected = true;

			string key = NetworkLicenseHelper.GetRawKey();
			// The probe is sent with the raw key directly, without the StringTable fallback that
			// SendLicenseProbe applies.
			Client?.SendAsync(StringTable.LicenseProbePrefix() + key, CancellationToken.None);

			// UI changes go through BeginInvoke because this runs on the client's event thread,
			// not the UI thread.
			if (FormMonitor.FrmSend != null)
			{
				FormMonitor.FrmSend.Dispatcher.BeginInvoke(new Action(() => FormMonitor.FrmSend.SetLicenseColor(System.Drawing.Color.Green)));
			}

			string info = StringTable.ServerConnectedMessage();
			MarkActivity();
			Log.AddLine(FormMonitor.BuildLogLine(info, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()),
				Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.ConnectLogSource(), StringTable.SessionComponent());

			if (FormMonitor.FrmOverview != null)
			{
				FormMonitor.FrmOverview.Dispatcher.BeginInvoke(new Action(() => FormMonitor.FrmOverview.SetServerConnectionState(true)));
			}

			SendClientInfo();

			// The watchdog's source is stored in _internalCts, so the next disconnect cancels it
			// through that field.
			var cts = new CancellationTokenSource();
			_internalCts = cts;
			Task.Run(async () =>
			{
				try
				{
					await Task.Delay(15000, cts.Token);
					// After 15 seconds without acceptance on a still-connected session,
					// ShowFatalError stops the client and tells the user.
					if (!_licenseConfirmed && IsConnected)
					{
						ShowFatalError(StringTable.LicenseTimeoutTitle(), StringTable.LicenseTimeoutMessage());
					}
				}
				catch (TaskCanceledException)
				{
				}
			});
		}

		/// <summary>
		/// Resets the session state at once, then waits 1 second before showing any lost-connection
		/// notice. The notice and the UI changes are skipped if a reconnect happens within that
		/// second.
		/// </summary>
		private static async Task HandleDisconnectAsync(object sender, EventArgs e)
		{
			// Cancels the previous connect watchdog or grace task, so an older delayed action
			// cannot fire after this disconnect.
			_internalCts?.Cancel();
			var cts = new CancellationTokenSource();
			_internalCts = cts;
			IsConnected = false;
			IsStandby = false;
			_licenseConfirmed = false;
			StatusNetwork.MonitorGetrennt();
			Interlocked.Exchange(ref _readySignal, LicenseResultTcs());

			try
			{
				await Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
				// Returns early when IsConnected was set again by a reconnect, or when a later
				// disconnect canceled this source just as the delay finished. Cancellation during
				// the delay itself ends in the catch below.
				if (cts.IsCancellationRequested || IsConnected)
				{
					return;
				}

				if (FormMonitor.FrmSend != null)
				{
					FormMonitor.FrmSend.Dispatcher.BeginInvoke(new Action(() => FormMonitor.FrmSend.SetLicenseColor(System.Drawing.Color.Red)));
				}

				string info = StringTable.ServerConnectionLostMessage();
				Log.AddLine(FormMonitor.BuildLogLine(info, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()),
					Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.DisconnectLogSource(), StringTable.SessionComponent());
				Intercom.Reset();
				FormMonitor.FrmOverview?.Dispatcher.BeginInvoke(new Action(() =>
				{
					FormMonitor.FrmOverview.SetPagerConnectionState(false);
					FormMonitor.FrmOverview.SetServerConnectionState(false);
				}));
				// Broadcasts the same GetCachedString117 token that TryHandleCommandAsync treats
				// as a pager-disconnect line.
				FormMonitor.TryBroadcast(StringTable.GetCachedString117());
			}
			catch (TaskCanceledException)
			{
			}
		}

		/// <summary>
		/// Splits a message into normalized, trimmed, non-blank lines. Each line may be logged,
		/// then offered to the handler chain in a fixed order. It is public, so callers can feed
		/// text directly without the channel.
		/// </summary>
		public static async Task HandleServerMessageAsync(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return;
			}

			string[] lines = string.Join(StringTable.GetCachedString95(), text.Split(StringTable.LineSeparatorToken()))
				.Replace('\r', '\n')
				.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

			foreach (string line in lines)
			{
				// Lines starting with any of the four skip prefixes, and intercom audio lines, are
				// never logged. Other lines are logged only when NetworkLogFilter agrees, using
				// its formatted text when it supplies one.
				if (!line.StartsWith(StringTable.SkipLogPrefix1()) && !line.StartsWith(StringTable.SkipLogPrefix2()) &&
					!line.StartsWith(StringTable.SkipLogPrefix3()) && !line.StartsWith(StringTable.SkipLogPrefix4()) &&
					!Intercom.IsAudioLine(line))
				{
					if (NetworkLogFilter.ShouldLogIncoming(line, out string formatted))
					{
						Log.AddLine(formatted ?? line, Log.Mode.all, StringTable.TextAt955(), StringTable.GetCachedString79(), StringTable.GetCachedString99(), default, null, StringTable.IncomingLogComponent(), StringTable.SessionComponent());
					}
				}

				// Order matters because the first handler that claims a line stops the chain. A
				// line whose prefix matches an earlier handler never reaches a later one, and
				// lines no handler claims are dropped.
				if (await TryHandleIntercomAsync(line)) continue;
				if (await TryHandleServerCommandAsync(line)) continue;
				if (await TryHandleRemoteSettingsAsync(line)) continue;
				if (await TryHandleAlarmLineAsync(line)) continue;
				if (await TryHandleCommandAsync(line)) continue;
				if (await TryHandleVersionCheckAsync(line)) continue;
				if (await TryHandleRadioMessageAsync(line)) continue;
				if (await TryHandleDataBatchAsync(line)) continue;
				// Last in the chain, so its result is not needed.
				await TryHandlePagerStatusAsync(line);
			}
		}

		/// <summary>
		/// Stops the client without awaiting it, and logs the stop only if it faults. It shows an
		/// error box, then marks the overview's server state as disconnected. It does not end the
		/// process.
		/// </summary>
		public static void ShowFatalError(string caption, string message)
		{
			var mainForm = _monitor;

			var stopTask = Client?.StopAsync();

			if (stopTask != null)
			{
				stopTask.ContinueWith(t => Log.AddLine(StringTable.StopFailedMessage() + t.Exception?.GetBaseException().Message,
					Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.StopLogSource(), StringTable.SessionComponent()),
					TaskContinuationOptions.OnlyOnFaulted);
			}

			if (mainForm != null)
			{
				// When the main form existed at type initialization, the box is shown through the
				// WPF dispatcher. Otherwise it is shown directly on the calling thread.
				System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => DarkMessageBox.Show(message, caption, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, null)));
			}
			else
			{
				DarkMessageBox.Show(message, caption, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error, null);
			}

			try
			{
				FormOverviews overview = FormMonitor.FrmOverview;
				if (overview != null)
				{
					overview.Dispatcher.BeginInvoke(new Action(() => overview.SetServerConnectionState(false)));
				}
			}
			catch { }
		}

		/// <summary>
		/// Decides whether a tracked log entry's receiver is known. Null is replaced by the
		/// StringTable fallback before trimming. A receiver that trims to zero length is accepted.
		/// Otherwise the receiver must match a subscriber by any name, or a GSSI name ignoring
		/// case.
		/// </summary>
		private static Boolean IsValidLicenseReceiver(String receiver)
		{
			receiver = (receiver ?? StringTable.GetCachedString20()).Trim();
			if (receiver.Length == 0)
			{
				return true;
			}

			if (Subscriber.ByAnyName(receiver) != null)
			{
				return true;
			}

			return Gssi.GssiList.Any(g => String.Equals(g._NameGSSI, receiver, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The out values are set to defaults first, so a caller sees defaults whenever parsing
		/// fails.
		/// </summary>
		private static bool ParseTrackedLogLine(
			String raw,
			out String receiver,
			out FormMonitor.MessageType messageType,
			out FormMonitor.MessageDirection direction,
			out String textOnly,
			out String contact,
			out String operatorName,
			out String operatorRole,
			out String operatorRawToken)
		{
			receiver = null;
			messageType = FormMonitor.MessageType.System;
			direction = FormMonitor.MessageDirection.Send;
			textOnly = null;
			contact = StringTable.GetCachedString20();
			operatorName = StringTable.GetCachedString20();
			operatorRole = StringTable.GetCachedString20();
			operatorRawToken = StringTable.GetCachedString20();

			// Requires the GetCachedString158 prefix, ignoring case.
			if (!raw.StartsWith(StringTable.GetCachedString158(), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// The limit of 9 puts any further pipes into the last field, the message text. Field 0
			// holds the prefix part, 1 the message type, 2 the direction, 3 to 7 receiver,
			// contact, operator name, role and raw token, and 8 the text. A line with only 8
			// fields fails.
			String[] parts = raw.Split('|', 9);
			// Enum.TryParse ignores case and also accepts numeric text, which maps to the enum
			// member with that value.
			if (parts.Length != 9 ||
				!Enum.TryParse(parts[1], true, out messageType) ||
				!Enum.TryParse(parts[2], true, out direction))
			{
				return false;
			}

			receiver = parts[3];
			contact = parts[4];
			operatorName = parts[5];
			operatorRole = parts[6];
			operatorRawToken = parts[7];
			textOnly = parts[8];
			return true;
		}

		/// <summary>
		/// Parses a state update shaped as prefix|key|state. The limit of 3 keeps extra pipes in
		/// the state, so "prefix|k|a|b" gives key "k" and state "a|b". It fails when the key trims
		/// to zero length.
		/// </summary>
		private static bool TryParseStateMessage(String message, out String key, out String state)
		{
			key = StringTable.GetCachedString20();
			state = StringTable.GetCachedString20();
			if (!message.StartsWith(StringTable.GetCachedString161(), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			String[] parts = message.Split('|', 3);
			if (parts.Length != 3)
			{
				return false;
			}

			key = parts[1].Trim();
			state = parts[2].Trim();
			return key.Length > 0;
		}

		/// <summary>
		/// Claims intercom lines: audio state, this client's own entry, and the peer list.
		/// </summary>
		private static async Task<bool> TryHandleIntercomAsync(string line)
		{
			if (line.StartsWith(StringTable.IntercomAudioStatePrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string[] parts = line.Substring(StringTable.IntercomAudioStatePrefix().Length).Split('|', 3);
				// Unlike SetIntercomAudioState, two fields are enough here; the third falls back
				// to the StringTable default. The line is claimed even when too few fields arrive.
				if (parts.Length >= 2)
				{
					Intercom.Handle(parts[0].Trim(), parts[1].Trim(), parts.Length > 2 ? parts[2] : StringTable.GetCachedString20());
				}
				return true;
			}

			if (line.StartsWith(StringTable.IntercomSelfPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				Intercom.ApplySelf(line.Substring(StringTable.IntercomSelfPrefix().Length).Trim());
				return true;
			}

			if (line.StartsWith(StringTable.IntercomPeersPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					string payload = line.Substring(StringTable.IntercomPeersPrefix().Length).Trim();
					// The peer list arrives as Base64 of UTF-8 text. A decode error is logged, and
					// the line is still claimed.
					Intercom.ApplyPeers(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
				}
				catch (Exception fx)
				{
					Log.AddLine(StringTable.IntercomPeersError() + fx.Message,
						Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.IntercomPeersLogSource(), StringTable.NetworkComponent());
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Claims license replies and server-driven display lines: license accept, server info,
		/// recheck, reject, tracked log entries, state updates, five-tone data, speech removal and
		/// the contact roster.
		/// </summary>
		private static async Task<bool> TryHandleServerCommandAsync(string line)
		{
			if (line.StartsWith(StringTable.LicenseAcceptedPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// On acceptance, setting IsStandby stops the timer probes, and completing the
				// signal releases WaitForReadyAsync waiters.
				IsStandby = true;
				_licenseConfirmed = true;
				_readySignal.TrySetResult(true);
				int colon = line.IndexOf(':');
				// Permissions are the comma list after the first colon in the line, trimmed with
				// blanks dropped, so ":read, write,,admin" gives read, write and admin. A line
				// without a colon gives no permissions.
				string[] permissions = colon >= 0
					? line.Substring(colon + 1).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					: Array.Empty<string>();
				ClientPermissions.ApplyFromServer(permissions);
				// After acceptance the client requests the SMS link and radio names, plus call
				// suggestions when server suggestions are enabled.
				Client?.SendAsync(StringTable.SmsConnectCommand(), CancellationToken.None);
				ServerRadioNames.Request();
				if (CallNetwork.UseServerSuggestions) Client?.SendAsync(StringTable.CallSuggestionsRequest(), CancellationToken.None);
				return true;
			}

			if (line.StartsWith(StringTable.ServerInfoPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string info = line.Substring(StringTable.ServerInfoPrefix().Length).Trim();
				Log.AddLine(FormMonitor.BuildLogLine(StringTable.ServerInfoLogPrefix() + info + StringTable.GetCachedString126(), FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()),
					Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.ServerLogSource(), StringTable.NetworkComponent());
				return true;
			}

			// Needs an exact match, ignoring case, rather than a prefix. It clears the accepted
			// state and installs a fresh signal before probing, and the probe is still subject to
			// SendLicenseProbe's gates.
			if (line.Equals(StringTable.LicenseRecheckCommand(), StringComparison.OrdinalIgnoreCase))
			{
				IsStandby = false;
				Interlocked.Exchange(ref _readySignal, LicenseResultTcs());
				SendLicenseProbe();
				return true;
			}

			if (line.StartsWith(StringTable.LicenseRejectedPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				IsStandby = false;
				string reason = line.Substring(StringTable.LicenseRejectedPrefix().Length).Trim();
				// A fresh, incomplete signal makes current and later waiters time out with false
				// instead of seeing an acceptance.
				Interlocked.Exchange(ref _readySignal, LicenseResultTcs());
				ShowFatalError(StringTable.LicenseRejectedTitle(),
					string.IsNullOrWhiteSpace(reason)
						? StringTable.LicenseRejectedMessage()
						: StringTable.LicenseRejectedReasonPrefix() + reason + StringTable.LicenseRejectedReasonSuffix());
				return true;
			}

			// Matched with Contains, not StartsWith, because one line can hold several entries
			// split by the GetCachedString163 token. Each entry is parsed on its own.
			if (line.Contains(StringTable.GetCachedString163(), StringComparison.OrdinalIgnoreCase))
			{
				foreach (String msgPart in line.Split(new[] { StringTable.GetCachedString163() }, StringSplitOptions.RemoveEmptyEntries))
				{
					String raw = msgPart.Trim();
					if (raw.Length == 0) continue;

					if (ParseTrackedLogLine(raw,
											out String receiver,
											out FormMonitor.MessageType typMsg,
											out FormMonitor.MessageDirection dirMsg,
											out String textOnly,
											out String contact,
											out String operatorName,
											out String operatorRole,
											out String operatorRawToken))
					{
						// Tracked entries whose receiver is unknown are skipped without any
						// notice.
						if (!IsValidLicenseReceiver(receiver)) continue;
						FormMonitor.AddMainListBoxStatic(textOnly, typMsg, dirMsg, receiver, false, contact, NormalizeCallerCode(operatorName), operatorRole, operatorRawToken);
					}
					else
					{
						// Entries that do not parse as tracked lines are still shown, as raw
						// system messages in the receive direction.
						FormMonitor.AddMainListBoxStatic(raw, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, StringTable.GetCachedString20(), false, StringTable.GetCachedString20(), StringTable.GetCachedString99(), StringTable.GetCachedString96(), StringTable.GetCachedString20());
					}
				}
				return true;
			}

			if (line.StartsWith(StringTable.GetCachedString165(), StringComparison.OrdinalIgnoreCase))
			{
				string state = line.Substring(StringTable.GetCachedString165().Length).Trim();
				// The text after the prefix must itself start with the GetCachedString161 prefix
				// for TryParseStateMessage to accept it.
				if (TryParseStateMessage(state, out string key, out string value))
				{
					FormMonitor.SetMainListBoxStateStatic(key, value, false);
				}
				return true;
			}

			if (line.StartsWith(StringTable.FuenftonPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Five-tone data is applied only when server suggestions are enabled, but the line
				// is claimed either way.
				if (CallNetwork.UseServerSuggestions)
				{
					try
					{
						string json = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(StringTable.FuenftonPrefix().Length).Trim()));
						FuenftonStore.ApplyFromServer(json);
					}
					catch (Exception ex)
					{
						Log.AddLine(StringTable.FuenftonError() + ex.Message,
							Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.ServerLogSource(), StringTable.NetworkComponent());
					}
				}
				return true;
			}

			if (line.StartsWith(StringTable.TextAt1149(), StringComparison.OrdinalIgnoreCase))
			{
				SpeechRequest.RemoveSpeakRequest(line.Substring(StringTable.TextAt1149().Length).Trim());
				return true;
			}

			if (line.StartsWith(StringTable.ContactRosterPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				String payload = line.Substring(StringTable.ContactRosterPrefix().Length).Trim();
				// Decode or apply errors for the roster are swallowed without logging; the line is
				// still claimed.
				try
				{
					String json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
					ClientRoster.ApplyFromServer(json);
				}
				catch
				{
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Claims the remote-settings exchange: requests, data, denials, applies, results,
		/// templates and single items. It also tries call-network results.
		/// </summary>
		private static async Task<bool> TryHandleRemoteSettingsAsync(string line)
		{
			if (line.StartsWith(StringTable.SettingsRequestPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string requestId = line.Substring(StringTable.SettingsRequestPrefix().Length).Trim();
				try
				{
					// Replies to a request with the packed settings as Base64, after the request
					// id and separator. If packing fails, it sends a denial carrying the same id,
					// so the requester gets an answer either way.
					byte[] package = RemoteSettingsBundle.Pack(StringTable.GetCachedString232());
					string b64 = Convert.ToBase64String(package);
					Client?.SendAsync(StringTable.SettingsDataPrefix() + requestId + StringTable.GetCachedString159() + b64, CancellationToken.None);
				}
				catch (Exception ex)
				{
					Log.AddLine(StringTable.SettingsPackError() + ex.Message,
						Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.SettingsLogSource(), StringTable.NetworkComponent());
					Client?.SendAsync(StringTable.SettingsDeniedPrefix() + requestId, CancellationToken.None);
				}
				return true;
			}

			if (line.StartsWith(StringTable.SettingsDataPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// The limit of 2 splits the text into request id and payload. Any other shape is
				// claimed and ignored.
				string[] parts = line.Substring(StringTable.SettingsDataPrefix().Length).Split('|', 2);
				if (parts.Length == 2) RemoteSettingsSession.OnDataReceived(parts[0], parts[1]);
				return true;
			}

			if (line.StartsWith(StringTable.SettingsDeniedPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				RemoteSettingsSession.OnDenied(line.Substring(StringTable.SettingsDeniedPrefix().Length).Trim());
				return true;
			}

			if (line.StartsWith(StringTable.SettingsApplyPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string[] parts = line.Substring(StringTable.SettingsApplyPrefix().Length).Split('|', 2);
				if (parts.Length == 2)
				{
					try
					{
						// Only field 1, the package, is applied; field 0 is not used here. The
						// result object is sent back as Base64 of its JSON.
						RemoteSettingsApplyResult result = RemoteSettingsReload.ApplyIncomingPackage(parts[1]);
						Log.AddLine(FormMonitor.BuildLogLine(StringTable.SettingsAppliedMessage(), FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, StringTable.GetCachedString20()),
							Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.SettingsLogSource(), StringTable.NetworkComponent());
						string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(result)));
						Client?.SendAsync(StringTable.SettingsResultPrefix() + b64, CancellationToken.None);
					}
					catch (Exception ex)
					{
						Log.AddLine(StringTable.SettingsApplyError() + ex.Message,
							Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.SettingsLogSource(), StringTable.NetworkComponent());
						// On failure a failed result is built, stamped with this client's customer
						// name and machine id, and sent back so the sender still gets an answer.
						RemoteSettingsApplyResult failed = RemoteSettingsReload.Fehlschlag(StringTable.SettingsPackageInvalid() + ex.Message);
						failed.TargetName = NetworkLicenseHelper.GetCustomerName();
						failed.TargetMachineId = RemoteSettingsReload.OwnMachineId();
						Client?.SendAsync(StringTable.SettingsResultPrefix() + Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(failed))), CancellationToken.None);
					}
				}
				return true;
			}

			if (line.StartsWith(StringTable.CallNetResultPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Claimed only when CallNetwork accepts the line. Otherwise it falls through to
				// the remaining checks here and then to later handlers.
				if (CallNetwork.HandleServerMessage(line))
				{
					return true;
				}
			}

			if (line.StartsWith(StringTable.SettingsTemplatePrefix(), StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					// Template packages arrive as Base64 bytes. On failure only a log line is
					// written, and no result is sent back.
					byte[] package = Convert.FromBase64String(line.Substring(StringTable.SettingsTemplatePrefix().Length).Trim());
					RemoteSettingsApplyResult result = SettingsTemplatePackage.ApplyPackageBytes(package);
					string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(result)));
					Client?.SendAsync(StringTable.SettingsResultPrefix() + b64, CancellationToken.None);
				}
				catch (Exception ex)
				{
					Log.AddLine(StringTable.SettingsTemplateError() + ex.Message,
						Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.SettingsLogSource(), StringTable.NetworkComponent());
				}
				return true;
			}

			if (line.StartsWith(StringTable.SettingsResultPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					string result = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(StringTable.SettingsResultPrefix().Length).Trim()));
					RemoteSettingsSession.OnResult(result);
				}
				catch (Exception fx)
				{
					Log.AddLine(StringTable.SettingsResultError() + fx.Message,
						Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.SettingsLogSource(), StringTable.NetworkComponent());
				}
				return true;
			}

			if (line.StartsWith(StringTable.SettingsItemPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// The text is split into name and a Base64 UTF-8 value.
				string[] parts = line.Substring(StringTable.SettingsItemPrefix().Length).Split('|', 2);
				if (parts.Length == 2)
				{
					try
					{
						string value = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
						string name = parts[0];
						// Applied through the WPF dispatcher when an application exists, otherwise
						// inline on the reader thread.
						if (System.Windows.Application.Current != null)
							System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => SettingsItemSync.Apply(name, value)));
						else
							SettingsItemSync.Apply(name, value);
					}
					catch (Exception fx)
					{
						Log.AddLine(StringTable.SettingsItemError() + fx.Message,
							Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.SettingsLogSource(), StringTable.NetworkComponent());
					}
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Claims alarm-import and full-alarm lines. Both need a '|' after at least one character,
		/// and the Base64 JSON follows the first '|'.
		/// </summary>
		private static async Task<bool> TryHandleAlarmLineAsync(string line)
		{
			if (line.StartsWith(StringTable.AlarmImportPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string payload = line.Substring(StringTable.AlarmImportPrefix().Length).Trim();
				int sep = payload.IndexOf('|');
				if (sep > 0)
				{
					string base64 = payload.Substring(sep + 1);
					// The import runs on the thread pool without being awaited, so the reader loop
					// moves on at once. Failures there are only logged.
					Task.Run(async () =>
					{
						try
						{
							if (string.IsNullOrWhiteSpace(base64))
							{
								return;
							}

							string json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
							Alarmmonitor.Class.DE_Alarm.Root alarm = Json.Read<Alarmmonitor.Class.DE_Alarm.Root>(json);
							if (alarm != null)
							{
								// MarkAndCheckFirst records the alarm id and reports whether this
								// is its first arrival; ProcessAlarmAsync receives that flag.
								bool first = DeAlarmRelay.MarkAndCheckFirst(alarm.id);
								await DeAlarmRelay.ProcessAlarmAsync(alarm, first);
							}
						}
						catch (Exception ex)
						{
							Log.AddLine(StringTable.AlarmImportError() + ex.Message,
								Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.AlarmLogSource(), StringTable.NetworkComponent());
						}
					});
				}
				return true;
			}

			if (line.StartsWith(StringTable.FullAlarmPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string payload = line.Substring(StringTable.FullAlarmPrefix().Length).Trim();
				int sep = payload.IndexOf('|');
				if (sep > 0)
				{
					string base64 = payload.Substring(sep + 1);
					try
					{
						if (!string.IsNullOrWhiteSpace(base64))
						{
							string json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
							FullAlarmData alarm = System.Text.Json.JsonSerializer.Deserialize<FullAlarmData>(json);
							// Alarms that the evaluator rates as None are dropped.
							if (alarm != null && AlarmStateEvaluator.EvaluateAlarm(alarm) != AlarmStateEvaluator.AlarmOutcome.None)
							{
								// An existing alarm is looked up by match first, then by id. The
								// lookup runs on the reader thread, and only the merge or add runs
								// on the dispatcher.
								FullAlarmData existing = AlarmRepository.FindMatchingAlarm(alarm) ?? AlarmRepository.Get(alarm.AlarmId);
								Action save = () =>
								{
									if (existing != null)
									{
										AlarmMerger.Merge(existing, alarm, false);
										AlarmRepository.Update(existing);
									}
									else
									{
										AlarmRepository.Add(alarm);
									}
								};
								if (System.Windows.Application.Current != null)
									System.Windows.Application.Current?.Dispatcher.BeginInvoke(save);
								else
									save.Invoke();
							}
						}
					}
					catch (Exception ex)
					{
						Log.AddLine(StringTable.FullAlarmError() + ex.Message,
							Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.AlarmLogSource(), StringTable.NetworkComponent());
					}
				}
				return true;
			}

			return false;
		}

		private static bool TryParseCommand(string line, string command, out string sender)
		{
			return TryParseCommand(line, command, out sender, out _);
		}

		/// <summary>
		/// Matches CommandPrefix plus the command name, then an optional ":suffix", then an
		/// optional "|sender". For example, "…cmd:42|Ops" gives sender "Ops" and commandId "cmd" +
		/// GetCachedString90 + "42". A blank sender keeps the default. Text after the name that
		/// starts with neither ':' nor '|' fails, so a command named XY is not mistaken for X.
		/// </summary>
		private static bool TryParseCommand(string line, string command, out string sender, out string commandId)
		{
			sender = StringTable.DefaultCommandSender();
			commandId = command;
			string prefix = StringTable.CommandPrefix() + command;
			if (!line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			string rest = line.Substring(prefix.Length);
			if (rest.Length == 0)
			{
				return true;
			}

			if (rest[0] == ':')
			{
				int sep = rest.IndexOf('|');
				// Without a '|', the whole remainder after the colon becomes the suffix.
				string suffix = sep < 0 ? rest.Substring(1) : rest.Substring(1, sep - 1);
				commandId = command + StringTable.GetCachedString90() + suffix;
				rest = sep < 0 ? StringTable.GetCachedString20() : rest.Substring(sep);
			}

			if (rest.Length == 0)
			{
				return true;
			}

			if (rest[0] != '|')
			{
				return false;
			}

			string name = rest.Substring(1).Trim();
			if (name.Length > 0)
			{
				sender = name;
			}
			return true;
		}

		/// <summary>
		/// Claims remote-control lines: command reports, shutdown, restart, update, run commands,
		/// pager disconnect, live alarms and alarm files.
		/// </summary>
		private static async Task<bool> TryHandleCommandAsync(string line)
		{
			string sender;
			string commandId;

			if (line.StartsWith(StringTable.RemoteCommandReportPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string[] parts = line.Substring(StringTable.RemoteCommandReportPrefix().Length).Split('|', 4);
				if (parts.Length >= 3)
				{
					// Needs at least three fields. The third is upper-cased invariantly, and the
					// fourth is optional.
					RemoteSettingsSession.ReportCommand(parts[0].Trim(), parts[1].Trim(), parts[2].Trim().ToUpperInvariant(), parts.Length > 3 ? parts[3].Trim() : StringTable.GetCachedString20());
				}
				return true;
			}

			if (TryParseCommand(line, StringTable.ShutdownCommand(), out sender))
			{
				string message = sender + StringTable.ShutdownMessageSuffix();
				Log.AddLine(FormMonitor.BuildLogLine(message, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()),
					Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.CommandLogSource(), StringTable.NetworkComponent());
				// The result is awaited before the process exits, so the confirmation is attempted
				// while the connection still exists.
				await SendCommandResultAsync(StringTable.ShutdownCommand(), true, StringTable.ShutdownConfirmation());
				await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Request, SendMsgToTelegram.TextPicture.Text, message, StringTable.GetCachedString20(), false);
				FormMonitor monitor = FormMonitor.GetThis();
				if (monitor != null)
				{
					System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => monitor.Close()));
				}
				// Ends the process with exit code 0 right after queuing the monitor close.
				Environment.Exit(0);
				return true;
			}

			if (TryParseCommand(line, StringTable.RestartCommand(), out sender))
			{
				string message = sender + StringTable.RestartMessageSuffix();
				Log.AddLine(FormMonitor.BuildLogLine(message, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()),
					Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.CommandLogSource(), StringTable.NetworkComponent());
				await SendCommandResultAsync(StringTable.RestartCommand(), true, StringTable.RestartConfirmation());
				await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Request, SendMsgToTelegram.TextPicture.Text, message, StringTable.GetCachedString20(), false);
				AppRestart.Restart(message);
				return true;
			}

			if (TryParseCommand(line, StringTable.UpdateCommand(), out sender))
			{
				string message = sender + StringTable.UpdateMessageSuffix();
				Log.AddLine(FormMonitor.BuildLogLine(message, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()),
					Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.CommandLogSource(), StringTable.NetworkComponent());
				FormMonitor.AddMainListBoxStatic(message, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20(), false, StringTable.GetCachedString20(), StringTable.RemoteOperator(), StringTable.UpdateOperatorRole(), StringTable.GetCachedString20());
				await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Request, SendMsgToTelegram.TextPicture.Text, message, StringTable.GetCachedString20(), false);
				bool available = UpdateHelper.UpdaterAvailable();
				// Reports success only when an updater is available, and starts it only in that
				// case; otherwise the client keeps running.
				await SendCommandResultAsync(StringTable.UpdateCommand(), available, available ? StringTable.UpdaterStarting() : StringTable.UpdaterMissing());
				if (available) UpdateHelper.StartUpdaterAndExit();
				return true;
			}

			// Uses the commandId overload, so a ":suffix" reaches RemoteCommandRunner and the
			// result is keyed by the full id.
			if (TryParseCommand(line, StringTable.RunCommand(), out sender, out commandId))
			{
				bool ok = RemoteCommandRunner.Fuehre(commandId, sender, out string output);
				FormMonitor.AddMainListBoxStatic(sender + StringTable.RunCommandSuffix(), FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, StringTable.GetCachedString20(), false, StringTable.GetCachedString20(), StringTable.RemoteOperator(), ok ? StringTable.ResultOk() : StringTable.ResultFailed(), StringTable.GetCachedString20());
				await SendCommandResultAsync(commandId, ok, output);
				return true;
			}

			if (TryParseCommand(line, StringTable.RunCommandWithOutput(), out sender, out commandId))
			{
				bool ok = RemoteCommandRunner.Fuehre(commandId, sender, out string output);
				// Unlike the plain run command, this one shows the command output in the main
				// list.
				FormMonitor.AddMainListBoxStatic(sender + StringTable.RunCommandOutputSeparator() + output, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, StringTable.GetCachedString20(), false, StringTable.GetCachedString20(), StringTable.RemoteOperator(), ok ? StringTable.ResultOk() : StringTable.ResultFailed(), StringTable.GetCachedString20());
				await SendCommandResultAsync(commandId, ok, output);
				return true;
			}

			// Matches the same token that HandleDisconnectAsync broadcasts, and marks the pager as
			// disconnected in the overview.
			if (line.StartsWith(StringTable.GetCachedString117(), StringComparison.OrdinalIgnoreCase))
			{
				FormOverviews overview = FormMonitor.FrmOverview;
				if (overview != null)
				{
					overview.Dispatcher.BeginInvoke(new Action(() => overview.SetPagerConnectionState(false)));
				}
				return true;
			}

			if (line.StartsWith(StringTable.LiveAlarmPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// When live alarms are disabled, the line is still claimed but ignored.
				if (!Settings.BrivoZaLiveAlarm)
				{
					return true;
				}

				try
				{
					string json = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(StringTable.LiveAlarmPrefix().Length).Trim()));
					BrivoZaAlarmLive.PortalAlarm portalAlarm = System.Text.Json.JsonSerializer.Deserialize<BrivoZaAlarmLive.PortalAlarm>(json);
					if (portalAlarm != null) BrivoZaAlarmLive.Process(portalAlarm, StringTable.LiveAlarmSource());
				}
				catch (Exception fx)
				{
					Log.AddLine(StringTable.LiveAlarmError() + fx.Message,
						Log.Mode.minimal, StringTable.GetCachedString77(), null, null, default, null, StringTable.CommandLogSource(), StringTable.NetworkComponent());
				}
				return true;
			}

			// Claimed only when network alarms are enabled. Otherwise the line falls through to
			// later handlers.
			if (line.StartsWith(StringTable.AlarmFilePrefix(), StringComparison.OrdinalIgnoreCase) && Settings.UseNetworkForAlarm)
			{
				string payload = line.Substring(StringTable.AlarmFilePrefix().Length).Trim();
				int sep = payload.IndexOf('|');
				if (sep > 0)
				{
					string fileName = payload.Substring(0, sep);
					string encoded = payload.Substring(sep + 1);
					// The file is written on the thread pool without being awaited; errors are
					// logged there.
					Task.Run(() =>
					{
						try
						{
							string content = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
							string directory = Settings.WebServerAlarmDataPath;
							if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
							string path = Path.Combine(directory, fileName);
							// A name that resolves outside the alarm folder is dropped without
							// writing.
							if (!IsInsideFolder(directory, path))
							{
								return;
							}
							string name = Path.GetFileNameWithoutExtension(path);
							string extension = Path.GetExtension(path);
							int counter = 1;
							// Existing names get a counter before the extension. If "report.txt"
							// exists, the file is written as "report", the separator, 1, ".txt",
							// and the counter keeps rising until the name is free.
							while (File.Exists(path))
							{
								path = Path.Combine(directory, $"{name}{StringTable.FileCounterSeparator()}{counter++}{extension}");
							}
							File.WriteAllText(path, content, Encoding.UTF8);
						}
						catch (Exception ex)
						{
							Log.AddLine(StringTable.AlarmFileWriteError() + ex.Message,
								Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.CommandLogSource(), StringTable.NetworkComponent());
						}
					});
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Claims pager receive lines and server-info commands. The server-info command handles a
		/// version check and a name request.
		/// </summary>
		private static async Task<bool> TryHandleVersionCheckAsync(string line)
		{
			if (line.StartsWith(StringTable.PagerRxPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Takes the text from the fourth character on, and processes it on the dispatcher
				// only while the monitor form exists.
				string rxLine = line.Substring(3).Trim();
				if (FormMonitor.GetThis() != null)
				{
					System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => PagerRxProcessor.ProcessRxLine(rxLine)));
				}
				return true;
			}

			if (line.StartsWith(StringTable.ServerInfoCommandPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Takes the content from the ninth character on. The version and name keys are
				// checked independently, so both could act on one line.
				string content = line.Substring(8).Trim();
				if (content.StartsWith(StringTable.VersionKey(), StringComparison.OrdinalIgnoreCase))
				{
					Version version = Assembly.GetExecutingAssembly().GetName().Version;
					string current = version != null
						? $"{StringTable.GetCachedString410()}{version.Major}{StringTable.GetCachedString108()}{version.Minor}{StringTable.GetCachedString108()}{version.Build}"
						: StringTable.TextAt1031();
					// The offered version is the text between the first and second colon of the
					// content.
					string available = content.Split(':')[1];
					if (!string.Equals(current, available, StringComparison.OrdinalIgnoreCase))
					{
						bool checkedToday = Settings.LastUpdateCheck.Date == DateTime.Today;
						bool newVersion = !string.Equals(Settings.LastUpdateVersion, available, StringComparison.OrdinalIgnoreCase);
						// Notifies when no check was recorded today, or when the offered version
						// differs from the last one notified. For example, the same offered
						// version is reported once per day, while a new version is reported at
						// once. The non-short-circuit '|' evaluates both flags, which have no side
						// effects.
						if (!checkedToday | newVersion)
						{
							string message = $"{StringTable.UpdateAvailableTitle()}{Environment.NewLine}{StringTable.InstalledVersionLabel()}{current}{StringTable.AvailableVersionLabel()}{available}{StringTable.GetCachedString126()}";
							_ = SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Request, SendMsgToTelegram.TextPicture.Text, message, StringTable.GetCachedString20(), false);
							Log.AddLine(FormMonitor.BuildLogLine(message, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20()),
								Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.VersionLogSource(), StringTable.NetworkComponent());
							FormMonitor.AddMainListBoxStatic(message, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Send, StringTable.GetCachedString20(), false, StringTable.GetCachedString20(), StringTable.VersionOperator(), StringTable.VersionOperatorRole(), StringTable.GetCachedString20());
							// Recording the version and time, then saving, keeps the once-per-day
							// rule across restarts.
							Settings.LastUpdateVersion = available;
							Settings.LastUpdateCheck = DateTime.Now;
							Settings.SaveXML();
						}
					}
				}

				if (content.StartsWith(StringTable.NameRequestKey(), StringComparison.OrdinalIgnoreCase))
				{
					string customer = NetworkLicenseHelper.GetCustomerName();
					Client?.SendAsync(StringTable.NameReplyPrefix() + customer, CancellationToken.None);
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Claims radio-control lines and responses to pending radio or serial requests.
		/// </summary>
		private static async Task<bool> TryHandleRadioMessageAsync(string line)
		{
			if (line.StartsWith(StringTable.RadioNamesPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string payload = line.Substring(StringTable.RadioNamesPrefix().Length);
				// Every name is trimmed, and empty entries are kept.
				ServerRadioNames.Update(payload.Split('|').Select(name => name.Trim()).ToList());
				return true;
			}

			if (line.StartsWith(StringTable.IgnoredRadioPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Claimed so it stops the chain, with no other action.
				return true;
			}

			if (line.StartsWith(StringTable.RadioLicensePrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string[] parts = line.Substring(StringTable.RadioLicensePrefix().Length).Split('|', 2);
				if (parts.Length >= 1)
				{
					RadioControlManager.ApplyRemoteLicenseBlock(parts[0], parts.Length > 1 ? parts[1] : StringTable.GetCachedString20());
				}
				return true;
			}

			if (line.StartsWith(StringTable.RadioStatePrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Splits the text from the twelfth character on. The device counts as online when
				// the second field equals the GetCachedString310 token.
				string[] parts = line.Substring(11).Split('|');
				string name = parts[0];
				bool online = parts[1] == StringTable.GetCachedString310();
				RadioControlManager.ApplyRemoteConnectionState(name, online);
				RadioControlManager.UpdateDeviceStateRemote(name, online);
				return true;
			}

			if (line.StartsWith(StringTable.RadioSwitchPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string[] parts = line.Substring(StringTable.RadioSwitchPrefix().Length).Split('|', 3);
				if (parts.Length >= 2)
				{
					RadioControlManager.ApplyRemoteSwitchState(parts[0], parts[1], parts.Length > 2 ? parts[2] : StringTable.GetCachedString20());
				}
				return true;
			}

			if (line.StartsWith(StringTable.RadioLinePrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string[] parts = line.Substring(StringTable.RadioLinePrefix().Length).Split('|', 2);
				if (parts.Length == 2) RadioControlManager.FeedRemoteLine(parts[0], parts[1]);
				return true;
			}

			if (line.StartsWith(StringTable.RadioBlockPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string[] parts = line.Substring(StringTable.RadioBlockPrefix().Length).Split('|', 3);
				if (parts.Length == 3)
				{
					string block = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
					List<string> lines = new List<string>();
					// Removes every GetCachedString93 occurrence from the decoded block, splits on
					// LF, and keeps only non-blank trimmed lines.
					foreach (string blockLine in string.Concat(block.Split(StringTable.GetCachedString93())).Split('\n'))
					{
						string trimmed = blockLine.Trim();
						if (trimmed.Length > 0) lines.Add(trimmed);
					}
					RadioControlManager.FeedRemoteBlock(parts[0], parts[1], lines);
				}
				return true;
			}

			if (line.StartsWith(StringTable.CmgsResultPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string[] parts = line.Substring(StringTable.CmgsResultPrefix().Length).Split('|', 2);
				if (parts.Length == 2)
				{
					string response = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
					MotorolaNetworkAwaiter.ResolveCmgs(parts[0], response);
				}
				return true;
			}

			if (line.StartsWith(StringTable.MotorolaResultPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Splits the text from the thirteenth character on into request id and a Base64
				// UTF-8 response.
				string[] parts = line.Substring(12).Split('|', 2);
				string requestId = parts[0];
				string response = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
				MotorolaNetworkAwaiter.Resolve(requestId, response);
				return true;
			}

			if (line.StartsWith(StringTable.P8grRequestPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// The text from the ninth character on is id|flag|value. The value falls back to
				// the StringTable default when there is no second '|'. The request counts as open
				// when the flag equals OpenFlag, ignoring case.
				string spec = line.Substring(8);
				int sep = spec.IndexOf('|');
				if (sep > 0)
				{
					string requestId = spec.Substring(0, sep);
					string rest = spec.Substring(sep + 1);
					int sep2 = rest.IndexOf('|');
					string flag = sep2 >= 0 ? rest.Substring(0, sep2) : rest;
					string value = sep2 >= 0 ? rest.Substring(sep2 + 1) : StringTable.GetCachedString20();
					bool open = flag.Equals(StringTable.OpenFlag(), StringComparison.OrdinalIgnoreCase);
					ComToP8GR.CompleteRequestWithResponse(requestId, open, value);
				}
				return true;
			}

			if (line.StartsWith(StringTable.P8grResponsePrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// The text from the ninth character on is id|value. The value keeps any further
				// pipes because only the first '|' is used.
				string spec = line.Substring(8);
				int sep = spec.IndexOf('|');
				if (sep > 0)
				{
					string requestId = spec.Substring(0, sep);
					string value = spec.Substring(sep + 1);
					ComToP8GR.CompleteRequest(requestId, value);
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Claims data-batch lines: a full index replacement, single index items, reading batches
		/// and single readings.
		/// </summary>
		private static async Task<bool> TryHandleDataBatchAsync(string line)
		{
			if (line.StartsWith(StringTable.BatchIndexPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string payload = line.Substring(StringTable.BatchIndexPrefix().Length);
				Stopwatch watch = Stopwatch.StartNew();
				// The index is replaced with the trimmed, non-empty items. The log shows their
				// count and the elapsed milliseconds.
				List<string> items = payload.Split('|').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
				BatchIndex.ReplaceAll(items);
				Log.AddLine($"{StringTable.BatchIndexLogPrefix()}{items.Count}{StringTable.ItemsInLabel()}{watch.ElapsedMilliseconds}{StringTable.MillisecondsSuffix()}",
					Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.DataLogSource(), StringTable.NetworkComponent());
				LogActivity(StringTable.BatchIndexActivity());
				return true;
			}

			if (line.StartsWith(StringTable.BatchItemPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Takes the text from the thirteenth character on. An empty item is claimed and
				// ignored.
				string item = line.Substring(12).Trim();
				if (string.IsNullOrEmpty(item))
				{
					return true;
				}

				BatchIndex.Add(item);
				return true;
			}

			if (line.StartsWith(StringTable.ReadingBatchPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Takes the text from the twelfth character on. Entries are separated by '|' and
				// fields by ';' as id;timestamp;value, with an optional secondary value.
				string payload = line.Substring(11);
				Stopwatch watch = Stopwatch.StartNew();
				long writerMs = 0L;
				long indexMs = 0L;
				int count = 0;
				foreach (string entry in payload.Split('|'))
				{
					string[] fields = entry.Split(';');
					// The timestamp must match ReadingTimestampFormat exactly, and values use the
					// invariant culture. Invalid entries are skipped without notice, so
					// "a;T;1.5|b;bad;2" counts one reading when T is valid.
					if (fields.Length >= 3 &&
						DateTime.TryParseExact(fields[1], StringTable.ReadingTimestampFormat(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime timestamp) &&
						double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
					{
						double? secondary = null;
						if (fields.Length >= 4 && double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double extra)) secondary = extra;
						long before = watch.ElapsedMilliseconds;
						WriteBatcher.Enqueue(fields[0], timestamp, value, secondary);
						long afterWriter = watch.ElapsedMilliseconds;
						ReadingIndex.Add(fields[0], timestamp, value, secondary);
						// Time is split between queueing the write and adding to the index, so the
						// log shows where each batch spends its time.
						writerMs += afterWriter - before;
						indexMs += watch.ElapsedMilliseconds - afterWriter;
						count++;
					}
				}
				Log.AddLine($"{StringTable.ReadingBatchLogPrefix()}{count}{StringTable.ItemsInLabel()}{watch.ElapsedMilliseconds}{StringTable.ReadingBatchLogMiddle()}{StringTable.ReadingWriterLabel()}{writerMs}{StringTable.ReadingIndexLabel()}{indexMs}{StringTable.ReadingBatchLogSuffix()}",
					Log.Mode.minimal, StringTable.TextAt955(), null, null, default, null, StringTable.DataLogSource(), StringTable.NetworkComponent());
				LogActivity(StringTable.ReadingBatchActivity());
				return true;
			}

			if (line.StartsWith(StringTable.ReadingPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Takes the text from the eleventh character on; a shorter line becomes empty and
				// is claimed without action.
				string entry = line.Length > 10 ? line.Substring(10).Trim() : string.Empty;
				if (entry.Length == 0)
				{
					return true;
				}

				string[] fields = entry.Split(';');
				if (fields.Length >= 3 &&
					DateTime.TryParseExact(fields[1], StringTable.ReadingTimestampFormat(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime timestamp) &&
					double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
				{
					double? secondary = null;
					// The secondary value is used only when a fourth field exists and parses as a
					// number.
					if (fields.Length >= 4 && double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double extra)) secondary = extra;
					WriteBatcher.Enqueue(fields[0], timestamp, value, secondary);
					ReadingIndex.Add(fields[0], timestamp, value, secondary);
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Claims pager status, bulk subscriber states and network status lines.
		/// </summary>
		private static async Task<bool> TryHandlePagerStatusAsync(string line)
		{
			if (line.StartsWith(StringTable.PagerStatusPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				PagerStatus.ApplyStateMessage(line.Substring(StringTable.PagerStatusPrefix().Length));
				FormOverviews overview = FormMonitor.FrmOverview;
				if (overview != null)
				{
					// The overview shows the pager connection as PagerStatus reports it after
					// applying the message.
					overview.Dispatcher.BeginInvoke(new Action(() => overview.SetPagerConnectionState(PagerStatus.Connected)));
				}
				LogActivity(StringTable.PagerStatusActivity());
				return true;
			}

			if (line.StartsWith(StringTable.SubscriberStateBulkPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				string payload = line.Substring(StringTable.SubscriberStateBulkPrefix().Length);
				Subscriber.ApplyStateBulk(payload);
				StatusNetwork.StandErhalten();
				// The logged count is the number of non-empty '|' entries in the payload.
				Log.AddLine($"{StringTable.SubscriberStateLogPrefix()}{payload.Split('|', StringSplitOptions.RemoveEmptyEntries).Length}{StringTable.SubscriberStateLogSuffix()}",
					Log.Mode.most, StringTable.TextAt955(), null, null, default, null, StringTable.SubscriberLogSource(), StringTable.NetworkComponent());
				LogActivity(StringTable.SubscriberStateActivity());
				return true;
			}

			if (line.StartsWith(StringTable.NetworkStatusPrefix(), StringComparison.OrdinalIgnoreCase))
			{
				// Returns whatever StatusNetwork.Process reports as the claim result.
				return StatusNetwork.Process(line, null);
			}

			return false;
		}

		/// <summary>
		/// Checks that a path stays inside a folder. An empty base means the current directory. The
		/// root gets one trailing separator, so a base of "data" does not match a sibling "data2".
		/// GetFullPath resolves "..", so "..\x.txt" falls outside and fails. The comparison ignores
		/// case.
		/// </summary>
		private static bool IsInsideFolder(string baseDir, string path)
		{
			string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path);
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Null becomes the StringTable fallback before trimming. A value that trims to zero
		/// length, or one longer than 24 characters, is replaced by GetCachedString99; a
		/// 30-character name, for example, is replaced, while one of 24 is kept.
		/// </summary>
		private static String NormalizeCallerCode(String weg)
		{
			weg = (weg ?? StringTable.GetCachedString20()).Trim();
			if (weg.Length == 0) return StringTable.GetCachedString99();
			return weg.Length <= 24 ? weg : StringTable.GetCachedString99();
		}
	}
}
