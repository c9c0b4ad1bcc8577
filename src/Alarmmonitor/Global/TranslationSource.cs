using System.Collections.Concurrent;

namespace Alarmmonitor.Global
{
    /// <summary>
    /// Key based UI texts ("Misc.Unknown", "MesageDetails.State", …). A key without a text
    /// returns the key itself, so a missing translation stays readable.
    /// </summary>
    public sealed class TranslationSource
    {
        public static TranslationSource Instance { get; } = new();

        private readonly ConcurrentDictionary<string, string> _texts = new(StringComparer.OrdinalIgnoreCase);

        public string this[string key]
        {
            get => _texts.TryGetValue(key, out var text) ? text : key;
            set => _texts[key] = value;
        }

        public bool TryGet(string key, out string text) => _texts.TryGetValue(key, out text!);
    }
}
