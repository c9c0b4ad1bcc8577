namespace Alarmmonitor.Form.Styles
{
    /// <summary>
    /// Trennzeichen für zusammengesetzte Texte.
    /// </summary>
    public static class Spaces
    {
        public const string Comma = ",";
    }
}
