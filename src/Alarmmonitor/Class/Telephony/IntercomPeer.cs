/*
 * Holds one intercom peer as stored in JSON: four strings that default to empty, plus a call flag
 * kept only at runtime.
 */
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.Telephony;

public sealed class IntercomPeer
{
    [JsonPropertyName("endpoint")] public string Endpoint { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("sip")] public string SipUser { get; set; } = "";

    /// <summary>Not persisted.</summary>
    [JsonIgnore] public bool InCall { get; set; } = false;

    public string Display
    {
        get
        {
            // Shows the name alone when the host is blank, otherwise the name and host joined by a
            // middle dot. During a call, a localized prefix is added.
            var s = string.IsNullOrWhiteSpace(Host) ? Name : Name + " · " + Host;
            return InCall ? Localization.StringTable.aeT() + s : s;
        }
    }

    public override string ToString() => Display;
}
