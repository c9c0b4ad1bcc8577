using Alarmmonitor.Class;
using Localization;

namespace Alarmmonitor
{
    /// <summary>
    /// Hands the text of the pager's DISPLAY line (the ISSI text) on to the external display: the
    /// text is kept in the external display file in the program folder, which the stations share
    /// (ClientTCP reloads it when another station sends it) and an external display reads.
    /// </summary>
    public static class ExternalDisplayBridge
    {
        public static string CurrentText { get; private set; } = "";

        /// <summary>Raised with the new text after it changed.</summary>
        public static event Action<string>? Changed;

        private static string FilePath => Paths.Resolve(StringTable.ExternalDisplayFileKey());

        public static void Load()
        {
            try
            {
                string path = FilePath;
                CurrentText = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.Message, Log.Mode.minimal);
            }
        }

        public static void Reload()
        {
            Load();
            Changed?.Invoke(CurrentText);
        }

        public static void ProcessIssiText(string issiText)
        {
            string text = (issiText ?? "").Trim();
            if (text == CurrentText) return;
            CurrentText = text;
            try { File.WriteAllText(FilePath, text); }
            catch (Exception ex) { Log.AddLine(ex.Message, Log.Mode.minimal); }
            Changed?.Invoke(text);
        }
    }
}
