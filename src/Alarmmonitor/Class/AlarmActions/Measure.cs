/*
 * Measure holds one configured alarm action: the kind of target (action, GSSI or subscriber), the
 * references used to resolve it, status severity and user answer, a radio device key and several
 * flags. NameIsContact tells whether Name points to a contact, and ToString builds the display
 * label. ToString starts from the type text and the resolved target name, then appends the status,
 * ignore, device and confirmation parts in that order.
 */
using Alarmmonitor.Class.Tetra;
using System.Runtime.Versioning;

namespace Alarmmonitor.Class.AlarmActions
{
    [SupportedOSPlatform("windows")]
    public class Measure
    {
        public MeasureType Type { get; set; }
        public string OriginalTypeText { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? SubscriberGuid { get; set; }
        public string? ActionId { get; set; }
        public bool IsGssi { get; set; }
        public int? Gssi { get; set; }
        public string? Sub { get; set; }
        public int SeverityId { get; set; } = 0;
        public string? SeverityName { get; set; } = string.Empty;
        public bool? UserAnswer { get; set; } = null;
        public string DeviceKey { get; set; } = string.Empty;
        public int Repeat { get; set; } = 1;

        public bool Confirmation { get; set; } = false;
        public bool BrivoZaToo { get; set; } = false;

        /// <summary>
        /// Flache Kopie. MemberwiseClone reicht: alle Felder sind Strings,
        /// Zahlen, Bool oder Enum.
        /// </summary>
        public Measure Copy() => (Measure)MemberwiseClone();

        /// <summary>
        /// The mission check is both exact and a case-insensitive substring test, so any type text
        /// containing it yields false. A null OriginalTypeText or a null Name still passes these
        /// checks.
        /// </summary>
        public bool NameIsContact() =>
            OriginalTypeText != L.Get("Aktion.Kaltstart") &&
            OriginalTypeText != L.Get("Aktion.EinsatzOhneInfo") &&
            OriginalTypeText != L.Get("Aktion.Einsatz") &&
            (OriginalTypeText?.Contains(L.Get("Aktion.Einsatz"), StringComparison.OrdinalIgnoreCase) != true) &&
            !string.Equals(Name, L.Get("Aktion.Ignorieren"), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the display string used for this action.
        /// </summary>
        public override string ToString()
        {
            // These comparisons are exact, so a type text that only contains the mission text
            // still gets the full label here.
            if (OriginalTypeText == L.Get("Aktion.Kaltstart") || OriginalTypeText == L.Get("Aktion.EinsatzOhneInfo") || OriginalTypeText == L.Get("Aktion.Einsatz"))
            {
                return Name ?? string.Empty;
            }

            string label;
            if (Type == MeasureType.Aktion)
            {
                // If resolution yields null, the raw Name is shown instead.
                var action = AlarmAction.Resolve(ActionId, Name);
                label = $"{OriginalTypeText}{L.Get("_l24f182e6")}{action?._Name ?? Name}";
            }
            else if (IsGssi && Gssi.HasValue)
            {
                // This branch needs both IsGssi and a value; IsGssi with a null Gssi falls through
                // to the subscriber branch.
                label = $"{OriginalTypeText}{L.Get("_l9d4f317a")}{SendDataToWeb.Gssi.ResolveGssiDisplayName(Gssi, Sub)}";
            }
            else
            {
                var sub = Subscriber.Resolve(SubscriberGuid, Name);
                label = $"{OriginalTypeText}{L.Get("_l9d4f317a")}{sub?.DisplayNameOrIssi ?? Name}";
            }

            // SeverityName defaults to an empty string, so the status part is added unless
            // SeverityName is explicitly set to null; a null UserAnswer uses the lowercase "no"
            // key.
            if (OriginalTypeText == L.Get("Aktion.Status") && SeverityName is not null)
                label += $"{L.Get("_l1470eefc")}{SeverityName}{L.Get("_l8e883a65")}{(UserAnswer == true ? L.Get("Yes") : UserAnswer == false ? L.Get("No") : L.Get("no"))}{L.Get("_l6ba5c5f0")}";

            if (BrivoZaToo) label += L.Get("Aktion.IgnorierenZusatz");

            // Empty or whitespace-only keys add no device part.
            if (!string.IsNullOrWhiteSpace(DeviceKey))
                label += $"{L.Get("_l536e8a96")}{SendDataToWeb.RadioDeviceResolver.GetDisplayName(DeviceKey)}{L.Get("_l90c26541")}";

            if (Confirmation) label += L.Get("_l8c20cc38");

            return label;
        }
    }
}
