/*
 * Holds an organization's id and name as strings, each stored unchanged in a debugger-hidden
 * backing field and null until set.
 */
using System.Diagnostics;

namespace Alarmmonitor.Class.DE_Alarm;

public class SendingOrganization
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _id = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _name = null;

	public string id
	{
		get
		{
			return _id;
		}
		set
		{
			_id = value;
		}
	}

	public string name
	{
		get
		{
			return _name;
		}
		set
		{
			_name = value;
		}
	}
}
