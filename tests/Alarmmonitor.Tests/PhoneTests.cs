using Alarmmonitor.Class;
using Alarmmonitor.Class.Telephony;
using NAudio.Wave;
using Xunit;

namespace Alarmmonitor.Tests;

public class PhoneTests
{
    [Fact]
    public void EchoCancellerFindsTheDelayRemovesTheEchoAndRestoresADivergedFrame()
    {
        bool handsFree = Settings.SipHandsFree;
        Settings.SipHandsFree = false;
        try
        {
            // Far end: noise whose level changes every 20 ms frame, like speech. The room returns it
            // 960 samples later (one frame of playout plus 40 ms) through two paths.
            var random = new Random(7);
            var speaker = new float[400 * 320];
            for (int n = 0; n < 400; n++)
            {
                float gain = 0.05f + 0.45f * random.NextSingle();
                for (int i = 0; i < 320; i++) speaker[n * 320 + i] = gain * (2 * random.NextSingle() - 1);
            }
            short Echo(int t, float sign) => (short)(sign * 32768f * (0.3f * At(t - 960) - 0.1f * At(t - 967)));
            float At(int t) => t < 0 ? 0f : speaker[t];

            // As AudioMixer does each block: clean the microphone, then hand on what the speaker plays.
            var canceller = new EchoCanceller();
            double input = 0, output = 0;
            for (int n = 0; n < 399; n++)
            {
                var mic = new short[320];
                for (int i = 0; i < 320; i++) mic[i] = Echo(n * 320 + i, 1f);
                if (n >= 350) input += Energy(mic);
                canceller.Process(mic);
                if (n >= 350) output += Energy(mic);
                canceller.AddReference(speaker, n * 320, 320);
            }
            Assert.Equal(40, canceller.DelayMs);
            Assert.True(output < input / 100, $"echo left: {output / input:P2}");

            // The echo path turns over: the residual would be louder than the input, so the frame
            // is handed on as it came in.
            var turned = new short[320];
            for (int i = 0; i < 320; i++) turned[i] = Echo(399 * 320 + i, -1f);
            var copy = (short[])turned.Clone();
            canceller.Process(turned);
            Assert.Equal(copy, turned);
        }
        finally { Settings.SipHandsFree = handsFree; }
    }

    [Fact]
    public void RingbackAndHangupToneHaveTheirFrequencyAndCadence()
    {
        // The generators are private to the players, whose output device (WaveOut) exists on Windows only.
        var ringback = Tone(typeof(Ringback), "Tone");
        var cycle = new float[2 * 80000];
        Assert.Equal(cycle.Length, ringback.Read(cycle, 0, cycle.Length));
        AssertBurst(cycle, 0, 16000, 0.2);
        Assert.All(cycle[16000..80000], s => Assert.Equal(0f, s));
        AssertBurst(cycle, 80000, 16000, 0.2);

        var hangup = Tone(typeof(HangupTone), "ToneSampleProvider");
        var all = new float[20000];
        Assert.Equal(3 * 4160, hangup.Read(all, 0, all.Length));
        for (int b = 0; b < 3; b++)
        {
            AssertBurst(all, b * 4160, 2240, 0.22);
            Assert.All(all[(b * 4160 + 2240)..((b + 1) * 4160)], s => Assert.Equal(0f, s));
        }
        Assert.Equal(0, hangup.Read(all, 0, all.Length));
    }

    [Fact]
    public async Task RegistrationThatGoesUnansweredSetsTheErrorState()
    {
        (bool use, string server, string user) = (Settings.UseInternalSip, Settings.SipServer, Settings.SipUser);
        try
        {
            Settings.UseInternalSip = true;
            Settings.SipIntercomOnly = false;
            Settings.SipUser = "100";
            Settings.SipServer = "";
            await SipPhone.StartAsync();
            Assert.Equal(SipState.Aus, SipPhone.State);

            // The stand-in has no server behind it: the REGISTER fails after the 32 s transaction
            // timeout, which no setting shortens.
            Settings.SipServer = "127.0.0.1";
            await SipPhone.StartAsync();
            Assert.Equal(SipState.Anmelden, SipPhone.State);
            for (int i = 0; i < 400 && SipPhone.State == SipState.Anmelden; i++) await Task.Delay(100);
            Assert.Equal(SipState.Fehler, SipPhone.State);
            Assert.Contains("127.0.0.1", SipPhone.LastError);

            await SipPhone.StopAsync();
            Assert.Equal(SipState.Aus, SipPhone.State);
        }
        finally
        {
            await SipPhone.StopAsync();
            (Settings.UseInternalSip, Settings.SipServer, Settings.SipUser) = (use, server, user);
        }
    }

