using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Form.Call;

/// <summary>
/// Zuteilen, Alarmieren und Entbinden von Einsatzmitteln (Fahrzeuge und Personen) an offenen Einsätzen.
/// Jede Aktion trägt den Namen des Operators ein und hängt einen Zeitstempel an den Einsatz.
/// Als Client wird die Änderung als Patch an den Host gesendet und sofort lokal übernommen;
/// sonst wird der Einsatz gespeichert und an alle verteilt.
/// </summary>
public static class EinsatzmittelService
{
    /// <summary>meldet eine Änderung an den Zuteilungen - das Bild dahinter lädt neu</summary>
    public static event Action? Changed;

    // -----------------------------------------------------------------
    // Abfragen
    // -----------------------------------------------------------------

    /// <summary>alle bekannten Fahrzeuge, nach Name sortiert</summary>
    public static List<Subscriber> Alle()
        => Subscriber.SubscriberList.Where(g => g.IstFahrzeug)
                                     .OrderBy(g => g.DisplayNameOrIssi, StringComparer.CurrentCultureIgnoreCase)
                                     .ToList();
    /// <summary>alle offenen Einsätze, neueste zuerst</summary>
    public static List<CallAlarmData> OffeneEinsaetze()
    {
        List<CallAlarmData> alle = CallNetwork.IsClient ? CallNetwork.Incidents.ToList()
                                                         : AlarmService.LoadAllAlarms();
        // Sorted by date descending, so the newest open incident comes first on host and client
        // alike.
        return alle.Where(g => EinsatzZustand.IstOffen(g.Zustand)).OrderByDescending(g => g.Datum).ToList();
    }

    /// <summary>die offenen Einsätze, an denen ein Fahrzeug aktiv beteiligt ist (sortiert wie in der Liste)</summary>
    public static List<CallAlarmData> EinsaetzeVon(Subscriber sub)
    {
        // A missing subscriber yields an empty list rather than null.
        if (sub == null) return new List<CallAlarmData>();
        string guid = sub.EnsureGuid();
        return OffeneEinsaetze().Where(g => g.AktiveEinsatzmittel.Any(e => EinsatzmittelGleich(e, guid, sub)))
                                .ToList();
    }

    /// <summary>gleiches Einsatzmittel - Kennung zuerst, ohne Kennung die ISSI, zuletzt der Name.</summary>
    private static bool EinsatzmittelGleich(IncidentResource e, string guid, Subscriber sub)
    {
        // A stored identifier decides on its own: if the entry has one and it differs, the ISSI
        // and the name are never consulted, even when they match.
        if (!string.IsNullOrWhiteSpace(e.Guid)) return string.Equals(e.Guid, guid, StringComparison.OrdinalIgnoreCase);
        // An ISSI of zero counts as absent, so two entries without an ISSI are not matched by it
        // and fall through to the name comparison.
        if (e.Issi != 0 && e.Issi == sub._Issi) return true;
        return string.Equals(e.Name, sub.DisplayNameOrIssi, StringComparison.OrdinalIgnoreCase);
    }

    // -----------------------------------------------------------------
    // Aktionen
    // -----------------------------------------------------------------

    /// <summary>das Fahrzeug zum Einsatz zuteilen (Zustand "zugeteilt")</summary>
    public static bool Zuteilen(string einsatznummer, Subscriber sub)
        => Bearbeite(einsatznummer, g => ZuteilenAn(g, sub, Alarmmonitor.Class.Call.Operator.ForProtocol()));

    /// <summary>das Fahrzeug zuteilen, im Namen des angegebenen Operators</summary>
    public static bool ZuteilenAn(CallAlarmData alarm, Subscriber sub, string wer)
    {
        if (alarm == null || sub == null) return false;
        string guid = sub.EnsureGuid();
        if (alarm.Einsatzmittel == null) alarm.Einsatzmittel = new List<IncidentResource>();
        IncidentResource? eintrag = alarm.Einsatzmittel.FirstOrDefault(e => EinsatzmittelGleich(e, guid, sub));
        if (eintrag == null)
        {
            eintrag = IncidentResource.FromSubscriber(sub, wer);
            alarm.Einsatzmittel.Add(eintrag);
        }
        else
        {
            // bereits zugeteilt und nicht wieder entbunden: nichts zu tun
            if (!string.Equals(eintrag.Zustand, EinsatzZustand.Verfuegbar, StringComparison.OrdinalIgnoreCase)
                && eintrag.ZugeteiltAm.HasValue) return false;
            eintrag.Zustand = EinsatzZustand.Zugeteilt;
            eintrag.ZugeteiltAm = DateTime.Now;
            eintrag.ZugeteiltVon = wer;
            eintrag.Name = sub.DisplayNameOrIssi;
            eintrag.Issi = sub._Issi;
        }
        // The timestamp is written for both a new and a reused entry; only an entry that is still
        // assigned returns false earlier and leaves no timestamp.
        alarm.AddZeitstempel(Alarmmonitor.Class.Call.CallStamps.Zuteilung, wer, eintrag);
        alarm.Zustand = EinsatzZustand.Zugeteilt;
        return true;
    }

