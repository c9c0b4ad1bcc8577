/*
 * Data classes for the nested parts of an alarm message: German headline and description,
 * location, recipient group, and responses with their replies. Acknowledgements and
 * ForwardingResult have no properties, so System.Text.Json skips whatever those keys contain.
 */
using System.Collections.Generic;

namespace Alarmmonitor.Class.DE_Alarm;

// Parts of the alarm message (Root). System.Text.Json binds the properties by their exact names.

public class Languages
{
    public De de { get; set; }
}

public class De
{
    public string headline { get; set; }
    public string description { get; set; }
}

public class Acknowledgements
{
}

public class Location
{
    public string geohash { get; set; }
    public string address { get; set; }
}

public class Recipients
{
    public Group group { get; set; }
    public int number_of_recipients { get; set; }
}

public class Group
{
    public string address { get; set; }
    /// <summary>
    /// Stays null when the JSON has no such key, because nothing initialises the list.
    /// </summary>
    public List<string> sub_groups { get; set; }
}

public class ForwardingResult
{
}

public class Response
{
    public string recipient_id { get; set; }
    public List<Reply> replies { get; set; }
}

public class Reply
{
    public string status { get; set; }
    public int sent { get; set; }
}