    [Fact]
    public void PiperVoiceKeepsAnOddByteForTheNextRead()
    {
        // A stand-in Piper that writes its 16-bit samples in two 3-byte pieces: the byte left over
        // from the first read is the low byte of the second sample.
        (string exe, string model) = (Settings.PiperPath, Settings.PiperModelPath);
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Settings.PiperPath = Path.Combine(dir, "piper");
            Settings.PiperModelPath = Path.Combine(dir, "voice.onnx");
            File.WriteAllText(Settings.PiperPath, "#!/bin/sh\ncat >/dev/null\nprintf '\\001\\002\\003'\nsleep 0.3\nprintf '\\004\\005\\006'\n");
            File.SetUnixFileMode(Settings.PiperPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.WriteAllText(Settings.PiperModelPath, "");

            var samples = new List<short>();
            Assert.True(PiperTts.SynthesizeStreaming("Einsatz", samples.AddRange));
            Assert.Equal(new short[] { 0x0201, 0x0403, 0x0605 }, samples);
        }
        finally
        {
            (Settings.PiperPath, Settings.PiperModelPath) = (exe, model);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SoundCardCallsOfferTheNarrowbandCodecsAndWidebandOnlyWithHdAudio()
    {
        // A call outside the mixer goes through the Windows sound card (its stand-in names the formats it would take).
        (bool mixer, bool hd) = (Settings.SipUseMixer, Settings.SipHdAudio);
        try
        {
            Settings.SipUseMixer = false;
            var leg = Activator.CreateInstance(typeof(SipPhone).GetNestedType("CallLeg", System.Reflection.BindingFlags.NonPublic)!, true);
            var create = typeof(SipPhone).GetMethod("CreateMediaSession", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
            // the offer's media line: payload types 0 PCMU, 8 PCMA, 9 G722
            string Offer() => ((SIPSorcery.Media.VoIPMediaSession)create.Invoke(null, new[] { leg })!).CreateOffer(null).ToString().Split("\r\n").Single(l => l.StartsWith("m="));
            Settings.SipHdAudio = false;
            Assert.Equal("m=audio 0 RTP/AVP 0 8", Offer());
            Settings.SipHdAudio = true;
            Assert.Equal("m=audio 0 RTP/AVP 0 8 9", Offer());
        }
        finally { (Settings.SipUseMixer, Settings.SipHdAudio) = (mixer, hd); }
    }

    [Fact]
    public void ExternalDialerGetsANumberWithSpacesAsOneArgument()
    {
        string path = Settings.PhonerLitePath, dir = Directory.CreateTempSubdirectory("amdial").FullName;
        try
        {
            // A stand-in for PhonerLite that writes down the arguments it was started with.
            string dialer = Path.Combine(dir, "PhonerLite"), args = Path.Combine(dir, "args");
            File.WriteAllText(dialer, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{args}.tmp' && mv '{args}.tmp' '{args}'\n");
            File.SetUnixFileMode(dialer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Settings.PhonerLitePath = dialer;
            // a subscriber's number as stored, with spaces
            Assert.Equal(ExternalDialer.Result.Started, ExternalDialer.Dial("0171 234 5678", out _));
            for (int i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(50);
            Assert.Equal(new[] { "call:0171 234 5678" }, File.ReadAllLines(args));
        }
        finally
        {
            Settings.PhonerLitePath = path;
            Directory.Delete(dir, true);
        }
    }

    private static double Energy(short[] frame) => frame.Sum(s => (double)s * s);

    private static ISampleProvider Tone(Type player, string name) =>
        (ISampleProvider)Activator.CreateInstance(player.GetNestedType(name, System.Reflection.BindingFlags.NonPublic)!, true)!;

    /// <summary>A 425 Hz burst of the given length and level at start, ramped in and out.</summary>
    private static void AssertBurst(float[] samples, int start, int length, double level)
    {
        var burst = samples[start..(start + length)];
        int rising = 0;
        for (int i = 1; i < burst.Length; i++) if (burst[i - 1] < 0 && burst[i] >= 0) rising++;
        Assert.InRange(rising, 425 * length / 16000 - 1, 425 * length / 16000 + 1);
        Assert.InRange(burst.Max(), level * 0.98, level * 1.0001);
        Assert.True(Math.Abs(burst[0]) < 0.01 && Math.Abs(burst[^1]) < 0.01);
    }
}
