/*
 * Lists the data files that two monitors may exchange, each with a display label and a flag for
 * whether applying it needs a restart. RemoteSettingsBundle packs, unpacks, snapshots and compares
 * only names found here, so the array acts as the allow-list for every transfer. Lookups go by
 * case-insensitive name.
 */
using System;
using System.Linq;

namespace Alarmmonitor.Class.TCP
{
    /// <summary>Eine übertragbare Datei samt dem, was danach nötig ist (Neustart).</summary>
    public sealed class RemoteSettingsFile
    {
        /// <summary>
        /// Path relative to the data folder; RemoteSettingsBundle combines it with dataDir to read
        /// and write the file.
        /// </summary>
        public string Name { init; get; } = "";
        public string Label { init; get; } = "";
        /// <summary>
        /// Stays false unless set; in the list below only the settings database entry sets it.
        /// </summary>
        public bool NeedsRestart { init; get; }
    }

    /// <summary>
    /// Welche Datendateien eines Monitors zum automatischen Abgleich gehören.
    /// </summary>
    public static class RemoteSettingsDataFiles
    {
        /// <summary>
        /// Adding an entry here makes the file transferable and change-tracked; names not listed
        /// are skipped by both Pack and Unpack.
        /// </summary>
        public static readonly RemoteSettingsFile[] Files =
        {
            new() { Name = Settings.DbFileName,  Label = "Einstellungen (Sender, Zonen, Optionen)", NeedsRestart = true },
            new() { Name = "Einsatz.xml",        Label = "Einsatzliste (Gruppen, Crew, Fahrzeuge)" },
            new() { Name = "AbladenVorlagen.xml",Label = "Abladungs-Schablonen" },
            new() { Name = "dienstplan.xml",     Label = "Dienstplan" },
            new() { Name = "Knopfleiste.xml",    Label = "Knopfleisten" },
            new() { Name = "Rahmen.xml",         Label = "Rahmen" },
            new() { Name = SettingRemoteProtocol.DbFileName,  Label = "Fernsteuer-Sitzpunkte" },
            new() { Name = "Mail.xml",           Label = "Mail-Einstellungen" },
            new() { Name = "Ueberwachung.xml",   Label = "Wachtlauf des Managers" },
            new() { Name = "Semaphore.xml",      Label = "Fernbedienung per Semaphore" },
            new() { Name = "DisplaySlip.xml",    Label = "Plakatfolie auf dem zweiten Bildschirm" },
            new() { Name = "Teleradio.xml",      Label = "Teleradio" },
            new() { Name = "ForecastMy.xml",     Label = "eigene Vorhersage" },
            new() { Name = "Vehicles.xml",       Label = "Fahrzeuge auf der Karte" },
            new() { Name = "Wetterlage.xml",     Label = "Wetterlage (Fernstellung)" },
            new() { Name = "Track.xml",          Label = "Verlaufsaufzeichnung" },
            new() { Name = "Tracke.xml",          Label = "Verlaufsaufzeichnung (Fahrt vom MDT)" },
            new() { Name = "Hydranten.xml",      Label = "Hydranten" },
            new() { Name = "Einheiten.xml",      Label = "Einheiten (Rufnamen)" },
            new() { Name = "Alarmaktionen.xml",  Label = "Befehlsweg (Aktionenliste)" },
            new() { Name = "Uebermaske.xml",     Label = "Übermaske" },
            new() { Name = "Stichworte.xml",     Label = "Stichworte (Badges, Vokabular, Stamm-Vorlagen)" },
            new() { Name = "Quittierungsstamm.xml", Label = "Quittierungsstamm" },
            new() { Name = "KBehoerde.xml",      Label = "Bundeslage und Behördenreihenfolge" },
            new() { Name = "ForecastUrl.xml",    Label = "Wetterlage (Quelle)" },
            new() { Name = "Aktionenliste.xml",  Label = "Aktionenliste" },
        };
        /// <summary>
        /// Built once when the type initializes, in the same order as Files; Snapshot and
        /// ChangedSince walk this order.
        /// </summary>
        public static readonly string[] RelativePaths = Files.Select(f => f.Name).ToArray();

        /// <summary>
        /// Returns null for an unlisted name; because case is ignored, "EINSATZ.XML" matches the
        /// entry "Einsatz.xml".
        /// </summary>
        public static RemoteSettingsFile? Find(string name) =>
            Files.FirstOrDefault(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// An unlisted name falls back to itself as its label.
        /// </summary>
        public static string LabelFor(string name) => Find(name)?.Label ?? name;

        /// <summary>
        /// An unlisted name counts as needing a restart, e.g. "Fremd.xml" yields true.
        /// </summary>
        public static bool NeedsRestart(string name) => Find(name)?.NeedsRestart ?? true;

        public static string DescribeList(System.Collections.Generic.IEnumerable<string> names)
        {
            // A file named twice shows its label once; unlisted names appear under their own name;
            // labels sort by the current culture.
            var labels = names.Select(LabelFor).Distinct()
                              .OrderBy(l => l, StringComparer.CurrentCulture)
                              .ToList();
            // An empty list gives a dash; the separator comes from the localization table.
            return labels.Count == 0 ? "—" : string.Join(Localization.StringTable.GetCachedString59(), labels);
        }
    }
}
