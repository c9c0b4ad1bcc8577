namespace Alarmmonitor.Form.Call
{
    /// <summary>Texts of the recording views.</summary>
    internal static class RecordingTexts
    {
        /// <summary>Log line when a click on a waveform could not seek.</summary>
        public const string WaveformSeekFailed = "Wellenform: Springen fehlgeschlagen: ";
    }
}
