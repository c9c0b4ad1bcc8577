using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Runtime.Versioning;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;


namespace Alarmmonitor.Class.Telephony
{
    /// <summary>
    /// Audio endpoint that attaches to an AudioMixer leg.
    /// - Source: delivers microphone PCM (16 kHz) encoded to the SIP format.
    /// - Sink:   receives the remote-party RTP, decodes it to 16 kHz PCM and writes it into the mixer.
    /// Bind(leg) attaches it to a line; Unbind() detaches it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class MixerAudioEndPoint : IAudioSource, IAudioSink
    {
        // --- Attribute ---

        private AudioMixer.Leg _leg;
        private AudioFormat _sourceFormat;   // Format to which the mic PCM is encoded (toward the SIP side).
        private AudioFormat _sinkFormat;     // Format expected from the remote party (for decoding).
        private Func<AudioFormat, bool> _formatFilter;
        private bool   _sourceStarted;
        private bool   _sourcePaused;
        private bool   _closed;
        private string _name;

        // Diagnostics: number of media blocks passed through.
        private int _srcNoSubCount;            // consecutive undeliverable blocks (no subscriber/no leg/paused)
        private bool _srcNoSubLogged;
        private long _sentBlocks;              // Source: blocks encoded toward the SIP stack.
        private long _receivedBlocks;          // Sink: RTP frames received from the remote party.
        private long _rtpRecvCount;            // all incoming RTP frames
        private int _rtpFmtMismatchCount;      // frames with an unknown payload type (codec mismatch)
        private int _rtpNoLegCount;            // consecutive frames received while no leg is bound
        private bool _rtpNoLegLogged;
        public long SentBlocks => Interlocked.Read(ref _sentBlocks);
        public long ReceivedBlocks => Interlocked.Read(ref _receivedBlocks);

        // Reused for each encode/decode.
        private readonly SIPSorcery.Media.AudioEncoder _encoder = new SIPSorcery.Media.AudioEncoder(false, false);

        public MixerAudioEndPoint(string name)
        {
            _name = name;
            _sourceFormat = new AudioFormat(AudioCodecsEnum.PCMA, 8, 8000, 1, null);
            // Until negotiation sets real formats, both directions default to PCMA at 8 kHz. The
            // sink fallback in GotAudioRtp relies on this value.
            _sinkFormat   = _sourceFormat;
        }

        public string Name
        {
            get => _name;
            private set => _name = value;
        }


        // --- Format filter ---

        /// <summary>Formats the audio pipeline supports (keeps the codec from offering GSM/Opus etc.).</summary>
        private static bool IsSupportedAudioFormat(AudioFormat f)
        {
            // G.722 is offered only while the HD setting is on. The setting is read every time
            // formats are listed, so changing it affects only later negotiations.
            if (Settings.SipHdAudio && f.Codec == AudioCodecsEnum.G722) return true; // HD: wideband allowed
            return f.Codec == AudioCodecsEnum.PCMA || f.Codec == AudioCodecsEnum.PCMU;
        }

        public MediaEndPoints ToMediaEndPoints() => new MediaEndPoints
        {
            AudioSource = this,
            AudioSink = this,
        };


        // --- Binding ---

        public void Bind(AudioMixer.Leg leg)
        {
            // A second Bind while a leg is attached is ignored. Unbind must be called first, or
            // the endpoint stays on the old leg. This also keeps MicSample from being subscribed
            // twice.
            if (_leg != null || leg == null) return;
            _leg = leg;
            Name = leg.Name;
            AudioMixer.MicSample += OnMicSample;
            Log.AddLine("Bind", Log.Mode.all, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
        }

        public void Unbind()
        {
            // Removing the handler is harmless when it was never added, so Unbind can be called
            // repeatedly.
            AudioMixer.MicSample -= OnMicSample;
            if (_leg != null)
            {
                Log.AddLine($"Unbind (sent chunks {_sentBlocks}, sink received {_receivedBlocks}, RTP frames {_rtpRecvCount})", Log.Mode.all, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
            }
            _leg = null;
        }


        // --- IAudioSource: mic -> SIP side (encode + deliver) ---

        private void OnMicSample(short[] pcm16k)
        {
            if (_closed) return;
            if (!_sourcePaused && _sourceStarted && _leg != null && (OnAudioSourceEncodedSample != null || OnAudioSourceEncodedFrameReady != null))
            {
                // Subscriber present: encode and deliver toward the SIP side.
                if (_srcNoSubLogged)
                    Log.AddLine("[source delivering again]", Log.Mode.minimal, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
                // Resets the silence detector so a later dropout is reported again.
                _srcNoSubCount = 0; _srcNoSubLogged = false;
                try
                {
                    // Mix-minus leaves this leg's own audio out of the mix, so the caller does not
                    // hear an echo.
                    short[] mix = AudioMixer.MixMinus(_leg);
                    // The mixer always delivers 16 kHz. Only the 2:1 case is converted, so an 8
                    // kHz codec receives half as many samples. Any other rate passes through
                    // unchanged.
                    short[] pcm = _sourceFormat.ClockRate == 16000 ? mix : Resample(mix, 16000, _sourceFormat.ClockRate);
                    if (_sourceFormat.Codec == AudioCodecsEnum.G722)
                    {
                        // Scales every sample by 27000/32768, about 0.82, so full scale 32767
                        // becomes about 26999. The multiplication is done in int, so it cannot
                        // overflow before the cast back to short.
                        for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(pcm[i] * 27000 / 32768);   // G.722: reduce level for headroom
                    }
                    var data = _encoder.EncodeAudio(pcm, _sourceFormat);
                    // The encoder may return nothing for a block. Such a block is neither sent nor
                    // counted.
                    if (data != null && data.Length > 0)
                    {
                        // Duration is in RTP clock units for a 20 ms frame: one fiftieth of a
                        // second. G.711 at 8000 gives 160 and G.722 at 8000 gives 160 as well,
                        // although it is sampled at 16 kHz.
                        uint dur = (uint)(_sourceFormat.RtpClockRate / 50);
                        OnAudioSourceEncodedSample?.Invoke(dur, data);
                        if (Interlocked.Increment(ref _sentBlocks) == 1)
                            Log.AddLine($"[first source block]: encoded={_sourceFormat.Codec} pcm={pcm.Length} out={data.Length}", Log.Mode.minimal, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
                    }
                }
                catch (Exception ex)
                {
                    Log.AddLine("[Source encode]: " + ex.Message, Log.Mode.most, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
                    // Handler exceptions are caught so a faulty subscriber cannot break the media
                    // callback.
                    try { OnAudioSourceError?.Invoke(ex.Message); } catch (Exception ex2) { Log.AddLine("[Error event]: " + ex2.Message, Log.Mode.all, nameof(MixerAudioEndPoint), null, null, TimeSpan.Zero, null); }
                }
            }
            else
            {
                // Not started, paused, no leg or no subscriber: the block is dropped.
                if (++_srcNoSubCount >= 50 && !_srcNoSubLogged)
                {
                    _srcNoSubLogged = true;
                    Log.AddLine($"[source silent]: started={_sourceStarted} paused={_sourcePaused} leg={(_leg != null)} encodedSub={(OnAudioSourceEncodedSample != null)}", Log.Mode.minimal, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
                }
            }
        }

        public List<AudioFormat> GetAudioSourceFormats() => SupportedFormats();

        public void SetAudioSourceFormat(AudioFormat audioFormat)
        {
            _sourceFormat = audioFormat;
            Log.AddLine($"Source format {audioFormat.Codec}/{audioFormat.ClockRate}", Log.Mode.minimal, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
        }

        public Task StartAudio()
        {
            _sourceStarted = true;
            _sourcePaused = false;
            return Task.CompletedTask;
        }


        public Task PauseAudio()
        {
            _sourcePaused = true;
            return Task.CompletedTask;
        }


        public Task ResumeAudio()
        {
            _sourcePaused = false;
            return Task.CompletedTask;
        }


        public Task CloseAudio()
        {
            // Once closed, the endpoint ignores both mic blocks and RTP. Nothing here clears the
            // flag, so the instance cannot be reused after closing.
            _closed = true;
            Unbind();
            return Task.CompletedTask;
        }

        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample)
            => OnAudioSourceRawSample?.Invoke(samplingRate, durationMilliseconds, sample);

        public bool HasEncodedAudioSubscribers()
            => OnAudioSourceEncodedSample != null || OnAudioSourceEncodedFrameReady != null;

        public bool IsAudioSourcePaused() => _sourcePaused;


        // --- IAudioSink: remote party RTP -> SIP format decode -> mixer ---

        public List<AudioFormat> GetAudioSinkFormats() => SupportedFormats();

        public void SetAudioSinkFormat(AudioFormat audioFormat)
        {
            _sinkFormat = audioFormat;
            Log.AddLine($"Sink format {audioFormat.Codec}/{audioFormat.ClockRate}", Log.Mode.minimal, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
        }
        /// <summary>
        /// The filter applies on top of the codec whitelist and takes effect on the next format
        /// query.
        /// </summary>
        public void RestrictFormats(Func<AudioFormat, bool> filter) => _formatFilter = filter;

        /// <summary>Formats this endpoint can decode, best quality first, filtered by any RestrictFormats.</summary>
        private List<AudioFormat> SupportedFormats()
        {
            var formats = _encoder.SupportedFormats.Where(IsSupportedAudioFormat);
            if (_formatFilter != null) formats = formats.Where(_formatFilter);
            // G.722 sorts first so the offer prefers wideband. The ordering is stable, so PCMA and
            // PCMU keep the encoder's relative order.
            return formats.OrderByDescending(f => f.Codec == AudioCodecsEnum.G722).ToList();
        }

        /// <summary>Mono PCM rate conversion by a factor of two (averaging down, linear interpolation up).</summary>
        private static short[] Resample(short[] src, int fromRate, int toRate)
        {
            if (fromRate == toRate || src.Length == 0) return src;
            if (fromRate == toRate * 2)          // downsample (16k -> 8k): average 2 samples
            {
                // With an odd length the final sample is dropped. Example: 5 samples give 2 output
                // samples.
                var dn = new short[src.Length / 2];
                for (int i = 0; i < dn.Length; i++) dn[i] = (short)((src[2 * i] + src[2 * i + 1]) / 2);
                return dn;
            }
            if (toRate == fromRate * 2)          // upsample (8k -> 16k): linear interpolation
            {
                var up = new short[src.Length * 2];
                for (int i = 0; i < src.Length; i++)
                {
                    // The last sample has no successor, so it is repeated. Example: [100, 200]
                    // becomes [100, 150, 200, 200].
                    short a = src[i], b = (i + 1 < src.Length) ? src[i + 1] : a;
                    up[2 * i] = a;
                    up[2 * i + 1] = (short)((a + b) / 2);
                }
                return up;
            }
            // Ratios other than 2:1 are returned unchanged, so they pass through at the wrong
            // rate.
            return src;                          // other ratios not handled
        }

        public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
        {
            if (Interlocked.Increment(ref _rtpRecvCount) == 1)
                Log.AddLine($"[first RTP frame in]: pt={payloadID} bytes={payload?.Length ?? 0} from={remoteEndPoint}", Log.Mode.minimal, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
            var fmt = _encoder.SupportedFormats.FirstOrDefault(f => f.FormatID == payloadID);
            // A payload type the encoder does not list can still be accepted when it equals the
            // negotiated sink format. This covers dynamic payload IDs agreed during SDP
            // negotiation.
            if (fmt.IsEmpty())
            {
                if (payloadID != _sinkFormat.FormatID)
                {
                    // pt unknown: most likely a codec mismatch.
                    if (++_rtpFmtMismatchCount == 100 && Interlocked.Read(ref _receivedBlocks) == 0)
                        Log.AddLine($"[VOICE DROP]: remote RTP pt={payloadID} does not fit any offered format => no sound!", Log.Mode.minimal, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
                    return;
                }
                fmt = _sinkFormat;   // payload type matches the negotiated sink format
            }
            Forward(payload, fmt);
        }

        /// <summary>Encoded audio frame from the remote party: decode it and write it into the mixer.</summary>
        public void GotEncodedMediaFrame(EncodedAudioFrame encodedMediaFrame)
        {
            if (encodedMediaFrame?.EncodedAudio == null) return;
            // A frame with no format attached is decoded with the negotiated sink format.
            Forward(encodedMediaFrame.EncodedAudio, encodedMediaFrame.AudioFormat.IsEmpty() ? _sinkFormat : encodedMediaFrame.AudioFormat);
        }

        /// <summary>Decode one audio payload and play it into the mixer (only if bound to a leg).</summary>
        private void Forward(byte[] payload, AudioFormat fmt)
        {
            if (_closed || payload == null || payload.Length == 0) return;
            if (_leg == null)
            {
                // Like the source side, this logs once after 50 consecutive frames with no leg
                // bound, and resets as soon as a frame is forwarded.
                if (++_rtpNoLegCount >= 50 && !_rtpNoLegLogged)
                {
                    _rtpNoLegLogged = true;
                    Log.AddLine("[VOICE DROP]: sink not bound, audio from remote party is dropped => no sound!", Log.Mode.minimal, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
                }
                return;
            }
            _rtpNoLegCount = 0; _rtpNoLegLogged = false;
            try
            {
                var pcm = _encoder.DecodeAudio(payload, fmt);
                if (pcm != null && pcm.Length > 0)
                {
                    // The mixer works at 16 kHz, so 8 kHz G.711 is upsampled here. G.722 already
                    // decodes at 16000.
                    if (fmt.ClockRate != 16000) pcm = Resample(pcm, fmt.ClockRate, 16000);
                    _leg.Play(pcm);
                    if (Interlocked.Increment(ref _receivedBlocks) == 1)
                        Log.AddLine($"[first packet to mixer]: codec={fmt.Codec}/{fmt.ClockRate} payload={payload.Length} pcm={pcm.Length}", Log.Mode.minimal, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
                }
            }
            catch (Exception ex)
            {
                Log.AddLine("[Sink decode]: " + ex.Message, Log.Mode.most, nameof(MixerAudioEndPoint), null, Name, TimeSpan.Zero, null);
                try { OnAudioSinkError?.Invoke(ex.Message); } catch (Exception ex2) { Log.AddLine("[Error event]: " + ex2.Message, Log.Mode.all, nameof(MixerAudioEndPoint), null, null, TimeSpan.Zero, null); }
            }
        }

        public Task StartAudioSink()
        {
            // Starting the sink also marks the source as started. Microphone audio can therefore
            // flow even when the stack starts only the sink side.
            _sourceStarted = true;
            return Task.CompletedTask;
        }


        public Task PauseAudioSink() => Task.CompletedTask;


        public Task ResumeAudioSink() => Task.CompletedTask;


        public Task CloseAudioSink()
        {
            _closed = true;
            Unbind();
            return Task.CompletedTask;
        }


        // --- Events ---

        public event EncodedSampleDelegate     OnAudioSourceEncodedSample;

        public event Action<EncodedAudioFrame> OnAudioSourceEncodedFrameReady;

        public event RawAudioSampleDelegate    OnAudioSourceRawSample;
        public event SourceErrorDelegate OnAudioSourceError;
        public event SourceErrorDelegate OnAudioSinkError;
    }
}
