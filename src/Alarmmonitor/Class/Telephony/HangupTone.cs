/*
 * Plays a short busy-tone signal on its own output device. A mono tone generator at 16 kHz is
 * resampled to 48 kHz and widened to stereo before playback. A static lock and the single player
 * field allow one tone at a time. When playback stops, the PlaybackStopped handler calls Stop,
 * which clears the field and disposes the device so a later Play can start again.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Alarmmonitor.Class.Telephony;

/// <summary>
/// Busy tone played when the far end hangs up a SIP call: three bursts of 425 Hz,
/// 140 ms on and 120 ms off. It plays on its own output device, not through the SIP
/// stream, and the device is released when playback stops.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class HangupTone
{
    private const double ToneFrequency = 425d;
    private const double ToneOnSeconds = 0.14;
    private const double ToneOffSeconds = 0.12;
    private const int ToneRepeats = 3;
    private const double Amplitude = 0.22;
    private const int SampleRate = 16000;

    private static readonly object _lock = new();
    private static IWavePlayer _player;

    public static void Play()
    {
        lock (_lock)
        {
            // While a tone is still playing, a second call is ignored instead of opening another
            // device.
            if (_player != null) return;

            IWavePlayer player = null;
            try
            {
                player = AudioMixer.CreateOutputDevice();
                player.Init(new MonoToStereoSampleProvider(new WdlResamplingSampleProvider(new ToneSampleProvider(), 48000)), false);
                // Stop runs under the same lock, so a stop event raised on another thread waits
                // until Play has finished setting up.
                player.PlaybackStopped += (_, _) => Stop();
                player.Play();
                // The field is set only after Play succeeds, so a failure leaves it null and the
                // next call can try again.
                _player = player;
            }
            catch (Exception ex)
            {
                // On any failure the error is logged and the partly set-up device is disposed,
                // with its own exceptions swallowed.
                Log.AddLine(Localization.StringTable.aer() + ex.Message, Log.Mode.most, Localization.StringTable.GetCachedString45(), null, null, default, null, Localization.StringTable.aeS(), Localization.StringTable.aes());
                try
                {
                    player?.Dispose();
                }
                catch
                {
                }
                _player = null;
            }
        }
    }

    private static void Stop()
    {
        lock (_lock)
        {
            // The field is cleared before disposing, so even if Dispose throws, the next Play is
            // not blocked.
            IWavePlayer player = _player;
            _player = null;
            try
            {
                player?.Dispose();
            }
            catch
            {
            }
        }
    }

    private sealed class ToneSampleProvider : ISampleProvider
    {
        /// <summary>
        /// At 16000 Hz, 0.14 s gives 2240 tone samples and 0.26 s gives a 4160-sample period. Three
        /// repeats therefore total 12480 samples (0.78 s), and the last 1920 of them are silence.
        /// </summary>
        private static readonly int ToneSamples = (int)(SampleRate * ToneOnSeconds);
        private static readonly int PeriodSamples = (int)(SampleRate * (ToneOnSeconds + ToneOffSeconds));
        private static readonly int TotalSamples = PeriodSamples * ToneRepeats;
        /// <summary>
        /// 80 samples is a 5 ms linear fade at each edge of a burst.
        /// </summary>
        private static readonly int RampSamples = 80;

        private readonly WaveFormat _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1);
        private int _position;
        private double _phase;

        public WaveFormat WaveFormat => _waveFormat;

        public int Read(Span<float> buffer) => NAudioExtensions.ReadInto(buffer, Read);

        public int Read(float[] buffer, int offset, int count)
        {
            double phaseIncrement = 2.0 * Math.PI * ToneFrequency / SampleRate;
            int written = 0;
            // Writes until the buffer is full or the pattern is done. Past the end it returns
            // fewer samples than asked, then 0.
            while (written < count && _position < TotalSamples)
            {
                // The position within the current period chooses tone or silence. For example,
                // position 5000 gives 840, which is inside the tone.
                int inPeriod = _position % PeriodSamples;
                if (inPeriod < ToneSamples)
                {
                    buffer[offset + written] = (float)(Amplitude * Envelope(inPeriod) * Math.Sin(_phase));
                    _phase += phaseIncrement;
                    if (_phase >= 2.0 * Math.PI) _phase -= 2.0 * Math.PI;
                }
                else
                {
                    buffer[offset + written] = 0f;
                    // Resetting the phase during the gap makes every burst start at sin(0).
                    _phase = 0.0;
                }
                _position++;
                written++;
            }
            return written;
        }

        private static double Envelope(int i)
        {
            // Gain rises linearly over the first 80 samples and falls over the last 80. For
            // example, i = 2200 gives d = 40 and a gain of 0.5.
            if (i < RampSamples) return (double)i / RampSamples;
            int d = ToneSamples - i;
            if (d < RampSamples) return (double)d / RampSamples;
            return 1.0;
        }
    }
}
