using System.Runtime.Versioning;
using NAudio.Wave;

namespace Alarmmonitor.Class.Telephony;

/// <summary>
/// The phone's audio mixer: 16 kHz mono in blocks of 20 ms. Every party is a <see cref="Leg"/>
/// on a switchboard group. The active group hears the microphone and plays from the speaker;
/// the other groups only talk among themselves. The microphone gives the clock: each block is
/// cleaned by the <see cref="EchoCanceller"/> and raised as <see cref="MicSample"/>, during which
/// every endpoint fetches its own mix through <see cref="MixMinus"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AudioMixer
{
    private const int SampleRate = 16000;
    private const int FrameSamples = SampleRate / 50;
    private static readonly WaveFormat Format = new(SampleRate, 16, 1);

    private static readonly object Gate = new();
    private static readonly List<Leg> Legs = [];
    private static readonly EchoCanceller Echo = new();
    private static int _lastGroup = 1;
    private static WaveIn? _input;
    private static IWavePlayer? _output;
    private static BufferedWaveProvider? _speaker;
    private static short[] _mic = new short[FrameSamples];
    private static char? _tone;
    private static long _toneSample;

    /// <summary>The group on the talk path: it hears the microphone and plays from the speaker.</summary>
    public static int ActiveGroup { get; private set; } = 1;

    /// <summary>One microphone block per 20 ms, after echo cancelling and with any DTMF tone in it.</summary>
    public static event Action<short[]>? MicSample;

    /// <summary>A group number no leg is on yet.</summary>
    public static int NewGroup() => Interlocked.Increment(ref _lastGroup);

    /// <summary>Brings a group onto the talk path; with <paramref name="holdOthers"/> every leg off it is held.</summary>
    public static void SetActiveGroup(int group, bool holdOthers)
    {
        lock (Gate)
        {
            ActiveGroup = group;
            foreach (var leg in Legs)
            {
                if (holdOthers) leg.OnHold = leg.Group != group;
                leg.ApplyVolume();
            }
        }
    }

    /// <summary>Opens a leg on a group; the first leg starts the sound devices.</summary>
    public static Leg OpenLeg(string id, string name, int group)
    {
        var leg = new Leg(id, name, group);
        lock (Gate)
        {
            Legs.Add(leg);
            if (_input == null) StartDevices();
        }
        return leg;
    }

    /// <summary>Closes a leg; the last one stops the sound devices.</summary>
    public static void CloseLeg(Leg? leg)
    {
        if (leg == null) return;
        WaveIn? input;
        IWavePlayer? output;
        lock (Gate)
        {
            if (!Legs.Remove(leg)) return;
            leg.IsOpen = false;
            if (Legs.Count > 0) return;
            (input, output) = (_input, _output);
            (_input, _output, _speaker) = (null, null, null);
        }
        // Stopped outside the lock: the capture thread may be waiting for it in OnMicData.
        StopDevices(input, output);
    }

    /// <summary>A player on the output device chosen in the settings (SipAudioOut), else the default one.</summary>
    public static IWavePlayer CreateOutputDevice() => new WaveOut
    {
        DeviceNumber = FindDevice(Settings.SipAudioOut, WaveOut.DeviceCount, i => WaveOut.GetCapabilities(i).ProductName, -1)
    };

    private static int FindDevice(string name, int count, Func<int, string> productName, int fallback)
    {
        for (int i = 0; i < count; i++)
            if (string.Equals(productName(i), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return i;
        return fallback;
    }

    private static void StartDevices()
    {
        try
        {
            _speaker = new BufferedWaveProvider(Format, TimeSpan.FromSeconds(1)) { DiscardOnBufferOverflow = true };
            _output = CreateOutputDevice();
            _output.Init(_speaker);
            _output.Play();
            _input = new WaveIn
            {
                DeviceNumber = FindDevice(Settings.SipAudioIn, WaveIn.DeviceCount, i => WaveIn.GetCapabilities(i).ProductName, 0),
                WaveFormat = Format,
                BufferMilliseconds = 20
            };
            _input.DataAvailable += OnMicData;
            _input.StartRecording();
            Echo.Reset();
        }
        catch (Exception ex)
        {
            Log.AddLine("AudioMixer: " + ex.Message, Log.Mode.minimal, nameof(AudioMixer));
            StopDevices(_input, _output);
            (_input, _output, _speaker) = (null, null, null);
        }
    }

    private static void StopDevices(WaveIn? input, IWavePlayer? output)
    {
        try
        {
            input?.StopRecording();
            input?.Dispose();
            output?.Stop();
            output?.Dispose();
        }
        catch (Exception ex)
        {
            Log.AddLine("AudioMixer: " + ex.Message, Log.Mode.most, nameof(AudioMixer));
        }
    }

    /// <summary>One microphone block: every leg takes its next block, the speaker gets the active group, then the endpoints their mix.</summary>
    private static void OnMicData(object? sender, WaveInEventArgs e)
    {
        var mic = new short[e.BytesRecorded / 2];
        Buffer.BlockCopy(e.Buffer, 0, mic, 0, mic.Length * 2);
        if (Settings.SipEchoCancel) Echo.Process(mic);
        AddTone(mic);

        var speaker = new float[mic.Length];
        lock (Gate)
        {
            _mic = mic;
            foreach (var leg in Legs)
            {
                leg.Advance(mic.Length);
                for (int i = 0; i < speaker.Length; i++) speaker[i] += leg.Heard[i] * leg.Volume / 32768f;
            }
        }

        var pcm = new byte[speaker.Length * 2];
        for (int i = 0; i < speaker.Length; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(Math.Clamp(speaker[i], -1f, 1f) * short.MaxValue));
        _speaker?.AddSamples(pcm, 0, pcm.Length);
        Echo.AddReference(speaker, 0, speaker.Length);

        try { MicSample?.Invoke(mic); }
        catch (Exception ex) { Log.AddLine("AudioMixer: " + ex.Message, Log.Mode.most, nameof(AudioMixer)); }
    }

    /// <summary>
    /// What <paramref name="leg"/> hears in the current block: the microphone when its group is on
    /// the talk path, the other unheld legs of its group, and its own announcement. A held leg
    /// hears only its announcement (the hold music).
    /// </summary>
    public static short[] MixMinus(Leg? leg)
    {
        lock (Gate)
        {
            var mix = new int[_mic.Length];
            if (leg == null) return new short[mix.Length];
            if (!leg.OnHold)
            {
                if (leg.Group == ActiveGroup) Add(mix, _mic);
                foreach (var other in Legs)
                    if (other != leg && other.Group == leg.Group && !other.OnHold) Add(mix, other.Heard);
            }
            Add(mix, leg.Spoken);
            return Array.ConvertAll(mix, s => (short)Math.Clamp(s, short.MinValue, short.MaxValue));
        }
    }

    private static void Add(int[] mix, short[] block)
    {
        for (int i = 0; i < mix.Length && i < block.Length; i++) mix[i] += block[i];
    }

    /// <summary>Sends a DTMF digit as a dual tone to the active group until <see cref="StopTone"/>.</summary>
    public static void StartTone(char digit)
    {
        _toneSample = 0;
        _tone = digit;
    }

    public static void StopTone() => _tone = null;

    private static void AddTone(short[] mic)
    {
        int key = _tone is char digit ? "123A456B789C*0#D".IndexOf(char.ToUpperInvariant(digit)) : -1;
        if (key < 0) return;
        double low = new[] { 697, 770, 852, 941 }[key / 4], high = new[] { 1209, 1336, 1477, 1633 }[key % 4];
        for (int i = 0; i < mic.Length; i++, _toneSample++)
        {
            double t = (double)_toneSample / SampleRate;
            double tone = 0.25 * (Math.Sin(2 * Math.PI * low * t) + Math.Sin(2 * Math.PI * high * t));
            mic[i] = (short)Math.Clamp(mic[i] + tone * short.MaxValue, short.MinValue, short.MaxValue);
        }
    }

    /// <summary>One party on the mixer: the far end's voice comes in through <see cref="Play"/>,
    /// announcements go out to it through <see cref="Announce"/>.</summary>
    public sealed class Leg
    {
        /// <summary>Received audio kept at most, 200 ms; older samples are dropped.</summary>
        private const int MaxBuffered = SampleRate / 5;

        private readonly Queue<short> _received = new();
        private short[]? _announcement;
        private int _announcePosition;
        private bool _onHold;

        internal Leg(string id, string name, int group)
        {
            Id = id;
            Name = name;
            Group = group;
            ApplyVolume();
        }

        public string Id { get; }
        public string Name { get; }
        public int Group { get; set; }

        /// <summary>A held leg is not heard by anyone and hears only its announcement.</summary>
        /// <summary>False once the leg is closed.</summary>
        internal bool IsOpen { get; set; } = true;

        public bool OnHold
        {
            get => _onHold;
            set { _onHold = value; ApplyVolume(); }
        }

        /// <summary>How loud this leg plays from the speaker: full on the active group, else silent.</summary>
        internal float Volume { get; private set; }

        /// <summary>The far end's voice in the current block.</summary>
        internal short[] Heard { get; private set; } = new short[FrameSamples];

        /// <summary>The announcement sent to this leg in the current block.</summary>
        internal short[] Spoken { get; private set; } = new short[FrameSamples];

        /// <summary>Sets the speaker level from the group and the hold state; after a move to another group.</summary>
        public void ApplyVolume() => Volume = Group == ActiveGroup && !OnHold ? 1f : 0f;

        /// <summary>The far end's voice, 16 kHz PCM, queued for the next blocks.</summary>
        public void Play(short[] pcm)
        {
            lock (_received)
            {
                foreach (short sample in pcm) _received.Enqueue(sample);
                while (_received.Count > MaxBuffered) _received.Dequeue();
            }
        }

        /// <summary>Plays 16 kHz PCM to this leg once, replacing any announcement still running.</summary>
        public void Announce(short[] pcm)
        {
            lock (_received)
            {
                _announcement = pcm;
                _announcePosition = 0;
            }
        }

        public bool IsAnnouncing => _announcement != null;

        public void ClearAnnounce()
        {
            lock (_received) _announcement = null;
        }

        /// <summary>Takes the next block of received audio and of the announcement.</summary>
        internal void Advance(int count)
        {
            var heard = new short[count];
            var spoken = new short[count];
            lock (_received)
            {
                for (int i = 0; i < count && _received.Count > 0; i++) heard[i] = _received.Dequeue();
                if (_announcement != null)
                {
                    int take = Math.Min(count, _announcement.Length - _announcePosition);
                    Array.Copy(_announcement, _announcePosition, spoken, 0, take);
                    _announcePosition += take;
                    if (_announcePosition >= _announcement.Length) _announcement = null;
                }
            }
            Heard = heard;
            Spoken = spoken;
        }
    }
}
