/*
 * Keeps the in-memory calendar list in step with a remote iCalendar feed by downloading it once at
 * start and then on a repeating timer. SyncCalendar fetches the feed and hashes it, and it only
 * does further work when the hash differs from the last run. UnfoldLines joins continuation lines,
 * ParseEvents turns them into ScreenCalendar entries, and the upcoming ones replace the earlier
 * feed entries while manual entries are kept. SaveCsv writes the merged list to a file and makes
 * the UI reload it. The list, the last hash and the running flag are static state shared by all
 * calls.
 */
using System.Net.Http;
using System.Security.Cryptography;

#nullable disable

using Alarmmonitor;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Class.SendDataToWeb;
using Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Application = System.Windows.Application;
using Timer = System.Timers.Timer;

namespace AlarmJobs
{
    internal class IcsSync
    {
        private static System.Timers.Timer refreshTimer = null;
        private static string lastHash = null;
        private static int isRunning = 0;

        public static async Task StartMonitoring()
        {
            // The timer is created only once, so repeated calls do not stack timers, but each call
            // still runs an immediate sync at the end.
            if (refreshTimer == null)
            {
                refreshTimer = new (120000); // every 2 minutes
                refreshTimer.Elapsed += async (object sender, ElapsedEventArgs e) =>
                {
                    // Exchange returns the previous flag value, so a tick that finds 1 skips its
                    // sync and does not start a second one on top of a sync that is still running.
                    if (Interlocked.Exchange(ref isRunning, 1) == 1)
                        return;

                    try
                    {
                        await SyncCalendar();
                    }
                    catch (Exception ex)
                    {
                        Log.AddLine(StringTable.BRa() + ex.Message, Log.Mode.minimal, StringTable.GetCachedString77(), null,
                            null, default(TimeSpan), null, StringTable.BRB(), StringTable.BFF());
                    }
                    finally
                    {
                        // The flag is cleared even after an exception; otherwise every later tick
                        // would be skipped.
                        Interlocked.Exchange(ref isRunning, 0);
                    }
                };
                refreshTimer.Start();
            }

            await SyncCalendar();
        }

        static IcsSync()
        {
            // One shared client is used for every download; a response slower than 15 seconds
            // throws, and SyncCalendar's catch logs it.
            httpClient = new (new HttpClientHandler { AllowAutoRedirect = true })
            {
                Timeout = TimeSpan.FromSeconds(15),
            };
            
            // TryParseAdd ignores a value it cannot parse instead of throwing inside the static
            // constructor.
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(StringTable.Vw());
        }


        private static readonly HttpClient httpClient;


        private static async Task SyncCalendar()
        {
            try
            {
                
                // A blank URL or no connection leaves the current list and file untouched.
                if (!string.IsNullOrWhiteSpace(Settings.IcsURL) &&
                    Internet.IsAvailable())
                {
                    string ics = await httpClient.GetStringAsync(Settings.IcsURL);
                    string hash = Convert.ToBase64String(
                        SHA256.HashData(Encoding.UTF8.GetBytes(ics)));

                    // lastHash lives only in memory, so the first sync after start always parses
                    // and saves; an unchanged feed skips parsing and the file write.
                    if (hash != lastHash)
                    {
                        // The hash is stored before parsing, so if a later step in this block
                        // throws, the same feed content is not processed again until it changes.
                        lastHash = hash;

                        List<string> lines = UnfoldLines(ics);
                        List<ScreenCalendar> events = ParseEvents(lines);
                        DateTime today = DateTime.Now.Date;
                        // Only events dated today or later stay; same-day events sort by time, and
                        // a time that TimeSpan cannot parse sorts as midnight, ahead of "09:00".
                        events = events.FindAll(match: entry => entry.DateEvent >= today)
                             .OrderBy(keySelector: entry => entry.DateEvent)
                             .ThenBy(keySelector: entry => TimeSpan.TryParse(entry.TimeEvent, out TimeSpan time) ? time : TimeSpan.Zero).ToList();

                        // Preserve manually-entered occurrences (no UUID)
                        var manual = (ScreenCalendar.exercise_List ?? new List<ScreenCalendar>())
                            .FindAll(match: entry => string.IsNullOrWhiteSpace(entry.UUID));

                        // Manual entries come first and are not re-sorted; every earlier entry
                        // that has a UUID is dropped and replaced by the new feed events.
                        ScreenCalendar.exercise_List = new List<ScreenCalendar>(manual.Concat(events));

                        SaveCsv();
                    }
                }
            }
            catch (Exception ex)
            {
                string message = ex.ToString();
                Log.AddLine(message, Log.Mode.most, StringTable.GetCachedString78(), null, null, default(TimeSpan),
                    null, StringTable.BFe(), StringTable.BFF());
            }
        }


