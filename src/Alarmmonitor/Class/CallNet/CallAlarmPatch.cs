/*
 * Computes and applies field-level deltas between two snapshots of a call alarm record. Create
 * compares a base state with a full current state. Text fields are set only when they differ.
 * Patients, messages, jobs, timestamps and resources become sets of added or changed entries and
 * removed entries, keyed by value or Id. Patient query answers become changed and removed keys.
 * ApplyTo merges such a patch into a target record, creating missing sub-objects first, and keeps
 * completion, alarm and assignment data the target holds when the incoming entry lacks it.
 */
using System.Collections.Generic;
using System.Linq;
using Alarmmonitor.Form.Call;
namespace Alarmmonitor.Class.CallNet;
/// <summary>Kanonische Darstellung einer delta-übertragenen Anruf-Alarmierung.</summary>
public sealed class CallAlarmPatch
{
    /// <summary>
    /// A fresh GUID in "D" format per instance; neither Create nor ApplyTo reads it.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("D");
    public string Einsatznummer { get; set; } = "";
    public string EditorName { get; set; } = "";
    /// <summary>
    /// For every nullable text field, null means unchanged, while an empty string, produced by
    /// StringOrNull when a value was cleared, means set to empty.
    /// </summary>
    public string? Zustand { get; set; }
    public string? Art { get; set; }
    public string? Meldebild { get; set; }
    public string? Stichwort { get; set; }
    public string? Bemerkung { get; set; }
    public string? Ortshinweis { get; set; }
    public string? AbfrageErgebniss { get; set; }
    public string? Gemeinde { get; set; }
    public string? Ortsteil { get; set; }
    public string? Strasse { get; set; }
    public string? Hausnummer { get; set; }
    public string? Objekt { get; set; }
    public double? Lat { get; set; }
    public double? Lng { get; set; }
    public string? Meldender1Name { get; set; }
    public string? Meldender1Telefon { get; set; }
    public string? Meldender2Name { get; set; }
    public string? Meldender2Telefon { get; set; }
    public List<string> PatientenNeu { get; set; } = new();
    public List<string> PatientenEntfernt { get; set; } = new();
    public List<string> MeldungenNeu { get; set; } = new();
    /// <summary>
    /// Holds whole job objects, new or differing, not single fields; ApplyTo puts these same
    /// objects into the target list.
    /// </summary>
    public List<AlarmJobData> JobsGeaendert { get; set; } = new();
    public List<string> JobsEntfernt { get; set; } = new();
    public List<IncidentTimestamp> ZeitstempelNeu { get; set; } = new();
    public List<IncidentResource> EinsatzmittelGeaendert { get; set; } = new();
    public List<string> EinsatzmittelEntfernt { get; set; } = new();
    /// <summary>
    /// Maps a patient key to its complete answer dictionary, so a change replaces the whole inner
    /// dictionary rather than single answers.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> AbfragenGeaendert { get; set; } = new();
    public List<string> AbfragenEntfernt { get; set; } = new();
    /// <summary>
    /// True only when every text field is null, neither coordinate has a value and every list and
    /// dictionary is empty.
    /// </summary>
    public bool IstLeer =>
        Zustand == null && Art == null && Meldebild == null && Stichwort == null && Bemerkung == null &&
        Ortshinweis == null && AbfrageErgebniss == null && Gemeinde == null && Ortsteil == null && Strasse == null &&
        Hausnummer == null && Objekt == null && !Lat.HasValue && !Lng.HasValue &&
        Meldender1Name == null && Meldender1Telefon == null && Meldender2Name == null && Meldender2Telefon == null &&
        PatientenNeu.Count == 0 && PatientenEntfernt.Count == 0 && MeldungenNeu.Count == 0 &&
        JobsGeaendert.Count == 0 && JobsEntfernt.Count == 0 && AbfragenGeaendert.Count == 0 && AbfragenEntfernt.Count == 0 &&
        ZeitstempelNeu.Count == 0 && EinsatzmittelGeaendert.Count == 0 && EinsatzmittelEntfernt.Count == 0;
    /// <summary>Differenz aus Basis (letzter übernommener Stand) und der neuen, vollständigen Session.</summary>
    public static CallAlarmPatch Create(CallAlarmData basis, CallAlarmData aktuell, string editorName)
    {
        var patch = new CallAlarmPatch
        {
            Einsatznummer = aktuell.Einsatznummer ?? "",
            EditorName = editorName
        };
        // A null base acts as an empty record, so every non-empty current value shows up as a
        // change.
        if (basis == null) basis = new CallAlarmData();
        // Example: base "A" and current "A" gives null; base "A" and current null gives "", which
        // clears the field on apply; base null and current "B" gives "B".
        patch.Zustand = StringOrNull(basis.Zustand, aktuell.Zustand);
        patch.Art = StringOrNull(basis.Art, aktuell.Art);
        patch.Meldebild = StringOrNull(basis.Meldebild, aktuell.Meldebild);
        patch.Stichwort = StringOrNull(basis.Stichwort, aktuell.Stichwort);
        patch.Bemerkung = StringOrNull(basis.Bemerkung, aktuell.Bemerkung);
        patch.Ortshinweis = StringOrNull(basis.Ortshinweis, aktuell.Ortshinweis);
        patch.AbfrageErgebniss = StringOrNull(basis.AbfrageErgebniss, aktuell.AbfrageErgebniss);
        patch.Gemeinde = StringOrNull(basis.Adresse?.Gemeinde, aktuell.Adresse?.Gemeinde);
        patch.Ortsteil = StringOrNull(basis.Adresse?.Ortsteil, aktuell.Adresse?.Ortsteil);
        patch.Strasse = StringOrNull(basis.Adresse?.Straße, aktuell.Adresse?.Straße);
        patch.Hausnummer = StringOrNull(basis.Adresse?.Hausnummer, aktuell.Adresse?.Hausnummer);
        patch.Objekt = StringOrNull(basis.Adresse?.Objekt, aktuell.Adresse?.Objekt);
        // Coordinates compare as nullable doubles, and only a difference sets the patch value.
        if (aktuell.Adresse?.Lat != basis.Adresse?.Lat) patch.Lat = aktuell.Adresse?.Lat;
        if (aktuell.Adresse?.Lng != basis.Adresse?.Lng) patch.Lng = aktuell.Adresse?.Lng;
        patch.Meldender1Name = StringOrNull(basis.Meldender1?.Name, aktuell.Meldender1?.Name);
        patch.Meldender1Telefon = StringOrNull(basis.Meldender1?.Telefon, aktuell.Meldender1?.Telefon);
        patch.Meldender2Name = StringOrNull(basis.Meldender2?.Name, aktuell.Meldender2?.Name);
        patch.Meldender2Telefon = StringOrNull(basis.Meldender2?.Telefon, aktuell.Meldender2?.Telefon);
        var basisPatienten = basis.Patienten ?? new List<string>();
        var aktuellePat = aktuell.Patienten ?? new List<string>();
        // Patients and messages match by string value via List.Contains; messages get no removed
        // set, only additions are tracked.
        patch.PatientenNeu = aktuellePat.Where(p => !basisPatienten.Contains(p)).ToList();
        patch.PatientenEntfernt = basisPatienten.Where(p => !aktuellePat.Contains(p)).ToList();
        var basisMeldungen = basis.Meldungen ?? new List<string>();
        var aktuelleMeldungen = aktuell.Meldungen ?? new List<string>();
        patch.MeldungenNeu = aktuelleMeldungen.Where(m => !basisMeldungen.Contains(m)).ToList();
        var basisJobs = basis.AlarmJobs ?? new List<AlarmJobData>();
        var aktJobs = aktuell.AlarmJobs ?? new List<AlarmJobData>();
        foreach (var job in aktJobs)
        {
            // Jobs match by Id; a job missing in the base or differing in any field JobsGleich
            // compares is carried whole.
            var bestand = basisJobs.FirstOrDefault(j => j.Id == job.Id);
            if (bestand == null || !JobsGleich(bestand, job))
                patch.JobsGeaendert.Add(job);
        }
        // Base jobs whose Id no longer occurs in the current list are recorded by Id for removal.
        patch.JobsEntfernt = basisJobs.Where(j => aktJobs.All(a => a.Id != j.Id)).Select(j => j.Id).ToList();
        var basisZeit = basis.Zeitstempel ?? new List<IncidentTimestamp>();
        // Timestamps are only ever added: a current entry is new when no base entry has its Id, so
        // edited or removed timestamps are not represented.
        patch.ZeitstempelNeu = (aktuell.Zeitstempel ?? new List<IncidentTimestamp>())
            .Where(z => basisZeit.All(bz => bz.Id != z.Id)).ToList();
        var basisEm = basis.Einsatzmittel ?? new List<IncidentResource>();
        var aktEm = aktuell.Einsatzmittel ?? new List<IncidentResource>();
        foreach (var em in aktEm)
        {
            // Same pattern as for jobs, with EinsatzmittelGleich deciding whether a known resource
            // changed.
            var bestand = basisEm.FirstOrDefault(e => e.Id == em.Id);
            if (bestand == null || !EinsatzmittelGleich(bestand, em))
                patch.EinsatzmittelGeaendert.Add(em);
        }
        patch.EinsatzmittelEntfernt = basisEm.Where(e => aktEm.All(a => a.Id != e.Id)).Select(e => e.Id).ToList();
        if (basis.PatientenAbfragen != null)
        {
            // Keys in the base but not in the current dictionary; if the current record has no
            // dictionary at all, every base key is removed.
            patch.AbfragenEntfernt = basis.PatientenAbfragen.Keys
                .Where(k => aktuell.PatientenAbfragen == null || !aktuell.PatientenAbfragen.ContainsKey(k)).ToList();
        }
        foreach (var paar in aktuell.PatientenAbfragen ?? new Dictionary<string, Dictionary<string, string>>())
        {
            // A key counts as changed when the base has no dictionary, lacks the key, or holds
            // answers that WerteGleich finds different.
            if (basis.PatientenAbfragen == null ||
                !basis.PatientenAbfragen.TryGetValue(paar.Key, out var basisWerte) ||
                !WerteGleich(basisWerte, paar.Value))
            {
                patch.AbfragenGeaendert[paar.Key] = paar.Value;
            }
        }
        return patch;
    }
    /// <summary>Führt den Delta-Stand in einen vollständigen Einsatz zusammen.</summary>
    public void ApplyTo(CallAlarmData target)
    {
        // Missing sub-objects and collections are created first so the assignments below can
        // dereference them without null checks.
        target.Adresse ??= new AddressData();
        target.Meldender1 ??= new ReporterData();
        target.Meldender2 ??= new ReporterData();
        target.Patienten ??= new List<string>();
        target.Meldungen ??= new List<string>();
        target.AlarmJobs ??= new List<AlarmJobData>();
        target.PatientenAbfragen ??= new Dictionary<string, Dictionary<string, string>>();
        target.Zeitstempel ??= new List<IncidentTimestamp>();
        target.Einsatzmittel ??= new List<IncidentResource>();
        // Only non-null patch values overwrite; null leaves the target field as it was.
        if (Zustand != null) target.Zustand = Zustand;
        if (Art != null) target.Art = Art;
        if (Meldebild != null) target.Meldebild = Meldebild;
        if (Stichwort != null) target.Stichwort = Stichwort;
        if (Bemerkung != null) target.Bemerkung = Bemerkung;
        if (Ortshinweis != null) target.Ortshinweis = Ortshinweis;
        if (AbfrageErgebniss != null) target.AbfrageErgebniss = AbfrageErgebniss;
        if (Gemeinde != null) target.Adresse.Gemeinde = Gemeinde;
        if (Ortsteil != null) target.Adresse.Ortsteil = Ortsteil;
        if (Strasse != null) target.Adresse.Straße = Strasse;
        if (Hausnummer != null) target.Adresse.Hausnummer = Hausnummer;
        if (Objekt != null) target.Adresse.Objekt = Objekt;
        if (Lat.HasValue) target.Adresse.Lat = Lat;
        if (Lng.HasValue) target.Adresse.Lng = Lng;
        if (Meldender1Name != null) target.Meldender1.Name = Meldender1Name;
        if (Meldender1Telefon != null) target.Meldender1.Telefon = Meldender1Telefon;
        if (Meldender2Name != null) target.Meldender2.Name = Meldender2Name;
        if (Meldender2Telefon != null) target.Meldender2.Telefon = Meldender2Telefon;
        // List.Remove drops only the first matching entry; additions skip values already present,
        // so applying the same patch twice adds no duplicates.
        foreach (var p in PatientenEntfernt) target.Patienten.Remove(p);
        foreach (var p in PatientenNeu.Where(p => !target.Patienten.Contains(p))) target.Patienten.Add(p);
        // Each new message is inserted at index 0, so MeldungenNeu ["a","b"] leaves the target
        // starting with "b","a".
        foreach (var m in MeldungenNeu.Where(m => !target.Meldungen.Contains(m))) target.Meldungen.Insert(0, m);
        foreach (var id in JobsEntfernt)
        {
            // Ids not found in the target are ignored.
            var alt = target.AlarmJobs.FirstOrDefault(j => j.Id == id);
            if (alt != null) target.AlarmJobs.Remove(alt);
        }
        foreach (var job in JobsGeaendert)
        {
            var alt = target.AlarmJobs.FirstOrDefault(j => j.Id == job.Id);
            if (alt == null) target.AlarmJobs.Add(job);
            else
            {
                // If the target job is completed per JobAbgeschlossen but the incoming one is not,
                // the incoming job takes over the old status and fills a missing execution time
                // and executor, so a recorded completion survives the merge; this changes the job
                // object held by the patch.
                if (JobAbgeschlossen(alt.Status) && !JobAbgeschlossen(job.Status))
                {
                    job.Status = alt.Status;
                    job.AusgefuehrtAm ??= alt.AusgefuehrtAm;
                    if (string.IsNullOrEmpty(job.AusgefuehrtVon)) job.AusgefuehrtVon = alt.AusgefuehrtVon;
                }
                // The replacement goes to the old job's index, keeping list order.
                target.AlarmJobs[target.AlarmJobs.IndexOf(alt)] = job;
            }
        }
        // Removals run before changes, so a key in both lists ends up set to the changed value.
        foreach (var k in AbfragenEntfernt) target.PatientenAbfragen.Remove(k);
        foreach (var paar in AbfragenGeaendert) target.PatientenAbfragen[paar.Key] = paar.Value;
        foreach (var z in ZeitstempelNeu.Where(z => target.Zeitstempel.All(tz => tz.Id != z.Id)))
            target.Zeitstempel.Add(z);
        // Entries are sorted ascending by Zeit after adding; List.Sort is not stable, so entries
        // with equal times may swap places.
        target.Zeitstempel.Sort((a, b) => a.Zeit.CompareTo(b.Zeit));
        foreach (var id in EinsatzmittelEntfernt)
        {
            var em = target.Einsatzmittel.FirstOrDefault(e => e.Id == id);
            if (em != null) target.Einsatzmittel.Remove(em);
        }
        foreach (var em in EinsatzmittelGeaendert)
        {
            var alt = target.Einsatzmittel.FirstOrDefault(e => e.Id == em.Id);
            if (alt == null)
            {
                // With no Id match, a resource with a non-blank Guid equal ignoring case is taken
                // as the same one, so it is replaced instead of added a second time.
                alt = target.Einsatzmittel.FirstOrDefault(a =>
                    !string.IsNullOrWhiteSpace(a.Guid) &&
                    string.Equals(a.Guid, em.Guid, System.StringComparison.OrdinalIgnoreCase));
            }
            if (alt == null) target.Einsatzmittel.Add(em);
            else
            {
                // An alarm time already present in the target is kept when the incoming entry has
                // none, together with the alarmer if the incoming one is empty.
                if (alt.AlarmiertAm.HasValue && !em.AlarmiertAm.HasValue)
                {
                    em.AlarmiertAm = alt.AlarmiertAm;
                    if (string.IsNullOrEmpty(em.AlarmiertVon)) em.AlarmiertVon = alt.AlarmiertVon;
                }
                // Assignment time and assigner likewise fill only gaps in the incoming entry.
                em.ZugeteiltAm ??= alt.ZugeteiltAm;
                if (string.IsNullOrEmpty(em.ZugeteiltVon)) em.ZugeteiltVon = alt.ZugeteiltVon;
                // The incoming resource takes the old entry's index, keeping list order.
                target.Einsatzmittel[target.Einsatzmittel.IndexOf(alt)] = em;
            }
        }
    }
    /// <summary>
    /// A job counts as completed when its status equals either of two localized strings from
    /// StringTable.
    /// </summary>
    public static bool JobAbgeschlossen(string status) =>
        status == Localization.StringTable.PN() || status == Localization.StringTable.GetCachedString26();
    /// <summary>
    /// Null and empty compare as equal under ordinal comparison and yield null for unchanged;
    /// otherwise the current value is returned, with null turned into "".
    /// </summary>
    private static string? StringOrNull(string? basis, string? aktuell) =>
        string.Equals(basis ?? "", aktuell ?? "", System.StringComparison.Ordinal) ? null : (aktuell ?? "");
    /// <summary>
    /// Compares the listed fields with ==; Id is not compared because callers already matched jobs
    /// by Id.
    /// </summary>
    private static bool JobsGleich(AlarmJobData a, AlarmJobData b) =>
        a.Type == b.Type && a.Status == b.Status && a.SubscriberName == b.SubscriberName &&
        a.SubscriberGuid == b.SubscriberGuid && a.ActionId == b.ActionId && a.IsGssi == b.IsGssi &&
        a.Gssi == b.Gssi && a.Sub == b.Sub && a.SeverityId == b.SeverityId && a.SeverityName == b.SeverityName &&
        a.UserAnswer == b.UserAnswer && a.DeviceKey == b.DeviceKey && a.Repeat == b.Repeat && a.AusgefuehrtAm == b.AusgefuehrtAm;
    private static bool EinsatzmittelGleich(IncidentResource a, IncidentResource b) =>
        a.Guid == b.Guid && a.Issi == b.Issi && a.Name == b.Name && a.Zustand == b.Zustand &&
        a.ZugeteiltAm == b.ZugeteiltAm && a.ZugeteiltVon == b.ZugeteiltVon &&
        a.AlarmiertAm == b.AlarmiertAm && a.AlarmiertVon == b.AlarmiertVon;
    /// <summary>
    /// Equal counts plus every key of a being found in b with the same value means equal, because b
    /// can then hold no extra keys; example: {x:1} against {x:1,y:2} fails on count, {x:1} against
    /// {x:2} fails on value.
    /// </summary>
    private static bool WerteGleich(Dictionary<string, string> a, Dictionary<string, string> b)
    {
        if (a.Count != b.Count) return false;
        return a.All(paar => b.TryGetValue(paar.Key, out var v) && v == paar.Value);
    }
}
