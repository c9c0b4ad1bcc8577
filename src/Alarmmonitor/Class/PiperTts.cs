/*
 * Turns text into speech by starting an external Piper process with a voice model and writing the
 * text to its standard input. On every call, Pfade picks the executable and the model: it takes
 * the pair from the settings when both files exist, and otherwise piper.exe plus the first .onnx
 * file from a "piper" folder beside the application. SynthesizeStreaming reads raw 16-bit samples
 * from the process output and passes them to a callback block by block, while SynthesizeToWavFile
 * has Piper write a temporary WAV file. Synthesize builds on that file, converts it with NAudio to
 * mono samples at the requested rate and deletes it. The synthesis methods share _fehlergeloggt,
 * so a failure in one mutes most failure logs in the others until a later call succeeds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Alarmmonitor.Class
{
    /// <summary>
    /// Lokale Neural-KI-Stimme über Piper: ruft die Piper-EXE via Kommandozeilen-
    /// Pipe auf, die Stimme liegt als .onnx-Modell vor (Pfade in den Einstellungen).
    /// Nicht konfiguriert oder Fehler → false/null, der Aufrufer fällt dann zurück
    /// auf die SAPI-Stimmen.
    /// Piper-Ausgabe: 16-bit mono PCM im Modell-Takt (meist 22050 Hz).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class PiperTts
    {
        /// <summary>
        /// Shared by SynthesizeStreaming and SynthesizeToWavFile; the timeout log and the WAV
        /// reading log in Synthesize are written whatever its value.
        /// </summary>
        private static bool _fehlergeloggt; // Piper-Fehler nur einmal bis zum nächsten Erfolg loggen

        /// <summary>
        /// Konfigurierte Pfade (Einstellungs-Überschreibung) ODER die fest am
        /// App-Ordner gebündelten Dateien im Unterordner "piper".
        /// </summary>
        private static bool Pfade(out string exe, out string modell)
        {
            // The settings pair is used only when both values are non-empty and both files exist;
            // otherwise the folder fallback overwrites exe and modell.
            exe = (Settings.PiperPath ?? "").Trim();
            modell = (Settings.PiperModelPath ?? "").Trim();
            if (exe.Length > 0 && modell.Length > 0 && File.Exists(exe) && File.Exists(modell))
                return true;

            try {
                string ordner = Path.Combine(AppContext.BaseDirectory, "piper");
                string exePath = Path.Combine(ordner, "piper.exe");
                if (File.Exists(exePath)) {
                    var onnx = Directory.GetFiles(ordner, "*.onnx");
                    // When several models are present, the first entry returned by GetFiles is
                    // used.
                    if (onnx.Length > 0) { exe = exePath; modell = onnx[0]; return true; }
                }
            } catch { /* App-Ordner nicht zugreifbar */ }
            // On false, exe and modell may still hold the trimmed settings values, so callers use
            // them only after a true result.
            return false;
        }

        /// <summary>
        /// Runs the full path lookup, including file system checks, on every access.
        /// </summary>
        public static bool IsConfigured => Pfade(out _, out _);

        /// <summary>Modell-Samplerate aus der .onnx.json ("audio.sample_rate"), 22050 als Rückfall.</summary>
        public static int ModelSampleRate()
        {
            if (!Pfade(out string _, out string modell)) return 22050;
            try {
                // The metadata file is the model path plus ".json", e.g. voice.onnx becomes
                // voice.onnx.json.
                string json = modell + ".json";
                if (!File.Exists(json)) return 22050;
                using var doc = JsonDocument.Parse(File.ReadAllText(json));
                // A missing key, a non-integer or non-positive value, or a parse error all end in
                // the 22050 fallback.
                if (doc.RootElement.TryGetProperty("audio", out var audio)
                    && audio.TryGetProperty("sample_rate", out var sr) && sr.TryGetInt32(out int rate) && rate > 0)
                    return rate;
            } catch { }
            return 22050;
        }

        /// <summary>
        /// Spricht text als 16-bit-mono-Stream im Modell-Takt (onBlock je
        /// gelesenem Block). lengthScale &lt; 1 = schneller/dringlicher. Gibt
        /// true wenn etwas synthetisiert wurde.
        /// </summary>
        public static bool SynthesizeStreaming(string text, Action<short[]> onBlock, double lengthScale = 1.0,
                                               CancellationToken abbruch = default)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0 || onBlock == null || !Pfade(out string exe, out string modell)) return false;

            // A scale within 0.001 of 1.0 adds no option; 0.8 adds " --length-scale 0.8",
            // formatted with a point as decimal separator whatever the current culture.
            string lenArg = (lengthScale < 0.999 || lengthScale > 1.001)
                            ? " --length-scale " + lengthScale.ToString("0.###", CultureInfo.InvariantCulture) : "";
            try {
                var psi = new ProcessStartInfo {
                    FileName = exe,
                    Arguments = "-m \"" + modell + "\" --output-raw" + lenArg,
                    RedirectStandardInput  = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    StandardInputEncoding  = Encoding.UTF8,
                    UseShellExecute  = false,
                    CreateNoWindow   = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                };
                using var proc = Process.Start(psi);
                if (proc == null) return false;
                proc.StandardInput.Write(t);
                // Closing standard input ends the text, so Piper can finish and close its output,
                // which ends the read loop below.
                proc.StandardInput.Close();
                // Error output is read concurrently so that a full error pipe cannot stall the
                // process while standard output is being read.
                var stderrTask = proc.StandardError.ReadToEndAsync(); // parallel leeren

                byte[] buf = new byte[8192];
                int rest = 0; // übrig gebliebenes Byte aus dem vorigen Lesen
                bool irgendwas = false;
                using (var stream = proc.StandardOutput.BaseStream) {
                    int n;
                    // Reading starts at offset rest, so a byte left over from the previous read
                    // stays at buf[0] ahead of the new data.
                    while ((n = stream.Read(buf, rest, buf.Length - rest)) > 0) {
                        // Cancellation is checked only after a read returns data; blocks already
                        // handed to onBlock are kept and the method still returns true if there
                        // were any.
                        if (abbruch.IsCancellationRequested) { try { proc.Kill(); } catch { } break; }
                        // An odd trailing byte is kept at the buffer start and completed by the
                        // next read, so a sample split across reads keeps its byte pair alignment.
                        n += rest;
                        // Example: with rest 0 a read of 8191 bytes gives 4095 samples and rest 1;
                        // buf[0] then takes buf[8190] and the next read fills from offset 1.
                        int samples = n / 2;
                        rest = n % 2;
                        if (samples == 0) continue;
                        // A new array is made for each block, so the callback may keep it.
                        var block = new short[samples];
                        Buffer.BlockCopy(buf, 0, block, 0, samples * 2);
                        if (rest == 1) buf[0] = buf[n - 1];
                        irgendwas = true;
                        onBlock(block);
                    }
                }
                // Waits at most 5 s after the output closes; the result depends only on whether
                // any samples were delivered, not on the exit code.
                proc.WaitForExit(5000);
                if (!irgendwas && !_fehlergeloggt) {
                    _fehlergeloggt = true;
                    // The error text is included only if the error reader has already finished;
                    // otherwise the message ends empty.
                    Log.AddLine("Piper-Stimme: Fehler: " + (stderrTask.IsCompleted ? stderrTask.Result.Trim() : ""),
                        Log.Mode.minimal, StyleConfig.Colors.LogPDF, null, modell, default, null, "piper_fehler", "signale");
                }
                if (irgendwas) _fehlergeloggt = false;
                return irgendwas;
            } catch (Exception ex) {
                if (!_fehlergeloggt) {
                    _fehlergeloggt = true; // beim nächsten Mal nicht zuspammen
                    Log.AddLine("Piper-Stimme: Start fehlgeschlagen: " + ex.Message, Log.Mode.minimal,
                        StyleConfig.Colors.LogPDF, null, exe, default, null, "piper_fehler", "signale");
                }
                return false;
            }
        }

        /// <summary>
        /// Synthetisiert text per Piper zur WAV-DATEI (Pfad) — für
        /// Soundportal-Durchsagen. lengthScale &lt; 1 = schneller/dringlicher.
        /// null bei Nichtkonfiguration/Fehler (Aufrufer fällt dann auf SAPI
        /// zurück).
        /// </summary>
        public static string? SynthesizeToWavFile(string text, double lengthScale = 1.0)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0 || !Pfade(out string exe, out string modell)) return null;

            // The Guid makes each call's file name unique; a returned file belongs to the caller,
            // and Synthesize deletes it.
            string path = Path.Combine(Path.GetTempPath(), "tetraAlarmPatch_piper_"
                                                     + Guid.NewGuid().ToString("N") + ".wav");
            // --length-scale nur bei Abweichung von 1.0 setzen
            string lenArg = (lengthScale < 0.999 || lengthScale > 1.001)
                            ? " --length-scale " + lengthScale.ToString("0.###", CultureInfo.InvariantCulture) : "";
            try {
                var psi = new ProcessStartInfo {
                    FileName = exe,
                    Arguments = "-m \"" + modell + "\" --output_file \"" + path + "\"" + lenArg,
                    RedirectStandardInput  = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    StandardInputEncoding  = Encoding.UTF8,
                    UseShellExecute  = false,
                    CreateNoWindow   = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                };
                using var proc = Process.Start(psi);
                if (proc == null) return null;
                proc.StandardInput.Write(t);
                proc.StandardInput.Close();
                // Piper gets 30 s to write the file; on timeout the process is killed and null is
                // returned.
                if (!proc.WaitForExit(30000)) {
                    try { proc.Kill(); } catch { }
                    Log.AddLine("Piper-Stimme: Zeitüberschreitung, Prozess beendet.", Log.Mode.minimal,
                        StyleConfig.Colors.LogPDF, null, null, default, null, "piper_fehler", "signale");
                    return null;
                }
                // An exit code other than zero, a missing file or a file shorter than 100 bytes
                // counts as a failure.
                if (proc.ExitCode != 0 || !File.Exists(path) || new FileInfo(path).Length < 100)
                {
                    if (!_fehlergeloggt) {
                        _fehlergeloggt = true;
                        Log.AddLine("Piper-Stimme: Fehler: " + proc.StandardError.ReadToEnd().Trim(),
                            Log.Mode.minimal, StyleConfig.Colors.LogPDF, null, modell, default, null, "piper_fehler", "signale");
                    }
                    return null;
                }
                _fehlergeloggt = false;
                return path;
            } catch (Exception ex) {
                if (!_fehlergeloggt) {
                    _fehlergeloggt = true;
                    Log.AddLine("Piper-Stimme: Start fehlgeschlagen: " + ex.Message, Log.Mode.minimal,
                        StyleConfig.Colors.LogPDF, null, exe, default, null, "piper_fehler", "signale");
                }
                return null;
            }
        }

        /// <summary>
        /// Synthetisiert text per Piper und liefert 16-bit-mono-PCM bei der
        /// Ziel-Samplerate (NAudio liest die WAV, Resampling falls nötig).
        /// null bei Fehler (Aufrufer fällt dann auf SAPI zurück).
        /// </summary>
        public static short[]? Synthesize(string text, int targetSampleRate, double lengthScale = 1.0)
        {
            // The temporary file is deleted in the finally block whether reading it works or not.
            string? path = SynthesizeToWavFile(text, lengthScale);
            if (path == null) return null;

            try {
                using var reader = new NAudio.Wave.AudioFileReader(path);
                NAudio.Wave.ISampleProvider sp = reader;
                // Only two-channel input is mixed down; other channel counts pass through
                // unchanged.
                if (reader.WaveFormat.Channels == 2) sp = new NAudio.Wave.SampleProviders.StereoToMonoSampleProvider(sp);
                if (sp.WaveFormat.SampleRate != targetSampleRate)
                    sp = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(sp, targetSampleRate);

                // Example: at a target of 22050 Hz the buffer holds 441 samples.
                var floatBuf = new float[targetSampleRate / 50]; // ~20 ms
                var shorts = new System.Collections.Generic.List<short>();
                int n;
                while ((n = sp.Read(floatBuf, 0, floatBuf.Length)) > 0)
                    for (int i = 0; i < n; i++)
                        shorts.Add((short)Math.Clamp(floatBuf[i] * 32767f, short.MinValue, short.MaxValue));
                // An empty result is returned as null, so callers treat it like a failure.
                return shorts.Count > 0 ? shorts.ToArray() : null;
            } catch (Exception ex) {
                Log.AddLine("Piper-Stimme: WAV-Auswertung: " + ex.Message, Log.Mode.most,
                    StyleConfig.Colors.LogPDF, null, null, default, null, "piper_fehler", "signale");
                return null;
            } finally {
                // A failed delete is ignored, so the file may remain in the temp folder.
                try { File.Delete(path); } catch { }
            }
        }
    }
}
