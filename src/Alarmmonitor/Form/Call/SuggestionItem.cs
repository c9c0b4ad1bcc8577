using Alarmmonitor.Class;
using AlarmJobs;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Ein Eintrag der Schnellvorschläge im Auftrag-Erstellen-Dialog.
    /// </summary>
    public class SuggestionItem
    {
        /// <summary>Typ-Text des Auftrags.</summary>
        public string Type { get; set; }
        /// <summary>Ziel-Mitglied per GUID (wichtig bei gleichem Namen).</summary>
        public string SubscriberGuid { get; set; }
        /// <summary>Ziel-Mitglied per Namen.</summary>
        public string SubscriberName { get; set; }
        /// <summary>
        /// These stored target fields are passed to AlarmJobUtilities.Create in ToJob, together
        /// with Type and the subscriber fields.
        /// </summary>
        public string ActionId { get; set; }
        public string FuenftonId { get; set; }
        public bool IsGssi { get; set; }
        public int? Gssi { get; set; }
        public string Sub { get; set; }

        /// <summary>
        /// AlarmJobData auf Basis des Typs und der gespeicherten Zielfelder.
        /// </summary>
        public AlarmJobData ToJob()
            => AlarmJobUtilities.Create(Type, Language.GetLangString("Call_Job_Status_Eingestellt"), SubscriberName, IsGssi, Gssi, Sub,
                                        null, null, null, null, null, null, SubscriberGuid, ActionId, FuenftonId);

        /// <summary>Beschriftung des zugehörigen Auftrags.</summary>
        public override string ToString() => AlarmJobUtilities.BuildJobLabel(ToJob());
    }
}
