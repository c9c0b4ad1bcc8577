/*
 * Holds two strings, instance and author, each passed straight through to a debugger-hidden
 * backing field that stays null until assigned.
 */
using System.Diagnostics;

namespace Alarmmonitor.Class.DE_Alarm;

public class Sender
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _instance = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _author = null;

	public string instance
	{
		get
		{
			return _instance;
		}
		set
		{
			_instance = value;
		}
	}

	public string author
	{
		get
		{
			return _author;
		}
		set
		{
			_author = value;
		}
	}
}
