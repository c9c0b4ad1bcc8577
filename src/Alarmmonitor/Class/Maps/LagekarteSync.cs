/*
 * Keeps the local map content (markers, shapes and views) in step with a server. SyncNow posts the
 * whole local content as one JSON request, merges the server's reply back into LagekarteSpeicher,
 * then uploads up to 20 attachments that have no server id yet. NachTraeglichAbgleichen schedules
 * SyncNow after a three-second delay and folds repeated calls together through the laeuft flag.
 * syncSperre lets only one SyncNow body run at a time, and a call that finds it taken returns
 * false instead of waiting. Results are exposed through LetzterFehler, LetzterAbgleich and the
 * Abgeglichen event, while DokumentHolenAsync separately downloads one attachment by its WebUrl.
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

namespace Alarmmonitor.Class.Maps;

/// <summary>
/// Gleicht Marker, Formen und Ansichten der Lagekarte mit dem Server ab und lädt
/// lokale Anhänge, die dort noch fehlen, hoch.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class LagekarteSync
{
    /// <summary>
    /// One client is shared by every request in this class, with a 60-second timeout per request;
    /// the user agent is added once when the class is initialized.
    /// </summary>
    private static readonly HttpClient httpClient = AlarmJobs.UserAgentProvider.AddUserAgent(new HttpClient { Timeout = TimeSpan.FromSeconds(60) });
    /// <summary>
    /// Counted 1 of 1 and taken with a zero wait, so an overlapping SyncNow call returns false at
    /// once.
    /// </summary>
    private static readonly SemaphoreSlim syncSperre = new(1, 1);
    /// <summary>
    /// Holds 0 or 1 and is changed only atomically; 1 means a delayed sync is already scheduled.
    /// </summary>
    private static int laeuft;

    /// <summary>
    /// Der Sync ist nur aktiv, wenn Brivoza eingeschaltet und ein Access-Key eingetragen ist.
    /// </summary>
    public static bool Enabled => Settings.UseBrivoZa && AlarmJobs.UserAgentProvider.IsUsableUserAgent(Settings.BrivoZaAccessKey);

    /// <summary>
    /// Overwritten by FehlerMelden and reset after every successful merge in SyncNow.
    /// </summary>
    public static string LetzterFehler { get; private set; } = Localization.StringTable.GetCachedString20();

    /// <summary>
    /// Local time of the last successful merge; it stays null until one has happened.
    /// </summary>
    public static DateTime? LetzterAbgleich { get; private set; }

    /// <summary>Meldet, dass ein Abgleich erfolgreich abgeschlossen wurde (Hauptfenster neu lesen).</summary>
    public static event Action? Abgeglichen;

    /// <summary>Begründung, weshalb kein Abgleich läuft (null, wenn aktiv). Für Statusanzeige.</summary>
    public static string? WarumNicht()
    {
        // Checks the same two conditions as Enabled in the same order, so the first one that fails
        // decides which reason is returned.
        if (!Settings.UseBrivoZa)
            return Localization.StringTable.aNy();
        if (!AlarmJobs.UserAgentProvider.IsUsableUserAgent(Settings.BrivoZaAccessKey))
            return Localization.StringTable.aNZ();
        return null;
    }

    /// <summary>
    /// Stößt nach kurzer Verzögerung einen Abgleich an. Weitere Aufrufe während der
    /// Wartezeit werden zusammengefasst.
    /// </summary>
    public static void NachTraeglichAbgleichen()
    {
        if (!Enabled) return;
        // Exchange returns the old value: if it was already 1, a delayed sync is pending and this
        // call is absorbed by it.
        if (Interlocked.Exchange(ref laeuft, 1) == 1) return;

        // The task is discarded, so the bool result of SyncNow is never observed here.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            // The flag is cleared before SyncNow runs, so a call arriving during the sync
            // schedules another one; if that one starts while the sync still holds syncSperre, it
            // returns false.
            Interlocked.Exchange(ref laeuft, 0);
            await SyncNow();
        });
    }

    /// <summary>
    /// Gleicht die Lagekarte bidirektional mit dem Server ab. Liefert true, wenn der Abgleich
    /// erfolgreich war.
    /// </summary>
    public static async Task<bool> SyncNow()
    {
        if (!Enabled) return false;
        // While the connection is known to be offline, no request is made and LetzterFehler is
        // left unchanged.
        if (Alarmmonitor.Class.SendDataToWeb.Internet.KnownOffline()) return false;
        // The semaphore is released only in the finally block, so the early returns above never
        // need to release it.
        if (!await syncSperre.WaitAsync(0)) return false;
        try
        {
            // The full local content is sent each time, and the server's reply is then merged
            // locally.
            var inhalt = LagekarteSpeicher.Inhalt;
            var anfrage = new SyncRequest
            {
                AccessKey = Settings.BrivoZaAccessKey,
                Markers = inhalt.Marker,
                Shapes = inhalt.Formen,
                Views = inhalt.Ansichten
            };
            using var gesendet = new StringContent(Json.Write(anfrage), Encoding.UTF8, Localization.StringTable.aHp());

            using HttpResponseMessage antwort = await httpClient.PostAsync(Localization.StringTable.BPI(), gesendet);
            string antworttext = await antwort.Content.ReadAsStringAsync();

            if (!antwort.IsSuccessStatusCode)
            {
                FehlerMelden($"{Localization.StringTable.BPj()}{(int)antwort.StatusCode}{Localization.StringTable.GetCachedString108()}");
                return false;
            }

            var ergebnis = Json.Read<SyncResponse2>(antworttext);
            // A reply that deserializes to null or has Success false counts as a failure; the
            // server's error text is used when present.
            if (ergebnis == null || !ergebnis.Success)
            {
                FehlerMelden(Localization.StringTable.aud() + (ergebnis?.Error ?? Localization.StringTable.BPK()));
                return false;
            }

            // Null lists in the reply become empty lists before merging; the returned flag only
            // decides whether a log line is written.
            bool geaendert = LagekarteSpeicher.Zusammenfuehren(new LagekarteInhalt
            {
                Marker = ergebnis.Markers ?? new(),
                Formen = ergebnis.Shapes ?? new(),
                Ansichten = ergebnis.Views ?? new()
            });

            LetzterFehler = Localization.StringTable.GetCachedString20();
            LetzterAbgleich = DateTime.Now;

            // Runs after the success state is recorded, so upload problems never mark the sync as
            // failed; they are handled per document.
            await DokumenteHochladenAsync();

            if (geaendert)
                Log.AddLine(Localization.StringTable.BPk(), Log.Mode.most, Localization.StringTable.GetCachedString77(), null, null, TimeSpan.Zero, null, Localization.StringTable.Bkd(), Localization.StringTable.auH());

            // Fires on every successful run, even when the merge changed nothing.
            Abgeglichen?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // Network, timeout and JSON errors all end up here, and the finally block still
            // releases the lock.
            FehlerMelden(Localization.StringTable.BPL() + ex.Message);
            return false;
        }
        finally { syncSperre.Release(); }
    }

    /// <summary>
    /// Lädt lokal vorhandene Anhänge, die noch keine Server-Kennung haben, zum Server hoch
    /// (höchstens 20 je Lauf) und übernimmt Kennung und Adresse aus der Antwort.
    /// </summary>
    private static async Task DokumenteHochladenAsync()
    {
        // Pairs each document that has no WebId with its marker, treating null Dokumente as empty,
        // and caps the list at 20; with 15 and 10 pending documents on two markers, all 15 from
        // the first and 5 from the second are taken.
        List<(Kartenmarker M, Kartendokument D)> fehlend = LagekarteSpeicher.Marker
            .SelectMany(m => (m.Dokumente ?? new List<Kartendokument>())
                .Where(d => string.IsNullOrWhiteSpace(d.WebId))
                .Select(d => (M: m, D: d)))
            .Take(20)
            .ToList();
        if (fehlend.Count == 0) return;

        bool geaendert = false;
        foreach ((Kartenmarker m, Kartendokument d) in fehlend)
        {
            string ziel = LagekarteSpeicher.DokumentPfad(d);
            // A document whose local file is missing stays without WebId, so it is picked again on
            // later runs and still counts toward the 20.
            if (!File.Exists(ziel)) continue;
            try
            {
                // Posts to the same address as SyncNow, as a multipart form with the access key, a
                // fixed text field, the marker id, document id and name, plus the file bytes added
                // below.
                using var formular = new MultipartFormDataContent
                {
                    { new StringContent(Settings.BrivoZaAccessKey), Localization.StringTable.BgM() },
                    { new StringContent(Localization.StringTable.BPf()), Localization.StringTable.BPG() },
                    { new StringContent(m.Id), Localization.StringTable.BPg() },
                    { new StringContent(d.Id), Localization.StringTable.BPH() },
                    { new StringContent(d.Name), Localization.StringTable.aDh() }
                };
                byte[] daten = await File.ReadAllBytesAsync(ziel);
                var datei = new ByteArrayContent(daten);
                formular.Add(datei, Localization.StringTable.BPh(), d.Name);
                using HttpResponseMessage antwort = await httpClient.PostAsync(Localization.StringTable.BPI(), formular);
                // A failed status or an unsuccessful reply skips the document without logging, so
                // it remains pending.
                if (!antwort.IsSuccessStatusCode) continue;
                var ergebnis = Json.Read<DocumentResponse>(await antwort.Content.ReadAsStringAsync());
                if (ergebnis?.Success != true) continue;
                // Falls back to the local Id when the server returns no id, so the document counts
                // as uploaded either way.
                d.WebId = string.IsNullOrWhiteSpace(ergebnis.Id) ? d.Id : ergebnis.Id;
                d.WebUrl = ergebnis.Url;
                geaendert = true;
            }
            catch (Exception ex)
            {
                Log.AddLine($"{Localization.StringTable.aud()}{d.Name}{Localization.StringTable.BPi()}{ex.Message}", Log.Mode.most, Localization.StringTable.GetCachedString77(), null, null, TimeSpan.Zero, null, Localization.StringTable.BPJ(), Localization.StringTable.auH());
            }
        }
        // Saved once after the loop, and only if at least one document received a WebId.
        if (geaendert) LagekarteSpeicher.Speichern(false);
    }

    /// <summary>Lädt eine freigegebene Datei vom Server und legt sie im Anhangordner ab.</summary>
    public static async Task<bool> DokumentHolenAsync(Kartendokument dokument)
    {
        // Without a WebUrl there is nothing to fetch.
        if (string.IsNullOrWhiteSpace(dokument.WebUrl)) return false;
        try
        {
            Directory.CreateDirectory(LagekarteSpeicher.DokumenteOrdner);
            byte[] daten = await httpClient.GetByteArrayAsync(dokument.WebUrl);
            // Writes to the same path that DokumentPfad gives the uploader, replacing any existing
            // file.
            await File.WriteAllBytesAsync(LagekarteSpeicher.DokumentPfad(dokument), daten);
            return true;
        }
        catch (Exception ex)
        {
            Log.AddLine($"{Localization.StringTable.aud()}{dokument.Name}{Localization.StringTable.BPe()}{ex.Message}", Log.Mode.most, Localization.StringTable.GetCachedString77(), null, null, TimeSpan.Zero, null, Localization.StringTable.BPF(), Localization.StringTable.auH());
            return false;
        }
    }

    private static void FehlerMelden(string e)
    {
        LetzterFehler = e;
        // Logged in minimal mode with a 30-minute TimeSpan argument, unlike the per-document logs,
        // which use most and TimeSpan.Zero.
        Log.AddLine(e, Log.Mode.minimal, Localization.StringTable.GetCachedString77(), null, null, TimeSpan.FromMinutes(30), Localization.StringTable.aug(), Localization.StringTable.pl(), Localization.StringTable.auH());
    }

    // ------------------------------------------------------------------
    //  Anfrage/Antwort
    // ------------------------------------------------------------------

    private sealed class SyncRequest
    {
        /// <summary>
        /// The JSON names are fixed by attribute and must match what the server expects;
        /// SyncResponse2 uses the same names, so the lists in the reply map back onto the same
        /// types.
        /// </summary>
        [JsonPropertyName("access_key")] public string AccessKey { get; set; } = Localization.StringTable.GetCachedString20();
        [JsonPropertyName("Marker")] public List<Kartenmarker> Markers { get; set; } = new();
        [JsonPropertyName("Formen")] public List<Kartenform> Shapes { get; set; } = new();
        [JsonPropertyName("Ansichten")] public List<Kartenansicht> Views { get; set; } = new();
    }

    /// <summary>
    /// Its lists are nullable; SyncNow replaces missing ones with empty lists.
    /// </summary>
    private sealed class SyncResponse2
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("Marker")] public List<Kartenmarker>? Markers { get; set; }
        [JsonPropertyName("Formen")] public List<Kartenform>? Shapes { get; set; }
        [JsonPropertyName("Ansichten")] public List<Kartenansicht>? Views { get; set; }
    }

    /// <summary>
    /// The uploader reads only Success, Id and Url from this reply.
    /// </summary>
    private sealed class DocumentResponse
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
    }
}
