/*
 * Decides whether one trigger rule fits an event, using the event type and an optional context of
 * texts, status, vehicle, device, USB input and call number. Match returns false for a missing or
 * disabled rule. Otherwise it checks the rule flags that belong to that event type, then the
 * context values those flags ask for. The helpers compare trimmed text without regard to case and
 * treat null as empty. A device or call number field that is empty or holds the "not set" resource
 * text places no limit on the match.
 */
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.Trigger
{
    /// <summary>Die Ereignisse, auf die eine Trigger-Regel reagieren kann.</summary>
    public enum TriggerEventType
    {
        /// <summary>
        /// MonitorStart, AlarmEnded and PagerNoSignal match on the rule's flag alone; every other
        /// type also checks values from the context.
        /// </summary>
        MonitorStart, Alarm, AlarmEnded, Sds, TetraStatus, VehicleStatus, PositionUpdated, PagerNoSignal, UsbInput,
        CallIncoming, CallAnswered, CallEnded, CallMissed, CallAborted
    }

    /// <summary>Entscheidet, ob eine Trigger-Regel zu einem Ereignis passt.</summary>
    public static class TriggerMatcher
    {
        public static bool Match(TriggerItem trigger, TriggerEventType type, TriggerContext? ctx)
        {
            if (trigger == null || !trigger.Enabled) return false;
            // A missing context becomes an empty one, so every context value reads as null and is
            // compared as empty text.
            ctx ??= new TriggerContext();

            // For TetraStatus, && binds tighter than ||: either the TETRA status rule (all
            // statuses or an equal one) or the status value rule must fit, and the device must fit
            // in both cases. For Alarm, the excluding text is checked only after the required
            // texts pass. An empty VehicleStatus accepts any status. Event types without a case
            // give false.
            return type switch
            {
                TriggerEventType.MonitorStart => trigger.RunOnMonitorStart,
                TriggerEventType.AlarmEnded => trigger.RunOnAlarmEnd,
                TriggerEventType.Alarm => trigger.UseAlarm && MatchesText(ctx.AlarmText,
                    trigger.UseAlarmContains, trigger.AlarmContains, trigger.UseAlarmStartsWith, trigger.AlarmStartsWith)
                    && !(trigger.UseAlarmNotContains && Contains(ctx.AlarmText, trigger.AlarmNotContains)),
                TriggerEventType.Sds => trigger.UseSds && MatchesText(ctx.SdsText,
                    trigger.UseSdsContains, trigger.SdsContains, trigger.UseSdsStartsWith, trigger.SdsStartsWith),
                TriggerEventType.TetraStatus => (trigger.UseTetraStatus && (trigger.UseAllTetra || Same(trigger.TetraStatus, ctx.Status))
                                                 || trigger.UseStatusValue && Same(trigger.StatusValue, ctx.Status))
                                                && MatchesDevice(trigger.StatusSourceDevice, ctx.SourceDevice),
                TriggerEventType.VehicleStatus => trigger.UseVehicleStatus && MatchesVehicle(trigger, ctx.Vehicle)
                                                  && (string.IsNullOrWhiteSpace(trigger.VehicleStatus) || Same(trigger.VehicleStatus, ctx.VehicleStatus)),
                TriggerEventType.PositionUpdated => (trigger.UsePositionChanged || trigger.UseEmergency && ctx.EmergencySince.HasValue)
                                                    && MatchesVehicle(trigger, ctx.Vehicle),
                TriggerEventType.PagerNoSignal => trigger.PagerNoSignal,
                TriggerEventType.UsbInput => trigger.UseUsbInput && Same(trigger.UsbInput, ctx.UsbInput),
                TriggerEventType.CallIncoming => trigger.CallIncoming && MatchesNumber(trigger.CallNumber, ctx.CallNumber),
                TriggerEventType.CallAnswered => trigger.CallAnswered && MatchesNumber(trigger.CallNumber, ctx.CallNumber),
                TriggerEventType.CallEnded => trigger.CallEnded && MatchesNumber(trigger.CallNumber, ctx.CallNumber),
                TriggerEventType.CallMissed => trigger.CallMissed && MatchesNumber(trigger.CallNumber, ctx.CallNumber),
                TriggerEventType.CallAborted => trigger.CallAborted && MatchesNumber(trigger.CallNumber, ctx.CallNumber),
                _ => false
            };
        }

        /// <summary>
        /// Null and whitespace both become empty, so they compare equal to each other.
        /// </summary>
        private static bool Same(string? a, string? b) =>
            string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An empty part never matches, so an enabled "contains" check with no text fails, and an
        /// enabled "not contains" check with no text excludes nothing.
        /// </summary>
        private static bool Contains(string? text, string? part) =>
            !string.IsNullOrWhiteSpace(part) && (text ?? string.Empty).Contains(part.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Ohne gesetzte Textbedingung passt jeder Text; sonst muessen alle gesetzten passen.</summary>
        private static bool MatchesText(string? text, bool useContains, string? contains, bool useStartsWith, string? startsWith) =>
            (!useContains || Contains(text, contains))
            && (!useStartsWith || !string.IsNullOrWhiteSpace(startsWith) && (text ?? string.Empty).TrimStart().StartsWith(startsWith.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// UseAllVehicles matches even when the event has no vehicle; a null vehicle list matches
        /// nothing otherwise.
        /// </summary>
        private static bool MatchesVehicle(TriggerItem trigger, string? vehicle) =>
            trigger.UseAllVehicles || (trigger.Vehicles ?? new List<string>()).Any(v => Same(v, vehicle));

        /// <summary>Ein leeres oder nicht gesetztes Geraet passt zu jedem.</summary>
        private static bool MatchesDevice(string? device, string? source) =>
            string.IsNullOrWhiteSpace(device) || RadioDeviceOptionIsUnset(device) || Same(device, source);

        /// <summary>
        /// A rule field that holds the "not set" text from the trigger form resources counts as
        /// empty.
        /// </summary>
        private static bool RadioDeviceOptionIsUnset(string device) =>
            Same(device, Alarmmonitor.Form.Actions.FormTriggerResources.TriggerNot_set);

        /// <summary>Eine leere Nummer passt zu jedem Anruf; sonst zaehlt die Nummer ohne Schreibweise.</summary>
        private static bool MatchesNumber(string? wanted, string? number) =>
            string.IsNullOrWhiteSpace(wanted) || RadioDeviceOptionIsUnset(wanted)
            || Functions.NormalizePhoneNumber(wanted) == Functions.NormalizePhoneNumber(number ?? string.Empty);
    }
}
