namespace Alarmmonitor.Class.Telephony;

/// <summary>Translated text of the telephony classes: the German text is the key and the fallback.</summary>
internal static class Lp
{
    public static string T(string text) => Form.TranslateHelper.Tr(text, text);
}
