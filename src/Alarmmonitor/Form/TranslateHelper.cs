using Alarmmonitor.Global;

namespace Alarmmonitor.Form
{
    public static class TranslateHelper
    {
        /// <summary>The text of the key from <see cref="TranslationSource"/>, else the fallback.</summary>
        public static string Tr(string key, string fallback)
            => TranslationSource.Instance.TryGet(key, out var text) ? text : fallback;
    }
}
