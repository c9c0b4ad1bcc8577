using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.Telephony;

/// <summary>
/// Index of one call recording, stored as JSON beside the recording: the call and one track
/// per party (<see cref="RecordingTrack"/>), read by the recording player.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RecordingInfo
{
    [JsonPropertyName("id")]       public string Id { get; set; } = "";
    [JsonPropertyName("number")]   public string Number { get; set; } = "";
    [JsonPropertyName("name")]     public string Name { get; set; } = "";
    [JsonPropertyName("outgoing")] public bool Outgoing { get; set; }
    [JsonPropertyName("started")]  public DateTime Started { get; set; }
    [JsonPropertyName("seconds")]  public int Seconds { get; set; }
    [JsonPropertyName("tracks")]   public List<RecordingTrack> Tracks { get; set; } = new();

    /// <summary>The index file that belongs to a call's recording file.</summary>
    public static string PathFor(string recordingFile) => Path.ChangeExtension(recordingFile, ".json");

    /// <summary>The index, or null when the file is missing or unreadable.</summary>
    public static RecordingInfo? Load(string infoFile)
    {
        try
        {
            return File.Exists(infoFile) ? JsonSerializer.Deserialize<RecordingInfo>(File.ReadAllText(infoFile)) : null;
        }
        catch (Exception ex)
        {
            Log.AddLine("RecordingInfo: " + ex.Message, Log.Mode.most, Lp.T("Telefon"), null, infoFile);
            return null;
        }
    }

    public void Save(string infoFile) =>
        File.WriteAllText(infoFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
