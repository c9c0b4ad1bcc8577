/*
 * Keeps the list of alarm actions, loads and saves it as indented JSON, and maps names and stored
 * references to actions. Evaluate is the entry point for running an action: it looks the action up
 * by name and stops on a paused action or a missing TETRA permission. It then fills the text
 * placeholders once and runs each measure through RunMeasure, which picks the radio target and
 * dispatches by measure type. A measure of type Aktion re-enters Evaluate for another action, with
 * permissions skipped and the same context and alarm.
 */
using System.Text.Json.Serialization;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.Trigger;
using Alarmmonitor.Form;

namespace Alarmmonitor.Class.AlarmActions
{
    /// <summary>Was eine Massnahme einer Alarmaktion tut.</summary>
    public enum MeasureType { Aktion, StandardSDS, FlashSDS, CallOut, Status, Mail, Telegram, StatusReport }

    /// <summary>
    /// Eine Alarmaktion: ein Text (mit Platzhaltern) und die Massnahmen, die ihn senden oder
    /// weitere Aktionen starten. Trigger, Haussteuerung, Kalender, HTTP-API und Bediener starten
    /// sie ueber <see cref="Evaluate"/>. Gespeichert in data/AlarmActions.json.
    /// </summary>
    public class AlarmAction
    {
        /// <summary>Verweis auf eine Aktion ueber ihre Id, mit dem Namen als Rueckfall.</summary>
        public class ActionRef
        {
            /// <summary>
            /// May be empty in references that carry only a name; Resolve then falls back to Name.
            /// </summary>
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Replaced as a whole by ReadJson. ById and ByName scan it in order and return the first
        /// match.
        /// </summary>
        public static List<AlarmAction> ActionList = new();
        /// <summary>
        /// A relative path, so it resolves against the current working directory. SaveJson creates
        /// the data folder if it is missing.
        /// </summary>
        private static readonly string FilePath = Path.Combine("data", "AlarmActions.json");

        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string _Name { get; set; } = string.Empty;
        [JsonIgnore] public string Name { get => _Name; set => _Name = value; }
        /// <summary>Der Nachrichtentext; Platzhalter werden beim Ausloesen ersetzt.</summary>
        public string _Text { get; set; } = string.Empty;
        public List<Measure> _Massnahmen { get; set; } = new();

        /// <summary>Pausiert (Revision): die Aktion wird nicht ausgefuehrt, bis ReactivateAt erreicht ist.</summary>
        public bool IsDisabled { get; set; }
        public string? DisabledBy { get; set; }
        public DateTime? ReactivateAt { get; set; }
        /// <summary>Auf diesem Rechner ausfuehrbar, also nicht pausiert.</summary>
        [JsonIgnore] public bool _enabled => !IsDisabled;

        public override string ToString() => _Name;

        // ---------------- Liste ----------------

        public static void ReadJson()
        {
            try
            {
                // A file that deserializes to null yields an empty list, never null.
                ActionList = File.Exists(FilePath) ? Json.Read<List<AlarmAction>>(File.ReadAllText(FilePath)) ?? new() : new();
            }
            catch (Exception ex)
            {
                Log.AddLine("AlarmAction.ReadJson: " + ex.Message, Log.Mode.minimal);
                // Unlesbare Datei sichern, bevor sie beim naechsten Speichern ersetzt wird
                Functions.CopyAside(FilePath);
                ActionList = new();
            }
        }

        public static void SaveJson()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists. Any write failure
                // is logged and swallowed.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, Json.WriteIndented(ActionList));
            }
            catch (Exception ex)
            {
                Log.AddLine("AlarmAction.SaveJson: " + ex.Message, Log.Mode.minimal);
            }
        }

