/*
 * Checks that the alarm report builder writes a PDF under data/Temp in the working directory,
 * reuses that file while the alarm data stay the same, writes a new version when a field changes,
 * and removes every version on delete. ReadPdf pulls the page count and drawn strings out of a
 * generated file so its contents can be checked. The test replaces the working directory and the
 * shared subgroup list, so both must be restored before the temp folder is removed.
 */
using System.Text;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;
using AlarmNotifications;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Alarmmonitor.Tests;

public class ReportTests
{
    // A 1×1 PNG: the resource symbol file, so the report does not fall back to the WPF pack resource.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>The texts that the pages draw, in order (the report's fonts are WinAnsi-encoded).</summary>
    private static (int Pages, string Text) ReadPdf(string path)
    {
        using PdfDocument pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var sb = new StringBuilder();
        // Walks the content tree recursively: operators hand on their operands, sequences each
        // item, and only string objects add text.
        void Collect(CObject o)
        {
            if (o is CString s) sb.Append(s.Value);
            else if (o is COperator op) Collect(op.Operands);
            else if (o is CSequence seq) foreach (CObject x in seq) Collect(x);
        }
        // Pages are read in order, so text from page 1 comes before page 2 in the joined result.
        foreach (PdfPage page in pdf.Pages) Collect(ContentReader.ReadContent(page));
        return (pdf.PageCount, sb.ToString());
    }

    private static string TempDir()
    {
        // A GUID in the name gives each call its own folder, so parallel or repeated runs never
        // share files.
        string dir = Path.Combine(Path.GetTempPath(), "amreport-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task AlarmReportIsWrittenOncePerVersionAndDeletedWithAllVersions()
    {
        string cwd = Environment.CurrentDirectory, dir = TempDir();
        var subGroups = SubGroups.SubGroupsList;
        try
        {
            // The report's data folder is resolved against the working directory, so the test runs
            // inside the temp folder.
            Environment.CurrentDirectory = dir;
            Directory.CreateDirectory(Path.Combine(dir, "data", "Icons"));
            File.WriteAllBytes(Path.Combine(dir, "data", "Icons", "Einsatzmittel.png"), Png);
            // GSSI 4711 matches the alarm's sub-address 4711/01, which is how "Zug Nord" gets into
            // the alarmed groups.
            SubGroups.SubGroupsList = new() { new SubGroups { _GSSI = 4711, _SubGroup = "&01", _NameSubGroup = "Zug Nord" } };
            var alarm = new FullAlarmData
            {
                Einsatznummer = "2024/17", Stichwort = "B 3", Meldebild = "Brand Wohnhaus", Ort = "Musterstadt",
                Strasse = "Hauptstraße", Hausnummer = "5", Bemerkung = "", Resource = { "HLF 20" },
                SubAdressList = { new SubAddress { Gssi = 4711, Sub = "01" } },
            };

            string path = await ReportBuilder.GenerateReportAsync(alarm, false);

            // The slash of the incident number is replaced in the file name, which starts with the shared prefix.
            Assert.StartsWith("tmpTransmission_2024_17-", Path.GetFileName(path));
            Assert.Equal(Path.Combine(dir, "data", "Temp"), Path.GetDirectoryName(Path.GetFullPath(path)));
            (int pages, string text) = ReadPdf(path);
            Assert.Equal(1, pages);  // no coordinates: no map page
            foreach (string expected in new[] { "Einsatznummer:", "2024/17", "B 3", "Brand Wohnhaus", "Hauptstraße 5",
                         "keine Angabe", "HLF 20", "Alarmierte Gruppen", "Zug Nord", "Seite 1 / 1" })
                Assert.Contains(expected, text);

            // The same data give the same file, untouched; a changed field gives a new version.
            DateTime written = File.GetLastWriteTimeUtc(path);
            // An equal path plus an unchanged write time shows the file was found again, not
            // rewritten.
            Assert.Equal(path, await ReportBuilder.GenerateReportAsync(alarm, false));
            Assert.Equal(written, File.GetLastWriteTimeUtc(path));
            alarm.Stichwort = "B 4";
            string second = await ReportBuilder.GenerateReportAsync(alarm, false);
            Assert.NotEqual(path, second);
            Assert.Contains("B 4", ReadPdf(second).Text);

            ReportBuilder.DeleteReportFiles(alarm);
            Assert.False(File.Exists(path));
            Assert.False(File.Exists(second));
        }
        finally
        {
            // Restored first so the temp folder is no longer the working directory when it is
            // deleted.
            Environment.CurrentDirectory = cwd;
            SubGroups.SubGroupsList = subGroups;
            Directory.Delete(dir, true);
        }
    }
}
