/*
 * Keeps a reusable alarm job setup for one contact (FuerGuid/FuerName) and converts it to and from
 * AlarmJobData field for field. ToJob builds a fresh pending job stamped with the current time and
 * the given processor. If ZielIstKontakt is set and a triggering subscriber is passed, that
 * subscriber replaces the stored subscriber name and GUID. FromJob does the reverse, and the two
 * display properties render a throwaway job or the stored target as text.
 */
using AlarmJobs;
using Alarmmonitor.Form.Call;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.Alarm;

/// <summary>
/// Ein auswählbarer Jobtyp für die Kontaktverwaltung (StA/KTA/E-Mail/SMS/Anruf/...).
/// </summary>
public class JobTemplate
{
    /// <summary>
    /// Defaults to a new GUID in "N" format (32 hex digits, no hyphens), so every template starts
    /// with its own Id; JobTemplateStore.Remove matches on it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FuerGuid { get; set; } = string.Empty;
    public string FuerName { get; set; } = string.Empty;
    public bool Aktiv { get; set; } = true;
    /// <summary>true = der Job geht an den Kontakt selbst (Gegenruf); false = an eine fest konfigurierte Adresse (Kanaljob/KTA).</summary>
    public bool ZielIstKontakt { get; set; }

    // --- Alarmjob-Felder (1:1 wie AlarmJobData) ---
    public string Type { get; set; } = string.Empty;
    public string? SubscriberName { get; set; }
    public string? SubscriberGuid { get; set; }
    public bool IsGssi { get; set; }
    public int? Gssi { get; set; }
    public string? Sub { get; set; }
    public string? FuenftonId { get; set; }
    public string? ActionId { get; set; }
    public int? SeverityId { get; set; }
    public string? SeverityName { get; set; }
    public bool? UserAnswer { get; set; }
    public string? DeviceKey { get; set; }
    public int? Repeat { get; set; }
    public bool Confirmation { get; set; }
    public bool BrivoZaToo { get; set; }

    public AlarmJobData ToJob(string bearbeiter, Subscriber? ausloeser = null)
    {
        // Both conditions are needed: with ZielIstKontakt but no ausloeser, the job falls back to
        // the stored SubscriberName and SubscriberGuid.
        bool gegenruf = ZielIstKontakt && ausloeser != null;
        return new AlarmJobData
        {
            Type = Type,
            Status = "Pending",
            ZugewiesenAm = DateTime.Now,
            Bearbeiter = bearbeiter,
            SubscriberName = gegenruf ? ausloeser!.DisplayNameOrIssi : SubscriberName,
            SubscriberGuid = gegenruf ? ausloeser!.EnsureGuid() : SubscriberGuid,
            IsGssi = IsGssi,
            Gssi = Gssi,
            Sub = Sub,
            FuenftonId = FuenftonId,
            ActionId = ActionId,
            SeverityId = SeverityId,
            SeverityName = SeverityName,
            UserAnswer = UserAnswer,
            DeviceKey = DeviceKey,
            Repeat = Repeat,
            Confirmation = Confirmation,
            BrivoZaToo = BrivoZaToo,
        };
    }

    /// <summary>
    /// A null job Type becomes an empty string. Id, Aktiv (true) and ZielIstKontakt (false) are not
    /// copied and keep their property defaults.
    /// </summary>
    public static JobTemplate FromJob(AlarmJobData job, string fuerGuid, string fuerName) => new()
    {
        FuerGuid = fuerGuid,
        FuerName = fuerName,
        Type = job.Type ?? "",
        SubscriberName = job.SubscriberName,
        SubscriberGuid = job.SubscriberGuid,
        IsGssi = job.IsGssi,
        Gssi = job.Gssi,
        Sub = job.Sub,
        FuenftonId = job.FuenftonId,
        ActionId = job.ActionId,
        SeverityId = job.SeverityId,
        SeverityName = job.SeverityName,
        UserAnswer = job.UserAnswer,
        DeviceKey = job.DeviceKey,
        Repeat = job.Repeat,
        Confirmation = job.Confirmation,
        BrivoZaToo = job.BrivoZaToo,
    };

    public string Anzeige
    {
        get
        {
            // ToJob is called without a trigger, so the label always reflects the stored
            // subscriber fields. The empty processor does not matter for the label.
            string basis = AlarmJobUtilities.BuildJobLabel(ToJob(""));
            return ZielIstKontakt ? basis + " → Teilnehmer" : basis;
        }
    }

    /// <summary>
    /// For example, with ZielIstKontakt false, no SubscriberName, IsGssi true and Gssi 1234, the
    /// result is "Gruppe 1234". If neither a name nor a GSSI applies, the result is an empty
    /// string.
    /// </summary>
    public string ZielAnzeige => ZielIstKontakt ? "Teilnehmer" : (SubscriberName ?? (IsGssi ? $"Gruppe {Gssi}" : ""));

    public override string ToString() => Anzeige;
}
