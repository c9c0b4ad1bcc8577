/*
 * Builds an A4 PDF report for one alarm with QuestPDF, stores it in a temp folder under the
 * project directory and returns the file path. The file name joins the sanitized Einsatznummer
 * with a short SHA-256 prefix over all alarm fields, so an unchanged alarm reuses its existing
 * file and any changed field leads to a new one. A SemaphoreSlim per path in FileLocks lets only
 * one caller at a time generate a given path, and both map images are fetched from MapImageLoader
 * before the layout is built. When View is true the finished file is opened through the shell.
 * DeleteReportFiles removes every report of one Einsatznummer whatever its hash, retrying on I/O
 * or access errors.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Speech;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlarmNotifications
{
    internal static class ReportBuilder
    {
        /// <summary>
        /// Returns the full path of the report PDF, generating it only if the file does not exist
        /// yet. With View true an existing file is not rebuilt, but the call always goes through
        /// the lock and then opens the file.
        /// </summary>
        public static async Task<string> GenerateReportAsync(FullAlarmData alarm, bool View)
        {
            // Creates the temp folder if needed, since GeneratePdf further down writes into it. It
            // does nothing when the folder already exists.
            Directory.CreateDirectory(PdfFolder);

            // Fingerprint of the alarm: every field joined with '|', resources joined with ';' and
            // sub-addresses written as Gssi&Sub. A change to any one of them, including the alarm
            // time, gives a different hash and so a different file.
            string einsatznummer = $"{alarm.Einsatznummer}|{alarm.Stichwort}|{alarm.Meldebild}|{alarm.Ort}|{alarm.Ortsteil}|{alarm.Strasse}|{alarm.Hausnummer}|{alarm.Objekt}|{alarm.Ortshinweiss}|{alarm.Bemerkung}|{alarm.SoSi}|{alarm.Latitude}|{alarm.Longitude}|{alarm.DateTimeAlarm}|{string.Join(";", alarm.Resource)}|{string.Join(";", alarm.SubAdressList.Select(s => $"{s.Gssi}&{s.Sub}"))}";
            // Uppercase hex of SHA-256 over the UTF-8 bytes, cut to the first 10 characters (40
            // bits), which becomes the "-{hash}" suffix of the file name.
            string sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(einsatznummer))).Substring(0, 10);
            // The name is Log.tmpTransmission + sanitized Einsatznummer + "-" + hash + ".pdf".
            // DeleteReportFiles searches with the same prefix and "-*.pdf", so both must build
            // names the same way.
            string file = $"{Log.tmpTransmission}{SanitizeFile(alarm.Einsatznummer)}-{sha}.pdf";
            string fullPath = Path.Combine(PdfFolder, file);

            // Fast path: when not viewing, the file exists and no lock entry is registered for
            // this path, the cached file is returned without locking. If an entry exists, the call
            // falls through and waits until that holder has finished.
            if (!View && File.Exists(fullPath) && !FileLocks.ContainsKey(fullPath))
                return fullPath;

            // Logo and keyword colour are read before taking the lock, so this work is not
            // serialized per file.
            var logoBytes = Functions.LoadLogo();
            var KeywordColor = Functions.GetKeywordColor(alarm.Stichwort);

            // The licence is set on every call, before Document.Create uses QuestPDF.
            QuestPDF.Settings.License = LicenseType.Community;

            // gleichzeitige PDF Erstellung verhindern
            var fileLock = FileLocks.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
            // The semaphore starts at count 1, so only one caller per path is past this point at a
            // time. Other callers for the same path wait here asynchronously.
            await fileLock.WaitAsync();

            try
            {
                // Checked again under the lock, because a caller that waited here may find the
                // file already written by the previous holder and then reuses it.
                if (!File.Exists(fullPath))
                {
                    // Both map images stay null unless valid coordinates are present. A null image
                    // means its map section is left out of the document.
                    byte[]? mapImageOnlyField = null;
                    byte[]? mapImageOnlyVehicle = null;

                    // Both coordinates must be set and must not both be zero, so (0, 0) counts as
                    // missing. For example, latitude 0 with longitude 7.1 still passes.
                    if (alarm.Latitude != null && alarm.Longitude != null && ((double)alarm.Latitude != 0 || (double)alarm.Longitude != 0))
                    {
                        var latitude = (double)alarm.Latitude;
                        var longitude = (double)alarm.Longitude;

                        // Renders the entry-point map and the own-vehicle map in one call, and
                        // either result may be null. The report is built with whichever images
                        // came back.
                        var (fieldMap, vehicleMap) = await MapImageLoader.RenderMapPairAsync(latitude, longitude);

                        mapImageOnlyField = fieldMap;
                        mapImageOnlyVehicle = vehicleMap;

                        // Only one message is logged: a missing field map is reported first; a
                        // missing vehicle map asks for the station position when RouteHomeLat and
                        // RouteHomeLon are both 0; otherwise it is reported as not in the cache.
                        if (fieldMap == null)
                            Log.AddLine(
                                "Karte konnte nicht erzeugt werden für " + alarm.Einsatznummer
                                + " kein im Cache vorhanden.",
                                Log.Mode.minimal);
                        else if (vehicleMap == null && Settings.RouteHomeLat == 0 && Settings.RouteHomeLon == 0)
                            Log.AddLine(
                                "Karte konnte nicht erzeugt werden für " + alarm.Einsatznummer
                                + " bitte in den Einstellungen die Position der Wache hinterlegen",
                                Log.Mode.minimal);
                        else if (vehicleMap == null)
                            Log.AddLine(
                                "Karte konnte nicht erzeugt werden für " + alarm.Einsatznummer
                                + " kein im Cache vorhanden.",
                                Log.Mode.minimal);
                    }
                    else
                    {
                        // With invalid coordinates no map is requested, and the report is
                        // generated without any map page.
                        Log.AddLine(
                                "Karte konnte nicht erzeugt werden für " + alarm.Einsatznummer
                                + " Koordinaten ungültig",
                                Log.Mode.minimal);
                    }

                    // Builds the layout and writes it synchronously to fullPath with GeneratePdf
                    // while the per-path lock is still held.
                    Document.Create(container =>
                    {
                        container.Page(page =>
                        {
                            page.Size(PageSizes.A4);
                            page.Margin(30);
                            // Base text style for every page: 13 pt in the font family configured
                            // in Variables.
                            page.DefaultTextStyle(x => x.FontSize(13).FontFamily(Variables.General_LblFontFamily));

                            // Header
                            page.Header()
                                .Row(row =>
                                {
                                    // Left part of the header takes the remaining width:
                                    // Einsatznummer in 24 pt, then the keyword, both in the colour
                                    // chosen for the keyword.
                                    row.RelativeItem()
                                        .Column(col =>
                                        {
                                            col.Item()
                                                .Text("Einsatznummer:\n" + alarm.Einsatznummer)
                                                .Bold()
                                                .FontSize(24)
                                                .FontColor(KeywordColor);

                                            // A null Stichwort is shown as the no-data text
                                            // instead of leaving the line empty.
                                            col.Item()
                                                .Text((alarm.Stichwort ?? Variables.Einsatzeditor_Stichwort_KeineDaten))
                                                .Bold()
                                                .FontSize(16)
                                                .FontColor(KeywordColor);
                                        });

                                    // The logo is optional. When present it sits in a fixed 120 pt
                                    // column at the right, scaled with FitArea to fit that area.
                                    if (logoBytes != null)
                                    {
                                        row.ConstantItem(120)
                                            .AlignRight()
                                            .AlignMiddle()
                                             .CornerRadius(4)
                                            .Image(logoBytes)
                                            .FitArea();
                                    }
                                });

                            // Footer
                            page.Footer()
                                .Column(col =>
                                {
                                    // The footer on each page is a thin grey rule followed by a
                                    // label on the left and the page counter on the right.
                                    col.Item().LineHorizontal(1)
                                        .LineColor(Colors.Grey.Lighten2);

                                    col.Item().PaddingTop(6).Row(row =>
                                    {
                                        row.RelativeItem()
                                            .Text("EINSATZAUSDRUCK")
                                            .FontSize(9)
                                            .FontColor(Colors.Grey.Medium);

                                        // The counter reads "Seite x / y". CurrentPageNumber and
                                        // TotalPages are placeholders that QuestPDF fills in per
                                        // page at render time.
                                        row.ConstantItem(120)
                                            .AlignRight()
                                            .Text(text =>
                                            {
                                                text.Span("Seite ").FontSize(9).FontColor(Colors.Grey.Medium);
                                                text.CurrentPageNumber().FontSize(9).FontColor(Colors.Grey.Medium);
                                                text.Span(" / ").FontSize(9).FontColor(Colors.Grey.Medium);
                                                text.TotalPages().FontSize(9).FontColor(Colors.Grey.Medium);
                                            });
                                    });
                                });

                            // Content
                            page.Content().Column(column =>
                            {
                                // Each section is a 15 pt bold heading followed by a table or a
                                // grid of boxes.
                                column.Item().PaddingTop(14).Text(Variables.Einsatzeditor_Label_Basic)
                                    .FontSize(15)
                                    .Bold();

                                column.Item().Table(t =>
                                {
                                    // Two columns: a fixed 150 pt label column and a value column
                                    // taking the rest. Row adds exactly two cells, so each call
                                    // makes one table row.
                                    t.ColumnsDefinition(c =>
                                    {
                                        c.ConstantColumn(150);
                                        c.RelativeColumn();
                                    });

                                    Row(t, Variables.Einsatzeditor_Label_Meldebild, alarm.Meldebild);
                                    // The alarm time is formatted with the full time format from
                                    // Variables. A blank result would fall back to the no-data
                                    // text in Row.
                                    Row(t, Variables.Einsatzeditor_Label_Eingang, alarm.DateTimeAlarm.ToString(Variables.GeneralFormatTimeFull));
                                    Row(t, Variables.Einsatzeditor_Label_Bemerkung, alarm.Bemerkung);
                                });

                                column.Item().PaddingTop(14).Text(Variables.Einsatzeditor_Label_Location)
                                    .FontSize(15)
                                    .Bold();

                                column.Item().Table(t =>
                                {
                                    t.ColumnsDefinition(c =>
                                    {
                                        c.ConstantColumn(150);
                                        c.RelativeColumn();
                                    });

                                    Row(t, Variables.Einsatzeditor_Label_Ort, alarm.Ort);
                                    Row(t, Variables.Einsatzeditor_Label_Ortsteil, alarm.Ortsteil);
                                    // Street and house number are joined and trimmed, so when both
                                    // are empty the result is empty and Row prints the no-data
                                    // text.
                                    Row(t, Variables.Einsatzeditor_Label_Street, (alarm.Strasse + " " + alarm.Hausnummer).Trim());
                                    Row(t, Variables.Einsatzeditor_Label_Object, alarm.Objekt);
                                    Row(t, Variables.Einsatzeditor_Label_Ortshinweiss, alarm.Ortshinweiss);
                                });

                                // The resources section, heading included, is left out when the
                                // list is null or empty.
                                if (alarm.Resource != null && alarm.Resource.Count > 0)
                                {
                                    column.Item().PaddingTop(14).Text(Variables.Einsatzeditor_Label_Resource)
                                    .FontSize(15).Bold();

                                    column.Item().Table(t =>
                                    {
                                        // Three equal columns. Cells fill left to right and wrap
                                        // after every third, so 5 resources give two rows, the
                                        // second with 2 boxes.
                                        t.ColumnsDefinition(c =>
                                        {
                                            c.RelativeColumn();
                                            c.RelativeColumn();
                                            c.RelativeColumn();
                                        });

                                        // The icon file is read from disk on each report when it
                                        // exists. Otherwise the embedded icon is used, which
                                        // OnlySendIconBytes loads once and caches.
                                        byte[]? iconBytes = File.Exists(Variables.pDirectoryResourceSymbole)
                                            ? File.ReadAllBytes(Variables.pDirectoryResourceSymbole)
                                            : OnlySendIconBytes(); // Icon nur zum Senden

                                        foreach (var res in alarm.Resource)
                                        {
                                            t.Cell()
                                                .Padding(2)
                                                .Border(1)
                                                .CornerRadius(6)
                                                .PaddingVertical(6)
                                                .PaddingHorizontal(10)
                                                .Row(row =>
                                                {
                                                    // Without any icon the box holds only the name.
                                                    if (iconBytes != null)
                                                    {
                                                        row.AutoItem()
                                                            .Width(14)
                                                            .Height(14)
                                                            .AlignMiddle()
                                                            .Image(iconBytes);
                                                    }

                                                    // A null resource entry is printed as the no-data
                                                    // text.
                                                    row.RelativeItem()
                                                        .PaddingLeft(6)
                                                        .AlignMiddle()
                                                        .Text(res ?? Variables.Einsatzeditor_Stichwort_KeineDaten);
                                                });
                                        }
                                    });
                                }

                                // --------------------------
                                // Zielgruppen
                                // --------------------------
                                var allTargets = alarm.SubAdressList
                                    .SelectMany(subAddress =>
                                    {
                                        // A sub-address without Sub is a single subscriber: its
                                        // display name is used when the subscriber is found and
                                        // has a non-blank _Name, and otherwise it adds nothing.
                                        if (string.IsNullOrWhiteSpace(subAddress.Sub))
                                        {
                                            var sub = Subscriber
                                                .GetSubscriberFromIssi(subAddress.Gssi);

                                            if (sub != null &&
                                                !string.IsNullOrWhiteSpace(sub._Name))
                                            {
                                                return new[] { sub.DisplayName };
                                            }

                                            return Array.Empty<string>();
                                        }

                                        // With a Sub, every sub-group with the same GSSI whose
                                        // _SubGroup, after stripping leading '&', equals Sub
                                        // ignoring case contributes its name. For example, Sub
                                        // "12" matches "&12", and several matching entries give
                                        // several names.
                                        return SubGroups.SubGroupsList
                                            .Where(g =>
                                                g._GSSI == subAddress.Gssi &&
                                                string.Equals(
                                                    subAddress.Sub,
                                                    g._SubGroup?.TrimStart('&'),
                                                    StringComparison.OrdinalIgnoreCase))
                                            .Select(g => g._NameSubGroup);
                                    })
                                    .Where(name => !string.IsNullOrWhiteSpace(name))
                                    .Distinct()
                                    .ToList();

                                // Blank names have been dropped and duplicates removed with the
                                // default case-sensitive comparison. The targets section appears
                                // only when any names are left.
                                if (allTargets.Count > 0)
                                {
                                    column.Item().PaddingTop(14).Text(Variables.Einsatzeditor_Label_Zielgruppen)
                                        .Bold().FontSize(15);

                                    column.Item().Table(t =>
                                    {
                                        t.ColumnsDefinition(c =>
                                        {
                                            c.RelativeColumn();
                                            c.RelativeColumn();
                                            c.RelativeColumn();
                                        });

                                        // The target icon comes only from disk and has no embedded
                                        // fallback. When it is missing, each box shows a bullet
                                        // character instead.
                                        byte[]? iconBytesDG = File.Exists(Variables.pDirectoryResourceSymbole_Targets)
                                            ? File.ReadAllBytes(Variables.pDirectoryResourceSymbole_Targets)
                                            : null;

                                        foreach (var targetName in allTargets)
                                        {
                                            t.Cell()
                                                .Padding(2)
                                                .Border(1)
                                                .CornerRadius(6)
                                                .PaddingVertical(6)
                                                .PaddingHorizontal(10)
                                                .Row(row =>
                                                {
                                                    if (iconBytesDG != null)
                                                    {
                                                        row.AutoItem()
                                                            .Width(14)
                                                            .Height(14)
                                                            .AlignMiddle()
                                                            .Image(iconBytesDG);
                                                    }
                                                    else
                                                    {
                                                        row.AutoItem()
                                                            .Text("•")
                                                            .FontSize(12);
                                                    }

                                                    row.RelativeItem()
                                                        .PaddingLeft(6)
                                                        .AlignMiddle()
                                                        .Text(targetName);
                                                });
                                        }
                                    });
                                }

                                // --------------------------
                                // Kartenbild (nicht dynamisch, nur statisches Image)
                                // --------------------------
                                if (mapImageOnlyField != null)
                                {
                                    // The maps start on a new page so they are not split across
                                    // the text sections.
                                    column.Item()
                                        .PageBreak();

                                    column.Item().PaddingTop(16).Text(Variables.Einsatzeditor_Label_MapEntryPoint)
                                        .FontSize(15)
                                        .Bold();

                                    // Fixed 400 by 250 box, centred, with FitArea scaling the
                                    // image to fit it while keeping its aspect ratio.
                                    column.Item()
                                        .PaddingTop(6)
                                        .AlignCenter()
                                        .Border(1)
                                        .CornerRadius(4)
                                        .Padding(4)
                                        .Width(400)
                                        .Height(250)
                                        .Image(mapImageOnlyField)
                                        .FitArea();
                                }

                                // --------------------------
                                // Zweites Kartenbild
                                // --------------------------
                                if (mapImageOnlyVehicle != null)
                                {
                                    // The page break is added here only when the first map is
                                    // absent, so when both maps exist they share one page.
                                    if (mapImageOnlyField == null)
                                        column.Item().PageBreak();

                                    column.Item().PaddingTop(16).Text(Variables.Einsatzeditor_Label_MapOwn)
                                        .FontSize(15)
                                        .Bold();

                                    column.Item()
                                        .PaddingTop(6)
                                        .AlignCenter()
                                        .Border(1)
                                        .CornerRadius(4)
                                        .Padding(4)
                                        .Width(400)
                                        .Height(250)
                                        .Image(mapImageOnlyVehicle)
                                        .FitArea();
                                }
                            });
                        });
                    })
                    .GeneratePdf(fullPath);
                }
            }
            finally
            {
                // Released in finally so a failed render cannot block later callers. When the
                // count is back to 1 nobody holds the entry, so it is removed, which lets the fast
                // path above apply to this file again.
                fileLock.Release();
                if (fileLock.CurrentCount == 1)
                    FileLocks.TryRemove(fullPath, out _);
            }

            // --------------------------
            // Testausdruck
            // --------------------------
            if (View == true)
            {
                // UseShellExecute is needed so the PDF path is handed to the shell with the verb
                // from Variables.RTPDFPrint instead of being run as a program. Disposing the
                // Process object does not end the started program.
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = fullPath;
                    p.StartInfo.UseShellExecute = true;
                    p.StartInfo.Verb = Variables.RTPDFPrint;
                    p.Start();
                }
            }

            return fullPath;
        }

        /// <summary>
        /// Adds one label and value pair as two cells. A null or whitespace value is replaced with
        /// the no-data text, so no row is ever left blank.
        /// </summary>
        private static void Row(TableDescriptor t, string label, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                value = Variables.Einsatzeditor_Label_KeineDaten;

            t.Cell().PaddingVertical(2).Text(label).SemiBold();
            t.Cell().PaddingVertical(2).Text(value);
        }

        // --------------------------
        // Loeschen von PDF Dateien
        // --------------------------
        public static void DeleteReportFiles(FullAlarmData alarm)
        {
            // With a null alarm or no temp folder there is nothing to delete, and the call returns
            // silently.
            if (alarm == null) return;
            if (!Directory.Exists(PdfFolder)) return;

            string safe = SanitizeFile(alarm.Einsatznummer);
            // Uses the same prefix and sanitizing as GenerateReportAsync, and the "*" in place of
            // the hash matches every version of this Einsatznummer's report.
            string search = Log.tmpTransmission + safe + "-*.pdf";

            // Only the temp folder itself is searched, not its subfolders.
            var files = Directory.GetFiles(PdfFolder, search, SearchOption.TopDirectoryOnly);

            foreach (var file in files)
                DeleteWithRetry(file);
        }

        // --------------------------
        // Zugriff PDF
        // --------------------------
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks = new();

        // --------------------------
        // Project PDF-Directory
        // --------------------------
        private static readonly string PdfFolder = Path.Combine(Variables.pDirectoryProjectFolder, Variables.pDirectoryNameTemp);

        /// <summary>
        /// Cache for the embedded fallback icon returned by OnlySendIconBytes.
        /// </summary>
        private static byte[]? cachedLogoBytes;
        /// <summary>
        /// Set on the first load attempt even if that attempt fails, so the resource is tried only
        /// once and a failure keeps null cached.
        /// </summary>
        private static bool logoLoaded = false;

        private static byte[]? OnlySendIconBytes()
        {
            // After the first attempt the cached bytes are returned directly, which may be null.
            if (logoLoaded) return cachedLogoBytes;

            logoLoaded = true;

            try
            {
                // The resource is read from the WPF application's resource stream. Any exception
                // here is logged and leaves the cache at null.
                var uri = new Uri(Variables.pDirectoryHoldSymbol);

                var resource = System.Windows.Application.GetResourceStream(uri);
                if (resource != null)
                {
                    using var ms = new MemoryStream();
                    resource.Stream.CopyTo(ms);
                    cachedLogoBytes = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.ToString(), Log.Mode.most);
            }

            return cachedLogoBytes;
        }

        /// <summary>
        /// Makes a file-name part: a blank value becomes the no-data text, each invalid file-name
        /// character becomes '_', and the result is trimmed. For example, "12/345 " becomes
        /// "12_345".
        /// </summary>
        private static string SanitizeFile(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Variables.Einsatzeditor_Stichwort_KeineDaten;

            foreach (char c in Path.GetInvalidFileNameChars())
                value = value.Replace(c, '_');
            return value.Trim();
        }

        // Retry Delete
        private static void DeleteWithRetry(string path)
        {
            // A file that is already gone is not an error and nothing is logged.
            if (!File.Exists(path))
                return;

            // Up to 10 attempts with 300 ms sleeps after each failure, so the calling thread can
            // be blocked for about 3 seconds. Exception types other than the two caught here are
            // not handled and propagate.
            const int maxRetries = 10;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    File.Delete(path);
                    return; // erfolgreich
                }
                catch (IOException)
                {
                    // Waits briefly, so a file still held open, for example by a viewer, may be
                    // freed before the next attempt.
                    Thread.Sleep(300);
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(300);
                }
            }

            // Falls nach allen Versuchen immer noch nicht löschbar:
            Log.AddLine(
              "PDF konnte nach mehreren Versuchen nicht gelöscht werden:\n" + path,
              Log.Mode.minimal);
        }
    }
}
