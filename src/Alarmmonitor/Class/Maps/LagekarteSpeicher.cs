using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Die Lagekarte auf der Platte (data/Lagekarte/Lagekarte.json) mit den Anhängen der Marker.
    /// Gelöschte Einträge bleiben als Geloescht stehen, damit der Abgleich (LagekarteSync) sie
    /// an die anderen Arbeitsplätze weitergibt; jede Änderung stößt einen Abgleich an.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class LagekarteSpeicher
    {
        private static readonly object sperre = new();
        private static LagekarteInhalt? inhalt;

        public static string Ordner => Path.Combine(Settings.dataDir, "Lagekarte");

        public static string DokumenteOrdner => Path.Combine(Ordner, "Dokumente");

        private static string Datei => Path.Combine(Ordner, "Lagekarte.json");

        /// <summary>Der ganze Bestand samt gelöschter Einträge, beim ersten Zugriff geladen.</summary>
        public static LagekarteInhalt Inhalt
        {
            get { lock (sperre) return inhalt ??= Laden(); }
        }

        /// <summary>Die nicht gelöschten Marker.</summary>
        public static List<Kartenmarker> Marker
        {
            get { lock (sperre) return Inhalt.Marker.Where(m => !m.Geloescht).ToList(); }
        }

        /// <summary>Die nicht gelöschten Formen.</summary>
        public static List<Kartenform> Formen
        {
            get { lock (sperre) return Inhalt.Formen.Where(f => !f.Geloescht).ToList(); }
        }

        private static LagekarteInhalt Laden()
        {
            try
            {
                if (File.Exists(Datei)) return Json.Read<LagekarteInhalt>(File.ReadAllText(Datei)) ?? new LagekarteInhalt();
            }
            catch (Exception ex)
            {
                Log.AddLine("Lagekarte: " + ex.Message, Log.Mode.minimal);
                // Unlesbare Datei sichern, bevor sie beim nächsten Speichern ersetzt wird
                Functions.CopyAside(Datei);
            }
            return new LagekarteInhalt();
        }

        /// <summary>Schreibt den Bestand; mit abgleichen wird danach ein Abgleich angestoßen.</summary>
        public static void Speichern(bool abgleichen = true)
        {
            lock (sperre)
            {
                Directory.CreateDirectory(Ordner);
                File.WriteAllText(Datei, Json.WriteIndented(Inhalt));
            }
            if (abgleichen) LagekarteSync.NachTraeglichAbgleichen();
        }

        /// <summary>
        /// Übernimmt den Stand des Servers: unbekannte Einträge kommen hinzu, bekannte werden ersetzt,
        /// wenn sie dort später geändert wurden. Liefert true, wenn sich etwas geändert hat (dann ist gespeichert).
        /// </summary>
        public static bool Zusammenfuehren(LagekarteInhalt fremd)
        {
            lock (sperre)
            {
                bool geaendert = Einfuegen(Inhalt.Marker, fremd.Marker)
                                 | Einfuegen(Inhalt.Formen, fremd.Formen)
                                 | Einfuegen(Inhalt.Ansichten, fremd.Ansichten);
                if (geaendert) Speichern(false);
                return geaendert;
            }
        }

        private static bool Einfuegen<T>(List<T> eigene, List<T> fremde) where T : IKartenDatensatz
        {
            bool geaendert = false;
            foreach (T f in fremde)
            {
                int i = eigene.FindIndex(e => e.Id == f.Id);
                if (i < 0) eigene.Add(f);
                else if (f.GeaendertUtc > eigene[i].GeaendertUtc) eigene[i] = f;
                else continue;
                geaendert = true;
            }
            return geaendert;
        }

        private static void Sichern<T>(List<T> liste, T eintrag) where T : IKartenDatensatz
        {
            lock (sperre)
            {
                eintrag.GeaendertUtc = DateTime.UtcNow;
                eintrag.GeaendertVon = Settings.machine;
                int i = liste.FindIndex(e => e.Id == eintrag.Id);
                if (i < 0) liste.Add(eintrag);
                else liste[i] = eintrag;
            }
            Speichern();
        }

        private static void Loeschen<T>(List<T> liste, string id) where T : IKartenDatensatz
        {
            lock (sperre)
            {
                T? eintrag = liste.FirstOrDefault(e => e.Id == id);
                if (eintrag == null) return;
                eintrag.Geloescht = true;
                eintrag.GeaendertUtc = DateTime.UtcNow;
                eintrag.GeaendertVon = Settings.machine;
            }
            Speichern();
        }

        public static void MarkerSichern(Kartenmarker marker) => Sichern(Inhalt.Marker, marker);

        public static void MarkerLoeschen(string id) => Loeschen(Inhalt.Marker, id);

        public static void FormSichern(Kartenform form) => Sichern(Inhalt.Formen, form);

        public static void FormLoeschen(string id) => Loeschen(Inhalt.Formen, id);

        /// <summary>Die Gruppennamen der Marker, für die Auswahl im Marker-Dialog.</summary>
        public static List<string> Gruppen() =>
            Marker.Select(m => m.Gruppe).Where(g => !string.IsNullOrWhiteSpace(g))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        /// <summary>Ablage eines Anhangs: Id mit der Endung des Namens, so auf allen Arbeitsplätzen gleich.</summary>
        public static string DokumentPfad(Kartendokument dokument) =>
            Path.Combine(DokumenteOrdner, dokument.Id + Path.GetExtension(dokument.Name ?? ""));

        /// <summary>Kopiert eine Datei als neuen Anhang in den Anhangordner; null, wenn das nicht geht.</summary>
        public static Kartendokument? DokumentUebernehmen(string datei)
        {
            try
            {
                var info = new FileInfo(datei);
                var dokument = new Kartendokument
                {
                    Name = info.Name,
                    Groesse = info.Length,
                    Typ = info.Extension.TrimStart('.').ToLowerInvariant()
                };
                dokument.Datei = Path.GetFileName(DokumentPfad(dokument));
                Directory.CreateDirectory(DokumenteOrdner);
                File.Copy(datei, DokumentPfad(dokument), true);
                return dokument;
            }
            catch (Exception ex)
            {
                Log.AddLine("Lagekarte Anhang " + datei + ": " + ex.Message, Log.Mode.minimal);
                return null;
            }
        }

        /// <summary>Löscht die lokale Datei eines Anhangs.</summary>
        public static void DokumentEntfernen(Kartendokument dokument)
        {
            try
            {
                File.Delete(DokumentPfad(dokument));
            }
            catch (Exception ex)
            {
                Log.AddLine("Lagekarte Anhang " + dokument.Name + ": " + ex.Message, Log.Mode.most);
            }
        }
    }
}
