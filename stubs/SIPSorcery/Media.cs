// Stand-in for SIPSorcery.Media (not served here): the media session and the audio codec
// helper the program's SIP phone uses, written from its calls. The codecs do the real work
// through NAudio; the session opens no RTP socket. See README.md.

using System.Net;
using NAudio.Codecs;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>
/// Encodes 16-bit PCM to G.711 (A-law, µ-law) or G.722 and back. One instance keeps separate
/// G.722 states for the sending and the receiving direction.
/// </summary>
public sealed class AudioEncoder
{
    private readonly G722CodecState _g722Encode = new(64000, G722Flags.None);
    private readonly G722CodecState _g722Decode = new(64000, G722Flags.None);
    private readonly G722Codec _g722 = new();

    public AudioEncoder() { }

    /// <summary>Neither linear PCM nor Opus is offered by this stand-in, whatever is asked.</summary>
    public AudioEncoder(bool includeLinear, bool includeOpus) { }

    /// <summary>The formats this encoder can encode and decode, with their static RTP payload ids.</summary>
    public List<AudioFormat> SupportedFormats { get; } =
    [
        new AudioFormat(AudioCodecsEnum.PCMU, 0, 8000, 1, null),
        new AudioFormat(AudioCodecsEnum.PCMA, 8, 8000, 1, null),
        new AudioFormat(AudioCodecsEnum.G722, 9, 16000, 1, null),
    ];

    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        switch (format.Codec)
        {
            case AudioCodecsEnum.PCMA:
                return Array.ConvertAll(pcm, ALawEncoder.LinearToALawSample);
            case AudioCodecsEnum.PCMU:
                return Array.ConvertAll(pcm, MuLawEncoder.LinearToMuLawSample);
            case AudioCodecsEnum.G722:
                var output = new byte[pcm.Length / 2];
                int length = _g722.Encode(_g722Encode, output, pcm, pcm.Length);
                return output[..length];
            default:
                throw new NotSupportedException($"No encoder for {format.Codec}.");
        }
    }

    public short[] DecodeAudio(byte[] encoded, AudioFormat format)
    {
        switch (format.Codec)
        {
            case AudioCodecsEnum.PCMA:
                return Array.ConvertAll(encoded, ALawDecoder.ALawToLinearSample);
            case AudioCodecsEnum.PCMU:
                return Array.ConvertAll(encoded, MuLawDecoder.MuLawToLinearSample);
            case AudioCodecsEnum.G722:
                var output = new short[encoded.Length * 2];
                int samples = _g722.Decode(_g722Decode, output, encoded, encoded.Length);
                return output[..samples];
            default:
                throw new NotSupportedException($"No decoder for {format.Codec}.");
        }
    }
}

/// <summary>
/// A call's audio session built from a source and a sink. It writes the SDP offer from the
/// formats its endpoints name; no RTP flows, since this stand-in never connects a call.
/// </summary>
public sealed class VoIPMediaSession
{
    private readonly MediaEndPoints _endPoints;

    public VoIPMediaSession(MediaEndPoints endPoints)
    {
        _endPoints = endPoints;
        AudioStream = new AudioStream(endPoints.AudioSource != null);
    }

    /// <summary>Take RTP from any source address, not only the one the SDP names.</summary>
    public bool AcceptRtpFromAny { get; set; }

    public AudioStream AudioStream { get; }

    public SDP CreateOffer(IPAddress? connectionAddress)
    {
        string address = (connectionAddress ?? IPAddress.Any).ToString();
        var audio = new SDPMediaAnnouncement
        {
            Media = SDPMediaTypesEnum.audio,
            // No RTP socket is bound, so the stream is offered on port 0.
            Port = 0,
            MediaStreamStatus = AudioStream.LocalTrack?.StreamStatus,
            Formats = _endPoints.AudioSource?.GetAudioSourceFormats() ?? _endPoints.AudioSink?.GetAudioSinkFormats() ?? []
        };
        return new SDP { Connection = new SDPConnectionInformation { ConnectionAddress = address }, Media = [audio] };
    }

    public void SetDestination(SDPMediaTypesEnum mediaType, IPEndPoint rtpEndPoint, IPEndPoint rtcpEndPoint)
    {
        if (mediaType == SDPMediaTypesEnum.audio) AudioStream.DestinationEndPoint = rtpEndPoint;
    }

    public void SetMediaStreamStatus(SDPMediaTypesEnum mediaType, MediaStreamStatusEnum status)
    {
        if (mediaType == SDPMediaTypesEnum.audio && AudioStream.LocalTrack != null) AudioStream.LocalTrack.StreamStatus = status;
    }

    /// <summary>Ends the session and closes its source and sink.</summary>
    internal void Close()
    {
        if (AudioStream.IsClosed) return;
        AudioStream.IsClosed = true;
        _endPoints.AudioSource?.CloseAudio();
        _endPoints.AudioSink?.CloseAudioSink();
    }
}
