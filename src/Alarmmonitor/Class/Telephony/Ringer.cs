using NAudio.Wave;
using Localization;

namespace Alarmmonitor.Class.Telephony
{
    /// <summary>
    /// Terminal ring output. Plays the configured audio ringer file in a loop.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class Ringer
    {
        static WaveOutEvent? Player;
        static AudioFileReader? AudioFile;

        /// <summary>(Re)starts the audio ringer loop, if an audio ringer file is configured.</summary>
        public static void Start()
        {
            if (!Settings.UseAudioRing) return;
            string path = (Settings.AudioRingPath ?? StringTable.GetCachedString20()).Trim();
            // A missing or unset file leaves an already running loop untouched.
            if (path.Length == 0 || !File.Exists(path)) return;

            lock (Gate)
            {
                // Any running loop is released first, which makes Start a restart.
                Stop();
                try
                {
                    var reader = new AudioFileReader(path);
                    var player = new WaveOutEvent();
                    // The fields are assigned before Init so that the Stop in the catch block also
                    // disposes this reader and player if Init or Play throws.
                    AudioFile = reader;
                    Player = player;
                    player.Init(reader);
                    //Loop the file: rewind and replay when playback ends. Guarded against a concurrent Stop().
                    player.PlaybackStopped += (_, _) =>
                    {
                        lock (Gate)
                        {
                            // Start and Stop replace Player while holding Gate, so a stopped event
                            // from a replaced or stopped player is ignored here and does not
                            // restart the loop.
                            if (Player != player) return;
                            try { reader.Position = 0; player.Play(); }
                            catch { }
                        }
                    };
                    player.Play();
                }
                catch (Exception ex)
                {
                    Log.AddLine(StringTable.RingerStartError() + ex.Message, Log.Mode.most, StringTable.GetCachedString45(), null, null);
                    Stop();
                }
            }
        }

        /// <summary>Stops the ringer loop and releases the file.</summary>
        public static void Stop()
        {
            lock (Gate)
            {
                WaveOutEvent? player = Player;
                AudioFileReader? reader = AudioFile;
                Player = null;
                AudioFile = null;
                try { player?.Stop(); player?.Dispose(); reader?.Dispose(); }
                catch { }
            }
        }

        static readonly object Gate = new();
    }
}
