using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>
    /// Keeps a radio's repeated output from being broadcast to the clients again and again: a line
    /// or block equal to the last one of the same radio within a few seconds is not sent.
    /// </summary>
    public static class RadioBroadcastFilter
    {
        private static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(5);
        private static readonly ConcurrentDictionary<string, (string Text, DateTime At)> LastSent = new(StringComparer.OrdinalIgnoreCase);

        public static bool ShouldSendRaw(string radioId, string line) => ShouldSend(radioId + "\n", line);

        public static bool ShouldSendBlock(string radioId, string header, string block) => ShouldSend(radioId + "\n" + header, block);

        /// <summary>A client sent a command to the radio: its next answers go out even if they repeat.</summary>
        public static void Forget(string radioId)
        {
            foreach (string key in LastSent.Keys.Where(k => k.StartsWith(radioId + "\n", StringComparison.OrdinalIgnoreCase)).ToList())
                LastSent.TryRemove(key, out _);
        }

        private static bool ShouldSend(string key, string text)
        {
            DateTime now = DateTime.UtcNow;
            bool repeat = LastSent.TryGetValue(key, out var last) && last.Text == text && now - last.At < RepeatWindow;
            LastSent[key] = (text, now);
            return !repeat;
        }
    }
}