        private static List<string> UnfoldLines(string text)
        {
            string[] rawLines = text.Split(new string[2]
            {
                StringTable.FL(),
                StringTable.GetCachedString95()
            }, StringSplitOptions.None);
            List<string> lines = new();

            foreach (string line in rawLines)
            {
                // The Count check keeps a continuation line that appears before any other line as
                // a line of its own.
                if (line.StartsWith(StringTable.GetCachedString94()) && lines.Count > 0)
                {
                    List<string> target = lines;
                    int last = target.Count - 1;
                    // The continuation is trimmed before it is appended to the previous line.
                    target[last] = target[last] + line.Trim();
                }
                else
                {
                    lines.Add(line);
                }
            }

            return lines;
        }


        private static List<ScreenCalendar> ParseEvents(List<string> lines)
        {
            List<ScreenCalendar> events = new List<ScreenCalendar>();
            string topic = StringTable.GetCachedString20();
            string description = StringTable.GetCachedString20();
            string place = StringTable.GetCachedString20();
            string uid = StringTable.GetCachedString20();
            DateTime date = DateTime.Now;

            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                // This marker resets all fields, so one event's values do not carry into the next;
                // outside a reset, any prefixed line overwrites the current value.
                if (line == StringTable.VX())
                {
                    uid = place = description = topic = StringTable.GetCachedString20();
                    // An event without a date line gets the current date and time, so it passes
                    // the today filter.
                    date = DateTime.Now;
                }
                else if (line.StartsWith(StringTable.Vx()))
                    topic = line.Substring(8).Trim();
                else if (line.StartsWith(StringTable.VY()))
                    description = UnescapeText(line.Substring(12));
                else if (line.StartsWith(StringTable.Vy()))
                    place = UnescapeText(line.Substring(9));
                else if (line.StartsWith(StringTable.VZ()))
                    uid = line.Substring(4).Trim();
                else if (line.StartsWith(StringTable.Vz()))
                    date = ParseDate(line);
                else if (line == StringTable.vA())
                {
                    string uuid = string.IsNullOrWhiteSpace(uid) ? Guid.NewGuid().ToString() : uid;
                    events.Add(new ScreenCalendar()
                    {
                        TopicEvent = topic,
                        Descripton = description,
                        Place = place,
                        DateEvent = date.Date,
                        TimeEvent = date.ToString(StringTable.GetCachedString31()),
                        UUID = uuid
                    });
                }
            }

            return events;
        }


        /// <summary>
        /// Every occurrence of one marker becomes the continuation prefix string, and every
        /// occurrence of a second marker is removed.
        /// </summary>
        private static string UnescapeText(string text) =>
            string.Concat(string.Join(StringTable.GetCachedString94(), text.Trim().Split(StringTable.va())).Split(StringTable.OE()));


        private static DateTime ParseDate(string line)
        {
            // Takes the segment after the first colon of the line.
            string text = line.Split(':')[1].Trim();
            // Formats are tried in order: only the first is read as UTC and converted to local
            // time, the other two keep their clock value, and text matching none yields the
            // current time.
            if (DateTime.TryParseExact(text, StringTable.vB(), (IFormatProvider)CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var result))
                return result.ToLocalTime();
            if (DateTime.TryParseExact(text, StringTable.vb(), (IFormatProvider)CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var result2))
                return result2;
            return DateTime.TryParseExact(text, StringTable.TextAt962(), (IFormatProvider)CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var result3)
                ? result3
                : DateTime.Now;
        }


        private static void SaveCsv()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(StringTable.vC());
            // Writes one row per entry, manual and feed alike; semicolons in the text fields
            // become commas, and null text fields become empty.
            foreach (ScreenCalendar exercise in ScreenCalendar.exercise_List)
                stringBuilder.AppendLine(
                    $"{exercise.DateEvent.ToString(StringTable.TextAt950())}{StringTable.GetCachedString19()}{exercise.TimeEvent}{StringTable.GetCachedString19()}{exercise.TopicEvent?.Replace(';', ',')}{StringTable.GetCachedString19()}{exercise.Descripton?.Replace(';', ',')}{StringTable.GetCachedString19()}{exercise.Place?.Replace(';', ',')}{StringTable.GetCachedString19()}{exercise.UUID}");
            // The whole file is overwritten on each save.
            File.WriteAllText(StringTable.GetCachedString91(), stringBuilder.ToString(), Encoding.UTF8);
            // The timer runs on a thread-pool thread, so ReadCsv is marshalled to the UI thread,
            // and Invoke waits until the reload finishes.
            Application.Current.Dispatcher.Invoke((Action)ScreenCalendar.ReadCsv);
        }
    }
}
