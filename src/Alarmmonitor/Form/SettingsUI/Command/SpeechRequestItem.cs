using Alarmmonitor.Class.Tetra;
using Localization;

namespace Alarmmonitor.Form.SettingsUI.Command
{
    /// <summary>Ein Sprechwunsch in FormSpeechRequest; die Liste liest die Werte jede Sekunde neu.</summary>
    public class SpeechRequestItem
    {
        public Subscriber Subscriber { get; set; } = null!;
        public DateTime Time { get; set; }
        public string TalkGroup { get; set; } = "";
        /// <summary>True, solange die Sprechgruppe beim Funkgerät abgefragt wird.</summary>
        public bool GroupPending { get; set; }
        public string Name => Subscriber?.DisplayNameOrIssi ?? "";
    }

    /// <summary>Kennungen der Befehle, die Server und Clients austauschen.</summary>
    public static class CommandIdentifier
    {
        /// <summary>Sprechwunsch entfernen; ClientRegistry und SessionManager erkennen denselben Präfix.</summary>
        public static string SpeechRequestRemove => StringTable.TextAt1149();
    }

    public static class LogColors
    {
        /// <summary>Log-Thema der Antworten von Funkgeräten.</summary>
        public const string responsesFromRadio = "Funk";
    }
}
