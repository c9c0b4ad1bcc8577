/*
 * Plays a ringback tone while any named source holds it. Set records sources in a case-insensitive
 * set under a lock, starting the output when the first source arrives and stopping it when the
 * last leaves. The tone is generated at 16 kHz mono, then resampled to 48 kHz and upmixed to
 * stereo for the output device.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Localization;

namespace Alarmmonitor.Class.Telephony
{
    /// <summary>
    /// Ringback tone (425 Hz, 1 s on / 4 s off) played on the output device while at least one
    /// independent source holds it.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class Ringback
    {
        const double FrequencyHz = 425d;
        const double OnSeconds = 1d;
        const double OffSeconds = 4d;
        const double Volume = 0.2;
        const int SampleRate = 16000;

        /// <summary>Turns the tone on or off for one independent source.</summary>
        public static void Set(string source, bool on)
        {
            lock (Gate)
            {
                // Add and Remove report whether the set changed, so a repeated on or off for the
                // same source (ignoring case) does nothing.
                bool changed = on ? Active.Add(source) : Active.Remove(source);
                if (!changed) return;
                if (Active.Count > 0) Start();
                else Stop();
            }
        }

        /// <summary>Mono tone generator: 1 s burst, 4 s silence, per ring cycle.</summary>
        sealed class Tone : ISampleProvider
        {
            public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1);
            public int Read(Span<float> buffer) => NAudioExtensions.ReadInto(buffer, Read);
            /// <summary>
            /// At 16 kHz a cycle is 16000 × 5 = 80000 samples, and only the first 16000 carry the
            /// tone.
            /// </summary>
            readonly int CycleSamples = (int)(SampleRate * (OnSeconds + OffSeconds));
            readonly int OnSamples = (int)(SampleRate * OnSeconds);
            //5 ms soft ramp on each edge of the burst to avoid clicks.
            readonly int RampSamples = SampleRate / 200;
            /// <summary>
            /// Position within the ring cycle, kept across Read calls so the cadence continues
            /// across buffers.
            /// </summary>
            int Sample;
            double Phase;

            public int Read(float[] buffer, int offset, int count)
            {
                double step = 2 * Math.PI * FrequencyHz / SampleRate;
                for (int i = 0; i < count; i++)
                {
                    if (Sample < OnSamples)
                    {
                        buffer[offset + i] = (float)(Volume * Envelope(Sample) * Math.Sin(Phase));
                        Phase += step;
                        if (Phase >= 2 * Math.PI) Phase -= 2 * Math.PI;
                    }
                    else
                    {
                        buffer[offset + i] = 0f;
                        // Resetting the phase in silence makes every burst start at sine zero.
                        Phase = 0;
                    }
                    if (++Sample >= CycleSamples) Sample = 0;
                }
                return count;
            }

            double Envelope(int n)
            {
                // Linear 80-sample ramps: n = 40 gives 0.5 on the way up, and n = 15990 gives fade
                // 10, so 10/80 = 0.125 on the way down.
                if (n < RampSamples) return (double)n / RampSamples;
                int fade = OnSamples - n;
                if (fade < RampSamples) return (double)fade / RampSamples;
                return 1d;
            }
        }

        static IWavePlayer? Player;
        static readonly object Gate = new();
        static readonly HashSet<string> Active = new(StringComparer.OrdinalIgnoreCase);

        static void Start()
        {
            // Already playing, so a second holder must not open a second device.
            if (Player is not null) return;
            IWavePlayer? player = null;
            try
            {
                player = AudioMixer.CreateOutputDevice();
                player.Init(new MonoToStereoSampleProvider(new WdlResamplingSampleProvider(new Tone(), 48000)));
                player.Play();
                Player = player;
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.RingbackStartError() + ex.Message, Log.Mode.most, StringTable.GetCachedString45(), null, null);
                // The partly set-up device is disposed and Player stays null, so a later Start
                // tries again.
                try { player?.Dispose(); } catch { }
                Player = null;
            }
        }

        static void Stop()
        {
            IWavePlayer? player = Player;
            // Player is cleared before stopping, and errors are swallowed, so a later Start can
            // open a fresh device.
            Player = null;
            try { player?.Stop(); player?.Dispose(); } catch { }
        }
    }
}
