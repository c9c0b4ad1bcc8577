/*
 * Holds a GSSI with an optional sub-id; ToString gives "123" or "123_A", the same format
 * ReadAlarmFromJson parses.
 */
namespace Alarmmonitor.Class.Alarm
{
    public class SubAddress
    {
        public int Gssi { get; set; }
        public string? Sub { get; set; }
        public bool IsSubscriber => string.IsNullOrWhiteSpace(Sub);
        /// <summary>Die Adresse ruft eine Untergruppe (Fahrzeuge) an, nicht einen einzelnen Teilnehmer.</summary>
        [System.Text.Json.Serialization.JsonIgnore] public bool Request => !IsSubscriber;

        public SubAddress()
        {
        }

        public SubAddress(int gssi, string? sub)
        {
            Gssi = gssi;
            // A blank sub-id becomes null here so IsSubscriber holds; the property setter does not
            // do this.
            Sub = string.IsNullOrWhiteSpace(sub) ? null : sub;
        }

        public override string ToString()
        {
            return IsSubscriber ? Gssi.ToString() : Gssi + "_" + Sub;
        }
    }
}