        public static AlarmAction? ById(string? id) =>
            string.IsNullOrWhiteSpace(id) ? null : ActionList.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The search name is trimmed and compared without case against the stored names.
        /// </summary>
        private static AlarmAction? ByName(string? name) =>
            string.IsNullOrWhiteSpace(name) ? null : ActionList.FirstOrDefault(a => string.Equals(a._Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Erst ueber die Id, dann ueber den Namen.</summary>
        public static AlarmAction? Resolve(string? id, string? name) => ById(id) ?? ByName(name);

        /// <summary>Die aktuellen Namen zu den Verweisen; ein Verweis ohne Aktion behaelt seinen Namen, ohne Verweise gelten die Namen.</summary>
        public static List<string> NamesFromRefs(List<ActionRef>? refs, List<string>? names)
        {
            // Example: refs for actions A and B, where B no longer exists, give A's current name
            // and B's stored name. Blank names are dropped.
            if (refs == null || refs.Count == 0) return names ?? new List<string>();
            return refs.Select(r => Resolve(r.Id, r.Name)?._Name ?? r.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        }

        /// <summary>Verweise zu den Namen; ein Name ohne Aktion behaelt seinen alten Verweis, falls es einen gibt.</summary>
        public static List<ActionRef> RefsFromNames(List<string>? names, List<ActionRef>? refs)
        {
            var result = new List<ActionRef>();
            foreach (string name in names ?? new List<string>())
            {
                AlarmAction? action = ByName(name);
                ActionRef? old = refs?.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                // Example: a renamed action is found by its new name and gets a fresh reference. A
                // name with no matching action reuses an old reference of the same name, keeping
                // its Id, or else becomes a name-only reference.
                result.Add(action != null ? new ActionRef { Id = action.Id, Name = action._Name } : old ?? new ActionRef { Name = name });
            }
            return result;
        }

        /// <summary>Braucht die Aktion eine TETRA-Statusmeldung (sendet sie einen Status)? Solche Aktionen kann die Notrufabfrage nicht ausloesen.</summary>
        public static bool RequiereTetraStatus(string? name) =>
            ByName(name)?._Massnahmen.Any(m => m.Type == MeasureType.Status) == true;

        // ---------------- Ausloesen ----------------

        /// <summary>
        /// Fuehrt die Aktion aus: pausierte Aktionen sind gesperrt; ueber TETRA ausgeloest darf nur
        /// ein Teilnehmer mit dem Recht fuer diese Aktion (ausser mit <paramref name="ignorePermissions"/>).
        /// Der Text bekommt die Platzhalter des Ereignisses, dann laeuft jede Massnahme.
        /// </summary>
        public static async Task<ActionResult> Evaluate(string sender, bool isTetra, string actionName, int issi,
            bool emitSystemMessages = false, string operatorName = "", bool ignorePermissions = false, bool nested = false,
            TriggerContext? ctx = null, FullAlarmData? alarm = null)
        {
            var result = new ActionResult();
            // Lookup is by name, not by Id, so actionName must match the current name, ignoring
            // case and surrounding spaces.
            AlarmAction? action = ByName(actionName);
            if (action == null)
            {
                result.Message = "Alarmaktion unbekannt: " + actionName;
                Log.AddLine(result.Message, Log.Mode.minimal, "Aktion");
                return result;
            }
            if (action.IsDisabled)
            {
                result.BlockedByRevision = true;
                result.Message = "Alarmaktion pausiert" + (string.IsNullOrWhiteSpace(action.DisabledBy) ? "" : " von " + action.DisabledBy);
                Log.AddLine(action._Name + ": " + result.Message, Log.Mode.minimal, "Aktion");
                return result;
            }
            // The check applies only to TETRA triggers. The subscriber found by ISSI must list the
            // action's Id, so renaming an action keeps its permissions.
            if (isTetra && !ignorePermissions)
            {
                Subscriber? sub = Subscriber.GetSubscriberFromIssi(issi);
                if (sub == null || !sub.ActionPermissions.Contains(action.Id))
                {
                    result.NotAuthorized = true;
                    result.Message = "Keine Berechtigung fuer " + action._Name + " (ISSI " + issi + ")";
                    Log.AddLine(result.Message, Log.Mode.minimal, "Aktion");
                    return result;
                }
            }

            // A context passed in by the caller is kept as is, also for nested actions, so its
            // alarm text and sender data flow through the whole chain.
            ctx ??= new TriggerContext { SenderName = sender, Issi = issi, IsTetra = isTetra };
            // The text is built once and reused for every measure and every repetition.
            string text = Placeholders.Apply(action._Text, ctx.AlarmText ?? string.Empty, sender, action._Name, ctx, alarm) ?? string.Empty;

            Log.AddLine("Alarmaktion " + action._Name + " ausgeloest von " + sender + (string.IsNullOrWhiteSpace(operatorName) ? "" : " (" + operatorName + ")"),
                Log.Mode.minimal, "Aktion");
            if (emitSystemMessages)
                FormMonitor.AddMainListBoxStatic(action._Name, FormMonitor.MessageType.Aktion, FormMonitor.MessageDirection.Send, sender,
                    false, string.Empty, operatorName ?? string.Empty);

            // ToList iterates a snapshot, so the measure list may change during the awaits without
            // breaking the loop.
            foreach (Measure measure in action._Massnahmen.ToList())
            {
                // A Repeat of 0 or less still runs once, and a Repeat of 3 runs the measure three
                // times. A failing run is logged and the next one still starts.
                for (int i = 0; i < Math.Max(1, measure.Repeat); i++)
                {
                    try
                    {
                        await RunMeasure(measure, action, text, sender, emitSystemMessages, ctx, alarm);
                    }
                    catch (Exception ex)
                    {
                        Log.AddLine(action._Name + ": " + measure + ": " + ex.Message, Log.Mode.minimal, "Aktion");
                    }
                }
            }

            result.Executed = true;
            return result;
        }

        private static async Task RunMeasure(Measure measure, AlarmAction action, string text, string sender,
            bool emitSystemMessages, TriggerContext ctx, FullAlarmData? alarm)
        {
            var subs = new List<Subscriber>();
            var groups = new List<Gssi>();
            // A group target needs IsGssi and a number. A known group with the same number and
            // sub-address, compared without case, is reused; otherwise a bare Gssi is built.
            // Without a group, the subscriber is resolved by Guid and name, and an unresolved one
            // leaves both lists empty.
            if (measure.IsGssi && measure.Gssi.HasValue)
                groups.Add(Gssi.GssiList.FirstOrDefault(g => g._GSSI == measure.Gssi.Value && string.Equals(g._SubAdresse, measure.Sub ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                           ?? new Gssi { _GSSI = measure.Gssi.Value, _SubAdresse = measure.Sub ?? string.Empty });
            else if (Subscriber.Resolve(measure.SubscriberGuid!, measure.Name!) is Subscriber sub)
                subs.Add(sub);

            switch (measure.Type)
            {
                case MeasureType.Aktion:
                    // The nested call passes isTetra false and ignorePermissions true, so the
                    // permission check never applies to it, while a pause still stops it.
                    AlarmAction? next = Resolve(measure.ActionId, measure.Name);
                    // An action never starts itself, so a measure pointing back cannot loop.
                    if (next != null && next != action)
                        await Evaluate(sender, false, next._Name, -1, emitSystemMessages, string.Empty, true, true, ctx, alarm);
                    break;
                case MeasureType.StandardSDS:
                case MeasureType.FlashSDS:
                case MeasureType.CallOut:
                case MeasureType.Status:
                    var type = measure.Type switch
                    {
                        MeasureType.FlashSDS => SendMessage.SendType.FlashSDS,
                        MeasureType.CallOut => SendMessage.SendType.CallOut,
                        MeasureType.Status => SendMessage.SendType.Status,
                        _ => SendMessage.SendType.StandardSDS
                    };
                    // UserAnswer counts only when it is true; null and false both pass false.
                    await SendMessage.Send(text, type, subs, groups, measure.Confirmation, measure.UserAnswer == true, measure.SeverityId,
                        RadioDeviceResolver.Resolve(measure.DeviceKey));
                    break;
                case MeasureType.Mail:
                    await ActionMail.SendMails(subs, text, action._Name);
                    break;
                // Telegram and StatusReport ignore the resolved subscribers and groups.
                case MeasureType.Telegram:
                    await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.Action, SendMsgToTelegram.TextPicture.Text, text);
                    break;
                case MeasureType.StatusReport:
                    StatusReport.Send(sender, true, !emitSystemMessages, emitSystemMessages);
                    break;
            }
        }
    }
}
