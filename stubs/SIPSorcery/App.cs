// Stand-in for SIPSorcery.SIP.App (not served here): the user agents the program's SIP phone
// uses, written from its calls. There is no SIP server behind it: a registration or a call is
// sent and never answered, and fails when its transaction times out, as with an unreachable
// server. No call comes in. See README.md.

using System.Net;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

public delegate void SIPCallResponseDelegate(SIPUserAgent uac, SIPResponse response);

public delegate void SIPCallFailedDelegate(SIPUserAgent uac, string errorMessage, SIPResponse? failureResponse);

/// <summary>Keeps this station registered at the registrar; each attempt times out and is retried after the expiry.</summary>
public sealed class SIPRegistrationUserAgent(
    SIPTransport transport, SIPEndPoint? outboundProxy, SIPURI toUri, string username, string password,
    string realm, string registrarHost, SIPURI contactUri, int expiry)
{
    private CancellationTokenSource? _run;

#pragma warning disable CS0067 // no registrar ever answers
    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
#pragma warning restore CS0067
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;

    public void Start()
    {
        _run?.Cancel();
        var run = CancellationTokenSource.CreateLinkedTokenSource(transport.ShutdownToken);
        _run = run;
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    transport.SendRequest(new SIPRequest(SIPMethodsEnum.REGISTER, SIPURI.ParseSIPURIRelaxed(registrarHost),
                        new SIPHeader { From = new SIPFromHeader(toUri), To = new SIPToHeader(toUri), CSeqMethod = SIPMethodsEnum.REGISTER }));
                    await Task.Delay(SIPTransport.TransactionTimeout, run.Token).ConfigureAwait(false);
                    RegistrationFailed?.Invoke(toUri, null, $"Registration to {registrarHost} timed out.");
                    await Task.Delay(TimeSpan.FromSeconds(expiry), run.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        });
    }

    /// <summary>Ends the registration; an unregister would go nowhere, as no registration ever succeeded.</summary>
    public void Stop(bool sendUnregister) => _run?.Cancel();
}

/// <summary>An incoming call that rings here. None ever comes in to this stand-in.</summary>
public sealed class SIPServerUserAgent
{
#pragma warning disable CS0067 // no caller ever cancels
    public event Action<SIPServerUserAgent, SIPRequest>? CallCancelled;
#pragma warning restore CS0067

    /// <summary>Declines the call; with no transport behind an incoming call the response goes nowhere.</summary>
    public void Reject(SIPResponseStatusCodesEnum status, string? reasonPhrase, string[]? customHeaders) { }
}

/// <summary>Places one call at a time. The INVITE goes unanswered and the call fails after the transaction timeout.</summary>
public sealed class SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy)
{
    private CancellationTokenSource? _pending;

#pragma warning disable CS0067 // nothing comes in and no call is ever answered
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;
    public event SIPCallResponseDelegate? ClientCallRinging;
    public event SIPCallResponseDelegate? ClientCallAnswered;
    public event Action<SIPDialogue>? OnCallHungup;
#pragma warning restore CS0067
    public event SIPCallFailedDelegate? ClientCallFailed;

    /// <summary>The established call; stays null, since no call is ever answered.</summary>
    public SIPDialogue? Dialogue { get; private set; }

    public bool IsCallActive => Dialogue != null;

    /// <summary>Sends the INVITE and waits for an answer; false when it times out or is cancelled.</summary>
    public async Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession mediaSession, int ringTimeout)
    {
        var pending = CancellationTokenSource.CreateLinkedTokenSource(transport.ShutdownToken);
        _pending = pending;
        try
        {
            var target = SIPURI.ParseSIPURI(descriptor.Uri);
            transport.SendRequest(new SIPRequest(SIPMethodsEnum.INVITE, target,
                new SIPHeader { From = new SIPFromHeader(SIPURI.ParseSIPURI(descriptor.From)), To = new SIPToHeader(target), CSeqMethod = SIPMethodsEnum.INVITE },
                descriptor.Content));
            await Task.Delay(SIPTransport.TransactionTimeout, pending.Token).ConfigureAwait(false);
            mediaSession.Close();
            ClientCallFailed?.Invoke(this, "Timeout, no response from server.", null);
            return false;
        }
        catch (OperationCanceledException)
        {
            mediaSession.Close();
            return false;
        }
    }

    /// <summary>Gives up a call that is not answered yet.</summary>
    public void Cancel() => _pending?.Cancel();

    public void Hangup() => Dialogue = null;

    public void Close() => _pending?.Cancel();

    public SIPServerUserAgent AcceptCall(SIPRequest request) => new();

    /// <summary>Answers a ringing call; there is none, so nothing is answered.</summary>
    public Task<bool> Answer(SIPServerUserAgent serverAgent, VoIPMediaSession mediaSession, IPAddress? publicAddress) => Task.FromResult(false);

    /// <summary>Hands the established call to another address; without one, nothing is transferred.</summary>
    public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken cancellation) => Task.FromResult(false);
}
