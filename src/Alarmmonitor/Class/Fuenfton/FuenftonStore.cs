/*
 * Keeps the five-tone plan in memory and loads it from JSON on first access. Replace swaps the
 * list and writes the file, while ApplyFromServer swaps it without writing. After each change
 * FuenftonModus.Refresh recomputes whether any sequence is valid and raises Changed only when that
 * answer flips. FuenftonPlayer turns an entry into 16 kHz float samples, optionally followed by a
 * dual siren tone, and plays them, finishing when playback stops.
 */
using System.Text.Json;
using NAudio.Wave;

namespace Alarmmonitor.Class.Fuenfton
{
    /// <summary>
    /// Der 5-Ton-Frequenzplan (FormFuenfton), gespeichert in data/Fuenfton.json. Ein Client, der die
    /// Vorschläge vom Server nimmt, bekommt die Liste mit ApplyFromServer und speichert sie nicht.
    /// </summary>
    public static class FuenftonStore
    {
        /// <summary>
        /// A relative path, so it is resolved against the current working directory.
        /// </summary>
        const string FILE = "data/Fuenfton.json";
        /// <summary>
        /// Null until first read; afterwards it caches the loaded list, even an empty one.
        /// </summary>
        private static List<FuenftonEintrag>? _eintraege;

        public static List<FuenftonEintrag> Eintraege => _eintraege ??= Load();

        /// <summary>
        /// A blank id finds nothing; if several entries share an id, the first one in list order
        /// wins.
        /// </summary>
        public static FuenftonEintrag? Find(string? id) =>
            string.IsNullOrWhiteSpace(id) ? null : Eintraege.FirstOrDefault(e => e.Id == id);

        private static List<FuenftonEintrag> Load()
        {
            try
            {
                // A missing file and a JSON null both yield an empty list, never null.
                if (File.Exists(FILE))
                    return JsonSerializer.Deserialize<List<FuenftonEintrag>>(File.ReadAllText(FILE)) ?? new();
            }
            catch (Exception ex)
            {
                Log.AddLine("FuenftonStore.Load: " + ex.Message, Log.Mode.most);
                // Unlesbare Datei sichern, bevor sie beim nächsten Speichern ersetzt wird
                Functions.CopyAside(FILE);
            }
            return new();
        }

