/*
 * Runs the configured triggers for one event. Process matches each trigger against the event type
 * and context through TriggerMatcher.Match and awaits Execute for every match, in list order.
 * Execute passes each action string of the trigger to AlarmAction.Evaluate in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Localization;
using Alarmmonitor.Class.AlarmActions;

namespace Alarmmonitor.Class.Trigger
{
    public static class TriggerEngine
    {
        /// <summary>Statuswert eines Ereignisses, das keine Statusmeldung ist (z. B. eine Position).</summary>
        public const string SystemStatusValue = "System";

        public static async Task Process(TriggerEventType type, TriggerContext ctx = null)
        {
            // Iterating a copy keeps changes made to TriggerList while actions are awaited out of
            // this pass.
            foreach (var trigger in TriggerManager.TriggerList.ToArray())
            {
                if (!TriggerMatcher.Match(trigger, type, ctx))
                {
                    continue;
                }

                // Awaited one at a time, so a trigger's actions finish before the next trigger is
                // checked.
                await Execute(trigger, ctx);
            }
        }

        public static async Task Execute(TriggerItem trigger, TriggerContext ctx)
        {
            if (trigger == null)
            {
                return;
            }

            // A trigger with null Actions runs nothing.
            var actions = (trigger.Actions ?? new List<string>()).ToArray();

            foreach (string action in actions)
            {
                // With a null context the call gets the default sender name, IsTetra false, Issi
                // -1 and both permission flags false.
                await AlarmAction.Evaluate(
            ctx?.SenderName ?? StringTable.GetDefaultSenderName(),
            ctx?.IsTetra ?? false,
            action,
            ctx?.Issi ?? -1,
            ctx?.IsAllowed ?? false,
            StringTable.GetCachedString20(),
            ctx?.IgnorePermissions ?? false,
            false,
            ctx,
            null
        );
            }
        }
    }
}
