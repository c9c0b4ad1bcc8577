// Stand-in for SIPSorceryMedia.Windows (not served here): the sound-card endpoint the program's
// SIP phone uses for calls outside its mixer, written from its calls. It names the formats it
// would take; it opens no device, since this stand-in never connects a call. See README.md.

using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

public sealed class WindowsAudioEndPoint(AudioEncoder encoder) : IAudioSource, IAudioSink
{
    private Func<AudioFormat, bool> _filter = _ => true;

    /// <summary>Limits the offered formats to those the filter accepts.</summary>
    public void RestrictFormats(Func<AudioFormat, bool> filter) => _filter = filter;

    public MediaEndPoints ToMediaEndPoints() => new() { AudioSource = this, AudioSink = this };

    public List<AudioFormat> GetAudioSourceFormats() => encoder.SupportedFormats.Where(_filter).ToList();

    public List<AudioFormat> GetAudioSinkFormats() => GetAudioSourceFormats();

    public Task CloseAudio() => Task.CompletedTask;

    public Task CloseAudioSink() => Task.CompletedTask;
}
