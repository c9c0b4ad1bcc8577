/*
 * Takes raw text from a connected remote client and acts on it, and also sends requests and
 * messages out to remote machines. Incoming text is logged unless it starts with the Bgz marker or
 * is an audio line. It is then split into lines, and each line goes through permission checks and
 * a chain of handlers. The first handler that claims a line ends that line's processing; otherwise
 * prefix checks pick a pager, monitor, state or query branch. Pager replies come from
 * PagerDispatcher and are sent back Base64 encoded under the request id, while monitor and state
 * lines are shown locally and rebroadcast to the other clients.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alarmmonitor.Class.SerialCom;
using Localization;

namespace AlarmJobs;

internal partial class ClientRegistry
{
	private static async Task ProcessIncomingAsync(string clientKey, string input)
	{
		if (string.IsNullOrWhiteSpace(input))
		{
			return;
		}
		// The log filter may return a rewritten line; when it gives back null, the raw input is
		// logged instead.
		if (!input.StartsWith(StringTable.Bgz()) && !Alarmmonitor.Class.Telephony.Intercom.IsAudioLine(input))
		{
			if (Alarmmonitor.Class.TCP.NetworkLogFilter.ShouldLogIncoming(input, out string loggedLine))
			{
				Alarmmonitor.Class.Log.AddLine(loggedLine ?? input, Alarmmonitor.Class.Log.Mode.most, StringTable.TextAt955(), StringTable.GetCachedString79(), StringTable.GetCachedString208(), default(TimeSpan), null, StringTable.BHA(), StringTable.aHv());
			}
		}
		// Each FL() separator is first replaced by the GetCachedString95 separator, then CR
		// becomes LF before splitting, so CRLF, bare CR and LF all end a line. For example, a
		// chunk without FL() such as "A\r\nB" becomes "A\n\nB" and yields ["A","B"], because empty
		// entries are dropped and each entry is trimmed.
		string[] lines = string.Join(StringTable.GetCachedString95(), input.Split(StringTable.FL())).Replace('\r', '\n').Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		foreach (string line in lines)
		{
			// A line that is only the Bgz marker, in any case, carries no command and is skipped.
			if (line.Trim().Equals(StringTable.Bgz(), StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			// A client counts as recent only if connectedAt has a timestamp for it from under 5
			// seconds ago; a timestamp 3 s old passes, and a client with no entry is never recent.
			bool isRecent = !string.IsNullOrEmpty(clientKey)
				&& connectedAt.TryGetValue(clientKey, out DateTime lastSent)
				&& (DateTime.UtcNow - lastSent).TotalSeconds < 5.0;
			// Once that 5 second window has passed, and unless AwaitingPermissionPush holds true
			// for the client, only lines starting with ahY or ahU get through. Any other line is
			// answered with BHa and dropped.
			if (!string.IsNullOrEmpty(clientKey) && !isRecent
				&& (!AwaitingPermissionPush.TryGetValue(clientKey, out bool isSuppressed) || !isSuppressed))
			{
				if (!line.StartsWith(StringTable.ahY(), StringComparison.OrdinalIgnoreCase) && !line.StartsWith(StringTable.ahU(), StringComparison.OrdinalIgnoreCase))
				{
					await TrySendToRemoteAsync(clientKey, StringTable.BHa());
					continue;
				}
			}
			// The order of this chain matters: a later handler never sees a line an earlier one
			// returned true for. The chain runs only for a keyed client, and a line without a key
			// goes straight to the prefix checks below.
			if (!string.IsNullOrEmpty(clientKey))
			{
				if (await RouteCommandAsync(clientKey, line))
				{
					continue;
				}
				if (await HandleSettingsSyncAsync(clientKey, line))
				{
					continue;
				}
				if (await HandleConfigCommandAsync(clientKey, line))
				{
					continue;
				}
				if (await RelayAsync(clientKey, line))
				{
					continue;
				}
				if (await HandleRemoteCommandAsync(clientKey, line))
				{
					continue;
				}
				if (await HandleStatusQueryAsync(clientKey, line))
				{
					continue;
				}
				if (await HandleLicenseCommandAsync(clientKey, line))
				{
					continue;
				}
			}
			// All three pager prefixes need the BHc permission. A denied line is dropped, and the
			// BHD reply goes out only when there is a client key to send it to.
			if ((line.StartsWith(StringTable.BHB(), StringComparison.OrdinalIgnoreCase)
				|| line.StartsWith(StringTable.BHb(), StringComparison.OrdinalIgnoreCase)
				|| line.StartsWith(StringTable.BHC(), StringComparison.OrdinalIgnoreCase))
				&& !CheckPermission(clientKey, StringTable.BHc()))
			{
				if (!string.IsNullOrEmpty(clientKey))
				{
					await TrySendToRemoteAsync(clientKey, StringTable.BHD());
				}
				continue;
			}
			if (line.StartsWith(StringTable.BHB(), StringComparison.OrdinalIgnoreCase))
			{
				// Everything after the first three characters is the message. An empty message
				// sends nothing, but the line is still consumed.
				string commandArgs = line.Substring(3).Trim();
				if (commandArgs.Length > 0)
				{
					// A fresh GUID serves as the request id, and the timeout is fixed at 5000 ms
					// for this form.
					string requestId = Guid.NewGuid().ToString(StringTable.GD());
					PagerRequest commandRequest = new PagerRequest(StringTable.BHd(), clientKey, requestId, null, false, commandArgs, null, 5000);
					PagerResult commandResult = await PagerDispatcher.SendAsync(commandRequest, CancellationToken.None);
					string commandResultText = string.Join(StringTable.GetCachedString95(), commandResult.Lines);
					string commandResultBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(commandResultText));
					if (!string.IsNullOrEmpty(clientKey))
					{
						await TrySendToRemoteAsync(clientKey, StringTable.BHE() + commandResult.Id + StringTable.GetCachedString159() + commandResultBase64);
					}
				}
				continue;
			}
			if (line.StartsWith(StringTable.GetCachedString162(), StringComparison.OrdinalIgnoreCase))
			{
				string commandBody = line.Substring(StringTable.GetCachedString162().Length).Trim();
				// Parsed messages are shown with their own source, type, direction and fields.
				// Anything unparsable is still shown, as a received System message with table
				// default fields.
				if (TryParseMessage(commandBody, out string monitorSource, out Alarmmonitor.Form.FormMonitor.MessageType messageType, out Alarmmonitor.Form.FormMonitor.MessageDirection direction, out string monitorText, out string monitorUser, out string monitorTag, out string monitorDevice, out string monitorSite))
				{
					Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(monitorText, messageType, direction, monitorSource, true, monitorUser, monitorTag, monitorDevice, monitorSite);
				}
				else
				{
					Alarmmonitor.Form.FormMonitor.AddMainListBoxStatic(commandBody, Alarmmonitor.Form.FormMonitor.MessageType.System, Alarmmonitor.Form.FormMonitor.MessageDirection.Receive, StringTable.GetCachedString20(), true, StringTable.GetCachedString20(), StringTable.GetCachedString208(), StringTable.GetCachedString96(), StringTable.GetCachedString20());
				}
				// The original body is rebroadcast to every other client whether or not it parsed.
				BroadcastExcept(clientKey, StringTable.GetCachedString163() + commandBody);
				continue;
			}
			if (line.StartsWith(StringTable.GetCachedString164(), StringComparison.OrdinalIgnoreCase))
			{
				string stateName = line.Substring(StringTable.GetCachedString164().Length).Trim();
				// The state is applied locally only if it parses into a key and a value, but it is
				// rebroadcast in either case.
				if (TryParseIdentity(stateName, out string stateKey, out string stateValue))
				{
					Alarmmonitor.Form.FormMonitor.SetMainListBoxStateStatic(stateKey, stateValue, false);
				}
				BroadcastExcept(clientKey, StringTable.GetCachedString165() + stateName);
				continue;
			}
			if (line.StartsWith(StringTable.BHe(), StringComparison.OrdinalIgnoreCase))
			{
				string queryText = line.Substring(8).Trim();
				if (queryText == StringTable.BHF())
				{
					Version? appVersion = Assembly.GetExecutingAssembly().GetName().Version;
					// The reply formats the version as Major, Minor and Build joined by the
					// GetCachedString108 separator, and uses TextAt1031 when the assembly has no
					// version.
					string versionText = appVersion != null
						? $"{StringTable.GetCachedString410()}{appVersion.Major}{StringTable.GetCachedString108()}{appVersion.Minor}{StringTable.GetCachedString108()}{appVersion.Build}"
						: StringTable.TextAt1031();
					await TrySendToRemoteAsync(clientKey, StringTable.BHf() + versionText);
				}
				if (queryText.StartsWith(StringTable.TextAt995()))
				{
					// Only the segment between the first and second colon is logged, so
					// "x:abc:def" logs "abc".
					string logPayload = queryText.Split(':', StringSplitOptions.None)[1];
					Alarmmonitor.Class.Log.AddLine(StringTable.BHG() + logPayload, Alarmmonitor.Class.Log.Mode.normal, StringTable.TextAt955(), null, null, default(TimeSpan), null, StringTable.BHA(), StringTable.aHv());
				}
				continue;
			}
			if (line.StartsWith(StringTable.BHb(), StringComparison.OrdinalIgnoreCase))
			{
				// The split limit of 3 keeps any '|' inside the Base64 field intact. A line with
				// fewer than three fields is ignored but still consumed.
				string[] parsedParts = line.Substring(8).Split('|', 3, StringSplitOptions.None);
				if (parsedParts.Length == 3)
				{
					string pagerId = parsedParts[0];
					// An unparsable timeout falls back to 5000 ms.
					int pagerTimeout = int.TryParse(parsedParts[1], out int parsedTimeout) ? parsedTimeout : 5000;
					string pagerMessage = Encoding.UTF8.GetString(Convert.FromBase64String(parsedParts[2]));
					PagerRequest pageRequest = new PagerRequest(StringTable.BHd(), clientKey, pagerId, null, false, pagerMessage, null, pagerTimeout);
					PagerResult pageResult = await PagerDispatcher.SendAsync(pageRequest, CancellationToken.None);
					string pageLines = string.Join(StringTable.GetCachedString95(), pageResult.Lines);
					string pageBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(pageLines));
					if (!string.IsNullOrEmpty(clientKey))
					{
						await TrySendToRemoteAsync(clientKey, StringTable.BHE() + pageResult.Id + StringTable.GetCachedString159() + pageBase64);
					}
				}
				continue;
			}
			if (line.StartsWith(StringTable.BHC(), StringComparison.OrdinalIgnoreCase))
			{
				// The limit of 6 keeps everything after the fifth '|' in the message field. The
				// fields are id, target, acknowledgement flag, optional delay, timeout and Base64
				// message.
				string[] extendedParts = line.Substring(8).Split('|', 6, StringSplitOptions.None);
				if (extendedParts.Length >= 6)
				{
					string extendedId = extendedParts[0];
					string extendedTarget = extendedParts[1];
					// An acknowledgement is required only when the flag exactly equals
					// GetCachedString310, compared case-sensitively.
					bool requireAck = extendedParts[2] == StringTable.GetCachedString310();
					int? optionalDelay = null;
					if (!string.IsNullOrWhiteSpace(extendedParts[3]) && int.TryParse(extendedParts[3], out int parsedDelay))
					{
						optionalDelay = parsedDelay;
					}
					// A blank or non-numeric delay leaves it null, and an unparsable timeout
					// defaults to 30000 ms.
					int extendedTimeoutMs = int.TryParse(extendedParts[4], out int parsedTimeoutMs) ? parsedTimeoutMs : 30000;
					string extendedMessage = Encoding.UTF8.GetString(Convert.FromBase64String(extendedParts[5]));
					PagerRequest extendedRequest = new PagerRequest(StringTable.BHg(), clientKey, extendedId, extendedTarget, requireAck, extendedMessage, optionalDelay, extendedTimeoutMs);
					PagerResult extendedResult = await PagerDispatcher.SendAsync(extendedRequest, CancellationToken.None);
					string extendedResultText = string.Join(StringTable.GetCachedString95(), extendedResult.Lines);
					string extendedResultBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(extendedResultText));
					// Unlike the other pager replies, this one carries a status field (Fs on
					// success, aLr otherwise) between the id and the payload.
					string extendedStatus = extendedResult.Ok ? StringTable.Fs() : StringTable.aLr();
					if (!string.IsNullOrEmpty(clientKey))
					{
						await TrySendToRemoteAsync(clientKey, $"{StringTable.BHH()}{extendedResult.Id}{StringTable.GetCachedString159()}{extendedStatus}{StringTable.GetCachedString159()}{extendedResultBase64}");
					}
				}
				continue;
			}
		}
	}

	/// <summary>
	/// The ahc command is not sent anywhere: it is handed to RemoteSettingsSession and the method
	/// returns. Other commands are resolved to a machine id first.
	/// </summary>
	private static async Task SendRequestAsync(string command, string origin, string subject, string detail, string target)
	{
		if (string.Equals(command, StringTable.ahc(), StringComparison.Ordinal))
		{
			Alarmmonitor.Class.TCP.RemoteSettingsSession.ReportCommand(origin, subject, detail, target);
			return;
		}
		if (string.IsNullOrWhiteSpace(command))
		{
			return;
		}
		string machineId = ResolveMachineId(command);
		if (string.IsNullOrWhiteSpace(machineId))
		{
			return;
		}
		// An id the registry does not know is logged and dropped, unless it contains ':', in which
		// case it is sent as is.
		if (GetMachineId(machineId) is null && !machineId.Contains(':'))
		{
			Alarmmonitor.Class.Log.AddLine($"{StringTable.BHh()}{subject}{StringTable.BHI()}{command}{StringTable.BHi()}", Alarmmonitor.Class.Log.Mode.most, StringTable.TextAt955(), null, null, default(TimeSpan), null, StringTable.BHJ(), StringTable.aHv());
			return;
		}
		await TrySendToRemoteAsync(machineId, $"{StringTable.BHj()}{origin}{StringTable.GetCachedString159()}{subject}{StringTable.GetCachedString159()}{detail}{StringTable.GetCachedString159()}{target}");
	}

	/// <summary>
	/// Sends the message to every online remote in the group, going on after a failed send. Returns
	/// false for an empty group, and true if at least one send succeeded.
	/// </summary>
	internal static async Task<bool> SendToMachineAsync(string group, string message)
	{
		List<string> members = GetOnlineRemotes(group);
		if (members.Count == 0)
		{
			return false;
		}
		bool anySent = false;
		foreach (string member in members)
		{
			if (await TrySendToRemoteAsync(member, message))
			{
				anySent = true;
			}
		}
		return anySent;
	}
}
