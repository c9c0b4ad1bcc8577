/*
 * Telephone announcements. CallAndSpeakAsync places a background SIP call, polls until it is
 * answered, synthesizes the text and plays it to the call's leg a set number of times, then hangs
 * up on every path. HoldMusicPcm decodes the configured hold music file once per path and caches
 * it. Speak uses Piper when it produces audio and otherwise the SAPI voice; To16k brings any
 * source to 16-bit mono PCM at the mixer rate, the format the legs' Announce takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Alarmmonitor
{
    /// <summary>
    /// Ansagen am Telefon: ruft eine Nummer im Hintergrund an, spricht den Text (Piper, sonst
    /// SAPI) und liefert die Wartemusik; alles als 16-bit-mono-PCM im Mixer-Takt (16 kHz).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Announcement
    {
        /// <summary>
        /// Must equal the AudioMixer sample rate, because the PCM is passed to the legs unchanged.
        /// </summary>
        private const int MixerRate = 16000;
        /// <summary>
        /// Cached hold music together with the path it was read from; a change of the path setting
        /// triggers a new read.
        /// </summary>
        private static short[] holdMusic;
        private static string holdMusicPath;

        /// <summary>
        /// Ruft an, wartet bis zu einer Minute auf Annahme und spricht den Text repeat-mal.
        /// True, wenn angenommen und angesagt wurde.
        /// </summary>
        public static async Task<bool> CallAndSpeakAsync(string number, string name, string text, int repeat, bool notify)
        {
            // Neither a blank number nor an unconfigured phone places a call.
            if (string.IsNullOrWhiteSpace(number) || !Class.Telephony.SipPhone.IsConfigured)
                return false;

            // A null id means the call could not be started.
            string id = await Class.Telephony.SipPhone.CallBackgroundAsync(number, name ?? "", notify);
            if (id == null)
                return false;

            try
            {
                // Polled every 250 ms; gives up after one minute, or earlier once the leg is gone
                // because the call ended unanswered.
                DateTime ende = DateTime.Now.AddMinutes(1);
                while (!Class.Telephony.SipPhone.IsLegAnswered(id))
                {
                    if (!Class.Telephony.SipPhone.HasLeg(id) || DateTime.Now > ende)
                        return false;
                    await Task.Delay(250);
                }

                // Synthesis runs on the thread pool, since SAPI speaking blocks, and only after
                // the call is answered.
                short[] pcm = await Task.Run(() => Speak(text));
                var leg = Class.Telephony.SipPhone.IsolatedLegOf(id);
                // Without audio or an isolated leg nothing is played; the finally still hangs up.
                if (pcm.Length == 0 || leg == null)
                    return false;

                // Each pass waits until the mixer has used up the announcement, polling every 200
                // ms. A 3-second text with repeat 2 plays for about 6 seconds; repeat 0 plays
                // nothing but still returns true.
                for (int i = 0; i < repeat && Class.Telephony.SipPhone.HasLeg(id); i++)
                {
                    leg.Announce(pcm);
                    while (leg.IsAnnouncing && Class.Telephony.SipPhone.HasLeg(id))
                        await Task.Delay(200);
                }
                return true;
            }
            finally
            {
                // Runs on every path once the call exists: timeout, early return or exception.
                Class.Telephony.SipPhone.HangupLeg(id);
            }
        }

        /// <summary>Wartemusik aus Settings.AudioHoldMusicPath; leer ohne Datei.</summary>
        public static short[] HoldMusicPcm()
        {
            string path = Class.Settings.AudioHoldMusicPath;
            // An empty result is cached as well, so a missing file is not looked for again until
            // the path changes.
            if (holdMusic != null && path == holdMusicPath)
                return holdMusic;

            short[] pcm = Array.Empty<short>();
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    using var reader = new AudioFileReader(path);
                    // Stereo is folded to mono; any other channel count is passed through as is.
                    ISampleProvider mono = reader.WaveFormat.Channels == 2 ? new StereoToMonoSampleProvider(reader) : reader;
                    pcm = To16k(mono);
                }
            }
            catch (Exception ex)
            {
                // A read failure is only logged; the empty array is cached below.
                Class.Log.AddLine("Wartemusik konnte nicht gelesen werden: " + ex.Message, Class.Log.Mode.minimal, "CALL");
            }
            holdMusicPath = path;
            holdMusic = pcm;
            return pcm;
        }

        /// <summary>Text als PCM: Piper, wenn eingerichtet, sonst die SAPI-Stimme.</summary>
        private static short[] Speak(string text)
        {
            var samples = new List<short>();
            // Piper streams 16-bit samples into the list; when it reports failure, the SAPI voice
            // is used instead.
            if (Class.PiperTts.SynthesizeStreaming(text, samples.AddRange))
            {
                // The samples are packed into bytes so NAudio can read them at the model's own
                // rate and resample them.
                byte[] raw = new byte[samples.Count * 2];
                Buffer.BlockCopy(samples.ToArray(), 0, raw, 0, raw.Length);
                var stream = new RawSourceWaveStream(new MemoryStream(raw), new WaveFormat(Class.PiperTts.ModelSampleRate(), 16, 1));
                return To16k(stream.ToSampleProvider());
            }

            using var synth = new SpeechSynthesizer();
            using var wav = new MemoryStream();
            // SAPI renders directly at 16 kHz, 16-bit mono, so its bytes are only reinterpreted as
            // samples.
            synth.SetOutputToAudioStream(wav, new SpeechAudioFormatInfo(MixerRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
            synth.Speak(text ?? "");
            byte[] bytes = wav.ToArray();
            // An odd trailing byte is dropped.
            short[] pcm = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, pcm, 0, pcm.Length * 2);
            return pcm;
        }

        private static short[] To16k(ISampleProvider source)
        {
            // Resampling happens only when the rate differs from 16 kHz.
            ISampleProvider resampled = source.WaveFormat.SampleRate == MixerRate ? source : new WdlResamplingSampleProvider(source, MixerRate);
            var result = new List<short>();
            float[] buffer = new float[MixerRate];
            int read;
            while ((read = resampled.Read(buffer.AsSpan())) > 0)
                for (int i = 0; i < read; i++)
                    result.Add((short)(Math.Clamp(buffer[i], -1f, 1f) * short.MaxValue));
            return result.ToArray();
        }
    }
}
