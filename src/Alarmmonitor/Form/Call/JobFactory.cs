/*
 * Turns the selections of the FormJob dialog into an AlarmJobData. TypeTextOf checks the dialog's
 * type flags in a fixed order, and the first one set wins, so Callout takes priority if several
 * are set. FromDialog uses that localized text as the job type and fills the common fields. It
 * then sets target fields according to the kind of target selected. It returns null when no type
 * is chosen, or when the type needs a target and none is selected.
 */
using Alarmmonitor.Form.Alarm;
using System.Runtime.Versioning;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Erzeugt einen AlarmJobData aus dem Auftrag-Dialog.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class JobFactory
    {
        /// <summary>Klartext-Typname; leer, wenn keine Art gewählt ist.</summary>
        public static string TypeTextOf(FormJob dlg)
            => dlg.IsCalloutSelected ? Class.Language.GetLangString("Call_FormJob_Callout") :
               dlg.IsBrivoZaSelected ? Class.Language.GetLangString("Call_FormJob_BrivoZa") :
               dlg.IsSDSSelected ? Class.Language.GetLangString("Call_FormJob_SDS") :
               dlg.IsMSDSSelected ? Class.Language.GetLangString("Call_FormJob_MSDS") :
               dlg.IsEmailSelected ? Class.Language.GetLangString("Call_FormJob_EMail") :
               dlg.IsAnnounceCallSelected ? Class.Language.GetLangString("Call_FormJob_AnnounceCall") :
               dlg.IsFuenftonSelected ? Class.Language.GetLangString("Call_FormJob_Fuenfton") :
               dlg.IsDIVERAAlarmSelected ? Class.Language.GetLangString("Call_FormJob_DiveraAlarm") :
               dlg.IsDIVERAInfoSelected ? Class.Language.GetLangString("Call_FormJob_DiveraInfo") : "";

        /// <summary>
        /// AlarmJobData aus dem Dialog – <c>null</c>, wenn Art oder Ziel fehlt.
        /// </summary>
        public static AlarmJobData FromDialog(FormJob dlg, string bearbeiter)
        {
            string type = TypeTextOf(dlg);
            // With no type selected, nothing is built.
            if (string.IsNullOrWhiteSpace(type)) return null;

            // Device key and repeat count are taken only when the dialog reports support for them;
            // otherwise they are "" and null.
            var job = new AlarmJobData
            {
                Type = type,
                Status = Class.Language.GetLangString("Call_Job_Status_Eingestellt"),
                ZugewiesenAm = System.DateTime.Now,
                Bearbeiter = bearbeiter,
                SeverityId = dlg.SelectedSeverityId,
                SeverityName = dlg.SelectedSeverityName,
                UserAnswer = dlg.SelectedUserAnswer,
                DeviceKey = dlg.SupportsSendDevice ? dlg.SelectedDeviceKey : "",
                Repeat = dlg.SupportsRepeat ? (int?)dlg.SelectedRepeat : null,
                Confirmation = dlg.WantsConfirmation,
                BrivoZaToo = dlg.WantsBrivoZaToo
            };

            // Types whose localized text begins with the localized "no target" token need no
            // target. The comparison is ordinal, so it is case-sensitive.
            bool keinZiel = type.StartsWith(Class.Language.GetLangString("Call_Job_Token_keinZiel"), System.StringComparison.Ordinal);
            if (keinZiel) return job;
            // Every other type requires a target.
            if (dlg.SelectedTarget == null) return null;

            // A "self" target adds no target fields to the job.
            if (dlg.SelectedTarget.Kind == FormJob.JobTargetKind.Selbst)
                return job;
            if (dlg.SelectedTarget.Kind == FormJob.JobTargetKind.Fuenfton)
            {
                // A missing Fuenfton entry leaves a null id and an empty name.
                job.FuenftonId = dlg.SelectedTarget.Fuenfton?.Id;
                job.SubscriberName = dlg.SelectedTarget.Fuenfton?.Name ?? "";
            }
            else if (dlg.SelectedTarget.Kind == FormJob.JobTargetKind.Subscriber)
            {
                var sub = dlg.SelectedTarget.Subscriber;
                job.SubscriberName = sub?._Name ?? "";
                // A blank GUID is stored as null, so only a real GUID identifies the subscriber.
                job.SubscriberGuid = string.IsNullOrWhiteSpace(sub?._Guid) ? null : sub._Guid;
            }
            else
            {
                // Any remaining kind is treated as a GSSI group target; a missing group yields 0
                // and an empty sub-address.
                job.IsGssi = true;
                job.Gssi = dlg.SelectedTarget.Gssi?._GSSI ?? 0;
                job.Sub = dlg.SelectedTarget.Gssi?._SubAdresse ?? "";
            }
            return job;
        }
    }
}