        public static void Replace(List<FuenftonEintrag> eintraege)
        {
            // The in-memory list changes even if writing fails, so the program then runs the new
            // plan while the file still holds the old one.
            _eintraege = eintraege;
            try
            {
                // GetFullPath comes first so that GetDirectoryName always has a folder to return
                // for the relative path.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FILE))!);
                File.WriteAllText(FILE, JsonSerializer.Serialize(eintraege, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Log.AddLine("FuenftonStore.Replace: " + ex.Message, Log.Mode.most);
            }
            FuenftonModus.Refresh();
        }

        public static void ApplyFromServer(string json)
        {
            // If the JSON cannot be parsed, the exception reaches the caller and the cached list
            // stays as it was.
            _eintraege = JsonSerializer.Deserialize<List<FuenftonEintrag>>(json) ?? new();
            FuenftonModus.Refresh();
        }
    }

    /// <summary>
    /// 5-Ton-Betrieb: aktiv, sobald der Frequenzplan einen gültigen Eintrag hat. Changed meldet den Wechsel.
    /// </summary>
    public static class FuenftonModus
    {
        public static bool Aktiv { get; private set; }
        public static event Action? Changed;

        /// <summary>
        /// Aktiv starts false, so this first call raises Changed only if the plan already has a
        /// valid sequence.
        /// </summary>
        public static void Init() => Refresh();

        internal static void Refresh()
        {
            bool aktiv = FuenftonStore.Eintraege.Any(e => e.FolgeGueltig);
            // Repeated refreshes with an unchanged state stay silent.
            if (aktiv == Aktiv) return;
            Aktiv = aktiv;
            Changed?.Invoke();
        }
    }

    /// <summary>Sirenen-Steuertöne, die nach der Folge gesendet werden.</summary>
    public static class SirenTones
    {
        public static class Konstanten
        {
            public const string Alarm = "Alarm";
            public const string Heul = "Heul";
            public const string Wehr = "Wehr";
            public const string PolizeiBrand = "PolizeiBrand";
            public const string Klar = "Klar";
        }
    }

    /// <summary>
    /// Spielt eine 5-Ton-Folge (ZVEI-1: 70 ms je Ton, Wiederholton 2600 Hz) über die Soundausgabe,
    /// danach, falls gesetzt, 3 s den Doppelton der Sirene.
    /// </summary>
    public static class FuenftonPlayer
    {
        private const int SampleRate = 16000;
        /// <summary>
        /// The index is the digit: '0' plays 2400 Hz, '1' plays 1060 Hz, and so on up to '9'.
        /// </summary>
        private static readonly double[] Zvei = { 2400, 1060, 1160, 1270, 1400, 1530, 1670, 1830, 2000, 2200 };
        /// <summary>
        /// Replaces a digit equal to the one before it, so that two equal digits are heard as
        /// separate tones.
        /// </summary>
        private const double RepeatTone = 2600;

        private static (double, double)? Doppelton(string sirene) => sirene switch
        {
            SirenTones.Konstanten.Alarm => (675, 1240),
            SirenTones.Konstanten.Heul => (825, 2280),
            SirenTones.Konstanten.Wehr => (825, 1240),
            SirenTones.Konstanten.PolizeiBrand => (675, 2280),
            SirenTones.Konstanten.Klar => (1240, 2280),
            _ => null
        };

        public static async Task<bool> PlayAsync(FuenftonEintrag eintrag)
        {
            if (eintrag == null || !eintrag.FolgeGueltig) return false;
            var samples = new List<float>();
            // A space never equals a digit, so the first tone always comes from the table; for
            // example, "12234" plays 1060, 1160, 2600, 1270 and 1400 Hz.
            char last = ' ';
            foreach (char c in eintrag.Folge)
            {
                Tone(samples, c == last ? RepeatTone : Zvei[c - '0'], 0, 0.07);
                last = c;
            }
            // A null or unknown siren name gives null, which skips the pause and the siren part.
            if (Doppelton(eintrag.Sirene) is (double f1, double f2))
            {
                // Both frequencies are 0, so this adds 0.6 s of silence between the sequence and
                // the siren.
                Tone(samples, 0, 0, 0.6);
                Tone(samples, f1, f2, 3.0);
            }

            // Each float takes four bytes; BlockCopy copies the samples as the raw IEEE float data
            // that the mono wave format below declares.
            var bytes = new byte[samples.Count * 4];
            Buffer.BlockCopy(samples.ToArray(), 0, bytes, 0, bytes.Length);
            try
            {
                using var stream = new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1));
                using var player = new WaveOutEvent();
                // The task runs its continuations asynchronously, so the awaiting code does not
                // run inside the player's PlaybackStopped callback.
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The result is true when playback ends normally and false when NAudio reports an
                // error.
                player.PlaybackStopped += (_, e) => done.TrySetResult(e.Exception == null);
                player.Init(stream);
                player.Play();
                // Awaiting inside the using scope keeps the stream and the player alive until
                // playback has stopped.
                return await done.Task;
            }
            catch (Exception ex)
            {
                Log.AddLine("5-Ton " + eintrag.NameAnzeige + ": " + ex.Message, Log.Mode.most);
                return false;
            }
        }

        private static void Tone(List<float> samples, double f1, double f2, double seconds)
        {
            // For example, 0.07 s gives 1120 samples and 3.0 s gives 48000.
            int n = (int)(SampleRate * seconds);
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / SampleRate;
                double v = (f1 > 0 ? Math.Sin(2 * Math.PI * f1 * t) : 0) + (f2 > 0 ? Math.Sin(2 * Math.PI * f2 * t) : 0);
                // A sum of two sines can peak at 2, so it is scaled by 0.25; both cases then peak
                // at 0.5.
                samples.Add((float)(v * (f2 > 0 ? 0.25 : 0.5)));
            }
        }
    }
}