    /// <summary>das Fahrzeug vom Einsatz entbinden</summary>
    public static bool EntbindenAn(CallAlarmData alarm, Subscriber sub, string wer)
    {
        if (alarm == null || sub == null) return false;
        IncidentResource? eintrag = (alarm.Einsatzmittel ?? new List<IncidentResource>())
                                     .FirstOrDefault(e => EinsatzmittelGleich(e, sub.EnsureGuid(), sub));
        if (eintrag == null || string.Equals(eintrag.Zustand, EinsatzZustand.Verfuegbar, StringComparison.OrdinalIgnoreCase)) return false;
        // The entry stays in the list with state "available", so a later assignment finds and
        // reuses it instead of adding a duplicate.
        eintrag.Zustand = EinsatzZustand.Verfuegbar;                                          // frei, bleibt als Eintrag drin
        alarm.AddZeitstempel(Alarmmonitor.Class.Call.CallStamps.Entbinden, wer, eintrag);
        return true;
    }

    /// <summary>vermerken - der Operator setzt damit den Zustand "alarmiert", NICHT zugeteilt</summary>
    public static bool Alarmiert(string einsatznummer, Subscriber sub)
        => Bearbeite(einsatznummer, g =>
        {
            ZuAlarmierung(g, sub, Alarmmonitor.Class.Call.Operator.ForProtocol());
            return true;
        });

    /// <summary>Alarmierung: vermerken UND die Aufträge aus den Vorlagen des Kontakts anlegen und ausführen</summary>
    public static int Alarmieren(string einsatznummer, Subscriber sub)
    {
        if (sub == null) return 0;
        // Without templates nothing is marked at all and 0 is returned, so alerting without jobs
        // goes through Alarmiert instead.
        List<Alarmmonitor.Class.Alarm.JobTemplate> vorlagen = JobTemplateStore.FuerKontakt(sub.EnsureGuid(), true);
        if (vorlagen.Count == 0) return 0;
        string wer = Alarmmonitor.Class.Call.Operator.ForProtocol();
        // The jobs are built once outside the edit, so the same instances are inserted into the
        // incident and later executed.
        List<AlarmJobData> auftraege = vorlagen.Select(g => g.ToJob(wer, sub)).ToList();
        bool ok = Bearbeite(einsatznummer, g =>
        {
            if (g.AlarmJobs == null) g.AlarmJobs = new List<AlarmJobData>();
            // Each job is inserted at the front, so the templates end up in reverse order at the
            // top of the list; with templates A, B, C the list begins C, B, A.
            foreach (AlarmJobData a in auftraege) g.AlarmJobs.Insert(0, a);
            ZuAlarmierung(g, sub, wer);
            return true;
        });
        if (!ok) return 0;
        // Jobs are executed only after the edit succeeded, so a rejected or failed change never
        // starts jobs.
        foreach (AlarmJobData a in auftraege) CallNetwork.ExecuteJobFor(einsatznummer, a);
        Log.AddLine($"Einsatz {einsatznummer}: {sub.DisplayNameOrIssi} alarmiert, {auftraege.Count} Auftrag/Aufträge"
                    + " nach Stichwort (unbestätigt)", Log.Mode.minimal, "CALL");
        return auftraege.Count;
    }

    /// <summary>die Alarmierung vermerken - ein Fahrzeug wird bei Bedarf eingetragen, eine Person nur, wenn sie schon im Einsatz steht</summary>
    public static bool VermerkeAlarmierungAn(CallAlarmData alarm, Subscriber sub, string wer)
    {
        if (alarm == null || sub == null) return false;
        bool schon = (alarm.Einsatzmittel ?? new List<IncidentResource>()).Any(e =>
            EinsatzmittelGleich(e, sub.EnsureGuid(), sub));
        // Vehicles can be added by alerting alone, but a person is only marked when already on the
        // incident.
        if (!sub.IstFahrzeug && !schon) return false;                         // eine Person muss bereits drin sein
        ZuAlarmierung(alarm, sub, wer);
        return true;
    }

