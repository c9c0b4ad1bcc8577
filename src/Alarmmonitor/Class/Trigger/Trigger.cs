/*
 * Holds the alarm-monitor trigger rules and keeps them in a JSON settings file. Each TriggerItem
 * is a plain settings object: an on/off switch, condition flags with match strings, weekday
 * schedule fields, USB-input and phone-call conditions, and the actions to run. The actions are
 * stored both as names and as refs. TriggerManager keeps one process-wide TriggerList and a
 * loadFailed flag. Load replaces the list from disk and reconciles names and refs, Save writes it
 * back, and RenameAction and RemoveAction edit action names in every rule and then call Save.
 */
using Alarmmonitor.Class.AlarmActions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.Trigger
{
    /// <summary>
    /// Every backing field starts as false or an empty string or list, except _StatusValue, which
    /// starts as null. The properties only get and set their fields and do no checks.
    /// </summary>
    public class TriggerItem
    {
        /// <summary>
        /// Marked JsonIgnore, so it stays out of the settings file and goes back to
        /// DateTime.MinValue whenever a rule is loaded.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private DateTime _lastWeekScheduleRun = default;
        [JsonIgnore]
        public DateTime LastWeekScheduleRun
        {
            get => _lastWeekScheduleRun;
            set => _lastWeekScheduleRun = value;
        }

        /// <summary>
        /// Joins the names for display, so ["Siren", "Light"] becomes "Siren, Light". A null or
        /// empty list gives an empty string, not an exception.
        /// </summary>
        [JsonIgnore] public string ActionsText => Actions == null || Actions.Count == 0 ? string.Empty : string.Join(", ", Actions);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _name                = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _enabled               = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _runOnMonitorStart     = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useStatusValue        = false;
        /// <summary>
        /// The only string field that starts as null, so code reading StatusValue must allow for
        /// null as well as empty.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _StatusValue         = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _statusSourceDevice  = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useAllTetra           = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useTetraStatus        = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _tetraStatus         = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useAllVehicles        = false;
        /// <summary>
        /// Starts as an empty list, but the setter takes any list, including null, so readers
        /// cannot rely on this default.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private List<string> _vehicles      = new List<string>();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useEmergency          = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _usePositionChanged    = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useVehicleStatus      = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _vehicleStatus       = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useAlarm              = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useAlarmContains      = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _alarmContains       = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useAlarmStartsWith     = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _alarmStartsWith      = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useSds                 = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useSdsContains         = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _sdsContains          = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useSdsStartsWith        = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _sdsStartsWith         = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _pagerNoSignal          = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _wrongPassword          = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _weatherStationError    = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _waterLevelWarning1     = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _waterLevelWarning2     = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _pagerConnected         = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _pagerDisconnected      = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _serverConnected        = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _serverDisconnected     = false;
        /// <summary>
        /// The action names. TriggerManager keeps these in step with _actionRefs on Load and Save,
        /// and renames and removals edit this list in place.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private List<string> _actions        = new List<string>();
        /// <summary>
        /// The second form of the same action list. Save rebuilds it from the current names, so
        /// changes made only here are replaced on the next Save.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private List<AlarmAction.ActionRef> _actionRefs = new List<AlarmAction.ActionRef>();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _runOnAlarmEnd           = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useAlarmNotContains     = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _alarmNotContains      = string.Empty;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _weekScheduleTime = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _usbInput = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _callNumber = string.Empty;

        public string Name { get => _name; set => _name = value; }
        public bool Enabled { get => _enabled; set => _enabled = value; }
        public bool RunOnMonitorStart { get => _runOnMonitorStart; set => _runOnMonitorStart = value; }
        public bool UseStatusValue { get => _useStatusValue; set => _useStatusValue = value; }
        public string StatusValue { get => _StatusValue; set => _StatusValue = value; }
        public string StatusSourceDevice { get => _statusSourceDevice; set => _statusSourceDevice = value; }
        public bool UseAllTetra { get => _useAllTetra; set => _useAllTetra = value; }
        public bool UseTetraStatus { get => _useTetraStatus; set => _useTetraStatus = value; }
        public string TetraStatus { get => _tetraStatus; set => _tetraStatus = value; }
        public bool UseAllVehicles { get => _useAllVehicles; set => _useAllVehicles = value; }
        /// <summary>
        /// Stores the reference it is given, so the caller and this rule share one list afterward.
        /// </summary>
        public List<string> Vehicles { get => _vehicles; set => _vehicles = value; }
        public bool UseEmergency { get => _useEmergency; set => _useEmergency = value; }
        public bool UsePositionChanged { get => _usePositionChanged; set => _usePositionChanged = value; }
        public bool UseVehicleStatus { get => _useVehicleStatus; set => _useVehicleStatus = value; }
        public string VehicleStatus { get => _vehicleStatus; set => _vehicleStatus = value; }
        public bool UseAlarm { get => _useAlarm; set => _useAlarm = value; }
        public bool UseAlarmContains { get => _useAlarmContains; set => _useAlarmContains = value; }
        public string AlarmContains { get => _alarmContains; set => _alarmContains = value; }
        public bool UseAlarmStartsWith { get => _useAlarmStartsWith; set => _useAlarmStartsWith = value; }
        public string AlarmStartsWith { get => _alarmStartsWith; set => _alarmStartsWith = value; }
        public bool UseSds { get => _useSds; set => _useSds = value; }
        public bool UseSdsContains { get => _useSdsContains; set => _useSdsContains = value; }
        public string SdsContains { get => _sdsContains; set => _sdsContains = value; }
        public bool UseSdsStartsWith { get => _useSdsStartsWith; set => _useSdsStartsWith = value; }
        public string SdsStartsWith { get => _sdsStartsWith; set => _sdsStartsWith = value; }
        public bool PagerNoSignal { get => _pagerNoSignal; set => _pagerNoSignal = value; }
        public bool WrongPassword { get => _wrongPassword; set => _wrongPassword = value; }
        public bool WeatherStationError { get => _weatherStationError; set => _weatherStationError = value; }
        public bool WaterLevelWarning1 { get => _waterLevelWarning1; set => _waterLevelWarning1 = value; }
        public bool WaterLevelWarning2 { get => _waterLevelWarning2; set => _waterLevelWarning2 = value; }
        public bool PagerConnected { get => _pagerConnected; set => _pagerConnected = value; }
        public bool PagerDisconnected { get => _pagerDisconnected; set => _pagerDisconnected = value; }
        public bool ServerConnected { get => _serverConnected; set => _serverConnected = value; }
        public bool ServerDisconnected { get => _serverDisconnected; set => _serverDisconnected = value; }
        /// <summary>
        /// RenameAction and RemoveAction skip a rule whose list is null instead of creating one.
        /// </summary>
        public List<string> Actions { get => _actions; set => _actions = value; }
        /// <summary>
        /// Recomputed from Actions inside Save, so after a rename it follows the new names without
        /// being edited directly.
        /// </summary>
        public List<AlarmAction.ActionRef> ActionRefs { get => _actionRefs; set => _actionRefs = value; }
        public bool RunOnAlarmEnd { get => _runOnAlarmEnd; set => _runOnAlarmEnd = value; }
        public bool UseAlarmNotContains { get => _useAlarmNotContains; set => _useAlarmNotContains = value; }
        public string AlarmNotContains { get => _alarmNotContains; set => _alarmNotContains = value; }

        /// <summary>
        /// Display text for the enabled state: true shows as "On" and false as "Off".
        /// </summary>
        public string EnabledText => Enabled ? "On" : "Off";

        // Week schedule properties
        public bool UseWeekSchedule { get => _useWeekSchedule; set => _useWeekSchedule = value; }
        /// <summary>
        /// Each weekday has its own flag, and UseWeekSchedule switches the whole schedule.
        /// WeekScheduleTime is kept as free text; nothing here checks its format.
        /// </summary>
        public bool Monday { get => _monday; set => _monday = value; }
        public bool Tuesday { get => _tuesday; set => _tuesday = value; }
        public bool Wednesday { get => _wednesday; set => _wednesday = value; }
        public bool Thursday { get => _thursday; set => _thursday = value; }
        public bool Friday { get => _friday; set => _friday = value; }
        public bool Saturday { get => _saturday; set => _saturday = value; }
        public bool Sunday { get => _sunday; set => _sunday = value; }
        public string WeekScheduleTime { get => _weekScheduleTime; set => _weekScheduleTime = value; }
        /// <summary>
        /// Backing fields declared after their properties; C# does not depend on the declaration
        /// order.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useWeekSchedule = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _monday = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _tuesday = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _wednesday = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _thursday = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _friday = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _saturday = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _sunday = false;

        // USB-Eingabe
        public bool UseUsbInput { get => _useUsbInput; set => _useUsbInput = value; }
        /// <summary>
        /// The input value is a free string compared by other code; here it is only stored.
        /// </summary>
        public string UsbInput { get => _usbInput; set => _usbInput = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _useUsbInput = false;

        // Telefon-Trigger
        public bool CallIncoming { get => _callIncoming; set => _callIncoming = value; }
        /// <summary>
        /// The call conditions are independent flags, so one rule can react to several call events.
        /// CallNumber is a separate plain string.
        /// </summary>
        public bool CallAnswered { get => _callAnswered; set => _callAnswered = value; }
        public bool CallEnded { get => _callEnded; set => _callEnded = value; }
        public bool CallMissed { get => _callMissed; set => _callMissed = value; }
        public bool CallAborted { get => _callAborted; set => _callAborted = value; }
        public string CallNumber { get => _callNumber; set => _callNumber = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _callIncoming = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _callAnswered = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _callEnded = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _callMissed = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _callAborted = false;
    }

    /// <summary>
    /// Static state shared by the whole process, with no locking. Concurrent Load, Save or edits
    /// can interleave.
    /// </summary>
    public static class TriggerManager
    {
        /// <summary>
        /// Load replaces this list with a new instance, so a reference taken before Load keeps
        /// pointing at the old rules.
        /// </summary>
        public static List<TriggerItem> TriggerList { get; set; } = new List<TriggerItem>();

        /// <summary>
        /// Read once when the class is first used. A later change to SetPath.SettingsAlarmTrigger
        /// is not picked up.
        /// </summary>
        private static readonly string fileName = SetPath.SettingsAlarmTrigger;

        /// <summary>
        /// True only after Load hits its catch block. It tells Save to copy the unreadable file
        /// aside once before overwriting it.
        /// </summary>
        private static bool loadFailed;

        /// <summary>
        /// Resets loadFailed first, so a successful reload cancels a pending backup. A missing file
        /// gives an empty list with no error and no later backup.
        /// </summary>
        public static void Load()
        {
            try
            {
                loadFailed = false;
                if (!File.Exists(fileName))
                {
                    TriggerList = new List<TriggerItem>();
                    return;
                }

                string json = File.ReadAllText(fileName);
                // A file that parses to null, such as the literal null, also becomes an empty
                // list.
                TriggerList = Json.Read<List<TriggerItem>>(json) ?? new List<TriggerItem>();
                foreach (var t in TriggerList)
                {
                    // Names are derived from the refs first, with the stored names passed along.
                    // The refs are then rebuilt from the resulting names, so both lists leave Load
                    // built from the same names.
                    t.Actions = AlarmAction.NamesFromRefs(t.ActionRefs, t.Actions);
                    t.ActionRefs = AlarmAction.RefsFromNames(t.Actions, t.ActionRefs);
                }
            }
            catch
            {
                // Any read or parse failure leaves an empty rule list instead of throwing. The
                // broken file stays on disk and is copied aside by the next Save before it is overwritten.
                TriggerList = new List<TriggerItem>();
                loadFailed = true;
            }
        }

        /// <summary>
        /// Refreshes every rule's refs, serializes the list, makes the one-off backup if needed,
        /// then writes the file. The in-memory list is already changed before any of these steps
        /// can fail.
        /// </summary>
        public static void Save()
        {
            // Ensure refs are present for whatever names are currently stored
            foreach (var t in TriggerList)
            {
                t.ActionRefs = AlarmAction.RefsFromNames(t.Actions, t.ActionRefs);
            }
            // Serialized before the backup and the write, so a serialization error leaves both the
            // file and the .bak untouched.
            string json = Json.WriteIndented(TriggerList);
            // For example, a corrupt file makes Load return an empty list with loadFailed set. The
            // next Save copies the corrupt file to the same name plus ".bak", replacing any older
            // backup, and only then writes the new rules.
            if (loadFailed && File.Exists(fileName))
                File.Copy(fileName, fileName + ".bak", true);
            // Writes the whole file in one call and replaces its previous content. A failure
            // is passed on, so the caller can tell whether the rules were stored.
            File.WriteAllText(fileName, json);
            // Reached only if the write succeeds. After a failed write the flag stays set, and the
            // next Save tries the backup again.
            loadFailed = false;
        }

        /// <summary>
        /// Both names must be non-empty, otherwise nothing happens. Matching is ordinal and ignores
        /// case, so oldName "siren" also replaces "Siren" and "SIREN". Every occurrence in every
        /// rule is replaced.
        /// </summary>
        public static void RenameAction(string oldName, string newName)
        {
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName)) return;
            bool changed = false;
            foreach (var trigger in TriggerList)
            {
                if (trigger.Actions == null) continue;
                for (int i = 0; i < trigger.Actions.Count; i++)
                {
                    if (string.Equals(trigger.Actions[i], oldName, StringComparison.OrdinalIgnoreCase))
                    {
                        trigger.Actions[i] = newName;
                        changed = true;
                    }
                }
            }
            // Saves only when at least one name matched. Save then rebuilds the refs from the new
            // names, and any write error reaches the caller after the in-memory rename is done.
            if (changed) Save();
        }

        /// <summary>
        /// Unlike RenameAction there is no empty check. A null actionName matches only null
        /// entries, and an empty one matches only empty entries.
        /// </summary>
        public static void RemoveAction(string actionName)
        {
            bool changed = false;
            foreach (var trigger in TriggerList)
            {
                if (trigger.Actions == null) continue;
                // RemoveAll returns how many entries it removed, and the OR keeps changed true
                // once any rule lost an entry. For example, two rules that each hold "Siren" give
                // counts 1 and 1, so changed ends true, and duplicates within one rule are all
                // removed.
                changed |= trigger.Actions.RemoveAll(a => string.Equals(a, actionName, StringComparison.OrdinalIgnoreCase)) > 0;
            }
            // As with renaming, the file is written only when something was removed, and a failed
            // Save leaves the removal in memory.
            if (changed) Save();
        }
    }
}
