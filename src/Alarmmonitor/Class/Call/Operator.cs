namespace Alarmmonitor.Class.Call
{
    /// <summary>
    /// Der gewaehlte Operator (Bearbeiter). Nichts angemeldet = leerer Name.
    /// </summary>
    public static class Operator
    {
        public const string Automatik = "Automatik";

        private static string beName = Localization.StringTable.GetCachedString20();

        /// <summary>Wird ausgeloest, wenn die Operatorauswahl wechselt.</summary>
        public static event Action? Changed;

        /// <summary>Name des Operators bzw. leer, wenn nichts angemeldet ist.
        /// Setzen sichert in die Settings, protokolliert und benachrichtigt.</summary>
        public static string Name
        {
            get => beName;
            set
            {
                var neu = (value ?? Localization.StringTable.GetCachedString20()).Trim();
                // The comparison is made after trimming, so setting the same name again does not
                // save, log or raise Changed.
                if (neu == beName) return;
                beName = neu;
                // The value is persisted and logged before Changed fires, so handlers see the
                // saved setting.
                Settings.CallBearbeiter = neu;
                Settings.SaveXML();
                Alarmmonitor.Class.Log.AddLine(
                    string.IsNullOrEmpty(neu) ? Localization.StringTable.aWP() : Localization.StringTable.aWo() + neu + Localization.StringTable.GetCachedString108(),
                    Alarmmonitor.Class.Log.Mode.minimal, Localization.StringTable.GetCachedString82(),
                    null, null, default(TimeSpan), null,
                    Localization.StringTable.eB(), Localization.StringTable.aWp());
                Changed?.Invoke();
            }
        }

        /// <summary>True, wenn ein Operator angemeldet ist.</summary>
        public static bool Angemeldet => beName.Length > 0;

        /// <summary>Operatorkuerzel fuer das Protokoll: der angemeldete Operator, sonst
        /// Rechnername, Benutzername oder der eigene Netzwerkname (am Server mit Praefix).
        /// Bestimmte Zeichen werden aus dem Kuerzel entfernt.</summary>
        public static string ForProtocol()
        {
            // A signed-in operator always takes precedence over machine, user or network names.
            if (beName.Length > 0) return Reinigen(beName);

            string? ident = Environment.MachineName;
            if (string.IsNullOrWhiteSpace(ident)) ident = Environment.UserName;
            if (string.IsNullOrWhiteSpace(ident))
                ident = Class.CallNet.CallNetwork.OwnName;
            // On the server, a prefix is added before cleaning, so the prefix is cleaned as well.
            return Reinigen(Settings.Server ? Localization.StringTable.aWQ() + ident : ident);
        }

        /// <summary>
        /// Removes the marker strings from the tag and trims it. Null gives an empty tag. Split
        /// (unlike Replace) takes an empty marker and leaves the tag as it is.
        /// </summary>
        private static string Reinigen(string? s) => string.Concat((s ?? Localization.StringTable.GetCachedString20())
            .Split(new[] { Localization.StringTable.TF(), Localization.StringTable.gb() }, StringSplitOptions.None)).Trim();

        /// <summary>Zuletzt gewaehltes Operatorkuerzel (Settings.CallBearbeiter). Beim
        /// Programmstart nur vormerken, nicht automatisch anmelden.</summary>
        public static string Preselection { get; private set; } = Localization.StringTable.GetCachedString20();

        /// <summary>
        /// Only the preselection is restored; any current login is cleared directly, without
        /// saving, logging or raising Changed.
        /// </summary>
        public static void FromSettings()
        {
            Preselection = (Settings.CallBearbeiter ?? Localization.StringTable.GetCachedString20()).Trim();
            beName = Localization.StringTable.GetCachedString20();
        }
    }
}
