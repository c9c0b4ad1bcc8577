/*
 * Builds a one-page-style A4 PDF weather report from the readings held in ServiceStarter.Readings
 * and returns the path it was written to, or null when there are no readings. Every reading's
 * timestamp is resolved through ParseRecordTime, which picks the latest reading for the header and
 * status panel and selects up to 30 readings from the last six hours for the closing table.
 * Summary, daily figures and fire-weather scores come from static ServiceStarter methods rather
 * than from the reading list. All visible text is assembled from StringTable lookups, with NaN or
 * blank values replaced by one shared placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Localization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace AlarmJobs
{
    /// <summary>
    /// Marks the whole class as Windows-only for the platform analyzer, so callers outside a
    /// Windows-guarded context get a warning.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class ReportGenerator
    {
        /// <summary>
        /// Returns null without touching the file system when there are no readings; otherwise it
        /// writes the PDF and returns filePath. Exceptions from directory creation or GeneratePdf
        /// are not caught and reach the caller.
        /// </summary>
        public static string CreateReport(string targetPath = null)
        {
            List<ServiceStarter> records = ServiceStarter.Readings.ToList();
            if (records.Count == 0) return null;
            // Ordering by parsed time and taking the last element gives the newest reading. A
            // reading with a blank or unparseable date or time is stamped with the current time,
            // so it sorts as newest.
            ServiceStarter latest = records.OrderBy(r => ParseRecordTime(r)).LastOrDefault();
            if (latest == null) return null;
            // QuestPDF.Settings is static and process-wide, and it is set here before any document
            // is built.
            QuestPDF.Settings.License = LicenseType.Professional;
            // Creates the folder under the current working directory even when a targetPath is
            // given and the folder is not used. CreateDirectory does nothing if the folder already
            // exists.
            string reportDirectory = Path.Combine(Environment.CurrentDirectory, StringTable.GetCachedString195(), StringTable.TextAt1223());
            Directory.CreateDirectory(reportDirectory);
            string filePath = targetPath;
            if (string.IsNullOrWhiteSpace(filePath))
            {
                // The default name puts the current local time between a fixed prefix and suffix,
                // so reports made at different times get different names.
                filePath = Path.Combine(reportDirectory, StringTable.zO() + DateTime.Now.ToString(StringTable.zo()) + StringTable.zP());
            }
            // A null logo is allowed. The header then leaves out the image column and the title
            // row takes the full width.
            byte[] logo = Alarmmonitor.Class.Functions.LoadLogo();
            DateTime cutoff = DateTime.Now.AddHours(-6d);
            // Keeps only readings at or after the six-hour cutoff, newest first, capped at 30. For
            // example, 50 readings taken every ten minutes over eight hours leave 37 inside the
            // window, of which the 30 newest are kept. An unparseable timestamp resolves to a time
            // after cutoff, so such a reading is always kept.
            List<ServiceStarter> recent = records
                .Select(r => new { Record = r, Time = ParseRecordTime(r) })
                .Where(x => x.Time >= cutoff)
                .OrderByDescending(x => x.Time)
                .Take(30)
                .Select(x => x.Record)
                .ToList();

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30f);
                    page.DefaultTextStyle(style => style.FontSize(11f));

                    page.Header().PaddingBottom(12f).Row(headerRow =>
                    {
                        headerRow.RelativeItem().Column(titleColumn =>
                        {
                            titleColumn.Item().Text(StringTable.BCa() + Alarmmonitor.Class.Settings.NameWeatherData).FontSize(22f).Bold().FontColor(Colors.Blue.Medium);
                            // The subtitle shows the timestamp of the same latest reading used by
                            // the status panel.
                            titleColumn.Item().Text(StringTable.GetCachedString430() + ParseRecordTime(latest).ToString(StringTable.fH()) + StringTable.apq()).FontSize(10f).FontColor(Colors.Grey.Darken1);
                        });
                        if (logo != null)
                        {
                            headerRow.ConstantItem(120f).AlignRight().AlignMiddle().CornerRadius(5f).Image(logo).FitArea();
                        }
                    });

                    page.Footer().Column(footerColumn =>
                    {
                        footerColumn.Item().LineHorizontal(1f).LineColor(Colors.Grey.Lighten2);
                        footerColumn.Item().PaddingTop(6f).Row(footerRow =>
                        {
                            footerRow.RelativeItem().Text(StringTable.BFW()).FontSize(9f).FontColor(Colors.Grey.Medium);
                            // CurrentPageNumber and TotalPages are filled in by QuestPDF at layout
                            // time, so the footer is correct on every page.
                            footerRow.ConstantItem(120f).AlignRight().Text(text =>
                            {
                                text.Span(StringTable.BFw()).FontSize(9f).FontColor(Colors.Grey.Medium);
                                text.CurrentPageNumber().FontSize(9f).FontColor(Colors.Grey.Medium);
                                text.Span(StringTable.GetCachedString123()).FontSize(9f).FontColor(Colors.Grey.Medium);
                                text.TotalPages().FontSize(9f).FontColor(Colors.Grey.Medium);
                            });
                        });
                    });

                    // The sections stack vertically with 12 points between them. The fire-weather
                    // block is inserted only when its condition holds.
                    page.Content().Column(content =>
                    {
                        content.Spacing(12f);

                        content.Item().Background(Colors.Grey.Lighten4).Padding(10f).Column(status =>
                        {
                            status.Spacing(8f);
                            status.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.BFX()).FontSize(14f).Bold();
                            });
                            status.Item().Row(row =>
                            {
                                // Each value goes through FormatValue, so a NaN reading prints the
                                // placeholder instead of "NaN".
                                row.RelativeItem().Text(StringTable.BFy() + FormatValue(latest.Temperature, StringTable.Hn()) + StringTable.BFZ()).FontSize(10f).Bold();
                                row.RelativeItem().Text(StringTable.BFz() + FormatValue(latest.Humidity, StringTable.GetCachedString14()) + StringTable.IT()).FontSize(10f);
                                row.RelativeItem().AlignRight().Text(StringTable.aAO() + FormatValue(latest.DewPoint, StringTable.Hn()) + StringTable.BfA()).FontSize(10f);
                            });
                            status.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.aAi() + FormatValue(latest.WindSpeed, StringTable.Hn()) + StringTable.aaG()).FontSize(10f);
                                row.RelativeItem().Text(StringTable.aAJ() + FormatValue(latest.WindGust, StringTable.Hn()) + StringTable.aaG()).FontSize(10f);
                                // A null direction is first replaced by
                                // StringTable.GetCachedString20(). TextOrPlaceholder then turns a
                                // blank result into the shared placeholder.
                                row.RelativeItem().AlignRight().Text(StringTable.aAK() + TextOrPlaceholder(latest.WindDirection ?? StringTable.GetCachedString20())).FontSize(10f);
                            });
                            status.Item().Row(row =>
                            {
                                // This row comes from static ServiceStarter calls, not from the
                                // latest record, and is printed as returned.
                                row.RelativeItem().Text(StringTable.aAL() + ServiceStarter.GetWindSpeed()).FontSize(10f);
                                row.RelativeItem().Text(StringTable.aAl() + ServiceStarter.GetWindDirection()).FontSize(10f);
                                row.RelativeItem().AlignRight().Text(StringTable.aAm() + ServiceStarter.GetPressure()).FontSize(10f);
                            });
                        });

                        content.Item().Background(Colors.Grey.Lighten4).Padding(10f).Column(summary =>
                        {
                            summary.Spacing(6f);
                            summary.Item().Text(StringTable.BFx()).FontSize(14f).Bold();
                            // The local names do not match their sources: primaryCode holds the
                            // temperature trend, secondaryCode the pressure trend, location the
                            // humidity trend and site the wind trend. The first two are printed as
                            // returned, while the others go through LabelOrPlaceholder.
                            string primaryCode = ServiceStarter.GetTemperatureTrend(3);
                            string secondaryCode = ServiceStarter.GetPressureTrend(3);
                            string location = ServiceStarter.GetHumidityTrend(3);
                            string site = ServiceStarter.GetWindTrend(3);
                            string remarks = ServiceStarter.GetForecastTrend(2, 6);
                            summary.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.Bfb() + primaryCode).FontSize(10f);
                                row.RelativeItem().AlignRight().Text(StringTable.aAO() + secondaryCode).FontSize(10f);
                            });
                            summary.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.BfC() + LabelOrPlaceholder(location)).FontSize(10f);
                                row.RelativeItem().AlignRight().Text(StringTable.Bfc() + LabelOrPlaceholder(site)).FontSize(10f);
                            });
                            summary.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.BfD() + LabelOrPlaceholder(remarks)).FontSize(10f).Bold();
                            });
                        });

                        content.Item().Background(Colors.Grey.Lighten4).Padding(10f).Column(details =>
                        {
                            details.Spacing(6f);
                            details.Item().Text(StringTable.BFY()).FontSize(14f).Bold();
                            // GetDayStats(0) supplies every figure in this section. Min, average
                            // and max share one line per quantity, and NaN fields print the
                            // placeholder.
                            ServiceStarter.StatsSnapshot figures = ServiceStarter.GetDayStats(0);
                            details.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.Bfd() + FormatValue(figures.TempMin, StringTable.Hn()) + StringTable.BfE() + FormatValue(figures.TempAvg, StringTable.Hn()) + StringTable.Bfe() + FormatValue(figures.TempMax, StringTable.Hn()) + StringTable.BFZ()).FontSize(10f);
                            });
                            details.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.BfF() + FormatValue(figures.HumMin, StringTable.GetCachedString14()) + StringTable.Bfe() + FormatValue(figures.HumAvg, StringTable.GetCachedString14()) + StringTable.IT()).FontSize(10f);
                            });
                            details.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.Bff() + FormatValue(figures.WindAvg, StringTable.Hn()) + StringTable.Bfe() + FormatValue(figures.WindMax, StringTable.Hn()) + StringTable.aaG()).FontSize(10f);
                            });
                            details.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.BfG() + FormatValue(figures.RainTotal, StringTable.Hn()) + StringTable.aaf()).FontSize(10f);
                            });
                        });

                        // The fire-weather block is added only when HasFireWeather(false) returns
                        // true, so the section count varies between reports.
                        if (ServiceStarter.HasFireWeather(false))
                        {
                            int current = ServiceStarter.GetFireWeatherScore(0);
                            int previous = ServiceStarter.GetFireWeatherScore(-1);
                            int reference = ServiceStarter.GetFireWeatherScore(-2);
                            content.Item().Background(Colors.Red.Lighten5).Padding(10f).Column(trend =>
                            {
                                trend.Spacing(6f);
                                trend.Item().Row(row =>
                                {
                                    row.RelativeItem().Text(StringTable.BfI()).FontSize(14f).Bold().FontColor(Colors.Red.Medium);
                                    // The three scores are printed in the order reference,
                                    // previous, current, separated by StringTable.Ez().
                                    row.ConstantItem(220f).AlignRight().Text(StringTable.Bfi() + reference + StringTable.Ez() + previous + StringTable.Ez() + current).FontSize(10f);
                                });
                                // Only current and previous are compared. For example, 5 against 3
                                // picks StringTable.Bfh() in red, 3 against 5 picks
                                // StringTable.BfH(), and 3 against 3 picks StringTable.Bfg(). Both
                                // falling and equal are shown in dark grey.
                                trend.Item().Text(current > previous ? StringTable.Bfh() : current < previous ? StringTable.BfH() : StringTable.Bfg()).FontSize(10f).Bold().FontColor(current > previous ? Colors.Red.Medium : Colors.Grey.Darken1);
                            });
                        }

                        content.Item().Background(Colors.Grey.Lighten4).Padding(10f).Column(section =>
                        {
                            section.Spacing(8f);
                            section.Item().Row(row =>
                            {
                                row.RelativeItem().Text(StringTable.Bfa()).FontSize(14f).Bold();
                                // The count shown is the number of filtered rows, at most 30, not
                                // the total number of readings.
                                row.ConstantItem(160f).AlignRight().Text(StringTable.BfB() + recent.Count).FontSize(10f).FontColor(Colors.Grey.Darken2);
                            });
                            section.Item().Table(table =>
                            {
                                // There are six equal-width columns. QuestPDF places cells left to
                                // right and wraps every six, so the header count and the cells
                                // added per entry must stay equal to the column count, or every
                                // row shifts.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(2f);
                                    columns.RelativeColumn(2f);
                                    columns.RelativeColumn(2f);
                                    columns.RelativeColumn(2f);
                                    columns.RelativeColumn(2f);
                                    columns.RelativeColumn(2f);
                                });
                                // A QuestPDF table header is repeated on each page the table
                                // spans.
                                table.Header(header =>
                                {
                                    HeaderCell(header, StringTable.Qk());
                                    HeaderCell(header, StringTable.BfJ());
                                    HeaderCell(header, StringTable.Bfj());
                                    HeaderCell(header, StringTable.BfK());
                                    HeaderCell(header, StringTable.Bfk());
                                    HeaderCell(header, StringTable.BfL());
                                });
                                // Rows follow the order of recent, newest first, and add exactly
                                // six cells per reading to match the columns.
                                foreach (ServiceStarter entry in recent)
                                {
                                    // The timestamp is parsed again here. For an unparseable
                                    // reading this yields a new current time, slightly later than
                                    // the one used for filtering.
                                    DateTime time = ParseRecordTime(entry);
                                    // The same timestamp fills two columns, formatted with two
                                    // different StringTable format strings.
                                    BodyCell(table, time.ToString(StringTable.GetCachedString30()));
                                    BodyCell(table, time.ToString(StringTable.GetCachedString31()));
                                    BodyCell(table, FormatValue(entry.Temperature, StringTable.Hn()));
                                    BodyCell(table, FormatValue(entry.Humidity, StringTable.GetCachedString14()));
                                    BodyCell(table, FormatValue(entry.WindSpeed, StringTable.Hn()));
                                    BodyCell(table, FormatValue(entry.Pressure, StringTable.Hn()));
                                }
                            });
                        });
                    });
                });
            }).GeneratePdf(filePath);
            return filePath;
        }

        /// <summary>
        /// Shared styling for header cells, keeping all six headers alike.
        /// </summary>
        private static void HeaderCell(TableCellDescriptor header, string text)
        {
            header.Cell().Background(Colors.Grey.Lighten3).PaddingVertical(4f).PaddingHorizontal(6f).Text(text).FontSize(9f).Bold().FontColor(Colors.Grey.Darken2);
        }

        /// <summary>
        /// Adds one unstyled data cell at the table's next free position. Placement depends
        /// entirely on call order.
        /// </summary>
        private static void BodyCell(TableDescriptor table, string text)
        {
            table.Cell().PaddingVertical(3f).PaddingHorizontal(6f).Text(text).FontSize(9f);
        }

        /// <summary>
        /// Blank or whitespace-only text becomes the shared placeholder, and any other text is
        /// returned unchanged.
        /// </summary>
        private static string TextOrPlaceholder(string text) => string.IsNullOrWhiteSpace(text) ? StringTable.GetCachedString268() : text;

        /// <summary>
        /// Only NaN is replaced. Infinity still goes through ToString. The invariant culture keeps
        /// a dot as the decimal separator whatever the machine's regional settings are.
        /// </summary>
        private static string FormatValue(float value, string format) => float.IsNaN(value) ? StringTable.GetCachedString268() : value.ToString(format, CultureInfo.InvariantCulture);

        /// <summary>
        /// Joins date and time with a separator and parses them exactly against one format. A
        /// missing part, or any mismatch, returns DateTime.Now instead of throwing.
        /// </summary>
        private static DateTime ParseRecordTime(ServiceStarter record)
        {
            DateTime parsed;
            // DateTimeStyles.None gives a result of unspecified kind, which is compared directly
            // with local DateTime.Now values elsewhere.
            if (!string.IsNullOrWhiteSpace(record.ReadingDate) && !string.IsNullOrWhiteSpace(record.ReadingTime) && DateTime.TryParseExact(record.ReadingDate + StringTable.GetCachedString94() + record.ReadingTime, StringTable.FG(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return parsed;
            return DateTime.Now;
        }

        /// <summary>
        /// Behaves the same as TextOrPlaceholder and is used for the summary trend labels.
        /// </summary>
        private static string LabelOrPlaceholder(string text) => string.IsNullOrWhiteSpace(text) ? StringTable.GetCachedString268() : text;
    }
}