    /// <summary>Fahrzeug/Person als "alarmiert" eintragen; sind alle aktiven Einsatzmittel alarmiert, gilt der Einsatz als alarmiert.</summary>
    private static void ZuAlarmierung(CallAlarmData alarm, Subscriber sub, string wer)
    {
        string guid = sub.EnsureGuid();
        if (alarm.Einsatzmittel == null) alarm.Einsatzmittel = new List<IncidentResource>();
        IncidentResource? eintrag = alarm.Einsatzmittel.FirstOrDefault(e => EinsatzmittelGleich(e, guid, sub));
        if (eintrag == null)
        {
            eintrag = IncidentResource.FromSubscriber(sub, wer);
            alarm.Einsatzmittel.Add(eintrag);
            // A resource added first by alerting also gets an assignment timestamp, so the log
            // shows assignment before alerting just as if it had been assigned separately.
            alarm.AddZeitstempel(Alarmmonitor.Class.Call.CallStamps.Zuteilung,  wer, eintrag);
        }
        eintrag.Zustand       = EinsatzZustand.Alarmiert;
        eintrag.AlarmiertAm   = DateTime.Now;
        eintrag.AlarmiertVon  = wer;
        alarm.AddZeitstempel(Alarmmonitor.Class.Call.CallStamps.Alarmierung, wer, eintrag);
        // The incident only becomes "alerted" once every active resource is alerted; with one
        // alerted and one merely assigned it keeps its current state.
        if (alarm.AktiveEinsatzmittel.All(e => e.IstAlarmiert)) alarm.Zustand = EinsatzZustand.Alarmiert;
    }

    /// <summary>das Fahrzeug vom Einsatz entbinden (im Namen des aktuellen Operators)</summary>
    public static bool Entbinden(string einsatznummer, Subscriber sub)
        => Bearbeite(einsatznummer, g => EntbindenAn(g, sub, Alarmmonitor.Class.Call.Operator.ForProtocol()));

    // -----------------------------------------------------------------
    // Auswahl
    // -----------------------------------------------------------------

    /// <summary>Fahrzeuge (auf Wunsch auch Personen) zur Auswahl - Fahrzeuge zuerst, dann nach Name</summary>
    public static List<Subscriber> SelectSubscribers(bool auchPersonen)
        => Subscriber.SubscriberList
                      .Where(g => auchPersonen || g.IstFahrzeug)
                      .OrderByDescending(g => g.IstFahrzeug)
                      .ThenBy(g => g.DisplayNameOrIssi, StringComparer.CurrentCultureIgnoreCase)
                      .ToList();

    // -----------------------------------------------------------------
    // gemeinsamer Weg: Filiale -> Patch, Host -> schreiben + zurueckmelden
    // -----------------------------------------------------------------

    private static bool Bearbeite(string einsatznummer, Func<CallAlarmData, bool> aktion)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer)) return false;
        try
        {
            if (CallNetwork.IsClient)
            {
                // Without edit rights the change is dropped before anything is copied or sent, and
                // the caller gets false.
                if (!CallNetwork.CanEdit)
                {
                    Log.AddLine("AlbeLor Call: Aenderung am Einsatz nicht gesendet - nur mit"
                              + " Bearbeitungsrecht", Log.Mode.minimal, "CALL");
                    return false;
                }
                CallAlarmData? vorher = CallNetwork.Incidents.FirstOrDefault(k =>
                    string.Equals(k.Einsatznummer, einsatznummer, StringComparison.Ordinal));
                if (vorher == null) return false;
                // The action runs on a deep copy so the patch can be computed as the difference
                // between the untouched incident and the edited copy; editing the cached incident
                // directly would make both sides equal and the patch empty.
                CallAlarmData? nachher = TiefeKopie(vorher);
                if (nachher == null || !aktion(nachher)) return false;
                Alarmmonitor.Class.CallNet.CallAlarmPatch p = Alarmmonitor.Class.CallNet.CallAlarmPatch.Create(vorher, nachher, CallNetwork.OwnName);
                // An empty patch means the action changed nothing visible to the comparison, so
                // nothing is sent and Changed is not raised.
                if (p.IstLeer) return false;
                CallNetwork.SendPatch(p);
                // The patch is applied to the cached incident only after sending, so the local
                // view updates at once without waiting for the host to broadcast the change back.
                p.ApplyTo(vorher);                           // Bild sofort aktuell
            }
            else
            {
                CallAlarmData? alarm = AlarmService.LoadCallAlarmData(einsatznummer);
                if (alarm == null || !aktion(alarm)) return false;
                // On the host the incident is saved before broadcasting, so clients never receive
                // a state that is not yet stored.
                AlarmService.SaveAlarmData(alarm);
                CallNetwork.BroadcastIncident(alarm);
            }
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception while loading, editing, sending or saving is logged and reported as
            // false; Changed is not raised in that case.
            Log.AddLine("AlbeLor Call: Aenderung am Einsatz gescheitert - " + ex.Message,
                        Log.Mode.minimal, "CALL");
            return false;
        }
    }

    /// <summary>tiefe Kopie ueber JSON - danach wird die Kopie gegen das Original verglichen</summary>
    private static CallAlarmData? TiefeKopie(CallAlarmData g)
    {
        // Serialization errors yield null, which the caller treats as a failed edit.
        try { return Json.Read<CallAlarmData>(Json.Write(g)); }
        catch { return null; }
    }
}
