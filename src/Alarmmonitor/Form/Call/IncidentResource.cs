/*
 * Holds one resource assigned to an incident: its identity, a freely editable state, assignment
 * and alarm times, and a crew strength split into leaders, personnel and respiratory protection.
 * Every editable property stores through Set, which raises PropertyChanged only when the value
 * really changes. The setter then also notifies the read-only properties derived from it, such as
 * IstAlarmiert, Anzeige and the text properties, so bound views refresh. Derived properties are
 * marked JsonIgnore, so only the raw values are serialized. FromSubscriber builds a freshly
 * assigned entry from a roster subscriber.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Ressource eines Einsatzes (Einsatzmittel) mit Zuteilungs- und
    /// Alarmierungszeitpunkt sowie einer frei anzulegenden Stärke. Der Zustand ist
    /// frei editierbar; "alarmiert" zählt für <see cref="IstAlarmiert"/> als gesetzt.
    /// </summary>
    public class IncidentResource : INotifyPropertyChanged
    {
        /// <summary>Zustand eines entbundenen Einsatzmittels; es zählt nicht mehr zu den aktiven.</summary>
        public const string ZustandRueckmeldung = "rueckgemeldet";
        /// <summary>
        /// A new random GUID string per instance, separate from Guid, which identifies the
        /// subscriber. Because the setter is public, a value stored in JSON replaces it on
        /// deserialization.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString();
        /// <summary>GUID eines alarmierten Einsatzmittels.</summary>
        public string Guid { get; set; }
        public int Issi { get; set; }
        public string Name
        {
            get => name;
            // Null is stored as an empty string, so Name is never null after any assignment.
            set => Set(ref name, value ?? "");
        }
        public string Zustand
        {
            get => zustand;
            set
            {
                // Null falls back to the localized "assigned" state text. IstAlarmiert and Anzeige
                // depend on Zustand, so they are notified only when Set reports a real change.
                if (Set(ref zustand, value ?? Language.GetLangString("Call_Zustand_ZugeteiltEinsatz"))) { Notify(nameof(IstAlarmiert)); Notify(nameof(Anzeige)); }
            }
        }
        public DateTime? ZugeteiltAm
        {
            get => zugeteiltAm;
            // ZugeteiltText is derived from this value and is notified along with it.
            set { if (Set(ref zugeteiltAm, value)) Notify(nameof(ZugeteiltText)); }
        }
        public string ZugeteiltVon { get; set; } = "";
        public DateTime? AlarmiertAm
        {
            get => alarmiertAm;
            // The alarm time feeds both AlarmiertText and IstAlarmiert. Setting it alone makes the
            // resource count as alarmed, whatever its state text says.
            set { if (Set(ref alarmiertAm, value)) { Notify(nameof(AlarmiertText)); Notify(nameof(IstAlarmiert)); } }
        }
        public string AlarmiertVon { get; set; } = "";

        /// <summary>Alarmiert = Zeitpunkt gesetzt oder Zustand "alarmiert".</summary>
        [JsonIgnore] public bool IstAlarmiert
            => AlarmiertAm.HasValue || string.Equals(Zustand, Language.GetLangString("Call_Zustand_Alarmiert"), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Day-first format with seconds; a missing time gives an empty string rather than null.
        /// </summary>
        [JsonIgnore] public string ZugeteiltText => ZugeteiltAm?.ToString("dd.MM.yyyy HH:mm:ss") ?? "";
        [JsonIgnore] public string AlarmiertText => AlarmiertAm?.ToString("dd.MM.yyyy HH:mm:ss") ?? "";

        // Stärke als eigenständige, frei editierbare Felder; negative Werte
        // werden auf 0 gesetzt.
        public int Fuehrer
        {
            get => fuehrer;
            // Negative values are clamped, so setting -3 stores 0. If the field was already 0, Set
            // returns false and nothing is notified.
            set { if (Set(ref fuehrer, Math.Max(0, value))) StaerkeGeaendert(); }
        }
        public int Personal
        {
            get => personal;
            set { if (Set(ref personal, Math.Max(0, value))) StaerkeGeaendert(); }
        }
        public int Atemschutz
        {
            get => atemschutz;
            set { if (Set(ref atemschutz, Math.Max(0, value))) StaerkeGeaendert(); }
        }

        /// <summary>Meldet die von der Stärke abgeleiteten Anzeigen als geändert.</summary>
        private void StaerkeGeaendert()
        {
            Notify(nameof(StaerkeText));
            Notify(nameof(StaerkeGesamt));
            Notify(nameof(Anzeige));
        }

        [JsonIgnore] public bool HatStaerke => Fuehrer > 0 || Personal > 0 || Atemschutz > 0;

        [JsonIgnore]
        public string StaerkeText => HatStaerke ? $"{Fuehrer}/{Personal}/{Atemschutz}" : "";

        /// <summary>
        /// Only Fuehrer and Personal are summed, so 1/8/4 gives 9.
        /// </summary>
        [JsonIgnore] public int StaerkeGesamt => Fuehrer + Personal;

        /// <summary>Zerlegt "Fz St/Atemschutz" bzw. "Fz/St/Atemschutz" in seine Teile.
        /// <c>false</c>, wenn der Text sich nicht in 2 oder 3 nicht negative Zahlen teilen lässt.</summary>
        public static bool LiesStaerke(string text, out int fuehrer, out int personal, out int atemschutz)
        {
            // Outputs start at 0, so early returns and a missing third part leave 0. A later parse
            // failure can still leave earlier parts filled.
            fuehrer = personal = atemschutz = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Slash, hyphen and space all separate parts, and empty entries are dropped. So "1 / 8
            // / 4" gives 1, 8, 4, and "1-8" gives 1, 8 with Atemschutz 0. Because '-' is a
            // separator, "1/-3" splits into "1" and "3".
            var teile = text.Split(new[] { '/', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length is < 2 or > 3) return false;
            if (!int.TryParse(teile[0].Trim(), out fuehrer) || !int.TryParse(teile[1].Trim(), out personal)) return false;
            if (teile.Length == 3 && !int.TryParse(teile[2].Trim(), out atemschutz)) return false;
            // Rejects any negative value that TryParse could still produce.
            return fuehrer >= 0 && personal >= 0 && atemschutz >= 0;
        }

        /// <summary>
        /// For example, "HLF (alarmiert  –  1/8/4)"; without strength, only name and state appear.
        /// </summary>
        [JsonIgnore] public string Anzeige => HatStaerke ? $"{Name} ({Zustand}  –  {StaerkeText})" : $"{Name} ({Zustand})";

        /// <summary>Findet das zur Ressource gehörende Einsatzmittel im Roster (Guid zuerst, sonst Name).</summary>
        public Subscriber ResolveSubscriber() => Subscriber.Resolve(Guid, Name);

        /// <summary>
        /// The new entry takes the subscriber's GUID from EnsureGuid, its ISSI and its display
        /// name. It starts in the localized "assigned" state, stamped with the current time and the
        /// editor.
        /// </summary>
        public static IncidentResource FromSubscriber(Subscriber sub, string bearbeiter)
            => new IncidentResource
            {
                Guid = sub.EnsureGuid(),
                Issi = sub._Issi,
                Name = sub.DisplayNameOrIssi,
                Zustand = Language.GetLangString("Call_Zustand_ZugeteiltEinsatz"),
                ZugeteiltAm = DateTime.Now,
                ZugeteiltVon = bearbeiter
            };

        /// <summary>
        /// These defaults match the setters' null fallbacks, so a fresh instance looks as if null
        /// had been assigned.
        /// </summary>
        private string name = "", zustand = Language.GetLangString("Call_Zustand_ZugeteiltEinsatz");
        private DateTime? zugeteiltAm, alarmiertAm;
        private int fuehrer, personal, atemschutz;

        // ---- INotifyPropertyChanged ----
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so Set called from the Fuehrer
        /// setter notifies "Fuehrer".
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals handles null and boxed DateTime? values. Returning false lets callers
            // skip their dependent notifications.
            if (Equals(field, value)) return false;
            field = value;
            Notify(propertyName);
            return true;
        }

        /// <summary>
        /// The null-conditional call skips raising the event when nothing is subscribed.
        /// </summary>
        private void Notify([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
