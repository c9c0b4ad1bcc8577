// Stand-in for SIPSorcery.Net (not served here): SDP and the audio stream state the program's
// SIP phone reads, written from its calls. See README.md.

using System.Net;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
    audio
}

/// <summary>Direction of a media stream, as the SDP attribute names it.</summary>
public enum MediaStreamStatusEnum
{
    SendRecv,
    SendOnly,
    RecvOnly,
    Inactive
}

public sealed class SDPConnectionInformation
{
    public string ConnectionAddress { get; set; } = string.Empty;
}

/// <summary>One "m=" section of an SDP body.</summary>
public sealed class SDPMediaAnnouncement
{
    public SDPMediaTypesEnum Media { get; set; }
    public int Port { get; set; }
    public SDPConnectionInformation? Connection { get; set; }

    /// <summary>The direction attribute; null when the section names none.</summary>
    public MediaStreamStatusEnum? MediaStreamStatus { get; set; }

    internal List<AudioFormat> Formats { get; set; } = [];
}

/// <summary>A session description: written for an offer, parsed from the far end's answer.</summary>
public sealed class SDP
{
    public SDPConnectionInformation? Connection { get; set; }
    public List<SDPMediaAnnouncement> Media { get; set; } = [];

    public static SDP ParseSDPDescription(string body)
    {
        var sdp = new SDP();
        SDPMediaAnnouncement? current = null;
        foreach (string raw in body.Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                // m=<media> <port> <proto> <formats>; only audio sections are kept.
                string[] parts = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                current = null;
                if (parts.Length >= 2 && Enum.TryParse(parts[0], out SDPMediaTypesEnum media))
                {
                    current = new SDPMediaAnnouncement { Media = media, Port = int.TryParse(parts[1], out int port) ? port : 0 };
                    sdp.Media.Add(current);
                }
            }
            else if (line.StartsWith("c=", StringComparison.Ordinal))
            {
                // c=IN IP4 <address>
                string[] parts = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var connection = new SDPConnectionInformation { ConnectionAddress = parts.Length >= 3 ? parts[2] : string.Empty };
                if (current != null) current.Connection = connection;
                else sdp.Connection = connection;
            }
            else if (current != null && line.StartsWith("a=", StringComparison.Ordinal)
                     && Enum.TryParse(line[2..], true, out MediaStreamStatusEnum status))
            {
                current.MediaStreamStatus = status;
            }
        }
        return sdp;
    }

    public override string ToString()
    {
        string address = Connection?.ConnectionAddress ?? IPAddress.Any.ToString();
        var sb = new StringBuilder();
        sb.Append("v=0\r\n").Append($"o=- 0 0 IN IP4 {address}\r\n").Append("s=-\r\n")
          .Append($"c=IN IP4 {address}\r\n").Append("t=0 0\r\n");
        foreach (var media in Media)
        {
            sb.Append($"m={media.Media} {media.Port} RTP/AVP {string.Join(' ', media.Formats.Select(f => f.FormatID))}\r\n");
            foreach (var format in media.Formats)
                sb.Append($"a=rtpmap:{format.FormatID} {format.Codec}/{format.RtpClockRate}\r\n");
            if (media.MediaStreamStatus is { } status)
                sb.Append($"a={status.ToString().ToLowerInvariant()}\r\n");
        }
        return sb.ToString();
    }
}

public sealed class MediaStreamTrack
{
    public MediaStreamStatusEnum StreamStatus { get; set; } = MediaStreamStatusEnum.SendRecv;
}

/// <summary>State of a session's audio stream: where RTP goes and in which direction.</summary>
public sealed class AudioStream
{
    internal AudioStream(bool hasSource)
    {
        if (hasSource) LocalTrack = new MediaStreamTrack();
    }

    public IPEndPoint? DestinationEndPoint { get; internal set; }
    public MediaStreamTrack? LocalTrack { get; }

    /// <summary>The far end's track, known once an answer arrived; never in this stand-in.</summary>
    public MediaStreamTrack? RemoteTrack { get; internal set; }

    public bool HasAudio => LocalTrack != null;
    public bool IsClosed { get; internal set; }
}
