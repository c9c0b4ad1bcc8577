/*
 * Tracks one phone call's timestamps and, once it is answered, the path its recording is written
 * to. The constructor stamps a short random id and the start time. MarkAnswered records the answer
 * time and, when recording is enabled in the settings, calls StartRecording, which counts parts
 * and builds a fresh per-call folder for each part. Duration runs from the answer to the end, or
 * to now while the call is still open.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.Telephony;

/// <summary>Index entry for one recorded track of a call.</summary>
[SupportedOSPlatform("windows")]
public sealed class RecordingTrack
{
    [JsonPropertyName("file")]      public string File { get; set; } = "";
    [JsonPropertyName("name")]      public string Name { get; set; } = "";
    [JsonPropertyName("kind")]      public string Kind { get; set; } = "";
    [JsonPropertyName("startedAt")] public double StartedAt { get; set; }    // unix seconds
}

/// <summary>One phone call from start to end, with its optional recording.</summary>
[SupportedOSPlatform("windows")]
public sealed class CallRecord
{
    public CallRecord(string number, string displayName, bool outgoing)
    {
        // Twelve hex characters of the GUID's "N" form; the history matches entries by this id,
        // and it also goes into the recording folder name.
        Id = Guid.NewGuid().ToString("N").Substring(0, 12);
        Number = number ?? "";
        // A blank display name falls back to the number.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? Number : displayName;
        Outgoing = outgoing;
        Started = DateTime.Now;
    }

    public string Id { get; }
    public string Number { get; }
    public string DisplayName { get; }
    public bool Outgoing { get; }
    public DateTime Started { get; }
    public DateTime? Answered { get; private set; }
    public DateTime? Ended { get; private set; }

    /// <summary>Others in the call besides the remote party.</summary>
    public string Participants { get; set; } = "";

    /// <summary>The incident number this call is filed under.</summary>
    public string Einsatz { get; set; } = "";

    /// <summary>
    /// Zero until answered; for example, answered at 10:00:00 and ended at 10:02:30 gives 2:30.
    /// </summary>
    public TimeSpan Duration
        => Answered is null ? TimeSpan.Zero : ((Ended ?? DateTime.Now) - Answered.Value);

    public string RecordingFile { get; private set; } = "";
    public bool HasRecording => RecordingFile.Length > 0 && File.Exists(RecordingFile);

    public void MarkAnswered()
    {
        // The ??= keeps the first answer time if this is called again.
        Answered ??= DateTime.Now;
        if (Settings.SipRecordCalls) StartRecording();
    }

    private int _recordingParts;

    public void StartRecording()
    {
        // The counter is raised before naming, so the first part gets no suffix and later parts
        // get _2, _3 and so on.
        _recordingParts++;
        RecordingFile = NeuePartDatei();
    }

    public void MarkEnded()
    {
        Ended ??= DateTime.Now;
    }

    private string NeuePartDatei()
    {
        try
        {
            string root = string.IsNullOrWhiteSpace(Settings.SipRecordPath)
                ? Path.Combine(Env.Root, "calls")
                : Settings.SipRecordPath;
            string dir = Path.Combine(root, Started.ToString("yyyy-MM-dd"));
            // Keeps only letters, digits and '+', so "+49 (30) 123" becomes "+4930123".
            string tel = new string(Array.FindAll(Number.ToCharArray(),
                d => char.IsLetterOrDigit(d) || d == '+'));
            if (tel.Length == 0) tel = "anruf";
            string teil = $"{Started:HH-mm-ss}_{tel}_{Id}";
            if (_recordingParts > 1) teil += "_" + _recordingParts;
            string callDir = Path.Combine(dir, teil);
            Directory.CreateDirectory(callDir);
            return Path.Combine(callDir, ArchiveFile);
        }
        catch (Exception ex)
        {
            // The error is logged and an empty path returned, so HasRecording stays false.
            Log.AddLine($"CallRecord: Recording-Pfad: {ex.Message}", Log.Mode.most, Lp.T("Telefon"));
            return "";
        }
    }

    /// <summary>File name of a call's recording inside its per-call folder.</summary>
    internal const string ArchiveFile = "recording.wav";
}
