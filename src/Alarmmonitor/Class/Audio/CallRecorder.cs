using System.IO;
using System.Runtime.Versioning;
using Alarmmonitor.Class.Telephony;
using Localization;
using NAudio.Wave;

namespace Alarmmonitor.Class.Audio;

/// <summary>
/// Records one round of a call as the mixer runs: one track per party (this station's
/// microphone and each leg's far end) beside the call's recording file, which takes their mix,
/// and a <see cref="RecordingInfo"/> index for the player. A leg that joins later starts with
/// silence, so all tracks line up; while paused or muted nothing is written.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CallRecorder
{
    private const int SampleRate = 16000;
    private static readonly WaveFormat Format = new(SampleRate, 16, 1);

    private readonly object _gate = new();
    private readonly string _folder;
    private readonly string _infoFile;
    private readonly RecordingInfo _info;
    private readonly WaveFileWriter _mix;
    private readonly WaveFileWriter _micTrack;
    private readonly List<(AudioMixer.Leg Leg, WaveFileWriter Writer)> _legs = [];
    private long _samples;
    private bool _stopped;

    /// <summary>The group is off the talk path.</summary>
    public bool Paused { get; set; }

    /// <summary>Recording is switched off for now.</summary>
    public bool Muted { get; set; }

    private CallRecorder(CallRecord record)
    {
        _folder = Path.GetDirectoryName(record.RecordingFile) ?? "";
        _infoFile = RecordingInfo.PathFor(record.RecordingFile);
        _info = new RecordingInfo { Id = record.Id, Number = record.Number, Name = record.DisplayName, Outgoing = record.Outgoing, Started = DateTime.Now };
        _mix = new WaveFileWriter(record.RecordingFile, Format);
        _micTrack = OpenTrack(Environment.MachineName, StringTable.SV());
        _info.Save(_infoFile);
        AudioMixer.MicSample += OnBlock;
    }

    /// <summary>Starts recording into the record's recording file; null when the record has none.</summary>
    public static CallRecorder? Start(CallRecord record)
    {
        if (string.IsNullOrEmpty(record.RecordingFile)) return null;
        try
        {
            return new CallRecorder(record);
        }
        catch (Exception ex)
        {
            Log.AddLine("CallRecorder: " + ex.Message, Log.Mode.minimal, Lp.T("Telefon"), null, record.RecordingFile);
            return null;
        }
    }

    /// <summary>Adds a track for a leg, padded with silence up to now.</summary>
    public void AddLeg(AudioMixer.Leg? leg)
    {
        if (leg == null) return;
        lock (_gate)
        {
            if (_stopped || _legs.Any(l => l.Leg == leg)) return;
            try
            {
                var writer = OpenTrack(leg.Name, "remote");
                var silence = new short[SampleRate];
                for (long left = _samples; left > 0; left -= silence.Length)
                    writer.WriteSamples(silence, 0, (int)Math.Min(silence.Length, left));
                _legs.Add((leg, writer));
                _info.Save(_infoFile);
            }
            catch (Exception ex)
            {
                Log.AddLine("CallRecorder: " + ex.Message, Log.Mode.most, Lp.T("Telefon"), null, leg.Name);
            }
        }
    }

    private WaveFileWriter OpenTrack(string name, string kind)
    {
        string file = $"track{_info.Tracks.Count}.wav";
        var writer = new WaveFileWriter(Path.Combine(_folder, file), Format);
        _info.Tracks.Add(new RecordingTrack { File = file, Name = name, Kind = kind, StartedAt = DateTimeOffset.Now.ToUnixTimeSeconds() });
        return writer;
    }

    private void OnBlock(short[] mic)
    {
        lock (_gate)
        {
            if (_stopped || Paused || Muted) return;
            try
            {
                var mix = new int[mic.Length];
                Write(_micTrack, mic, mix);
                // A closed leg has left the call; its track goes on in silence.
                foreach (var (leg, writer) in _legs)
                    Write(writer, leg.IsOpen ? leg.Heard : new short[mic.Length], mix);
                _mix.WriteSamples(Array.ConvertAll(mix, s => (short)Math.Clamp(s, short.MinValue, short.MaxValue)), 0, mix.Length);
                _samples += mic.Length;
            }
            catch (Exception ex)
            {
                Log.AddLine("CallRecorder: " + ex.Message, Log.Mode.minimal, Lp.T("Telefon"), null, _infoFile);
                Close();
            }
        }
    }

    private static void Write(WaveFileWriter writer, short[] block, int[] mix)
    {
        int count = Math.Min(block.Length, mix.Length);
        writer.WriteSamples(block, 0, count);
        if (count < mix.Length) writer.WriteSamples(new short[mix.Length - count], 0, mix.Length - count);
        for (int i = 0; i < count; i++) mix[i] += block[i];
    }

    /// <summary>Ends the recording and completes its files.</summary>
    public void Stop()
    {
        lock (_gate) Close();
    }

    private void Close()
    {
        if (_stopped) return;
        _stopped = true;
        AudioMixer.MicSample -= OnBlock;
        _info.Seconds = (int)(_samples / SampleRate);
        try
        {
            _mix.Dispose();
            _micTrack.Dispose();
            foreach (var (_, writer) in _legs) writer.Dispose();
            _info.Save(_infoFile);
        }
        catch (Exception ex)
        {
            Log.AddLine("CallRecorder: " + ex.Message, Log.Mode.most, Lp.T("Telefon"), null, _infoFile);
        }
    }
}
