// Stand-in for the QuestPDF library, which is not served here: its global settings, as the reports set them.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>Must be set before a document is generated; GeneratePdf refuses without it.</summary>
    public static LicenseType? License { get; set; }
}
