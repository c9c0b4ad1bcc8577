namespace Alarmmonitor.Class.Tetra
{
    /// <summary>
    /// Kurzform einer TETRA-Kennung (ISSI/GSSI): nur Ziffern, die letzten 7, ohne führende Nullen –
    /// so wie Kontakte ihre ISSI speichern. Lange und kurze Schreibweise derselben Kennung vergleichen gleich.
    /// </summary>
    public static class TetraId
    {
        public static string Short(string? id)
        {
            string digits = new string((id ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length > 7) digits = digits[^7..];
            return digits.TrimStart('0');
        }

        /// <summary>Die Kurzform als Zahl; 0, wenn keine Kennung darin steht.</summary>
        public static int Number(string? id) => int.TryParse(Short(id), out int n) ? n : 0;
    }
}
