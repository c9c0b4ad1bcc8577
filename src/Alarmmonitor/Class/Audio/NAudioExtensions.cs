using NAudio.Wave;

namespace Alarmmonitor;

/// <summary>
/// The NAudio calls the audio code is written in, on NAudio 3.3: sample providers read into
/// spans, players take no 16-bit flag, and WaveOutEvent sets its latency through its buffers.
/// </summary>
internal static class NAudioExtensions
{
    public static int Read(this ISampleProvider provider, float[] buffer, int offset, int count)
        => provider.Read(buffer.AsSpan(offset, count));

    /// <summary>Reads through a provider's array form into a span.</summary>
    public static int ReadInto(Span<float> buffer, Func<float[], int, int, int> read)
    {
        var array = new float[buffer.Length];
        int count = read(array, 0, array.Length);
        array.AsSpan(0, count).CopyTo(buffer);
        return count;
    }

    public static void Init(this IWavePlayer player, ISampleProvider provider, bool convertTo16Bit)
        => player.Init(convertTo16Bit ? provider.ToWaveProvider16() : provider.ToWaveProvider());

    extension(WaveOutEvent output)
    {
        /// <summary>Total latency in ms, spread over the output's buffers.</summary>
        public int DesiredLatency
        {
            get => output.BufferMilliseconds * output.NumberOfBuffers;
            set => output.BufferMilliseconds = (value + output.NumberOfBuffers - 1) / output.NumberOfBuffers;
        }
    }
}
