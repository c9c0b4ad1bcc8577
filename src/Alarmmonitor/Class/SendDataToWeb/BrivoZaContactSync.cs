// The monitor window names these classes as SendDataToWeb.X from Alarmmonitor.Form.
global using SendDataToWeb = Alarmmonitor.Class.SendDataToWeb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlarmJobs;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Gleicht die Teilnehmer mit Brivoza-Schlüssel als Kontakte mit dem Portal ab. Jeder Abgleich
    /// schickt die lokalen Kontakte hoch und merkt sich den Portalbestand der Antwort, aus dem
    /// <see cref="Alarmmonitor.Form.SettingsUI.FormBrivoZaCleanup"/> Kontakte zum Löschen sucht.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class BrivoZaContactSync
    {
        /// <summary>Ein Zugangsschlüssel mit diesem Wert gilt als nicht eingetragen.</summary>
        public const string DefaultApiKey = "0";
        private const string Endpoint = "https://sync-portal.example/api/sync/contacts.php";
        private static readonly HttpClient Http = UserAgentProvider.AddUserAgent(new HttpClient { Timeout = TimeSpan.FromSeconds(60) });
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static int Wecken; // TriggerSoon-Entprellung

        private static bool HasKey => !string.IsNullOrWhiteSpace(Settings.BrivoZaAccessKey) && Settings.BrivoZaAccessKey != DefaultApiKey;

        /// <summary>Brivoza an, Kontaktsynchronisation an und ein Zugangsschlüssel eingetragen.</summary>
        public static bool Enabled => Settings.UseBrivoZa && Settings.SyncContactsWithBrivoZa && HasKey;

        /// <summary>Kontakte im Portal laut letztem erfolgreichem Abgleich.</summary>
        public static List<PortalKontakt> LetzterPortalbestand { get; private set; } = new();
        public static DateTime? LetzterPortalbestandVom { get; private set; }

        public sealed class PortalKontakt
        {
            [JsonPropertyName("key")] public string Key { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("issi")] public string Issi { get; set; } = "";
        }

        private sealed class SyncRequest
        {
            [JsonPropertyName("access_key")] public string AccessKey { get; set; } = "";
            /// <summary>"sync" oder "delete".</summary>
            [JsonPropertyName("action")] public string Action { get; set; } = "sync";
            [JsonPropertyName("contacts")] public List<PortalKontakt> Contacts { get; set; } = new();
            [JsonPropertyName("keys")] public List<string> Keys { get; set; } = new();
        }

        private sealed class SyncResponse
        {
            [JsonPropertyName("success")] public bool Success { get; set; }
            [JsonPropertyName("error")] public string? Error { get; set; }
            [JsonPropertyName("contacts")] public List<PortalKontakt>? Contacts { get; set; }
            [JsonPropertyName("deleted")] public int Deleted { get; set; }
        }

        /// <summary>Neuer Kontaktschlüssel für einen Teilnehmer (32 Hex-Zeichen).</summary>
        public static string GenerateKey() => Guid.NewGuid().ToString("N");

        /// <summary>Schreibt ins Log, warum eine Synchronisation nicht läuft.</summary>
        public static void MeldeWarumNicht(string aufgabe)
        {
            var grund = !Settings.UseBrivoZa ? "Brivoza ist ausgeschaltet"
                : !Settings.SyncContactsWithBrivoZa ? "Kontaktsynchronisation ist ausgeschaltet"
                : "kein Zugangsschlüssel eingetragen";
            Log.AddLine(aufgabe + " läuft nicht: " + grund, Log.Mode.most);
        }

        /// <summary>Entprellt (3 s), feuert nur wenn der Task an ist.</summary>
        public static void TriggerSoon()
        {
            if (!Enabled) return;
            if (Interlocked.Exchange(ref Wecken, 1) == 1) return;
            BackgroundWork.Run("BrivoZaContactSync.TriggerSoon", async () =>
            {
                await Task.Delay(3000);
                Interlocked.Exchange(ref Wecken, 0);
                await SyncNow(manual: false);
            });
        }

        /// <summary>
        /// Synchronisiert jetzt, wie <see cref="BrivoZaSettingsSync.SyncNow"/>: manual: false = stiller
        /// Hintergrund-Sync, nur wenn der Task an ist; true = Knopf, liefert auch Fehlermeldungen zurück.
        /// </summary>
        public static async Task<string?> SyncNow(bool manual = false)
        {
            if (!manual && !Enabled) { MeldeWarumNicht("Kontaktsynchronisation"); return null; }
            if (manual && !HasKey)
                return "Kein Brivoza.de-Zugangsschlüssel eingetragen – bitte im Tab „Brivoza.de“ eine Alarmstelle aussuchen.";
            if (!Internet.IsAvailable()) { Log.AddLine("BrivoZaContactSync: kein Internet", Log.Mode.most); return manual ? "Keine Internetverbindung." : null; }
            if (!await Gate.WaitAsync(0)) return manual ? "Synchronisation läuft bereits – bitte gleich erneut versuchen." : null;
            try
            {
                // Only subscribers with a key are contacts; the others stay local.
                var kontakte = Subscriber.SubscriberList
                    .Where(s => !string.IsNullOrWhiteSpace(s.BrivoZaKey))
                    .Select(s => new PortalKontakt { Key = s.BrivoZaKey, Name = s._Name ?? "", Issi = s._Issi > 0 ? s._Issi.ToString() : "" })
                    .ToList();
                var antwort = await Http.PostAsync(Endpoint, Body(new SyncRequest { AccessKey = Settings.BrivoZaAccessKey, Contacts = kontakte }));
                var reply = Read(await antwort.Content.ReadAsStringAsync(), antwort, out var fehler);
                if (reply == null)
                {
                    Log.AddLine("BrivoZaContactSync: Server-Fehler: " + fehler, Log.Mode.most);
                    return manual ? "Kontaktsynchronisation fehlgeschlagen: " + fehler : null;
                }
                LetzterPortalbestand = reply.Contacts ?? new List<PortalKontakt>();
                LetzterPortalbestandVom = DateTime.Now;
                var zusammenfassung = $"{kontakte.Count} Kontakte gesendet, {LetzterPortalbestand.Count} Kontakte im Portal.";
                Log.AddLine("BrivoZaContactSync: " + zusammenfassung, Log.Mode.most);
                return zusammenfassung;
            }
            catch (Exception ex)
            {
                Log.AddLine("BrivoZaContactSync: " + ex, Log.Mode.most);
                return manual ? "Kontaktsynchronisation fehlgeschlagen: " + ex.Message : null;
            }
            finally
            {
                Gate.Release();
            }
        }

        /// <summary>
        /// Löscht die Kontakte endgültig im Portal (alle Einträge mit ihren Schlüsseln) und gibt die
        /// Zahl zurück, die das Portal gelöscht hat; bei einem Fehler 0. Läuft synchron, der Dialog
        /// wartet auf das Ergebnis.
        /// </summary>
        public static int LoescheImPortal(List<PortalKontakt> kontakte)
        {
            try
            {
                var request = new SyncRequest
                {
                    AccessKey = Settings.BrivoZaAccessKey,
                    Action = "delete",
                    Keys = kontakte.Select(k => k.Key).Distinct(StringComparer.Ordinal).ToList()
                };
                using var antwort = Http.Send(new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = Body(request) });
                using var leser = new System.IO.StreamReader(antwort.Content.ReadAsStream());
                var reply = Read(leser.ReadToEnd(), antwort, out var fehler);
                if (reply == null)
                {
                    Log.AddLine("BrivoZaContactSync: Löschen fehlgeschlagen: " + fehler, Log.Mode.most);
                    return 0;
                }
                return reply.Deleted;
            }
            catch (Exception ex)
            {
                Log.AddLine("BrivoZaContactSync: Löschen fehlgeschlagen: " + ex.Message, Log.Mode.most);
                return 0;
            }
        }

        private static StringContent Body(SyncRequest request) => new(Json.Write(request), Encoding.UTF8, "application/json");

        /// <summary>The body decides success; null with the error text when it is not a success.</summary>
        private static SyncResponse? Read(string txt, HttpResponseMessage antwort, out string fehler)
        {
            SyncResponse? reply = null;
            try { reply = Json.Read<SyncResponse>(txt); } catch { /* unparsbar */ }
            fehler = reply is { Success: true } ? "" : reply?.Error ?? "Keine verwertbare Antwort, HTTP " + (int)antwort.StatusCode;
            return reply is { Success: true } ? reply : null;
        }
    }
}
