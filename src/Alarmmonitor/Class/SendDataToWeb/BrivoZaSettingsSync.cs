/*
 * Keeps the local status key list and qualification list in step with a server. TriggerSoon
 * debounces local edits into a background SyncNow, which posts every named local entry plus the
 * GUIDs queued as deleted in a JSON file, then applies the server's reply. Deletions are recorded
 * through RecordDeletedStatus and RecordDeletedQualification and stay queued on disk until a sync
 * the server accepts. A semaphore lets only one sync run at a time. A change counter shared with
 * TriggerSoon detects edits made during a sync; the reply is then discarded and another sync is
 * scheduled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AlarmJobs;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.SettingsUI;
using Qualification = Alarmmonitor.Form.SettingsUI.FormQualification.Qualification;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Synchronisiert den Statusschlüssel <see cref="Status"/> und den Qualifikationsschlüssel
    /// <see cref="Qualification"/> mit dem Server. Lokale Einträge und vorgemerkte Löschungen gehen hoch,
    /// die Antwort des Servers (Organisation, Status, Qualifikationen) wird lokal übernommen.
    /// Aktiv, wenn <see cref="BrivoZaContactSync.Enabled"/> an ist.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class BrivoZaSettingsSync
    {
        private const string Endpoint = "https://sync-portal.example/api/sync/config.php";
        /// <summary>
        /// Queue file that holds deletions across restarts until a successful sync removes them.
        /// </summary>
        private static readonly string QueuePath = Path.Combine(Folder.Main, "brivoza_settings_queue.json");
        /// <summary>
        /// One shared client for all syncs. A request exceeding the 60 s timeout throws and is
        /// handled by the catch in SyncNow.
        /// </summary>
        private static readonly HttpClient Http = UserAgentProvider.AddUserAgent(new HttpClient { Timeout = TimeSpan.FromSeconds(60) });
        /// <summary>
        /// Allows at most one sync at a time. SyncNow tries it without waiting, so a second caller
        /// is turned away rather than queued.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// 1 while a delayed sync is scheduled and has not started yet, 0 otherwise; only touched
        /// through Interlocked.
        /// </summary>
        private static int Wecken; // TriggerSoon-Entprellung
        /// <summary>
        /// Only ever incremented. SyncNow compares it before and after a run to notice edits made
        /// in between.
        /// </summary>
        private static int Aenderungen; // Zähler der TriggerSoon-Aufrufe

        /// <summary>Task „BrivoZaSettingsSync“.</summary>
        public static bool Enabled => BrivoZaContactSync.Enabled;

        /// <summary>Eine lokal gelöschte Status-/Qualifikations-GUID, bis zur nächsten erfolgreichen Synchronisation vorgemerkt.</summary>
        private sealed class DeletedEntry
        {
            /// <summary>"status" oder "qualification".</summary>
            public string Kind { get; set; } = "";
            public string Guid { get; set; } = "";
            public DateTime DeletedUtc { get; set; }
        }

        /// <summary>
        /// A missing, unreadable or unparsable file yields an empty list, so a broken queue file
        /// never stops a sync; the problem is only logged.
        /// </summary>
        private static List<DeletedEntry> QueueRead()
        {
            try
            {
                if (!File.Exists(QueuePath)) return new List<DeletedEntry>();
                return Json.Read<List<DeletedEntry>>(File.ReadAllText(QueuePath)) ?? new List<DeletedEntry>();
            }
            catch (Exception ex) { Log.AddLine("BrivoZaSettingsSync.QueueRead: " + ex.Message, Log.Mode.most); return new List<DeletedEntry>(); }
        }

        /// <summary>
        /// Overwrites the whole file with the given list. Write errors are logged and swallowed, so
        /// the in-memory list and the file can differ afterwards.
        /// </summary>
        private static void QueueWrite(List<DeletedEntry> items)
        {
            try { Directory.CreateDirectory(Folder.Main); File.WriteAllText(QueuePath, Json.Write(items)); }
            catch (Exception ex) { Log.AddLine("BrivoZaSettingsSync.QueueWrite: " + ex.Message, Log.Mode.most); }
        }

        /// <summary>
        /// Read-modify-write of the queue file. A blank GUID is ignored, and a GUID already queued
        /// under the same kind is not added twice, so the first deletion time is kept.
        /// </summary>
        private static void QueueEnqueue(string kind, string guid)
        {
            if (string.IsNullOrWhiteSpace(guid)) return;
            var q = QueueRead();
            if (q.Any(e => e.Kind == kind && e.Guid == guid)) return; // schon vorgemerkt
            q.Add(new DeletedEntry { Kind = kind, Guid = guid, DeletedUtc = DateTime.UtcNow });
            QueueWrite(q);
        }

        /// <summary>Merkt eine gelöschte Status-GUID für die nächste Synchronisation vor.</summary>
        public static void RecordDeletedStatus(string guid) => QueueEnqueue("status", guid);
        /// <summary>Qualifikations-Variante: siehe <see cref="RecordDeletedStatus"/>.</summary>
        public static void RecordDeletedQualification(string guid) => QueueEnqueue("qualification", guid);

        /// <summary>
        /// Request body; the attribute names are the JSON field names the server expects.
        /// </summary>
        private sealed class SyncRequest
        {
            [JsonPropertyName("access_key")] public string AccessKey { get; set; } = "";
            [JsonPropertyName("statuses")] public List<StatusRecord> Statuses { get; set; } = new();
            [JsonPropertyName("deleted_statuses")] public List<DeletedRecord> DeletedStatuses { get; set; } = new();
            [JsonPropertyName("qualifications")] public List<QualificationRecord> Qualifications { get; set; } = new();
            [JsonPropertyName("deleted_qualifications")] public List<DeletedRecord> DeletedQualifications { get; set; } = new();
        }

        /// <summary>
        /// Sent form of a queued deletion: the GUID plus its deletion time formatted by
        /// Status.FormatUtc.
        /// </summary>
        private sealed class DeletedRecord
        {
            [JsonPropertyName("guid")] public string Guid3 { get; set; } = "";
            [JsonPropertyName("deleted_at")] public string? DeletedAt { get; set; }
        }

        private sealed class StatusRecord
        {
            [JsonPropertyName("guid")] public string Guid2 { get; set; } = "";
            [JsonPropertyName("value")] public string Status { get; set; } = "";
            [JsonPropertyName("divera_status")] public string DiveraStatus { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("color")] public string Color { get; set; } = "";
            [JsonPropertyName("text_color")] public string TextColor { get; set; } = "";
            [JsonPropertyName("decimal")] public int DecimalCode { get; set; }
            [JsonPropertyName("show")] public bool Show { get; set; }
            [JsonPropertyName("counts_available")] public bool CountsAsAvailable { get; set; }
            [JsonPropertyName("counts_alarm")] public bool CountsOnAlarm { get; set; }
            /// <summary>
            /// Starts as true, so a record deserialized from JSON that lacks is_availability counts
            /// as an availability status.
            /// </summary>
            [JsonPropertyName("is_availability")] public bool IsAvailability { get; set; } = true;
            [JsonPropertyName("is_alarm_response")] public bool IsAlarmResponse { get; set; }
            [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
            [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
        }

        private sealed class QualificationRecord
        {
            [JsonPropertyName("guid")] public string Guid4 { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("color")] public string Color { get; set; } = "";
            [JsonPropertyName("text_color")] public string TextColor { get; set; } = "";
            [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
            [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
        }

        private sealed class OrganisationInfo
        {
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("gssi")] public string Gssi { get; set; } = "";
            [JsonPropertyName("subgroup")] public string Subgroup { get; set; } = "";
        }

        /// <summary>
        /// Server reply. Unlike the request, the deleted lists here are plain GUID strings without
        /// timestamps.
        /// </summary>
        private sealed class SyncResponse
        {
            [JsonPropertyName("success")] public bool Success { get; set; }
            [JsonPropertyName("error")] public string? Error { get; set; }
            [JsonPropertyName("organisation")] public OrganisationInfo? Organisation { get; set; }
            [JsonPropertyName("statuses")] public List<StatusRecord>? Statuses { get; set; }
            [JsonPropertyName("deleted_statuses")] public List<string>? DeletedStatuses { get; set; }
            [JsonPropertyName("qualifications")] public List<QualificationRecord>? Qualifications { get; set; }
            [JsonPropertyName("deleted_qualifications")] public List<string>? DeletedQualifications { get; set; }
        }

        /// <summary>Entprellt (3 s), feuert nur wenn der Task an ist.</summary>
        public static void TriggerSoon()
        {
            // Each call while enabled bumps the counter, even when no new run is scheduled, so a
            // sync that is already running learns of the edit.
            if (!Enabled) return;
            Interlocked.Increment(ref Aenderungen);
            // Only the call that flips the flag from 0 to 1 schedules work. For example, edits at
            // 0 s, 1 s and 2 s give a single sync about 3 s after the first one.
            if (Interlocked.Exchange(ref Wecken, 1) == 1) return;
            BackgroundWork.Run("BrivoZaSettingsSync.TriggerSoon", async () =>
            {
                await Task.Delay(3000);
                // The flag is cleared before the sync starts, so edits made during the sync can
                // schedule a further run.
                Interlocked.Exchange(ref Wecken, 0);
                await SyncNow(manual: false);
            });
        }

        /// <summary>
        /// Synchronisiert jetzt. manual: false = stiller Hintergrund-Sync, nur wenn der Task an ist;
        /// true = Knopf: prüft den Zugangsschlüssel und liefert auch Fehlermeldungen zurück.
        /// Der Rückgabewert ist eine zum Anzeigen geeignete Zusammenfassung; ohne manual gibt es bei Fehlern null.
        /// </summary>
        public static async Task<string?> SyncNow(bool manual = false)
        {
            // Background runs need the task enabled and report the reason otherwise. A manual run
            // skips this check but needs a real access key, where blank or "0" counts as none.
            if (!manual && !Enabled) { BrivoZaContactSync.MeldeWarumNicht("Statusschlüssel-Synchronisation"); return null; }
            if (manual && (string.IsNullOrWhiteSpace(Settings.BrivoZaAccessKey) || Settings.BrivoZaAccessKey == "0"))
                return "Kein Brivoza.de-Zugangsschlüssel eingetragen – bitte im Tab „Brivoza.de“ eine Alarmstelle aussuchen.";
            if (!Internet.IsAvailable()) { Log.AddLine("BrivoZaSettingsSync: kein Internet", Log.Mode.most); return manual ? "Keine Internetverbindung." : null; }
            // Zero wait: if another sync holds the gate, this call returns at once. Acquiring it
            // before the try keeps the Release in finally paired with a successful acquire.
            if (!await Gate.WaitAsync(0)) return manual ? "Synchronisation läuft bereits – bitte gleich erneut versuchen." : null;
            // Snapshot of the change counter. A different value later means local edits arrived
            // while this sync was in flight.
            int stand = Volatile.Read(ref Aenderungen);
            try
            {
                // Vorgemerkte gelöschte GUIDs an diesen Sync anhängen.
                var zuLoeschen = QueueRead();

                // The same queue snapshot feeds both deleted lists, split by Kind. It is kept for
                // removing exactly these entries after success.
                var req = new SyncRequest
                {
                    AccessKey = Settings.BrivoZaAccessKey,
                    Statuses = BuildStatusList(),
                    DeletedStatuses = zuLoeschen
                        .Where(e => e.Kind == "status")
                        .Select(ToDeletedRecord)
                        .ToList(),
                    Qualifications = BuildQualificationList(),
                    DeletedQualifications = zuLoeschen
                        .Where(e => e.Kind == "qualification")
                        .Select(ToDeletedRecord)
                        .ToList()
                };
                var content = new StringContent(Json.Write(req), Encoding.UTF8, "application/json");
                var antwort = await Http.PostAsync(Endpoint, content);
                var txt = await antwort.Content.ReadAsStringAsync();
                SyncResponse? reply = null;
                // A body that fails to parse leaves reply null and falls through to the error path
                // instead of throwing.
                try { reply = Json.Read<SyncResponse>(txt); } catch { /* unparsbar → unten behandeln */ }
                if (reply == null || !reply.Success)
                {
                    var fehler = reply?.Error;
                    if (string.IsNullOrWhiteSpace(fehler))
                    {
                        // Fallback for replies that fail typed parsing but still carry an "error"
                        // field. Any parse failure is ignored here.
                        try { using var doc = System.Text.Json.JsonDocument.Parse(txt); if (doc.RootElement.TryGetProperty("error", out var e)) fehler = e.GetString(); } catch { }
                    }
                    // Last resort message. For example, an HTML error page with status 502 gives
                    // "Keine verwertbare Antwort, HTTP 502".
                    if (string.IsNullOrWhiteSpace(fehler)) fehler = "Keine verwertbare Antwort, HTTP " + (int)antwort.StatusCode;
                    Log.AddLine("BrivoZaSettingsSync: Server-Fehler: " + fehler, Log.Mode.most);
                    return manual ? "Synchronisation fehlgeschlagen: " + fehler : null;
                }
                // Vom Server angenommen → die mitgeschickten GUIDs aus der Queue entfernen, neu vorgemerkte bleiben.
                if (zuLoeschen.Count > 0)
                {
                    // Re-reads the file rather than clearing it, so a deletion recorded during the
                    // request survives. Only entries matching a sent Kind and Guid pair are
                    // dropped.
                    QueueWrite(QueueRead().Where(e => !zuLoeschen.Any(z => z.Kind == e.Kind && z.Guid == e.Guid)).ToList());
                }
                // The queue cleanup above still happens, because the server already accepted those
                // deletions. Only applying the server's lists is skipped, since they would
                // overwrite the newer local edit.
                if (Volatile.Read(ref Aenderungen) != stand)
                {
                    Log.AddLine("BrivoZaSettingsSync: lokale Änderung während der Synchronisation, Antwort nicht übernommen", Log.Mode.most);
                    return manual ? "Lokale Änderung während der Synchronisation – es wird erneut synchronisiert." : null;
                }
                // Applies the reply through the dispatcher when there is one. Its summary is both
                // logged and returned, for manual and background runs alike.
                var zusammenfassung = await ApplyReply(reply);
                Log.AddLine("BrivoZaSettingsSync: " + zusammenfassung, Log.Mode.most);
                return zusammenfassung;
            }
            catch (Exception ex)
            {
                Log.AddLine("BrivoZaSettingsSync: " + ex.ToString(), Log.Mode.most);
                return manual ? "Synchronisation fehlgeschlagen: " + ex.Message : null;
            }
            finally
            {
                Gate.Release();
                // Runs after the gate is free, so the follow-up sync scheduled by TriggerSoon can
                // acquire it.
                if (Volatile.Read(ref Aenderungen) != stand) TriggerSoon();
            }
        }

        private static DeletedRecord ToDeletedRecord(DeletedEntry e) => new()
        {
            Guid3 = e.Guid,
            DeletedAt = Status.FormatUtc(e.DeletedUtc)
        };

        /// <summary>
        /// SortOrder is the index in StatusList, counted before skipping. For example, entries A, a
        /// blank one and C are sent with sort orders 0 and 2.
        /// </summary>
        private static List<StatusRecord> BuildStatusList()
        {
            var liste = new List<StatusRecord>();
            for (int i = 0; i < Status.StatusList.Count; i++)
            {
                var s = Status.StatusList[i];
                // Entries lacking a status code or a name are not sent at all.
                if (string.IsNullOrWhiteSpace(s._status) || string.IsNullOrWhiteSpace(s._statusName)) continue;
                // Gives an entry without a GUID a new one in place, so the server and later
                // replies can match it by GUID.
                if (string.IsNullOrWhiteSpace(s._Guid)) s._Guid = Status.NewGuid();
                liste.Add(new StatusRecord
                {
                    Guid2 = s._Guid,
                    Status = s._status,
                    DiveraStatus = s._diveraStatus ?? "",
                    Name = s._statusName,
                    Color = s._Color ?? "",
                    TextColor = s._TextColor ?? "",
                    DecimalCode = s._statusDecimal,
                    Show = s._Show,
                    CountsAsAvailable = s._CountsAsAvailable,
                    CountsOnAlarm = s._CountsOnAlarm,
                    IsAvailability = s._IsAvailability,
                    IsAlarmResponse = s._IsAlarmResponse,
                    SortOrder = i,
                    UpdatedAt = Status.FormatUtc(s._ModifiedUtc)
                });
            }
            return liste;
        }

        /// <summary>
        /// Sent in Bit order, with Bit as the sort order. ApplyQualificationList writes SortOrder
        /// back into Bit, so the value makes the round trip unchanged.
        /// </summary>
        private static List<QualificationRecord> BuildQualificationList()
        {
            var liste = new List<QualificationRecord>();
            foreach (var q in Alarmmonitor.Form.SettingsUI.FormQualification.Qualification.Qualifications.OrderBy(q => q.Bit))
            {
                // Unnamed qualifications are skipped; the others get a GUID in place if they lack
                // one.
                if (string.IsNullOrWhiteSpace(q.Name)) continue;
                if (string.IsNullOrWhiteSpace(q.Guid)) q.Guid = Alarmmonitor.Form.SettingsUI.FormQualification.Qualification.NewGuid();
                liste.Add(new QualificationRecord
                {
                    Guid4 = q.Guid,
                    Name = q.Name,
                    Color = q.ColorHex,
                    TextColor = q.TextColorHex,
                    SortOrder = q.Bit,
                    UpdatedAt = Alarmmonitor.Form.SettingsUI.FormQualification.Qualification.FormatUtc(q.ModifiedUtc)
                });
            }
            return liste;
        }

        /// <summary>
        /// Übernimmt die Antwort vom Server (Organisation + Statusschlüssel + Qualifikationsschlüssel),
        /// wenn vorhanden auf dem UI-Thread.
        /// </summary>
        private static Task<string> ApplyReply(SyncResponse reply)
        {
            // With a running application, the work is posted to its dispatcher. The
            // TaskCompletionSource hands the result or exception back to the awaiting SyncNow.
            // Without one, it runs on the calling thread.
            if (Application.Current?.Dispatcher is { } d)
            {
                var tcs = new TaskCompletionSource<string>();
                d.BeginInvoke(new Action(() =>
                {
                    try { tcs.SetResult(ApplyReplyCore(reply)); }
                    catch (Exception ex) { tcs.SetException(ex); }
                }));
                return tcs.Task;
            }
            return Task.FromResult(ApplyReplyCore(reply));
        }

        /// <summary>
        /// The organisation name is not used. The two settings are saved only when a trimmed value
        /// differs by ordinal comparison, which avoids a settings write on every sync.
        /// </summary>
        private static string ApplyReplyCore(SyncResponse reply)
        {
            if (reply.Organisation != null)
            {
                var gssi = (reply.Organisation.Gssi ?? "").Trim();
                var subgroup = (reply.Organisation.Subgroup ?? "").Trim();
                if (!string.Equals(Settings.BrivoZaOrgGssi, gssi, StringComparison.Ordinal) || !string.Equals(Settings.BrivoZaOrgSubgroup, subgroup, StringComparison.Ordinal))
                {
                    Settings.BrivoZaOrgGssi = gssi;
                    Settings.BrivoZaOrgSubgroup = subgroup;
                    Settings.SaveXML();
                }
            }

            bool statusGeaendert = ApplyStatusList(reply.Statuses, reply.DeletedStatuses);

            bool qualGeaendert = ApplyQualificationList(reply.Qualifications, reply.DeletedQualifications);

            // Displays refresh only when either list's snapshot actually changed.
            if (statusGeaendert || qualGeaendert)
            {
                StatusChangeProcessor.RefreshAllDisplays();
            }

            // The summary reports the local counts after applying.
            return $"{Status.StatusList.Count} Status- und {Qualification.Qualifications.Count} Qualifikationsbedeutungen synchronisiert.";
        }

        private static bool ApplyStatusList(List<StatusRecord>? serverNeu, List<string>? serverGelöscht)
        {
            // Both lists absent means the server sent nothing for statuses, so the local list is
            // left alone.
            if (serverNeu == null && serverGelöscht == null) return false;

            // An empty reply does not wipe a non-empty local list. If the local list is empty too,
            // the code continues and writes an empty list.
            if ((serverNeu?.Count ?? 0) == 0 && (serverGelöscht?.Count ?? 0) == 0 && Status.StatusList.Count > 0)
            {
                Log.AddLine("BrivoZaSettingsSync: leere Statusliste vom Server ignoriert (lokale Liste bleibt mit " + Status.StatusList.Count + " Einträgen)", Log.Mode.most);
                return false;
            }

            // Snapshot taken before the write. It is compared with one taken afterwards to report
            // whether anything visible changed.
            var davorCsv = StatuszeilenWiList();

            // A GUID that the server both lists and marks deleted stays, because such GUIDs are
            // removed from the deleted set.
            var serverGelöschtSet = new HashSet<string>(serverGelöscht ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var eintrag in serverNeu ?? new List<StatusRecord>())
                if (!string.IsNullOrWhiteSpace(eintrag.Guid2)) serverGelöschtSet.Remove(eintrag.Guid2);

            var neueListe = new List<Status>();
            // The new list holds only the server's entries, in the server's sort order. Local
            // entries the server omits are not carried over.
            foreach (var eintrag in (serverNeu ?? new List<StatusRecord>()).OrderBy(s => s.SortOrder))
            {
                if (string.IsNullOrWhiteSpace(eintrag.Guid2) || serverGelöschtSet.Contains(eintrag.Guid2)) continue;

                // Matches first by GUID, ignoring case, then by the trimmed status code. An
                // existing object is reused and updated, not replaced.
                var bestehend = Status.StatusList.FirstOrDefault(s => string.Equals(s._Guid, eintrag.Guid2, StringComparison.OrdinalIgnoreCase))
                                ?? Status.StatusList.FirstOrDefault(s => string.Equals(s._status?.Trim(), eintrag.Status.Trim(), StringComparison.OrdinalIgnoreCase));

                var neu = bestehend ?? new Status();
                neu._Guid = eintrag.Guid2;
                neu._status = eintrag.Status;
                neu._diveraStatus = eintrag.DiveraStatus ?? "";
                neu._statusName = eintrag.Name;
                neu._Color = eintrag.Color ?? "";
                neu._TextColor = eintrag.TextColor ?? "";
                neu._statusDecimal = eintrag.DecimalCode;
                neu._Show = eintrag.Show;
                neu._CountsAsAvailable = eintrag.CountsAsAvailable;
                neu._CountsOnAlarm = eintrag.CountsOnAlarm;
                neu._IsAvailability = eintrag.IsAvailability;
                neu._IsAlarmResponse = eintrag.IsAlarmResponse;
                neu._ModifiedUtc = Status.ParseUtc(eintrag.UpdatedAt);
                neueListe.Add(neu);
            }

            // The server's entries are written with Status.WriteCsv.
            Status.WriteCsv(neueListe);
            return davorCsv != StatuszeilenWiList();
        }

        private static bool ApplyQualificationList(List<QualificationRecord>? serverNeu, List<string>? serverGelöscht)
        {
            if (serverNeu == null && serverGelöscht == null) return false;

            // Same guards as for statuses: nothing sent means no change, and an empty reply never
            // clears a non-empty local list.
            if ((serverNeu?.Count ?? 0) == 0 && (serverGelöscht?.Count ?? 0) == 0 && Qualification.Qualifications.Count > 0)
            {
                Log.AddLine("BrivoZaSettingsSync: leere Qualifikationsliste vom Server ignoriert (lokale Liste bleibt mit " + Qualification.Qualifications.Count + " Einträgen)", Log.Mode.most);
                return false;
            }

            var davorCsv = QualifikationszeilenWiList();

            var serverGelöschtSet = new HashSet<string>(serverGelöscht ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var eintrag in serverNeu ?? new List<QualificationRecord>())
                if (!string.IsNullOrWhiteSpace(eintrag.Guid4)) serverGelöschtSet.Remove(eintrag.Guid4);

            var neueListe = new List<Qualification>();
            foreach (var eintrag in (serverNeu ?? new List<QualificationRecord>()).OrderBy(q => q.SortOrder))
            {
                if (string.IsNullOrWhiteSpace(eintrag.Guid4) || serverGelöschtSet.Contains(eintrag.Guid4)) continue;

                // Matches by GUID, then by name, else creates a new entry. Every field is then
                // taken from the server.
                var neu = Qualification.ByGuid(eintrag.Guid4) ?? Qualification.ByName(eintrag.Name) ?? new Qualification();
                neu.Name = eintrag.Name;
                neu.ColorHex = eintrag.Color;
                neu.TextColorHex = eintrag.TextColor;
                neu.Bit = eintrag.SortOrder;
                neu.Guid = eintrag.Guid4;
                neu.ModifiedUtc = Qualification.ParseUtc(eintrag.UpdatedAt);
                neueListe.Add(neu);
            }

            // The server's list replaces the local one and is saved at once.
            Qualification.Qualifications = neueListe;
            FormQualification.Save();

            // The set here holds only GUIDs the server deleted and no longer lists. These are also
            // stripped from every subscriber's qualifications, and subscribers are saved only if
            // something was removed.
            if (serverGelöschtSet.Count > 0)
            {
                bool änderung = false;
                foreach (var person in Subscriber.SubscriberList)
                {
                    if (person._Qualifications.RemoveAll(q => serverGelöschtSet.Contains(q)) > 0) änderung = true;
                }
                if (änderung)
                {
                    Subscriber.WriteUser();
                }
            }

            return davorCsv != QualifikationszeilenWiList();
        }

        /// <summary>
        /// Flattens all rows into one string, with the same delimiter between fields and between
        /// rows. It is used only to compare before and after.
        /// </summary>
        private static string QualifikationszeilenWiList()
        {
            return string.Join(Alarmmonitor.Class.Alarm.FormatEntry.Delimiter,
                Alarmmonitor.Form.SettingsUI.FormQualification.Qualification.Qualifications.Select(q => string.Join(Alarmmonitor.Class.Alarm.FormatEntry.Delimiter,
                    q.Guid ?? "", q.Name ?? "", q.ColorHex ?? "", q.TextColorHex ?? "", q.Bit.ToString())));
        }

        /// <summary>
        /// Status counterpart: the decimal code uses invariant culture and flags are written as 1
        /// or 0, so equal data always gives an equal string.
        /// </summary>
        private static string StatuszeilenWiList()
        {
            return string.Join(Alarmmonitor.Class.Alarm.FormatEntry.Delimiter,
                Alarmmonitor.Class.Tetra.Status.StatusList.Select(s => string.Join(Alarmmonitor.Class.Alarm.FormatEntry.Delimiter,
                    s._Guid ?? "", s._status ?? "", s._diveraStatus ?? "", s._statusName ?? "", s._Color ?? "",
                    s._TextColor ?? "", s._statusDecimal.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    s._Show ? "1" : "0", s._CountsAsAvailable ? "1" : "0", s._CountsOnAlarm ? "1" : "0",
                    s._IsAvailability ? "1" : "0", s._IsAlarmResponse ? "1" : "0")));
        }
    }
}
