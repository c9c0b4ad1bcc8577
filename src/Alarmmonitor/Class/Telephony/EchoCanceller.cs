using System;
using System.Linq;

namespace Alarmmonitor.Class.Telephony;

/// <summary>
/// Echo canceller for the handsfree SIP path.
///
/// The far-end audio sent to the speakers is fed in as reference. The delay between the
/// reference and the microphone is found by correlating the two frame envelopes. An NLMS
/// filter then models the speaker-to-mic path at that delay, and the model is subtracted
/// from every microphone frame. A residual suppressor and a handsfree gate follow.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class EchoCanceller
{
    // 1024 taps @ 16kHz = 64ms of modelled speaker->mic path.
    private const int FilterLength = 1024;
    private const float StepSize = 0.25f;
    private const float Regularise = 1e-6f;

    /// <summary>Reference ring. 2s @ 16kHz.</summary>
    private const int RefRingSize = 32000;

    /// <summary>Frame envelopes kept for the delay search.</summary>
    private const int EnvelopeLength = 200;

    /// <summary>Largest delay the search tries, in frames of 320 samples.</summary>
    private const int MaxDelayFrames = 25;

    private int _writePos;
    private int _envelopePos;
    private int _delay;
    private bool _delayLocked;

    /// <summary>Decaying peak of the reference. Above 0.005 the reference counts as active.</summary>
    private float _refPeak;

    private int _framesSinceEstimate;
    private int _divergeCount;
    private bool _handsFreeLogged;
    private bool _suppressLogged;
    private int _howlFrames;

    /// <summary>Frames seen while the reference was quiet. After 250 the filter is cleared.</summary>
    private int _quietFramesWhileDelayed;

    private bool IsReferenceActive() => _refPeak > 0.005f;

    private static float ComputeEnergy(short[] frame)
    {
        float sum = 0f;
        foreach (short s in frame)
        {
            float x = s / 32768f;
            sum += x * x;
        }
        return sum;
    }

    private void ClearRunawayFilter()
    {
        float sum = 0f;
        foreach (float t in _taps) sum += t * t;
        // A tap energy of 4 is the ceiling; at or below it the filter is kept.
        if (sum <= 4f) return;
        Array.Clear(_taps);
        _divergeCount++;
        Log.AddLine(Localization.StringTable.aej(), Log.Mode.most, Localization.StringTable.GetCachedString45(), null, null, default, null, Localization.StringTable.aeK(), Localization.StringTable.aek());
    }

    /// <summary>Current gain of the residual suppressor.</summary>
    public float LastGain => _suppressGain;

    /// <summary>Delay of the modelled echo path, ms.</summary>
    public int DelayMs => _delay * 1000 / 16000;

    // ── Reference (what the far end sent to the speakers) ──
    private readonly object _refLock = new();
    private readonly float[] _ref = new float[RefRingSize];
    private readonly float[] _taps = new float[FilterLength];
    private readonly float[] _micEnvelope = new float[EnvelopeLength];
    private readonly float[] _refEnvelope = new float[EnvelopeLength];
    private float _suppressGain = 1f;
    private short[] _framecopy = Array.Empty<short>();
    private float _handsFreeGain = 1f;

    public void AddReference(float[] buffer, int offset, int count)
    {
        lock (_refLock)
        {
            for (int i = 0; i < count; i++)
            {
                _ref[_writePos] = buffer[offset + i];
                if (++_writePos >= RefRingSize) _writePos = 0;
            }
        }
    }

    /// <summary>Clears the reference, the filter, the envelopes and the found delay.</summary>
    public void Reset()
    {
        lock (_refLock)
        {
            Array.Clear(_ref);
            Array.Clear(_taps);
            Array.Clear(_micEnvelope);
            Array.Clear(_refEnvelope);
            _writePos = 0;
            _envelopePos = 0;
            _delay = 0;
            _delayLocked = false;
            _refPeak = 0f;
            _suppressGain = 1f;
            _framesSinceEstimate = 0;
        }
    }

    // ── The echo path ──

    /// <summary>
    /// Removes the modelled echo from one microphone frame, in place. If the residual comes
    /// out louder than the input, the filter has diverged: the frame is restored and the
    /// filter cleared.
    /// </summary>
    public void Process(short[] frame)
    {
        lock (_refLock)
        {
            // The window ends frame.Length samples before the write head and reaches _delay
            // samples further back. For example, with a 320-sample frame, _delay 640 and _writePos
            // 100, start = 100-320-640 = -860, which wraps to 31140.
            int start = _writePos - frame.Length - _delay;
            while (start < 0) start += RefRingSize;

            // The copy buffer is reused across frames and reallocated only when the frame length
            // changes, so a frame that diverges can be restored without allocating.
            if (_framecopy.Length != frame.Length) _framecopy = new short[frame.Length];
            short[] original = _framecopy;
            Array.Copy(frame, original, frame.Length);

            if (!IsReferenceActive())
            {
                _quietFramesWhileDelayed++;
                // The taps are cleared exactly once, on the 250th quiet frame in a row (5s at 320
                // samples per frame), so a model left over from an old path does not survive a
                // long silence.
                if (_quietFramesWhileDelayed == 250) Array.Clear(_taps);
                // The envelopes keep advancing with a zero reference, so the delay search still
                // sees the quiet time as silence.
                UpdateEnvelopes(ComputeEnergy(frame), 0f, frame.Length);
                float windowPeak = 0f;
                for (int i = 0; i < frame.Length; i++)
                    windowPeak = Math.Max(windowPeak, Math.Abs(_ref[(start + i) % RefRingSize]));
                // The peak is measured from the reference window even when the frame is not
                // processed; this is how a quiet reference becomes active again.
                _refPeak = Math.Max(windowPeak, _refPeak * 0.9f);
                return;
            }
            _quietFramesWhileDelayed = 0;

            float inputSum = 0, echoSum = 0, residualSum = 0;
            float refSum = 0, refPeak = 0, micPeak = 0;
            // The delay search needs the reference as played, not at the delay already found.
            float playedSum = 0;

            for (int i = 0; i < frame.Length; i++)
            {
                float x = frame[i] / 32768f;
                inputSum += x * x;
                float ax = Math.Abs(x);
                if (ax > micPeak) micPeak = ax;

                // What the far end played at the echo path's delay. This is the echo *model*.
                float y = 0f;
                int wp = start + i;
                for (int k = 0; k < FilterLength; k++)
                {
                    int r = wp - k;
                    while (r < 0) r += RefRingSize;
                    // The caller's start is already below RefRingSize, but wp can go past it by up
                    // to frame.Length, so one subtraction wraps it back.
                    if (!(r < RefRingSize)) r -= RefRingSize;
                    y += _taps[k] * _ref[r];
                }

                float e = x - y;
                echoSum += y * y;
                residualSum += e * e;

                int p = wp;
                while (p < 0) p += RefRingSize;
                if (!(p < RefRingSize)) p -= RefRingSize;
                float rm = _ref[p];
                refSum += rm * rm;
                float played = _ref[(p + _delay) % RefRingSize];
                playedSum += played * played;
                float ar = Math.Abs(rm);
                if (ar > refPeak) refPeak = ar;

                frame[i] = FloatToShort(e);
            }

            // Inputs near silence are excluded, because there a tiny residual could pass the 1.5x
            // ratio.
            if (residualSum > inputSum * 1.5f && inputSum > Regularise)
            {
                Array.Copy(original, frame, frame.Length);
                Array.Clear(_taps);
                _divergeCount++;
                if (_divergeCount == 1 || _divergeCount % 250 == 0)
                {
                    Log.AddLine(Localization.StringTable.aeL(), Log.Mode.most, Localization.StringTable.GetCachedString45(), null, null, default, null, Localization.StringTable.ael(), Localization.StringTable.aek());
                }
                UpdateEnvelopes(inputSum, playedSum, frame.Length);
                // The gate still runs on a frame that diverged, so howl detection keeps counting.
                ApplyHandsFreeGate(frame, micPeak, (float)Math.Sqrt(inputSum / frame.Length), refPeak);
                return;
            }

            UpdateEnvelopes(inputSum, playedSum, frame.Length);
            _refPeak = Math.Max(refPeak, _refPeak * 0.9f);
            bool refPresent = refSum > 1e-05f;
            // A mic peak above half the decaying reference peak counts as near-end speech.
            // Adapting then would teach the filter the talker's voice.
            bool nearTalk = micPeak > 0.5f * _refPeak;
            if (_delayLocked && refPresent && !nearTalk)
            {
                Adapt(frame, start);
                // Adapt can grow the taps even without a divergent frame, so their total energy is
                // checked after every update.
                ClearRunawayFilter();
            }
            ApplySuppression(frame, echoSum, residualSum, nearTalk);
            ApplyHandsFreeGate(frame, micPeak, (float)Math.Sqrt(inputSum / frame.Length), refPeak);
        }
    }

    /// <summary>
    /// Handsfree gate. A loud frame with a low crest factor for a long run counts as howling
    /// and is cut hard; while the far end is playing, the mic is lowered unless it is clearly
    /// louder than the reference.
    /// </summary>
    private void ApplyHandsFreeGate(short[] frame, float micPeak, float micRms, float refPeak)
    {
        if (!Settings.SipHandsFree)
        {
            _handsFreeGain = 1f;
            _howlFrames = 0;
            return;
        }

        float crest = micRms > 0.0001f ? micPeak / micRms : 99f;
        // Non-howling frames take 2 off the count, so the count rises only while most frames look
        // like howl.
        if (micPeak > 0.45f && crest < 2.5f) _howlFrames++;
        else _howlFrames = Math.Max(0, _howlFrames - 2);

        bool howling = _howlFrames > 75;
        // This logs on the first howling frame (76) and then every 250 frames after that, while
        // the count stays high.
        if (howling && _howlFrames % 250 == 76)
        {
            Log.AddLine(Localization.StringTable.aeM(), Log.Mode.minimal, Localization.StringTable.GetCachedString45(), null, null, default, null, Localization.StringTable.aem(), Localization.StringTable.aek());
        }

        float target;
        if (howling)
            target = 0.05f;
        else if (refPeak > 0.02f)
            target = micPeak > refPeak * 2f ? 1f : 0.35f;
        else
            target = 1f;

        // The gain attacks quickly at 0.25 per frame and recovers slowly at 0.05. For example,
        // going from 1 toward 0.35 gives 0.84 after one frame.
        float rate = target < _handsFreeGain ? 0.25f : 0.05f;
        _handsFreeGain += (target - _handsFreeGain) * rate;

        if (_handsFreeGain < 0.5f && !_handsFreeLogged)
        {
            _handsFreeLogged = true;
            Log.AddLine(Localization.StringTable.aeN(), Log.Mode.minimal, Localization.StringTable.GetCachedString45(), null, null, default, null, Localization.StringTable.aem(), Localization.StringTable.aek());
        }
        else if (_handsFreeGain > 0.9f)
        {
            _handsFreeLogged = false;
        }

        // A gain above 0.99 counts as unity, so the scaling loop is skipped.
        if (_handsFreeGain > 0.99f) return;
        for (int i = 0; i < frame.Length; i++) frame[i] = (short)(frame[i] * _handsFreeGain);
    }

    /// <summary>NLMS update of the filter from the residual frame.</summary>
    private void Adapt(short[] residual, int start)
    {
        for (int i = 0; i < residual.Length; i++)
        {
            int pos = start + i;
            float error = residual[i] / 32768f;
            float power = 0f;
            for (int k = 0; k < FilterLength; k++)
            {
                int r = pos - k;
                while (r < 0) r += RefRingSize;
                if (!(r < RefRingSize)) r -= RefRingSize;
                float s = _ref[r];
                power += s * s;
            }

            // The division uses at least 0.01 so that a quiet reference window cannot make the
            // step blow up.
            float mu = StepSize * error / Math.Max(power, 0.01f);
            for (int k = 0; k < FilterLength; k++)
            {
                int r = pos - k;
                while (r < 0) r += RefRingSize;
                if (!(r < RefRingSize)) r -= RefRingSize;
                _taps[k] += mu * _ref[r];
            }
        }
    }

    /// <summary>Lowers what echo the filter left behind, never below 0.4.</summary>
    private void ApplySuppression(short[] frame, float echoEnergy, float residualEnergy, bool nearTalk)
    {
        if (!_delayLocked) return;

        // The gain is the share of residual energy. For example, with echo 3 and residual 1 the
        // target is 0.25, and the clamp below raises it to 0.4.
        float target = nearTalk ? 1f : residualEnergy / (residualEnergy + echoEnergy + Regularise);
        target = Math.Clamp(target, 0.4f, 1f);
        float rate = target < _suppressGain ? 0.15f : 0.03f;
        _suppressGain += (target - _suppressGain) * rate;

        if (_suppressGain < 0.6f && !_suppressLogged)
        {
            _suppressLogged = true;
            Log.AddLine(Localization.StringTable.aen(), Log.Mode.minimal, Localization.StringTable.GetCachedString45(), null, null, default, null, Localization.StringTable.aeO(), Localization.StringTable.aek());
        }
        else if (_suppressGain > 0.9f)
        {
            _suppressLogged = false;
        }

        if (_suppressGain > 0.99f) return;
        for (int i = 0; i < frame.Length; i++) frame[i] = (short)(frame[i] * _suppressGain);
    }

    private void UpdateEnvelopes(float micEnergy, float refEnergy, int length)
    {
        _micEnvelope[_envelopePos] = (float)Math.Sqrt(micEnergy / length);
        _refEnvelope[_envelopePos] = (float)Math.Sqrt(refEnergy / length);
        if (++_envelopePos >= EnvelopeLength) _envelopePos = 0;

        if (++_framesSinceEstimate < 100) return;
        _framesSinceEstimate = 0;
        EstimateDelay();
    }

    /// <summary>
    /// Correlates the mic envelope with the reference envelope at lags of 0..25 frames and
    /// takes the best lag if the correlation is at least 0.6. A new delay clears the filter.
    /// </summary>
    private void EstimateDelay()
    {
        float bestCorrelation = 0f;
        // When nothing reaches the threshold, this starting value is what remains, and the result
        // is then thrown away anyway.
        int bestLag = _delay / 320;

        for (int lag = 0; lag <= MaxDelayFrames; lag++)
        {
            float cross = 0f, micPower = 0f, refPower = 0f;
            // 175 frames plus the largest lag of 25 make 200, so each lag reads only envelope
            // history that exists.
            for (int n = 0; n < 175; n++)
            {
                float mic = _micEnvelope[WrapEnvelopeIndex(_envelopePos - 1 - n)];
                float reference = _refEnvelope[WrapEnvelopeIndex(_envelopePos - 1 - n - lag)];
                cross += mic * reference;
                micPower += mic * mic;
                refPower += reference * reference;
            }

            if (micPower < Regularise || refPower < Regularise) continue;

            float correlation = cross / (float)Math.Sqrt(micPower * refPower);
            if (correlation > bestCorrelation)
            {
                bestCorrelation = correlation;
                bestLag = lag;
            }
        }

        // A new delay clears the taps, so an unchanged delay that is already locked returns early
        // to keep the trained filter.
        if (bestCorrelation < 0.6f) return;

        int delay = bestLag * 320;
        if (delay == _delay && _delayLocked) return;

        _delay = delay;
        _delayLocked = true;
        Array.Clear(_taps);
        Log.AddLine(Localization.StringTable.aeo() + DelayMs + Localization.StringTable.aeP(), Log.Mode.all, Localization.StringTable.GetCachedString45(), null, null, default, null, Localization.StringTable.aep(), Localization.StringTable.aek());
    }

    private static int WrapEnvelopeIndex(int index)
    {
        while (index < 0) index += EnvelopeLength;
        // The loop makes the index non-negative; the modulo then folds values at or above
        // EnvelopeLength.
        return index % EnvelopeLength;
    }

    private static short FloatToShort(float sample)
    {
        float x = sample * 32768f;
        // The value is clamped before the cast, because a float outside the short range would not
        // convert cleanly.
        if (x > 32767f) return 32767;
        if (x < -32768f) return -32768;
        return (short)x;
    }
}
