/*
 * Keeps the shared static SubscriberList of TETRA subscribers, which can be people, vehicles or
 * sirens, loads it from a JSON file and saves it back, and merges status, position and contact
 * data that arrive over the network. Status values arrive through SaveAvailability or
 * ApplyStateBulk and are written into the list entries. ChangeAvailability then recolours the
 * screen labels and recounts the available members of each monitor group. Most changes end in
 * WriteUser, which fills missing GUIDs and group links, writes the file through a temporary copy
 * and republishes the data. MigrateGuids and MigrateQualifications work on whatever SubscriberList
 * holds, so they repair loaded records when called after ReadJson.
 */
using AlarmJobs;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Trigger;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;
using Alarmmonitor.Form.SettingsUI;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace Alarmmonitor.Class.Tetra
{
    [SupportedOSPlatform("windows")]
    public class Subscriber
    {
        // Eindeutige ID als String; leere GUIDs werden bei der Migration bzw. beim Schreiben belegt.
        public string _Guid;
        /// <summary>
        /// Primary ISSI. HasIssi, AllIssis, BuildStateBulk and ApplyOne treat a value of 0 or below
        /// as no number at all.
        /// </summary>
        public int _Issi;
        // Vorname und Nachname; _Name fasst beide zusammen.
        public string _FirstName;
        public string _LastName;
        /// <summary>
        /// Raw group text. Groups splits it on ',', ';' and '|', while RemoveGroup and RenameGroup
        /// split on ',' only and join the result back with ','.
        /// </summary>
        public string _group;
        /// <summary>
        /// Numeric status code. BuildStateBulk treats 0 with no _StatusTimeStamp as "no status" and
        /// leaves the subscriber out unless a position is present.
        /// </summary>
        public int _StatusValue;
        public DateTime? _StatusTimeStamp;
        /// <summary>
        /// ChangeAvailability counts the subscriber towards group totals only while this flag is
        /// true. CountVisibility mirrors it for the UI.
        /// </summary>
        public bool count_or_not;
        public bool GetNotificationWarningThresholds;
        public bool _ShowOnMonitor;
        public string divera_key;
        public string BrivoZaKey;
        public int BrivoZaGeraete;
        public string email;
        public bool ShowInSenderList;
        public ulong _QualificationMask;  // Veraltete Bitmaske; MigrateQualifications überführt sie in _Qualifications.
        public string dealarm_userid;   // DealarmAPI-Nutzer-ID
        public string florix_id;

        // Primäre und weitere ISSIs der Person
        [JsonIgnore] public IEnumerable<int> AllIssis { get { if (_Issi > 0) yield return _Issi; foreach (var x in _MoreIssis) if (x > 0 && x != _Issi) yield return x; } }

        // Gruppennamen aus _group, getrennt durch ',', ';' oder '|'
        [JsonIgnore] public IEnumerable<string> Groups => (_group ?? string.Empty).Split(GroupSeparators, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0);

        /// <summary>
        /// Compares the trimmed name case-insensitively with each entry of Groups. For example, "
        /// wache1 " matches _group "Wache1;Zug2". A blank name never matches.
        /// </summary>
        public bool IsInGroup(string groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName)) return false;
            string wanted = groupName.Trim();
            foreach (string group in Groups)
            {
                if (string.Equals(group, wanted, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the primary number first, then _MoreIssis. The guard returns false for 0 and
        /// negatives, so an unused primary of 0 can never be matched.
        /// </summary>
        public bool HasIssi(int issi)
        {
            if (issi <= 0) return false;
            if (_Issi == issi) return true;
            return _MoreIssis.Contains(issi);
        }

        // Gesamtname aus Vor- und Nachname
        public string _Name
        {
            get => NameFormatter.Combine(_FirstName, _LastName);
            set
            {
                // If the assigned text equals the current combination, both parts are left as they
                // are. Without this check, assigning an unchanged name would still pass it through
                // NameFormatter.Split and overwrite _FirstName and _LastName with its result.
                if (string.Equals(value ?? string.Empty, NameFormatter.Combine(_FirstName, _LastName), StringComparison.Ordinal)) return;
                var (first, last) = NameFormatter.Split(value);
                _FirstName = first;
                _LastName = last;
            }
        }

        // Für die Geräte ist ein BrivoZa-Modul aktiv
        [JsonIgnore] public bool HatBrivoZaApp => BrivoZaGeraete > 0;
        
        // Prüft, ob ein Schlüssel gesetzt ist
        public static bool HasKey(string key) => !string.IsNullOrWhiteSpace(key) && key.Trim() != "0";

        // Alter aus dem Geburtsdatum
        [JsonIgnore] public int? Age => AgeAt(DateTime.Today);
        public int? AgeAt(DateTime day) => AgeOf(_Birthday, day);
        /// <summary>
        /// Computes whole years. It subtracts the years, then takes one off if this year's birthday
        /// is still ahead. Someone born mid-June, asked the day before the birthday 24 years later,
        /// gets 24, and because bd.AddYears(24) is after that day the result is 23. A birthday
        /// after the day, or a missing one, gives null.
        /// </summary>
        public static int? AgeOf(DateTime? birthday, DateTime day)
        {
            if (!birthday.HasValue) return null;
            var bd = birthday.Value.Date;
            if (bd > day.Date) return null;
            int age = day.Year - bd.Year;
            if (day.Date < bd.AddYears(age)) age--;
            return age;
        }

        // Geburtstag heute; echter 29.02. feiert in Nicht-Schaltjahren am 28.02.
        [JsonIgnore] public bool HasBirthdayToday => HasBirthdayOn(DateTime.Today);
        public bool HasBirthdayOn(DateTime day) => IsBirthdayOn(_Birthday, day);
        /// <summary>
        /// Only the date parts are compared, so a time of day on either argument has no effect.
        /// </summary>
        public static bool IsBirthdayOn(DateTime? birthday, DateTime day)
        {
            if (!birthday.HasValue) return false;
            var bd = birthday.Value.Date;
            day = day.Date;
            if (bd.Month == 2 && bd.Day == 29 && !DateTime.IsLeapYear(day.Year))
                return day.Month == 2 && day.Day == 28;
            return bd.Month == day.Month && bd.Day == day.Day;
        }

        /// <summary>
        /// Uses UTC. ApplyOne copies a remote record's _ModifiedUtc over the local one as it
        /// arrives.
        /// </summary>
        public void TouchModified()
        {
            _ModifiedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// A non-blank value makes PhoneVisibility visible.
        /// </summary>
        public string _telephone;
        // Passwort als gesalzener PBKDF2-Hash "Salz:Hash" (Base64), niemals Klartext;
        // ältere Einträge ohne ':' sind SHA256-Hashes
        public string _passwordHash;
        public DateTime? _Birthday;

        // Änderungszeitpunkt des Datensatzes (UTC)
        public DateTime? _ModifiedUtc;

        // Zuletzt bekannte Sprechgruppe der ISSI
        public string _LastSprechgruppe;
        // Letzte bekannte Position; 0 = unbekannt
        public double _LastLat;
        public double _LastLng;
        public DateTime? _LastPositionTimestamp;
        public int _LastSpeedKmh = -1;        // -1 = unbekannt
        public double? _LastDirection;        // Fahrtrichtung, null = unbekannt
        public double? _LastPositionAccuracy; // null = unbekannt

        /// <summary>
        /// Static event shared by all subscribers. RaisePositionChanged fires it before its own
        /// null check, so handlers can receive null.
        /// </summary>
        public static event Action<Subscriber> PositionChanged;

        // Wird nach dem Speichern der Teilnehmerliste ausgelöst
        public static event Action ListChanged;

        /// <summary>
        /// Notifies PositionChanged listeners and then builds a TriggerContext from the stored
        /// position so that PositionUpdated rules in TriggerEngine can react. A null subscriber
        /// only reaches the event and skips the trigger.
        /// </summary>
        public static void RaisePositionChanged(Subscriber sub)
        {
            PositionChanged?.Invoke(sub);
            if (sub == null) return;
            // Positionstelegramm -> TriggerEngine (PositionUpdated)
            {
                // Latitude and longitude of exactly 0 count as unknown and become null, matching
                // the convention in HasValidGpsPosition. The status is
                // TriggerEngine.SystemStatusValue, not the subscriber's own status.
                var ctx = new TriggerContext
                {
                    Vehicle = sub._Name ?? sub._Issi.ToString(),
                    Status = TriggerEngine.SystemStatusValue,
                    SenderName = sub._Name ?? sub._Issi.ToString(),
                    Issi = sub._Issi,
                    IsTetra = true,
                    Group = sub._LastSprechgruppe ?? string.Empty,
                    Lat = sub._LastLat == 0 ? null : sub._LastLat,
                    Lng = sub._LastLng == 0 ? null : sub._LastLng,
                    PositionTime = sub._LastPositionTimestamp,
                    // -1 = unbekannt → TriggerContext.SpeedKmh = null
                    SpeedKmh = sub._LastSpeedKmh < 0 ? null : sub._LastSpeedKmh,
                    Direction = sub._LastDirection,
                    PositionAccuracy = sub._LastPositionAccuracy
                };
                TriggerEngine.Process(TriggerEventType.PositionUpdated, ctx);
            }
        }

        // Qualifikationen des Teilnehmers (Liste der Qualifikations-GUIDs)
        public System.Collections.Generic.List<string> _Qualifications = new System.Collections.Generic.List<string>();

        /// <summary>
        /// When false, ApplyStateBulk skips the subscriber and SaveAvailability ignores new status
        /// values for it. ApplyOne copies the remote status only while this flag is true.
        /// </summary>
        public bool ProcessIncomingData = true;
        /// <summary>
        /// Replies collected during an alarm. The delegates from VisibleAllSubscriber,
        /// UnVisibleAllSubscriber and SimulateResponse clear them.
        /// </summary>
        public List<Reply> response = new List<Reply>();

        // Gruppenzuordnungen mit GUID und Name
        public List<GroupLink> _GroupLinks = new List<GroupLink>();

        // Weitere ISSIs desselben Teilnehmers; _Issi bleibt die Primärnummer.
        public List<int> _MoreIssis = new List<int>();

        public string _ImagePath;
        /// <summary>
        /// ApplyOne replaces both permission sets wholesale with the remote ones and uses an empty
        /// set when the remote value is null.
        /// </summary>
        public HashSet<string> ActionPermissions { get; set; } = new();
        public HashSet<string> ActionPermissions2 { get; set; } = new();

        public bool IstFahrzeug;
        public bool IstSirene;

        /// <summary>
        /// Screen labels bound at run time. They are not serialized, SetAvailabilityColor and
        /// SetFeedbackColor paint them, and ClearCards empties them for one screen.
        /// </summary>
        [JsonIgnore] public readonly List<ScreenLabelState> AvailabilityMain = new();
        [JsonIgnore] public readonly List<ScreenLabelState> AvailabilitySScreen = new();
        [JsonIgnore] public readonly List<ScreenLabelState> FeedbackMain = new();
        [JsonIgnore] public readonly List<ScreenLabelState> FeedbackSScreen = new();
        /// <summary>
        /// View models of the cards that show this subscriber. Each card knows through OnMainScreen
        /// whether it belongs to the main screen, which ClearCards uses to remove only one side.
        /// </summary>
        [JsonIgnore] public readonly List<SubscriberCardViewModel> Cards = new();

        public const string NurKontaktdatenFeld = "NurKontaktdaten";
        /// <summary>
        /// Has no [JsonIgnore], so System.Text.Json writes it to the file. Having no setter, it is
        /// skipped when the file is read back.
        /// </summary>
        public string DisplayName => NameFormatter.Format(_FirstName, _LastName);
        // Anzeigename, sonst ISSI
        [JsonIgnore] public string DisplayNameOrIssi => DisplayName.Length > 0 ? DisplayName : _Issi.ToString();
        // Kurzformen für Sendelisten
        [JsonIgnore] public int Issi => _Issi;
        [JsonIgnore] public string Name => _Name;
        [JsonIgnore] public string Mail => email;
        // Letzte LIP-Position (0/0 = keine), letzter Status; für die Fahrzeuge eines Einsatzes
        [JsonIgnore] public bool HasValidGpsPosition => _LastLat != 0 || _LastLng != 0;
        /// <summary>
        /// A position counts as present when either coordinate is nonzero, so 0/0 yields null for
        /// both values.
        /// </summary>
        [JsonIgnore] public double? GpsLatitude => HasValidGpsPosition ? _LastLat : null;
        [JsonIgnore] public double? GpsLongitude => HasValidGpsPosition ? _LastLng : null;
        [JsonIgnore] public string LastStatus => _StatusValue.ToString();
        // Im Einsatz: nachgezogenes Fahrzeug und Reihenfolge der Alarmierung
        [JsonIgnore] public bool IsFollow;
        [JsonIgnore] public int? AlarmSequence;
        // Rückmeldung im laufenden Alarm ist eine Absage (SetDeAlarmIcon)
        [JsonIgnore] public bool cancel_alarm;
        /// <summary>
        /// Read-only and without [JsonIgnore], so it is written on save but ignored on load, like
        /// DisplayName.
        /// </summary>
        public string DisplayGroup => _group ?? string.Empty;
        /// <summary>
        /// These Visibility properties map each flag to Visible or Collapsed for WPF bindings, with
        /// Collapsed for false so the element takes no layout space.
        /// </summary>
        [JsonIgnore] public Visibility ShowMonitorVisibility => _ShowOnMonitor ? Visibility.Visible : Visibility.Collapsed;
        [JsonIgnore] public Visibility CountVisibility => count_or_not ? Visibility.Visible : Visibility.Collapsed;
        [JsonIgnore] public Visibility SenderListVisibility => ShowInSenderList ? Visibility.Visible : Visibility.Collapsed;
        // Mindestens eine gültige ISSI
        [JsonIgnore] public bool HatIssi => _Issi > 0 || _MoreIssis.Any(i => i > 0);
        [JsonIgnore] public Visibility IssiVisibility => HatIssi ? Visibility.Visible : Visibility.Collapsed;
        [JsonIgnore] public Visibility PhoneVisibility => !string.IsNullOrWhiteSpace(_telephone) ? Visibility.Visible : Visibility.Collapsed;
        [JsonIgnore] public Visibility MailVisibility => !string.IsNullOrWhiteSpace(email) ? Visibility.Visible : Visibility.Collapsed;
        [JsonIgnore] public Visibility ProcessIncomingVisibility => ProcessIncomingData ? Visibility.Visible : Visibility.Collapsed;
        [JsonIgnore] public Visibility VehicleVisibility => IstFahrzeug ? Visibility.Visible : Visibility.Collapsed;
        [JsonIgnore] public Visibility SirenVisibility => IstSirene ? Visibility.Visible : Visibility.Collapsed;
        [JsonIgnore] public bool HasCards => Cards.Count > 0;

        /// <summary>
        /// Paints every label registered for this subscriber on both screens. With no labels
        /// registered the call does nothing.
        /// </summary>
        public void SetAvailabilityColor(System.Drawing.Color color)
        {
            foreach (var label in AvailabilityMain) label.BackColor = color;
            foreach (var label in AvailabilitySScreen) label.BackColor = color;
        }

        public void SetFeedbackColor(System.Drawing.Color color)
        {
            foreach (var label in FeedbackMain) label.BackColor = color;
            foreach (var label in FeedbackSScreen) label.BackColor = color;
        }

        public void SetCardVisible(bool visible = true)
        {
            foreach (var card in Cards) card.IsVisible = visible;
        }

        /// <summary>
        /// Stores the cancel flag before updating the cards. RAHttpInput resets the flag on all
        /// subscribers when the response count drops to 0.
        /// </summary>
        public void SetDeAlarmIcon(bool isDeAlarm)
        {
            cancel_alarm = isDeAlarm;
            foreach (var card in Cards) card.ShowDeAlarmIcon = isDeAlarm;
        }

        /// <summary>
        /// Works on every subscriber in the list. true clears the main-screen label lists and
        /// cards, false clears those of the second screen, and the other screen's entries stay.
        /// </summary>
        public static void ClearCards(bool mainScreen)
        {
            foreach (var sub in SubscriberList)
            {
                if (mainScreen)
                {
                    sub.AvailabilityMain.Clear();
                    sub.FeedbackMain.Clear();
                    sub.Cards.RemoveAll(c => c.OnMainScreen);
                }
                else
                {
                    sub.AvailabilitySScreen.Clear();
                    sub.FeedbackSScreen.Clear();
                    sub.Cards.RemoveAll(c => !c.OnMainScreen);
                }
            }
        }

        public Subscriber() { }

        /// <summary>
        /// Evaluated once when the type is first used, so later changes to Settings.Verzeichnise or
        /// Settings.filenameUser do not move the file.
        /// </summary>
        static string UserDataFile = Path.Combine(Settings.Verzeichnise, Settings.filenameUser);
        public static List<Subscriber> SubscriberList = new List<Subscriber>();
        /// <summary>
        /// Captured once at type initialisation. The code below checks it for null before using the
        /// dispatcher or setting counters.
        /// </summary>
        public static FormMonitor frm = FormMonitor.GetThis();
        /// <summary>
        /// Serialises the temp-file write and replace in WriteUser so that two concurrent saves
        /// cannot interleave on the same .tmp file.
        /// </summary>
        static readonly object UserFileLock = new object();
        // Liefert true, wenn sich die Zuordnung an der Position index unterscheidet.
        bool LinkDiffers(GroupLink candidate, int index) =>
            !string.Equals(candidate.Guid, _GroupLinks[index].Guid, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(candidate.Name, _GroupLinks[index].Name, StringComparison.Ordinal);

        /// <summary>
        /// The invariant culture always writes '.' as the decimal separator, which the
        /// InvariantCulture parsing in ApplyStateBulk expects.
        /// </summary>
        internal static string FormatInvariant(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        static readonly char[] GroupSeparators = { ',', ';', '|' };

        // Kompakter Status-/Positionsstand aller ISSIs für den Abgleich im Netz
        public static string BuildStateBulk(int maxAgeMinutes)
        {
            // A maxAgeMinutes of 0 or below uses DateTime.MinValue, so every stored position
            // passes the age test. Otherwise positions older than that many minutes, measured in
            // local time, are left out.
            var cutoff = maxAgeMinutes > 0 ? DateTime.Now.AddMinutes(-maxAgeMinutes) : DateTime.MinValue;
            var lines = new List<string>();
            foreach (var sub in SubscriberList)
            {
                if (sub._Issi <= 0) continue;
                // A subscriber goes into the bulk only if it has a status, a recent nonzero
                // position, or both. Those with no ISSI are skipped above.
                bool hasStatus = sub._StatusValue != 0 || sub._StatusTimeStamp.HasValue;
                bool hasPosition = sub._LastPositionTimestamp.HasValue && sub._LastPositionTimestamp.Value >= cutoff &&
                    (sub._LastLat != 0 || sub._LastLng != 0);
                if (!hasStatus && !hasPosition) continue;
                // Each line has ten ';'-separated fields: ISSI, status, status time, lat, lng,
                // position time, speed, direction, accuracy and talkgroup. ISSI 1234 with status 2
                // and no recent position gives "1234;2;T;;;;;;;G", where T is the round-trip
                // status time and G the talkgroup. ';' and '|' in the talkgroup are replaced by
                // spaces so they cannot break the format.
                lines.Add(string.Join(";",
                    sub._Issi.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    hasStatus ? sub._StatusValue.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    hasStatus && sub._StatusTimeStamp.HasValue ? sub._StatusTimeStamp.Value.ToString("o") : string.Empty,
                    hasPosition ? FormatInvariant(sub._LastLat) : string.Empty,
                    hasPosition ? FormatInvariant(sub._LastLng) : string.Empty,
                    hasPosition ? sub._LastPositionTimestamp.Value.ToString("o") : string.Empty,
                    hasPosition && sub._LastSpeedKmh >= 0 ? sub._LastSpeedKmh.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    hasPosition && sub._LastDirection.HasValue ? FormatInvariant(sub._LastDirection.Value) : string.Empty,
                    hasPosition && sub._LastPositionAccuracy.HasValue ? FormatInvariant(sub._LastPositionAccuracy.Value) : string.Empty,
                    (sub._LastSprechgruppe ?? string.Empty).Replace(";", " ").Replace("|", " ")));
            }
            // Subscriber lines are joined with '|' after the command prefix. With no qualifying
            // subscriber the result is the prefix with an empty body.
            return "TCmd:MSG_SyncState;" + string.Join("|", lines);
        }

        // Übernimmt einen empfangenen Status-/Positionsstand und aktualisiert danach die Anzeigen.
        public static void ApplyStateBulk(string payload)
        {
            // Expects the body that BuildStateBulk produces, without the "TCmd:MSG_SyncState;"
            // prefix, which would otherwise be read as a ';' field.
            if (string.IsNullOrWhiteSpace(payload)) return;
            bool changedPosition = false;
            var changedSubscribers = new List<Subscriber>();
            foreach (var line in payload.Split('|'))
            {
                var p = line.Split(';');
                // At least six fields are needed, up to the position time. Shorter lines and lines
                // whose first field is not an integer are dropped.
                if (p.Length < 6 || !int.TryParse(p[0], out int issi)) continue;
                // Only the primary ISSI is matched here, not _MoreIssis, and unknown ISSIs are
                // ignored rather than created.
                var sub = SubscriberList.FirstOrDefault(s => s._Issi == issi);
                if (sub == null || !sub.ProcessIncomingData) continue;
                bool hasTime = DateTime.TryParse(p[2], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var statusAt);
                // A status field that parses replaces the status, and an unparsable time field
                // clears the timestamp to null. An empty status field leaves both untouched.
                if (int.TryParse(p[1], out int status)) { sub._StatusValue = status; sub._StatusTimeStamp = hasTime ? statusAt : null; }
                // The position is taken only when lat, lng and time all parse. Speed, direction
                // and accuracy are applied only when present and valid, so an empty field keeps
                // the previous value.
                if (double.TryParse(p[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lat) &&
                    double.TryParse(p[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lng) &&
                    DateTime.TryParse(p[5], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var at))
                {
                    sub._LastLat = lat; sub._LastLng = lng; sub._LastPositionTimestamp = at; changedPosition = true;
                    if (!changedSubscribers.Contains(sub)) changedSubscribers.Add(sub);
                    if (p.Length > 6 && int.TryParse(p[6], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int speed)) sub._LastSpeedKmh = speed;
                    if (p.Length > 7 && double.TryParse(p[7], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dir)) sub._LastDirection = dir;
                    if (p.Length > 8 && double.TryParse(p[8], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double acc)) sub._LastPositionAccuracy = acc;
                }
                // A blank talkgroup keeps the last known one.
                if (p.Length > 9 && !string.IsNullOrWhiteSpace(p[9])) sub._LastSprechgruppe = p[9];
            }
            // Refreshing, saving and position events run later on the WPF dispatcher, which UI
            // updates require. Each changed subscriber raises PositionChanged exactly once because
            // duplicates were filtered into changedSubscribers.
            if (frm != null) System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusChangeProcessor.RefreshAllDisplays();
                WriteUser();
                if (changedPosition) foreach (var s in changedSubscribers) RaisePositionChanged(s);
            }));
        }

        public static void ApplyNetworkContact(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            // IncludeFields is required because most data lives in public fields, which
            // System.Text.Json would otherwise ignore.
            var options = new JsonSerializerOptions { IncludeFields = true };
            // A JSON array is a full list, and each entry is merged with all settings.
            if (json.TrimStart().StartsWith("["))
            {
                var list = JsonSerializer.Deserialize<List<Subscriber>>(json, options) ?? new List<Subscriber>();
                foreach (var sub in list) ApplyOne(sub, false);
            }
            else
            {
                bool subscriberOnly = false;
                try
                {
                    // Only the SubscriberOnly flag is read from the raw document. If the flag is
                    // missing or the value is not JSON true, the full set of settings is merged.
                    using var document = JsonDocument.Parse(json);
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty("SubscriberOnly", out var onlyProperty))
                    {
                        subscriberOnly = onlyProperty.ValueKind == JsonValueKind.True;
                    }
                }
                catch { }
                var sub = JsonSerializer.Deserialize<Subscriber>(json, options);
                if (sub != null) ApplyOne(sub, subscriberOnly);
            }
            // The list is saved once, and therefore published once, after all entries are merged.
            // Availability and any open contact window then refresh on their own dispatchers.
            WriteUser();
            if (frm != null) System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(ChangeAvailability));
            var contactForm = FormMonitor.OffenesKontaktfenster;
            if (contactForm != null)
            {
                contactForm.Dispatcher.BeginInvoke(new Action(() =>
                {
                    contactForm.Refresh();
                }));
            }
        }

        // Übernimmt einen Teilnehmer aus dem Netz; eine bekannte ISSI wird aktualisiert, sonst wird er angelegt.
        static void ApplyOne(Subscriber sub, bool subscriberOnly)
        {
            // Matches by primary ISSI only, and only when it is positive. A record with ISSI 0 is
            // therefore always appended as a new entry.
            if (sub == null) return;
            Subscriber existing = null;
            if (sub._Issi > 0)
                existing = SubscriberList.FirstOrDefault(s => s._Issi == sub._Issi);
            if (existing != null)
            {
                existing._Issi = sub._Issi;
                // Goes through the _Name setter, which splits the combined name into first and
                // last name.
                existing._Name = sub._Name;
                // With subscriberOnly, group, display flags, permissions and image stay local.
                // Contact data, keys, qualifications, birthday, password hash and modification
                // time are still copied below.
                if (!subscriberOnly)
                {
                    existing._group = sub._group;
                    existing.ProcessIncomingData = sub.ProcessIncomingData;
                    existing.count_or_not = sub.count_or_not;
                    existing.GetNotificationWarningThresholds = sub.GetNotificationWarningThresholds;
                    existing.ActionPermissions = sub.ActionPermissions ?? new HashSet<string>();
                    existing.ActionPermissions2 = sub.ActionPermissions2 ?? new HashSet<string>();
                    existing._ShowOnMonitor = sub._ShowOnMonitor;
                    existing.ShowInSenderList = sub.ShowInSenderList;
                    existing._ImagePath = sub._ImagePath;
                }
                // Checked after ProcessIncomingData may have been overwritten above, so the remote
                // flag decides whether the remote status is taken.
                if (existing.ProcessIncomingData)
                {
                    existing._StatusValue = sub._StatusValue;
                    existing._StatusTimeStamp = sub._StatusTimeStamp;
                }
                existing.divera_key = sub.divera_key;
                existing.BrivoZaKey = sub.BrivoZaKey;
                existing.email = sub.email;
                // Copies into a new list so that the incoming object and the stored one do not
                // share the same list. Fields not assigned here, such as _Guid, _MoreIssis and the
                // position data, keep their local values.
                existing._Qualifications = new List<string>(sub._Qualifications);
                existing.florix_id = sub.florix_id;
                existing._telephone = sub._telephone;
                existing._Birthday = sub._Birthday;
                existing.IstFahrzeug = sub.IstFahrzeug;
                existing.IstSirene = sub.IstSirene;
                existing._passwordHash = sub._passwordHash;
                existing._ModifiedUtc = sub._ModifiedUtc;
            }
            else
            {
                // The deserialized object itself becomes the entry, with whatever GUID it carried.
                // WriteUser fills a blank one.
                SubscriberList.Add(sub);
            }
            string now = DateTime.Now.ToString();
            // Logs the incoming record's name, not the merged one. For an existing entry both are
            // the same apart from how DisplayName formats it.
            Log.AddLine(FormMonitor.BuildLogLine(now, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, sub.DisplayName), Log.Mode.most, Log.type.none, null, null, default(TimeSpan), null, "LOG_SUBSCRIBER_RECEIVED");
            FormMonitor.AddMainListBoxStatic(now, FormMonitor.MessageType.System, FormMonitor.MessageDirection.Receive, sub.DisplayName);
        }

        /// <summary>
        /// Draws a fresh 16-byte random salt, so hashing the same password twice gives different
        /// strings.
        /// </summary>
        public static string HashPassword(string password)
            => HashPassword(password, System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        /// <summary>
        /// Derives 32 bytes with PBKDF2-HMAC-SHA256 at 100000 iterations. The salt is stored
        /// Base64-encoded in front of the ':' so that VerifyPassword can recover it.
        /// </summary>
        private static string HashPassword(string password, byte[] salt)
            => Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32));
        /// <summary>
        /// Rebuilds the complete stored string from the candidate password and compares it. With
        /// ':' it reuses the salt before the colon. Without ':' it compares against the older
        /// format, the Base64 of an unsalted SHA256 over the UTF-8 password.
        /// </summary>
        public static bool VerifyPassword(string password, string hash)
        {
            if (string.IsNullOrEmpty(hash)) return false;
            int colon = hash.IndexOf(':');
            var computed = System.Text.Encoding.UTF8.GetBytes(colon < 0
                ? Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password)))
                : HashPassword(password, Convert.FromBase64String(hash.Substring(0, colon))));
            var expected = System.Text.Encoding.UTF8.GetBytes(hash);
            // FixedTimeEquals takes the same time whether the bytes differ early or late and
            // returns false for differing lengths. An empty or null stored hash was already
            // rejected above.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(computed, expected);
        }

        // Entfernt einen Gruppennamen aus allen Teilnehmern
        public static void RemoveGroup(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            bool changed = false;
            foreach (var s in SubscriberList)
            {
                if (string.IsNullOrWhiteSpace(s._group)) continue;
                // Blank pieces are dropped and the rest is rejoined with ',' only if a name was
                // removed. For example, "A, B,C" without "B" becomes "A,C". Entries are left
                // unchanged when nothing matches.
                var names = s._group.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                int removed = names.RemoveAll(x => string.Equals(x, name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (removed > 0) { s._group = string.Join(",", names); changed = true; }
            }
            if (changed) WriteUser();
        }

        // Benennt eine Gruppe in allen Teilnehmern um
        public static void RenameGroup(string oldName, string newName)
        {
            bool changed = false;
            foreach (var s in SubscriberList)
            {
                if (string.IsNullOrWhiteSpace(s._group)) continue;
                // oldName is compared as passed, not trimmed, against the trimmed group names,
                // case-insensitively. newName is inserted unchanged.
                var names = s._group.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                bool mod = false;
                for (int i = 0; i < names.Count; i++)
                {
                    if (string.Equals(names[i], oldName, StringComparison.OrdinalIgnoreCase))
                    {
                        names[i] = newName; mod = true;
                    }
                }
                if (mod) { s._group = string.Join(",", names); changed = true; }
            }
            if (changed) WriteUser();
        }

        // Überträgt eine Namensänderung eines Teilnehmers auf die Maßnahmen der Alarmaktionen (GSSI-Maßnahmen ausgenommen)
        public static void RenameSubscriberReferences(string oldName, string newName)
        {
            bool changed = false;
            // Saves the action list once at the end, and only if a step was renamed.
            foreach (var action in Class.AlarmActions.AlarmAction.ActionList)
            {
                if (action._Massnahmen == null) continue;
                foreach (var step in action._Massnahmen)
                {
                    // GSSI steps refer to talk groups rather than subscribers, so they keep their
                    // names.
                    if (step.IsGssi) continue;
                    if (string.Equals(step.Name, oldName, StringComparison.OrdinalIgnoreCase))
                    {
                        step.Name = newName;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                Class.AlarmActions.AlarmAction.SaveJson();
            }
        }

        // Sucht einen Teilnehmer über die primäre oder eine weitere ISSI
        public static Subscriber GetSubscriberFromIssi(int? issi)
        {
            try
            {
                // Null, 0 and negative numbers return null without a search.
                if (!(issi.HasValue && issi.Value > 0))
                    return null;
                // Primärnummer
                var sub = SubscriberList.FirstOrDefault(s => s._Issi == issi);
                // A primary match anywhere in the list takes precedence over a subscriber that
                // holds the number among its additional ISSIs.
                if (sub != null) return sub;
                // Weitere Nummern eines Teilnehmers
                return SubscriberList.FirstOrDefault(s => s._MoreIssis.Contains(issi.Value));
            }
            catch (Exception ex) { Log.AddLine(ex.ToString(), Log.Mode.most, Log.type.none, null, null, default(TimeSpan), null, "LOG_SUBSCRIBER_ISSI_FAILED"); return null; }
        }

        public static Subscriber ByGuid(string guid)
        {
            if (string.IsNullOrWhiteSpace(guid)) return null;
            string g = guid.Trim();
            // Subscribers with a blank GUID are excluded, so a blank stored value can never match.
            // The comparison ignores case.
            return SubscriberList.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s._Guid) &&
                string.Equals(s._Guid, g, StringComparison.OrdinalIgnoreCase));
        }

        // Erst über die GUID, sonst über den Namen
        public static Subscriber Resolve(string guid, string name)
        {
            // A GUID hit wins. Otherwise the name is tried through ByAnyName, and a blank name
            // gives null.
            var byGuid = ByGuid(guid);
            if (byGuid != null) return byGuid;
            return string.IsNullOrWhiteSpace(name) ? null : ByAnyName(name);
        }

        // Bestehende GUID bleibt; eine neu erzeugte GUID wird beim naechsten Schreiben gespeichert.
        public string EnsureGuid()
        {
            // Returns the existing or newly generated value, so callers can use the result as a
            // stable key.
            if (string.IsNullOrWhiteSpace(_Guid)) _Guid = Guid.NewGuid().ToString();
            return _Guid;
        }

        // Migration beim Laden: leere oder doppelte GUIDs bekommen eine neue ID, Gruppenzuordnungen
        // werden bereinigt; bei Änderung wird sofort zurückgeschrieben.
        public static void MigrateGuids()
        {
            bool changed = false;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in SubscriberList)
            {
                // HashSet.Add returns false for a repeat, so the first subscriber with a given
                // GUID keeps it and each later duplicate gets a new one. Comparison ignores case.
                if (string.IsNullOrWhiteSpace(s._Guid) || !seen.Add(s._Guid))
                {
                    s._Guid = Guid.NewGuid().ToString(); seen.Add(s._Guid); changed = true;
                }
                // Order matters. Group names are first refreshed from their GUIDs, then cut down
                // to one group, and the links are then rebuilt from that single name.
                if (s.RepairGroupNames()) changed = true;
                if (s.ReduceToSingleGroup()) changed = true;
                if (s.ApplyGroupNames()) changed = true;
            }
            if (changed) WriteUser();
        }

        // Mehrere Gruppen werden auf die erste Gruppe reduziert.
        public bool ReduceToSingleGroup()
        {
            // Uses the split and trimmed Groups, so "A; B|C" becomes "A". A single group or none
            // leaves _group unchanged and returns false.
            var groups = Groups.ToList();
            if (groups.Count <= 1) return false;
            _group = groups[0];
            return true;
        }

        // GUID bleibt Primärschlüssel; der Name bleibt als Kompatibilitätswert.
        public bool ApplyGroupNames()
        {
            var wanted = new List<GroupLink>();
            foreach (var name in Groups)
            {
                // A name with no matching monitor group is still linked, but with a null GUID. For
                // known groups EnsureGuid may create a GUID, which WriteUser saves through
                // GroupsOnMonitor.WriteIfGuidsAdded.
                var group = GroupsOnMonitor.ByName(name);
                wanted.Add(new GroupLink { Guid = group == null ? null : GroupsOnMonitor.EnsureGuid(group), Name = name });
            }
            // The lists are compared position by position through the indexed Where overload and
            // LinkDiffers. The same links in a different order therefore count as a change and
            // replace _GroupLinks.
            bool changed = wanted.Count != _GroupLinks.Count ||
                           wanted.Where(LinkDiffers).Any();
            if (!changed) return false;
            _GroupLinks = wanted;
            return true;
        }

        // Gleicht die Gruppennamen anhand der GUID an und baut _group daraus neu auf.
        public bool RepairGroupNames()
        {
            // Links whose GUID no longer resolves keep their stored name.
            if (_GroupLinks.Count == 0) return false;
            bool changed = false;
            foreach (var link in _GroupLinks)
            {
                var group = GroupsOnMonitor.ByGuid(link.Guid);
                if (group == null) continue;
                if (!string.Equals(link.Name, group._GroupName, StringComparison.Ordinal))
                {
                    link.Name = group._GroupName; changed = true;
                }
            }
            if (!changed) return false;
            // _group is rebuilt from all link names, including unchanged ones, joined with ',' and
            // with empty names left out.
            _group = string.Join(",", _GroupLinks.Select(x => (x.Name ?? string.Empty).Trim()).Where(x => x.Length > 0));
            return true;
        }

        public static Subscriber GetSubscriberFromName(string Name)
        {
            try
            {
                foreach (Subscriber sub in SubscriberList)
                {
                    // Exact, case-sensitive comparison with the combined name. ByAnyName is the
                    // case-insensitive alternative that also accepts DisplayName.
                    if (sub._Name == Name)
                        return sub;
                }
            }
            catch (Exception ex) { Log.AddLine(Convert.ToString(ex), Log.Mode.most, Log.type.none, null, null, default(TimeSpan), null, "LOG_SUBSCRIBER_NAME_FAILED"); }
            return null;
        }

        // Sucht über den zusammengesetzten Namen oder den Anzeigenamen.
        public static Subscriber ByAnyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string clean = name.Trim();
            // The combined _Name is tried across the whole list before any DisplayName is checked.
            return SubscriberList.FirstOrDefault(s => string.Equals(s._Name, clean, StringComparison.OrdinalIgnoreCase)) ??
                SubscriberList.FirstOrDefault(s => string.Equals(s.DisplayName, clean, StringComparison.OrdinalIgnoreCase));
        }

        // Fahrzeuge werden über ISSI oder vorhandenen Namen wiederverwendet und nur dann neu angelegt, wenn noch kein Eintrag vorhanden ist.
        public static Subscriber GetOrCreateForVehicle(int issi, string name)
        {
            // An ISSI of 0 skips the number lookup and goes straight to the name.
            Subscriber existing = issi != 0 ? GetSubscriberFromIssi(issi) : null;
            if (existing == null) existing = GetSubscriberFromName(name);
            if (existing != null) return existing;
            // The new entry is saved straight away, which also publishes it and raises
            // ListChanged.
            existing = new Subscriber { _Issi = issi, _Name = name };
            SubscriberList.Add(existing);
            WriteUser();
            return existing;
        }

        /// <summary>
        /// Stand der Rückmeldungen für die Rückmeldeanzeige (Text, Anzahl); 0 am Alarmende setzt die
        /// Absagen zurück.
        /// </summary>
        public static Task RAHttpInput(string text, int count)
        {
            // A count of 0 marks the end of an alarm, so every subscriber's cancel flag is
            // cleared. Other counts are only logged. The work is synchronous and the returned task
            // is already complete.
            if (count == 0)
                foreach (var sub in SubscriberList) sub.cancel_alarm = false;
            Log.AddLine("Rückmeldungen: " + text + " " + count, Log.Mode.all);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The background task only builds a delegate. Cards, replies and remembered responses
        /// change only when the caller invokes the returned Action.
        /// </summary>
        public static Task<Action> UnVisibleAllSubscriber() { return Task.Run<Action>(() =>
        {
            return () =>
            {
                foreach (var sub in SubscriberList) { sub.SetCardVisible(false); sub.response.Clear(); }
                Alarmmonitor.Class.Alarm.StatusChangeProcessor.ForgetResponses();
            };
        }
        ); }

        /// <summary>
        /// The returned delegate shows every card, resets the feedback labels to ModulGray, and
        /// clears replies and remembered responses.
        /// </summary>
        public static Task<Action> VisibleAllSubscriber() { return Task.Run<Action>(() =>
        {
            return () =>
            {
                foreach (var sub in SubscriberList)
                {
                    sub.SetCardVisible(true);
                    sub.SetFeedbackColor(MonitorColors.ModulGray);
                    sub.response.Clear();
                }
                Alarmmonitor.Class.Alarm.StatusChangeProcessor.ForgetResponses();
            };
        }
        ); }

        /// <summary>
        /// Builds the same delegate as VisibleAllSubscriber. Nothing changes until the caller
        /// invokes the returned Action.
        /// </summary>
        public static Task<Action> SimulateResponse() { return Task.Run<Action>(() =>
        {
            return () =>
            {
                foreach (var sub in SubscriberList)
                {
                    sub.SetCardVisible(true);
                    sub.SetFeedbackColor(MonitorColors.ModulGray);
                    sub.response.Clear();
                }
                Alarmmonitor.Class.Alarm.StatusChangeProcessor.ForgetResponses();
            };
        }
        ); }

        public static void ChangeAvailability()
        {
            // If called off the UI thread it reposts itself to the dispatcher and returns, so the
            // labels below are only changed on the UI thread.
            var uiDispatcher = System.Windows.Application.Current?.Dispatcher;
            if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            {
                uiDispatcher.BeginInvoke(new Action(ChangeAvailability));
                return;
            }
            // Maps numeric status values to their configured colours. Later Status entries with
            // the same value overwrite earlier ones.
            var colorsBySemanticValue = new Dictionary<int, System.Drawing.Color>();
            foreach (var status in Status.StatusList)
            {
                // Status._status darf dezimal oder hexadezimal sein.
                int statusValue = int.TryParse(status._status, out int decimalStatus) ? decimalStatus : (int)Functions.HexToInt(status._status ?? string.Empty);
                // A status string is parsed as decimal first and otherwise as hex. A result of 0
                // is skipped unless the text is literally "0", so a string that yields 0 gets no
                // colour.
                if (statusValue == 0 && status._status != "0") continue;
                colorsBySemanticValue[statusValue] = System.Drawing.ColorTranslator.FromHtml(status._Color ?? string.Empty);
            }
            // Group totals are recounted before the available members are counted against them.
            MonitorGroup.RecountTotals();
            var groups = MonitorGroup.MonitorGroupsList;
            int[] availableByGroup = new int[groups.Count];
            int activeResponses = 0;
            foreach (var sub in SubscriberList)
            {
                // Colours are applied to every subscriber with cards, available or not. A status
                // without a configured colour leaves the labels as they are.
                if (sub.HasCards && colorsBySemanticValue.TryGetValue(sub._StatusValue, out var color)) sub.SetAvailabilityColor(color);
                // Only subscribers that are available by status and have count_or_not set are
                // counted.
                if (!Status.IsAvailable(sub._StatusValue) || !sub.count_or_not) continue;
                bool countedByGroup = false;
                // A subscriber in several monitor groups adds one to each of them, but
                // activeResponses counts each subscriber once.
                for (int i = 0; i < groups.Count; i++)
                {
                    if (!sub.IsInGroup(groups[i]._Name)) continue;
                    availableByGroup[i]++; countedByGroup = true;
                }
                if (countedByGroup) activeResponses++;
            }
            for (int i = 0; i < groups.Count; i++)
            {
                groups[i].count_avail = availableByGroup[i];
                // During an active alarm, count_avail is still updated but the labels and the
                // total counter keep their alarm content.
                if (!FormMonitor.AlarmIsActive)
                {
                    string responseText = string.Empty;
                    if (groups[i].count > 0)
                    {
                        // For example, 3 available out of 8 members shows "3/8". A group with no
                        // members shows an empty label.
                        responseText = availableByGroup[i].ToString() + "/" + groups[i].count.ToString();
                    }
                    else responseText = string.Empty;
                    groups[i].LblValueMain.Text = responseText;
                    if (groups[i].LblValueSScreen != null) groups[i].LblValueSScreen.Text = responseText;
                }
            }
            // Gesamtzähler nur außerhalb eines Alarms aktualisieren
            if (!FormMonitor.AlarmIsActive && frm != null)
                frm.ResponseCounterText = FormMonitor.FormatResponseCounter(activeResponses, MonitorGroup.CountTotal);
            // Runs in every case, during an alarm as well.
            frm?.ShowInactiveReceivers();
        }

        // Speichert einen neuen Status für die ISSI, verteilt ihn im Netz und meldet ihn an DIVERA/BrivoZa.
        public static void SaveAvailability(int issi, string value)
        {
            foreach (Subscriber subs in SubscriberList)
            {
                // Every subscriber holding this ISSI, as primary or additional number, receives
                // the status.
                if (subs.HasIssi(issi))
                {
                    if (subs.ProcessIncomingData == false)
                    {
                        continue;
                    }

                    // Convert.ToInt32 throws on non-numeric text. Nothing above catches it, so the
                    // exception reaches the caller.
                    subs._StatusValue = Convert.ToInt32(value);
                    subs._StatusTimeStamp = DateTime.Now;
                    // The new status is shared over the network before any external forwarding.
                    StatusNetwork.Distribute(subs, subs._StatusValue, subs._StatusTimeStamp.Value);
                    // Outside an alarm the status is always forwarded. During an alarm it is
                    // forwarded only if Settings.SendAvailabilityToDIVERA is set.
                    if (FormMonitor.AlarmIsActive == true && Settings.SendAvailabilityToDIVERA == true ||
                        FormMonitor.AlarmIsActive == false)
                    {
                        foreach (Status stat in Status.StatusList)
                        {
                            // Matches Status entries whose _status text equals the decimal status.
                            // Every matching entry triggers a send for each key that HasKey
                            // accepts.
                            if (stat._status == Convert.ToString(subs._StatusValue))
                            {
                                if (HasKey(subs.divera_key)) DiveraDispatcher.SendStatusAsync(subs.divera_key, stat._diveraStatus, default);
                                if (HasKey(subs.BrivoZaKey)) BrivoZaClient.RegisterAccessKeyAsync(subs.BrivoZaKey, !string.IsNullOrWhiteSpace(stat._status) ? stat._status : stat._statusDecimal.ToString(), stat._statusName, subs._Name);
                            }
                        }
                    }
                }
            }
            // Runs once after all matches, even if no subscriber held the ISSI.
            ChangeAvailability();
        }
        /// <summary>
        /// Resends the current status of every subscriber for each key that HasKey accepts,
        /// regardless of alarm state. Only the first matching Status entry is used per subscriber.
        /// </summary>
        public static void RefreshDIVERA() { foreach (Subscriber subs in SubscriberList) { foreach (Status stat in Status.StatusList) { if (stat._status == Convert.ToString(subs._StatusValue)) { if (HasKey(subs.divera_key)) DiveraDispatcher.SendStatusAsync(subs.divera_key, stat._diveraStatus, default); if (HasKey(subs.BrivoZaKey)) BrivoZaClient.RegisterAccessKeyAsync(subs.BrivoZaKey, !string.IsNullOrWhiteSpace(stat._status) ? stat._status : stat._statusDecimal.ToString(), stat._statusName, subs._Name); break; } } } }
        // Lädt die Teilnehmerliste aus der JSON-Datei
        public static void ReadJson()
        {
            try
            {
                // A missing file is a normal first start and yields an empty list without logging.
                if (!File.Exists(UserDataFile))
                {
                    SubscriberList = new List<Subscriber>();
                    return;
                }
                var options = new JsonSerializerOptions { IncludeFields = true };
                SubscriberList = JsonSerializer.Deserialize<List<Subscriber>>(File.ReadAllText(UserDataFile), options) ?? new List<Subscriber>();
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.ToString(), Log.Mode.most, Log.type.none, null, null, default(TimeSpan), null, "LOG_SUBSCRIBER_LOAD_FAILED");
                // The unreadable file is copied to a timestamped .bak before the list is emptied,
                // because the next WriteUser replaces the file. The copy never overwrites an
                // existing backup.
                try
                {
                    // Unlesbare Datei sichern, bevor sie beim nächsten Speichern ersetzt wird
                    if (File.Exists(UserDataFile)) File.Copy(UserDataFile, UserDataFile + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", false);
                }
                catch (Exception copyEx)
                {
                    Log.AddLine(copyEx.ToString(), Log.Mode.most, Log.type.none, null, null, default(TimeSpan), null, "LOG_SUBSCRIBER_LOAD_FAILED");
                }
                // SubscriberList is replaced, not cleared, so references to the old list object
                // stay with the old content.
                SubscriberList = new List<Subscriber>();
            }
        }

        // Prüft, ob die Qualifikations-GUID zugeordnet ist
        public bool HasQualification(string guid)
        {
            // A blank GUID is never assigned. The comparison ignores case.
            return !string.IsNullOrWhiteSpace(guid) &&
                _Qualifications.Any(g => string.Equals(g, guid, StringComparison.OrdinalIgnoreCase));
        }
        // Zugeordnete Qualifikationen, sortiert nach Bit; unbekannte GUIDs entfallen.
        public IEnumerable<Form.SettingsUI.FormQualification.Qualification> QualificationEntries() =>
            _Qualifications
                .Select(Form.SettingsUI.FormQualification.Qualification.ByGuid)
                .Where(q => q != null)
                .OrderBy(q => q.Bit);

        // Überführt die alte Bitmaske in die Liste der Qualifikations-GUIDs
        public static void MigrateQualifications()
        {
            bool changed = false;
            foreach (var sub in SubscriberList)
            {
                if (sub._QualificationMask == 0) continue;
                if (sub._Qualifications.Count == 0)
                {
                    // Runs only when the list is still empty, so existing GUIDs are never mixed
                    // with the old mask. For example, mask 5, binary 101, looks up bits 0 and 2.
                    for (int bit = 0; bit < 64; bit++)
                    {
                        // Tests one bit at a time. Bits with no known qualification, or with an
                        // empty GUID, are skipped.
                        if (((sub._QualificationMask >> bit) & 1UL) != 1UL) continue;
                        string guid = Form.SettingsUI.FormQualification.Qualification.ByBit(bit)?.Guid;
                        if (!string.IsNullOrEmpty(guid) && !sub.HasQualification(guid)) sub._Qualifications.Add(guid);
                    }
                }
                // The mask is cleared in every case so that the migration runs only once per
                // subscriber. Any nonzero mask therefore leads to a save.
                sub._QualificationMask = 0;
                changed = true;
            }
            if (changed) WriteUser();
        }

        // Speichert die Teilnehmerliste über eine temporäre Datei und verteilt den neuen Stand
        public static void WriteUser()
        {
            try
            {
                // Fills missing GUIDs and refreshes the group links before serializing, so the
                // file always carries them.
                foreach (var sub in SubscriberList)
                {
                    sub.EnsureGuid();
                    sub.ApplyGroupNames();
                }
                // Must come after the loop, because ApplyGroupNames may have created GUIDs for
                // monitor groups that also need saving.
                GroupsOnMonitor.WriteIfGuidsAdded();
                var options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
                string json = JsonSerializer.Serialize(SubscriberList, options);
                // The full JSON is written to the .tmp file first. The target is then swapped with
                // File.Replace, or moved into place on the first save, so a failed write never
                // truncates the existing file.
                lock (UserFileLock)
                {
                    string tempFile = UserDataFile + ".tmp";
                    File.WriteAllText(tempFile, json);
                    if (File.Exists(UserDataFile)) File.Replace(tempFile, UserDataFile, null);
                    else File.Move(tempFile, UserDataFile);
                }
                // Settings are reloaded and listeners notified only after a successful write. Any
                // exception skips them and is only logged.
                Settings.LoadXML();
                ListChanged?.Invoke();
                CallNetwork.PublishServerData();
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.ToString(), Log.Mode.most, Log.type.none, null, null, default(TimeSpan), null, "LOG_SUBSCRIBER_SAVE_FAILED");
            }
        }

        // Name zur ISSI, sonst die ISSI selbst
        public static string GetNameFromIssi(int issi)
        {
            // Takes the first subscriber holding the ISSI as primary or additional number. With no
            // match or an empty name the ISSI itself is returned as text.
            string name = string.Empty;
            try
            {
                foreach (Subscriber sub in SubscriberList)
                {
                    if (sub.HasIssi(issi))
                    {
                        name = sub._Name;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddLine(Convert.ToString(ex), Log.Mode.most, Log.type.none, null, null, default(TimeSpan), null, "LOG_SUBSCRIBER_ISSI_NAME_FAILED");
                name = Convert.ToString(issi);
            }
            if (name == string.Empty)
            {
                name = Convert.ToString(issi);
            }
            return name;
        }

        /// <summary>
        /// Links a group name to the monitor group's GUID. Guid stays null when no monitor group
        /// had that name when the link was built.
        /// </summary>
        public class GroupLink
        {
            public string Guid { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// A status string with its time, stored in response. status starts as null.
        /// </summary>
        public class Reply
        {
            public string status { get; set; } = null;
            public DateTime timestamp { get; set; }
        }
    }
}
