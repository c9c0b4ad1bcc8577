// Stand-in for SIPSorcery.SIP (not served here): the SIP message types and the transport the
// program's SIP phone uses, written from its calls. The transport sends nothing on the network;
// it only reports what would go out, so every request ends unanswered. See README.md.

using System.Net;

namespace SIPSorcery.SIP;

public enum SIPMethodsEnum
{
    INVITE,
    REGISTER
}

public enum SIPResponseStatusCodesEnum
{
    Decline = 603
}

public enum SIPCallDirection
{
    Out
}

/// <summary>A protocol, host and port a SIP message comes from or goes to.</summary>
public sealed class SIPEndPoint(string host, int port)
{
    public override string ToString() => $"udp:{host}:{port}";
}

/// <summary>A SIP address such as sip:user@host:port.</summary>
public sealed class SIPURI
{
    public SIPURI(string scheme, IPAddress address, int port)
    {
        Scheme = scheme;
        Host = port > 0 ? $"{address}:{port}" : address.ToString();
    }

    private SIPURI(string scheme, string user, string host)
    {
        Scheme = scheme;
        User = user;
        Host = host;
    }

    public string Scheme { get; }
    public string User { get; } = string.Empty;
    public string Host { get; }

    /// <summary>Parses "scheme:user@host"; throws FormatException when the scheme or host is missing.</summary>
    public static SIPURI ParseSIPURI(string uri)
    {
        if (!HasScheme(uri)) throw new FormatException($"No SIP scheme in \"{uri}\".");
        int colon = uri.IndexOf(':');
        string rest = uri[(colon + 1)..];
        int at = rest.LastIndexOf('@');
        string host = at < 0 ? rest : rest[(at + 1)..];
        if (host.Length == 0) throw new FormatException($"No host in \"{uri}\".");
        return new SIPURI(uri[..colon].ToLowerInvariant(), at < 0 ? string.Empty : rest[..at], host);
    }

    /// <summary>Like <see cref="ParseSIPURI"/>, but takes "user@host" without a scheme as sip.</summary>
    public static SIPURI ParseSIPURIRelaxed(string uri) => ParseSIPURI(HasScheme(uri) ? uri : "sip:" + uri);

    private static bool HasScheme(string uri) =>
        uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase);

    public override string ToString() => User.Length > 0 ? $"{Scheme}:{User}@{Host}" : $"{Scheme}:{Host}";
}

public sealed class SIPFromHeader(SIPURI fromURI)
{
    public SIPURI FromURI { get; } = fromURI;
    public override string ToString() => $"<{FromURI}>";
}

public sealed class SIPToHeader(SIPURI toURI)
{
    public override string ToString() => $"<{toURI}>";
}

public sealed class SIPHeader
{
    public SIPFromHeader? From { get; init; }
    public SIPToHeader? To { get; init; }
    public SIPMethodsEnum CSeqMethod { get; init; }
}

public sealed class SIPRequest(SIPMethodsEnum method, SIPURI uri, SIPHeader header, string? body = null)
{
    public SIPMethodsEnum Method { get; } = method;
    public SIPURI URI { get; } = uri;
    public SIPHeader Header { get; } = header;

    public override string ToString() =>
        $"{Method} {URI} SIP/2.0\r\nFrom: {Header.From}\r\nTo: {Header.To}\r\nCSeq: 1 {Header.CSeqMethod}\r\n"
        + (string.IsNullOrEmpty(body) ? "\r\n" : $"Content-Length: {body.Length}\r\n\r\n{body}");
}

public sealed class SIPResponse(SIPResponseStatusCodesEnum status, string reasonPhrase, SIPHeader header, string? body)
{
    public SIPResponseStatusCodesEnum Status { get; } = status;
    public string ReasonPhrase { get; } = reasonPhrase;
    public SIPHeader Header { get; } = header;
    public string? Body { get; } = body;
}

/// <summary>What to dial: target, identity, credentials and the SDP offer.</summary>
public sealed class SIPCallDescriptor(
    string username, string password, string uri, string from, string to, string? routeSet,
    List<string>? customHeaders, string authUsername, SIPCallDirection callDirection, string contentType,
    string? content, IPAddress? mangleAddress)
{
    public string Uri { get; } = uri;
    public string From { get; } = from;
    public string? Content { get; } = content;
}

/// <summary>An established call; <see cref="RemoteSDP"/> is the far end's session description.</summary>
public sealed class SIPDialogue
{
    public string? RemoteSDP { get; init; }
}

/// <summary>
/// The SIP transport. It binds no socket: a request handed to it is only reported through
/// <see cref="SIPRequestOutTraceEvent"/>, and no response or request ever comes in.
/// </summary>
public sealed class SIPTransport
{
    private readonly CancellationTokenSource _shutdown = new();
    private readonly SIPEndPoint _local = new(IPAddress.Any.ToString(), 5060);

    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
#pragma warning disable CS0067 // nothing comes in without a socket
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestInTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseInTraceEvent;
#pragma warning restore CS0067

    /// <summary>Cancelled by <see cref="Shutdown"/>; pending transactions end with it.</summary>
    internal CancellationToken ShutdownToken => _shutdown.Token;

    /// <summary>How long a request waits for an answer before its transaction fails (64 × T1 of 500 ms).</summary>
    internal static readonly TimeSpan TransactionTimeout = TimeSpan.FromSeconds(32);

    internal void SendRequest(SIPRequest request)
    {
        ObjectDisposedException.ThrowIf(_shutdown.IsCancellationRequested, this);
        SIPRequestOutTraceEvent?.Invoke(_local, new SIPEndPoint(request.URI.Host, 5060), request);
    }

    public void Shutdown() => _shutdown.Cancel();
}
