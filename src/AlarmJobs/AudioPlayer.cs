using NAudio.Wave;

namespace AlarmJobs
{
    /// <summary>
    /// Plays a sound file (wav, mp3, …) once in the background; a missing or empty path plays nothing.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class AudioPlayer
    {
        public static void Play(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            path = Alarmmonitor.Class.Paths.Resolve(path.Trim());
            if (!File.Exists(path)) return;
            try
            {
                var reader = new AudioFileReader(path);
                var player = new WaveOutEvent();
                // Each sound owns its player; both are released when it has played.
                player.PlaybackStopped += (_, _) => { player.Dispose(); reader.Dispose(); };
                player.Init(reader);
                player.Play();
            }
            catch (Exception ex)
            {
                Alarmmonitor.Class.Log.AddLine("Audio " + path + ": " + ex.Message, Alarmmonitor.Class.Log.Mode.most);
            }
        }
    }
}
