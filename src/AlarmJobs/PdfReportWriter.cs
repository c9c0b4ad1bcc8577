/*
 * Builds a PDF report of the most recent readings for every PegelRecord whose history holds
 * samples, and returns the path of the written file. The single method loads and filters the
 * records, picks the output path, then describes the document through QuestPDF's fluent API: a
 * header with a title, export time, record count and optional logo; one boxed section per record;
 * and a footer with page numbering. Each section shows the latest sample's date, time and value
 * and a trend text, plus a table of up to twelve of the newest samples. A corrected value and
 * column appear only for records with correction points.
 */
using Alarmmonitor.Class;
using Localization;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace AlarmJobs;

/// <summary>
/// Marks the class as Windows-only for the platform compatibility analyzer, so callers on other
/// platforms get analyzer warnings.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PdfReportWriter
{
    /// <summary>
    /// Returns null without creating a file when no record has samples. Otherwise it returns the
    /// path written, which is outputPath when given or a timestamped default. Exceptions from
    /// GeneratePdf or the directory creation are not caught.
    /// </summary>
    public static string? GenerateReport(string? outputPath = null)
    {
        // A record with a null History, a null sample list or an empty one fails the test, because
        // a null `?.Count` compared with `> 0` is false.
        var records = PegelRecord.GetAll().Where(r => r != null && r.History?.GetSamples()?.Count > 0).ToList();
        if (records.Count == 0) return null;

        // The QuestPDF license type must be set before the document is generated.
        QuestPDF.Settings.License = LicenseType.Professional;

        // Resolved against the process working directory, not the executable folder.
        // CreateDirectory does nothing if the folder exists. It runs even when outputPath is
        // supplied.
        var exportFolder = Path.Combine(Environment.CurrentDirectory, StringTable.GetCachedString180(), StringTable.TextAt1223());
        Directory.CreateDirectory(exportFolder);

        var outPath = outputPath;
        // A null, empty or whitespace outputPath falls back to a file in the export folder, named
        // from a prefix, the current local time and an extension.
        if (string.IsNullOrWhiteSpace(outPath))
            outPath = Path.Combine(exportFolder,
                StringTable.ReportFileNamePrefix() + DateTime.Now.ToString(StringTable.ReportFileDateFormat()) + StringTable.PdfExtension());

        var logo = Functions.LoadLogo();

        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(11));

                // Header
                page.Header().PaddingBottom(12).Row(row =>
                {
                    // The text column takes all width left over from the fixed logo cell, or the
                    // whole row when there is no logo.
                    row.RelativeItem(1).Column(head =>
                    {
                        head.Item()
                            .Text(StringTable.GetCachedString180()).FontSize(22).Bold().FontColor(Colors.Blue.Medium);

                        head.Item()
                            .Text(StringTable.GetCachedString430() + DateTime.Now.ToString(StringTable.ExportDateFormat()))
                            .FontSize(10).FontColor(Colors.Grey.Darken1);

                        head.Item()
                            .Text(StringTable.RecordCountLabel() + records.Count)
                            .FontSize(10).FontColor(Colors.Grey.Darken1);
                    });

                    // With no logo, the row simply has a single item.
                    if (logo != null)
                    {
                        row.ConstantItem(120).AlignRight().AlignMiddle().CornerRadius(5)
                            .Image(logo)
                            .FitArea();
                    }
                });

                // Content
                page.Content().Column(col =>
                {
                    col.Spacing(12);

                    foreach (var record in records)
                    {
                        // GetSamples is called again here instead of reusing the result from the
                        // filter. Sorting ascending makes samples[^1] the newest sample.
                        var samples = record.History.GetSamples().OrderBy(x => x.Time).ToList();
                        // Re-checks emptiness because this is a fresh GetSamples result.
                        if (samples.Count == 0) continue;

                        var latest = samples[^1];
                        // False when Correction or Points is null or has no points. In that case
                        // the corrected line, header cell and table column are all omitted.
                        var showCorrected = record.Correction?.Points?.Count > 0;
                        var trendText = Sample.BuildTrendText(samples);
                        // Taken from the ascending list, so these are the newest twelve. With 30
                        // samples that is indexes 18 to 29; with 5 samples, all 5.
                        var recent = samples.TakeLast(12).ToList();

                        // ShowEntire keeps a record's section together on one page rather than
                        // splitting it across a page break.
                        col.Item().ShowEntire().Background(Colors.Grey.Lighten4).Padding(10).Column(section =>
                        {
                            section.Spacing(8);

                            // Mini-Header
                            section.Item().Row(r =>
                            {
                                r.RelativeItem(1)
                                    .Text(record.Name).FontSize(14).Bold();

                                r.ConstantItem(160).AlignRight()
                                    .Text(trendText).FontSize(10).FontColor(Colors.Grey.Darken2);
                            });

                            // Meta
                            section.Item().Row(r =>
                            {
                                r.RelativeItem(1)
                                    .Text(StringTable.LastDateLabel() + latest.Time.ToString(StringTable.GetCachedString30()))
                                    .FontSize(10)
                                    .FontColor(Colors.Grey.Darken1);

                                r.RelativeItem(1)
                                    .Text(StringTable.LastTimeLabel() + latest.Time.ToString(StringTable.GetCachedString31()) + StringTable.LastTimeSuffix())
                                    .FontSize(10)
                                    .FontColor(Colors.Grey.Darken1);

                                r.RelativeItem(1)
                                    .AlignRight()
                                    .Text(StringTable.LastValueLabel() + latest.Value.ToString(StringTable.ValueFormat()) + StringTable.LastValueSuffix())
                                    .FontSize(10)
                                    .Bold();
                            });

                            if (showCorrected)
                                section.Item().Text(StringTable.CorrectedValueLabel() + latest.Corrected.ToString(StringTable.CorrectedValueFormat()) + StringTable.CorrectedValueSuffix())
                                    .FontSize(10)
                                    .FontColor(Colors.Grey.Darken1);

                            // Table: last 12 entries, newest first
                            section.Item().Table(tbl =>
                            {
                                // QuestPDF fills table cells left to right and wraps by column
                                // count. The header and every row must therefore add exactly three
                                // cells, or four when showCorrected is true, matching the same
                                // condition used here, or cells would shift into the wrong
                                // columns.
                                tbl.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(2); // Date
                                    cols.RelativeColumn(2); // Time
                                    cols.RelativeColumn(2); // Value
                                    if (showCorrected) cols.RelativeColumn(2); // Corrected
                                });

                                tbl.Header(h =>
                                {
                                    h.Cell().Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(6)
                                        .Text(StringTable.DateColumnHeader()).FontSize(9).Bold().FontColor(Colors.Grey.Darken2);

                                    h.Cell().Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(6)
                                        .Text(StringTable.TimeColumnHeader()).FontSize(9).Bold().FontColor(Colors.Grey.Darken2);

                                    h.Cell().Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(6)
                                        .Text(StringTable.ValueColumnHeader()).FontSize(9).Bold().FontColor(Colors.Grey.Darken2);

                                    if (showCorrected)
                                        h.Cell().Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(StringTable.CorrectedColumnHeader()).FontSize(9).Bold().FontColor(Colors.Grey.Darken2);
                                });

                                // Reverses the chronological order so the table lists newest
                                // first.
                                foreach (var x in recent.OrderByDescending(x => x.Time))
                                {
                                    tbl.Cell().PaddingVertical(3).PaddingHorizontal(6)
                                        .Text(x.Time.ToString(StringTable.GetCachedString30())).FontSize(9);

                                    tbl.Cell().PaddingVertical(3).PaddingHorizontal(6)
                                        .Text(x.Time.ToString(StringTable.GetCachedString31())).FontSize(9);

                                    // Formatted with the invariant culture, so the decimal
                                    // separator does not follow the machine's locale. The meta
                                    // line above uses the current culture.
                                    tbl.Cell().PaddingVertical(3).PaddingHorizontal(6)
                                        .Text(x.Value.ToString(StringTable.ValueFormat(), System.Globalization.CultureInfo.InvariantCulture)).FontSize(9);

                                    if (showCorrected)
                                        tbl.Cell().PaddingVertical(3).PaddingHorizontal(6)
                                            .Text(x.Corrected.ToString(StringTable.CorrectedValueFormat(), System.Globalization.CultureInfo.InvariantCulture)).FontSize(9);
                                }
                            });
                        });
                    }
                });

                // Drawn on every page. The page number and total page count are filled in by
                // QuestPDF during layout.
                page.Footer().Column(footer =>
                {
                    footer.Item().LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                    footer.Item().PaddingTop(6).Row(f =>
                    {
                        f.RelativeItem(1).Text(StringTable.FooterLeftText()).FontSize(9).FontColor(Colors.Grey.Medium);
                        f.ConstantItem(120).AlignRight().Text(t =>
                        {
                            t.Span(StringTable.PageLabel()).FontSize(9).FontColor(Colors.Grey.Medium);
                            t.CurrentPageNumber().FontSize(9).FontColor(Colors.Grey.Medium);
                            t.Span(StringTable.GetCachedString123()).FontSize(9).FontColor(Colors.Grey.Medium);
                            t.TotalPages().FontSize(9).FontColor(Colors.Grey.Medium);
                        });
                    });
                });
            });
        }).GeneratePdf(outPath);

        // Only reached after GeneratePdf has written the file.
        return outPath;
    }
}
