// Stand-in for SIPSorceryMedia.Abstractions (not served here): only the media types the
// program's SIP phone uses, written from its calls. See README.md.

namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum
{
    PCMU,
    PCMA,
    G722,
    G728,
    GSM
}

/// <summary>Sample rate of a raw audio block.</summary>
public enum AudioSamplingRatesEnum
{
}

/// <summary>One codec as offered in SDP: codec, RTP payload id and clock rate.</summary>
public readonly struct AudioFormat
{
    public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int channels, string? parameters)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
    }

    public AudioCodecsEnum Codec { get; }
    public int FormatID { get; }

    /// <summary>Sample rate of the decoded audio.</summary>
    public int ClockRate { get; }

    /// <summary>Rate of the RTP timestamp: G.722 samples at 16 kHz but counts 8 kHz on the wire.</summary>
    public int RtpClockRate => Codec == AudioCodecsEnum.G722 ? 8000 : ClockRate;

    /// <summary>True for the default value, e.g. what FirstOrDefault returns when nothing matched.</summary>
    public bool IsEmpty() => ClockRate == 0;
}

public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);

public delegate void SourceErrorDelegate(string errorMessage);

/// <summary>One encoded audio frame with the format it is in.</summary>
public sealed class EncodedAudioFrame
{
    public byte[]? EncodedAudio { get; init; }
    public AudioFormat AudioFormat { get; init; }
}

/// <summary>Where a media session takes its audio from (microphone side).</summary>
public interface IAudioSource
{
    List<AudioFormat> GetAudioSourceFormats();
    Task CloseAudio();
}

/// <summary>Where a media session plays the far end's audio.</summary>
public interface IAudioSink
{
    List<AudioFormat> GetAudioSinkFormats();
    Task CloseAudioSink();
}

/// <summary>The audio source and sink a media session is built from.</summary>
public sealed class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}
