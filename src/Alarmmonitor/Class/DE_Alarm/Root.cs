/*
 * Holds the fields of one alarm message as a plain data object. Each public property reads and
 * writes one private backing field with no checks or conversion. It nests SendingOrganization,
 * Sender, Location, Recipients, Languages and Acknowledgements objects plus lists of
 * ForwardingResult and Response. No member depends on another, so properties can be set in any
 * order. Anything never assigned stays null, and the three int values stay 0.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Alarmmonitor.Class.DE_Alarm;

public class Root
{
	/// <summary>
	/// Every backing field carries DebuggerBrowsable Never, so debugger windows list only the
	/// public lower-case properties and do not show each value twice.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private SendingOrganization _sendingOrganization = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _eventCode = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _missionId = null;

	/// <summary>
	/// _sent, _onset and _expires are plain ints with no initializer, so they read 0 until set, and
	/// that 0 cannot be told apart from an assigned zero.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int _sent;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int _onset;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int _expires;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _defaultLanguage = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Languages _languages = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Acknowledgements _acknowledgements = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Sender _sender = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Location _location = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Recipients _recipients = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _id = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _type = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _hierarchicalLevel = null;

	/// <summary>
	/// Both lists start null rather than empty, so readers must check for null before iterating.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<ForwardingResult> _forwardingResult = null;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<Response> _responses = null;

	public SendingOrganization sending_organization
	{
		get
		{
			return _sendingOrganization;
		}
		set
		{
			_sendingOrganization = value;
		}
	}

	public string event_code
	{
		get
		{
			return _eventCode;
		}
		set
		{
			_eventCode = value;
		}
	}

	public string mission_id
	{
		get
		{
			return _missionId;
		}
		set
		{
			_missionId = value;
		}
	}

	public int sent
	{
		get
		{
			return _sent;
		}
		set
		{
			_sent = value;
		}
	}

	public int onset
	{
		get
		{
			return _onset;
		}
		set
		{
			_onset = value;
		}
	}

	public int expires
	{
		get
		{
			return _expires;
		}
		set
		{
			_expires = value;
		}
	}

	public string default_language
	{
		get
		{
			return _defaultLanguage;
		}
		set
		{
			_defaultLanguage = value;
		}
	}

	public Languages languages
	{
		get
		{
			return _languages;
		}
		set
		{
			_languages = value;
		}
	}

	public Acknowledgements acknowledgements
	{
		get
		{
			return _acknowledgements;
		}
		set
		{
			_acknowledgements = value;
		}
	}

	public Sender sender
	{
		get
		{
			return _sender;
		}
		set
		{
			_sender = value;
		}
	}

	public Location location
	{
		get
		{
			return _location;
		}
		set
		{
			_location = value;
		}
	}

	public Recipients recipients
	{
		get
		{
			return _recipients;
		}
		set
		{
			_recipients = value;
		}
	}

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

	public string type
	{
		get
		{
			return _type;
		}
		set
		{
			_type = value;
		}
	}

	public string hierarchical_level
	{
		get
		{
			return _hierarchicalLevel;
		}
		set
		{
			_hierarchicalLevel = value;
		}
	}

	public List<ForwardingResult> forwarding_result
	{
		get
		{
			return _forwardingResult;
		}
		// The setter keeps the caller's list reference as given, so later changes to that list
		// show through this property and the other way round.
		set
		{
			_forwardingResult = value;
		}
	}

	public List<Response> responses
	{
		get
		{
			return _responses;
		}
		set
		{
			_responses = value;
		}
	}
}
