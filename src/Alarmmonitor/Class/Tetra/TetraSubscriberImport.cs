/*
 * Holds one subscriber row for an import and a set of counters that sums up an import run as
 * German text; the code here only stores values, checks that a row identifies someone, and formats
 * the counts.
 */
namespace Alarmmonitor.Class.Tetra
{
    public sealed class SubscriberImportRow
    {
        public int Issi;
        public string Name = string.Empty;
        public string? FirstName;
        public string? LastName;
        public string? Group;
        public string? Phone;
        public string? Email;
        public string? Birthday;
        public bool? ShowOnMonitor;
        public bool? ShowInSenderList;
        public bool? Count;
        public bool? ProcessIncoming;
        public bool? NotificationThresholds;
        public string? IstFahrzeug;
        public string? IstSirene;
        public string? ImagePath;
        public string? Qualifications;
        public string? LastTalkGroup;
        public string? DiveraKey;
        public string? BrivoZaKey;
        public string? DeAlarmUserId;
        public string? FlorixId;
        public string? MoreIssis;
        public string? ActionPermissions;
        public string? ActionPermissions2;
        public string? Guid;

        /// <summary>
        /// A row is valid with a positive Issi or any non-blank name part, so Issi 0 with only
        /// FirstName "Anna" passes, while Issi 0 with all names blank fails.
        /// </summary>
        public bool IsValid => Issi > 0 || !string.IsNullOrWhiteSpace(Name) || !string.IsNullOrWhiteSpace(FirstName) || !string.IsNullOrWhiteSpace(LastName);
    }

    public sealed class SubscriberImportResult
    {
        public int Added;
        public int Updated;
        public int Skipped;
        public int Merged;

        public override string ToString()
        {
            var text = $"{Added} {(Added == 1 ? "hinzugefügt" : "hinzugefügt")}, {Updated} aktualisiert, {Skipped} übersprungen";
            // Merged 0 leaves the text ending after the skipped count; Added 2, Updated 1, Skipped
            // 0, Merged 3 gives "2 hinzugefügt, 1 aktualisiert, 0 übersprungen, 3 Dubletten
            // zusammengeführt".
            if (Merged > 0) text += $", {Merged} {(Merged == 1 ? "Dublette" : "Dubletten")} zusammengeführt";
            return text;
        }
    }
}
