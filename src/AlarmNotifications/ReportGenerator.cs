/*
 * Builds a PDF status report of the subscribers shown on the monitor and writes it to a
 * timestamped file in a subfolder of the current working directory. After a fixed wait, it counts
 * the listed subscribers and how many of them have an available status, and loads an optional
 * logo. It then lays out A4 pages with a header (title, version and the available-of-total count),
 * a footer with page numbering, and one row per subscriber giving name, group and a coloured
 * last-status text. The counts and the rows use the same group and visibility filter, so the
 * header total matches the number of rows.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Tetra;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlarmNotifications
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static class ReportGenerator
    {
        /// <summary>
        /// Appended to the version line in the header; if it is null, string concatenation adds
        /// nothing.
        /// </summary>
        public static string VersionSuffix;

        /// <summary>
        /// Takes no input and returns nothing, so callers learn of success only by the file
        /// appearing; exceptions from file I/O or PDF generation propagate to the awaiting caller.
        /// </summary>
        public async static Task GenerateReportAsync()
        {

            // Waits ten seconds before any subscriber data is read, so the report reflects the
            // list as it stands after the wait.
            await Task.Delay(10000);
            string directory = Path.Combine(Environment.CurrentDirectory, Localization.StringTable.GetString5160());
            // CreateDirectory does nothing if the folder already exists, so repeated reports reuse
            // it.
            Directory.CreateDirectory(directory);
            // The file name is a fixed prefix, the current local time in a fixed format and a
            // fixed suffix, so reports made at different times get distinct names.
            string outputPath = Path.Combine(directory, Localization.StringTable.BQu() +
            DateTime.Now.ToString(Localization.StringTable.zo()) +
            Localization.StringTable.zP());

            // QuestPDF needs a license type set before a document is generated.
            QuestPDF.Settings.License = LicenseType.Community;

            // Total in the header: subscribers outside one excluded group that are flagged to show
            // on the monitor.
            int count_1 = Alarmmonitor.Class.Tetra.Subscriber.SubscriberList.Count(s => s._group != Localization.StringTable.GetCachedString14() && s._ShowOnMonitor);
            // The subset of that total whose status value counts as available; for example, 12
            // listed with 5 available renders as 5, a separator text, 12 and a closing text.
            int count_2 = Alarmmonitor.Class.Tetra.Subscriber.SubscriberList.Count(s =>
            s._group != Localization.StringTable.GetCachedString14() && s._ShowOnMonitor && Status.IsAvailable(s._StatusValue));
            // A null result leaves out the logo cell, and the title column then takes the full
            // header width.
            byte[]? logoBytes = Functions.LoadLogo();

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(11));

                    page.Header().Row(row =>
                    {
                        row.RelativeItem().Column(column =>
                        {
                            column.Item().Text(Localization.StringTable.BQt()).FontSize(22).Bold();
                            column.Item().Text(Localization.StringTable.GetCachedString430() + VersionSuffix).FontSize(12).FontColor(Colors.Grey.Darken1);
                            // Green when at least one subscriber is available, red when none is.
                            column.Item().Text($"{count_2}{Localization.StringTable.GetCachedString160()}{count_1}{Localization.StringTable.BQU()}").FontSize(14).Bold()
                                .FontColor(count_2 > 0 ? Colors.Green.Darken2 : Colors.Red.Darken2);
                        });

                        if (logoBytes != null)
                        {
                            row.ConstantItem(120).AlignRight().AlignMiddle().CornerRadius(5).Image(logoBytes).FitArea();
                        }
                    });

                    page.Footer().Column(column =>
                    {
                        column.Item().LineHorizontal(1).LineColor(Colors.Grey.Lighten2);

                        column.Item().PaddingTop(6).Row(row =>
                        {
                            row.RelativeItem().Text(Localization.StringTable.BFW()).FontSize(9).FontColor(Colors.Grey.Medium);

                            // Builds the page indicator from a text, the current page number, a
                            // second text and the total page count, which QuestPDF fills in per
                            // page.
                            row.ConstantItem(120).AlignRight().Text(x =>
                            {
                                x.Span(Localization.StringTable.BFw()).FontSize(9).FontColor(Colors.Grey.Medium);
                                x.CurrentPageNumber().FontSize(9).FontColor(Colors.Grey.Medium);
                                x.Span(Localization.StringTable.GetCachedString123()).FontSize(9).FontColor(Colors.Grey.Medium);
                                x.TotalPages().FontSize(9).FontColor(Colors.Grey.Medium);
                            });
                        });
                    });

                    page.Content().Column(column =>
                    {
                        column.Spacing(6);

                        // Column headings; the third column is fixed at 160 points so status texts
                        // line up with it in every row.
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Text(Localization.StringTable.eB()).Bold();
                            row.RelativeItem().Text(Localization.StringTable.acM()).Bold();
                            row.ConstantItem(160).AlignRight().Text(Localization.StringTable.GetCachedString182()).Bold();
                        });

                        column.Item().LineHorizontal(1).LineColor(Colors.Grey.Lighten2);

                        // Iterates in list order with the same filter as the header total.
                        foreach (var subscriber in Subscriber.SubscriberList.Where(s =>
                            s._group != Localization.StringTable.GetCachedString14() && s._ShowOnMonitor))
                        {
                            string lastStatus;
                            Color statusColor = Colors.Grey.Darken1;

                            // A subscriber with no timestamp gets a fixed text in grey, whatever
                            // its status value.
                            if (subscriber._StatusTimeStamp == null)
                            {
                                lastStatus = Localization.StringTable.BQS();
                            }
                            else if (Status.IsAvailable(subscriber._StatusValue))
                            {
                                // The timestamp is appended with its default string conversion;
                                // green marks an available status and red any other status.
                                lastStatus = Localization.StringTable.BQs() + subscriber._StatusTimeStamp;
                                statusColor = Colors.Green.Darken2;
                            }
                            else
                            {
                                lastStatus = Localization.StringTable.BQT() + subscriber._StatusTimeStamp;
                                statusColor = Colors.Red.Darken2;
                            }

                            column.Item().Row(row =>
                            {
                                row.RelativeItem().Text(subscriber.DisplayName);
                                row.RelativeItem().Text(subscriber._group).Italic().FontColor(Colors.Grey.Darken1);
                                row.ConstantItem(160).AlignRight().Text(lastStatus).FontColor(statusColor);
                            });

                            // A thinner, lighter rule than the one under the headings separates
                            // the rows.
                            column.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten3);
                        }
                    });
                });
            });

            // Lays out the document and writes it to the path, overwriting a file of the same
            // name.
            document.GeneratePdf(outputPath);
        }
    }
}
