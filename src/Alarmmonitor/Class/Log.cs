/*
 * Collects log lines from anywhere in the process and appends them to dated text files, either as
 * plain UTF-8 or AES-encrypted record by record. AddLine normalizes each entry, filters it by mode
 * and through LogChatter, then puts it on an unbounded channel. A single background task, started
 * on demand, drains that channel in batches, formats fixed-width columns and appends them through
 * WriteToFileAsync. WriteToFileAsync also triggers a purge of files older than 90 days, at most
 * once a day. AddCrashLine bypasses the queue and synchronously writes one flushed line to the
 * same daily file, and DescribeCrash only builds the text for such a line. The static fields
 * lastDate, writerRunning and lastCleanup are shared by these paths.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Alarmmonitor.Class
{
    [SupportedOSPlatform("windows")]
    public class Log
    {
        /// <summary>
        /// The order of the three values matters: AddLine drops an entry whose mode is greater than
        /// LogMode, so with LogMode all every entry passes and with minimal only minimal ones do.
        /// The names important, normal and full are aliases with the same values.
        /// </summary>
        public enum Mode { minimal, most, all, important = minimal, normal = most, full = all }

        /// <summary>Hervorhebungen, Bereiche und Ebenen, wie Aufrufer sie an AddLine geben.</summary>
        public enum Type { error }
        public enum type { none }
        public enum Area { Debug }
        public const string red = "red";
        public const string AlbeLor = "AlbeLor";
        public static class LAYER { public const string API = "API", Intern = "Intern", Webserver = "Webserver", Berechtigung = "Berechtigung"; }
        public static class SUB_LAYER { public const string ALL = "ALL"; }
        public static class Level { public const string information = "information"; }
        /// <summary>Vorsilbe der temporaeren Berichtsdateien.</summary>
        public const string tmpTransmission = "tmpTransmission_";

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private static Mode logMode = Mode.all;
        /// <summary>
        /// Threshold compared in AddLine; changing it affects entries added afterwards, not ones
        /// already queued.
        /// </summary>
        public static Mode LogMode { get { return logMode; } set { logMode = value; } }
        /// <summary>
        /// When false, AddLine returns at once; AddCrashLine does not look at it.
        /// </summary>
        public static bool UseLog = true;
        /// <summary>
        /// Selects the file format in WriteToFileAsync and AddCrashLine; AddLine sets it to false
        /// whenever a debugger is attached, and nothing in this class sets it back to true.
        /// </summary>
        public static bool EncryptLog = true;

        /// <summary>
        /// Separates the four fields built by Compose; AddLine splits text on it and also uses it
        /// to join the parts of a repeat key.
        /// </summary>
        public const char FieldSeparator = '\x1F';

        public const string DefaultCategory = "System";

        /// <summary>
        /// Column widths of a formatted line; 7 + 3 + 18 + 24 is 52, which must equal PrefixWidth
        /// so that continuation lines line up under the text.
        /// </summary>
        private const int TopicWidth = 7;
        private const int DirectionWidth = 3;
        private const int SourceWidth = 18;
        private const int MemberWidth = 24;
        private const int PrefixWidth = 52;
        /// <summary>
        /// Thirteen characters including the trailing space; Format adds this length to PrefixWidth
        /// to get the indent.
        /// </summary>
        private const string TimeFormat = "HH:mm:ss.fff ";
        private const string DateFormat = "dd.MM.yyyy";

        /// <summary>
        /// Key bytes read once when the class initializes; Encrypt assigns them directly, so their
        /// length must be one that AES accepts (16, 24 or 32 bytes).
        /// </summary>
        private static readonly byte[] key = Convert.FromBase64String(Localization.StringTable.vP());

        /// <summary>
        /// One queued entry; AddLine trims and defaults its fields before it reaches the channel,
        /// and Format reads them on the writer task.
        /// </summary>
        private sealed class LogEntry
        {
            public DateTime Timestamp;
            public string Topic = DefaultCategory;
            public string Direction = string.Empty;
            public string Source = string.Empty;
            public string Member = string.Empty;
            public string Text = string.Empty;
        }

        /// <summary>
        /// Day of the last purge, guarded by cleanupLock, so that a purge starts at most once per
        /// calendar day.
        /// </summary>
        private static DateTime lastCleanup = DateTime.MinValue;
        private static readonly object cleanupLock = new();
        /// <summary>
        /// Each call creates a fresh random IV and writes it in front of the ciphertext, so a
        /// record is the IV followed by the encrypted text plus an appended newline; a reader takes
        /// the first block as the IV.
        /// </summary>
        private static byte[] Encrypt(string text)
        {
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = key;
            aes.GenerateIV();
            using var buffer = new MemoryStream();
            buffer.Write(aes.IV, 0, aes.IV.Length);
            using (var crypto = new System.Security.Cryptography.CryptoStream(buffer, aes.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
            using (var writer = new StreamWriter(crypto, new UTF8Encoding(false)))
            {
                writer.Write(text + "\n");
                writer.Flush();
                // Only FlushFinalBlock writes the last padded block, so ToArray has to come after
                // it or the record would be cut short.
                crypto.FlushFinalBlock();
                return buffer.ToArray();
            }
        }
        /// <summary>
        /// Builds the four-field form that AddLine recognises inside log text. A blank category
        /// becomes DefaultCategory, null parts become empty, and every part is trimmed. Text that
        /// itself contains the separator gives more than four fields, and AddLine then treats the
        /// whole string as plain text.
        /// </summary>
        public static string Compose(string category, string direction, string name, string text)
        {
            return
                (string.IsNullOrWhiteSpace(category) ? DefaultCategory : category.Trim()) + FieldSeparator +
                (direction ?? string.Empty).Trim() + FieldSeparator +
                (name ?? string.Empty).Trim() + FieldSeparator +
                (text ?? string.Empty).Trim();
        }

        private static string Shorten(string value, int maxLength)
        {
            value = (value ?? string.Empty).Trim();
            // A value of maxLength characters or more is cut to maxLength - 2 characters plus
            // "..", so the result is exactly maxLength long. With TopicWidth 7, "Webserver"
            // becomes "Webse..", and a topic of exactly 7 characters also loses its last two
            // letters. Null becomes empty.
            return value.Length >= maxLength ? value.Substring(0, maxLength - 2) + ".." : value;
        }

        /// <summary>
        /// Only the first matching prefix and the first matching suffix are removed; the
        /// comparisons are ordinal and case-sensitive.
        /// </summary>
        private static readonly string[] MethodPrefixes = { "Method", "Create", "Compute", "Build", "Execute" };
        private static readonly string[] MethodSuffixes = { "Async", "Loop", "Work", "Thread" };

        private static string StripAffixes(string name)
        {
            foreach (string prefix in MethodPrefixes)
            {
                // The name must be longer than the prefix plus three characters, and the character
                // after the prefix must be upper case. So "ExecuteCommand" becomes "Command",
                // while "Executed" and "BuildUp" stay unchanged.
                if (name.Length <= prefix.Length + 3 || !name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (!char.IsUpper(name[prefix.Length])) continue;
                name = name.Substring(prefix.Length);
                break;
            }
            foreach (string suffix in MethodSuffixes)
            {
                // The same length rule applies to suffixes: "ReadAsync" (9 > 8) becomes "Read",
                // while "RunAsync" (8) is kept.
                if (name.Length > suffix.Length + 3 && name.EndsWith(suffix, StringComparison.Ordinal))
                {
                    name = name[..^suffix.Length];
                    break;
                }
            }
            return name;
        }

        /// <summary>
        /// Produces the member column from the caller's file and member. It gives "File.Member"
        /// when that has fewer than 24 characters, otherwise only the member shortened to 24. With
        /// no member, the file name alone is used.
        /// </summary>
        private static string DescribeCaller(string file, string member)
        {
            string memberName = (member ?? string.Empty).Trim();

            string fileName = Path.GetFileNameWithoutExtension(file ?? string.Empty);
            // When the file name ends with a string from the string table (compared
            // case-insensitively), its last five characters are cut before the affixes are
            // stripped.
            if (fileName.Length >= 5 && fileName.EndsWith(Localization.StringTable.vD(), StringComparison.OrdinalIgnoreCase))
                fileName = fileName[..^5];

            if (memberName.Length == 0) return Shorten(StripAffixes(fileName), MemberWidth);
            // A name in angle brackets is reduced to the text between the first '<' and the first
            // '>', but only when that text is not empty.
            if (memberName.StartsWith('<'))
            {
                int end = memberName.IndexOf('>');
                if (end > 1) memberName = memberName.Substring(1, end - 1);
            }

            memberName = StripAffixes(memberName);
            if (fileName.Length == 0) return Shorten(memberName, MemberWidth);

            fileName = StripAffixes(fileName);
            string combined = fileName + "." + memberName;
            // Example: file "Server" and member "HandleRequest" give "Server.HandleRequest" (20
            // characters); a combination of 24 or more characters falls back to the member alone.
            return combined.Length < MemberWidth ? combined : Shorten(memberName, MemberWidth);
        }

        /// <summary>
        /// The call form most callers use: a highlight (colour, subsystem), then software type,
        /// device name, repeat interval and key, topic and direction. The file log has no colour,
        /// so the highlight only stands in for a missing topic when it is a text.
        /// </summary>
        public static void AddLine(string logText, Mode mode, object highlight, string softwareType = null, string deviceName = null, TimeSpan timeout = default, string timeoutidentifier = null, string topic = null, string direction = null, [CallerMemberName] string member = null, [CallerFilePath] string file = null)
            => AddLine(logText, mode, topic ?? highlight as string, direction, deviceName ?? softwareType, timeout, timeoutidentifier, member, file);

        /// <summary>The same form with a flag after the topic (remote commands pass false); the file log writes the line either way.</summary>
        public static void AddLine(string logText, Mode mode, object highlight, string softwareType, string deviceName, TimeSpan timeout, string timeoutidentifier, string topic, bool remote, [CallerMemberName] string member = null, [CallerFilePath] string file = null)
            => AddLine(logText, mode, highlight, softwareType, deviceName, timeout, timeoutidentifier, topic, null, member, file);

        /// <summary>
        /// Repeat-timed form: timespan and id become the repeat interval and key, and a string
        /// highlight becomes the topic.
        /// </summary>
        public static void AddLine(string logText, Mode mode, object highlight, TimeSpan timespan, string id, [CallerMemberName] string member = null, [CallerFilePath] string file = null)
            => AddLine(logText, mode, highlight, null, null, timespan, id, null, null, member, file);

        /// <summary>
        /// All other overloads end here. On the caller's thread it only filters, normalizes and
        /// queues; it never touches the file and returns before the entry is written.
        /// </summary>
        public static void AddLine(string logText, Mode mode = Mode.minimal, string topic = null, string direction = null, string source = null, TimeSpan repeatEvery = default, string repeatKey = null, [CallerMemberName] string member = null, [CallerFilePath] string file = null)
        {
            if (System.Diagnostics.Debugger.IsAttached) EncryptLog = false;
            if (!UseLog) return;
            if (mode > LogMode) return;

            // The pair \x1E\x1D, CRLF and lone CR all become LF, so Format only has to handle a
            // single kind of line break.
            var data = new LogEntry
            {
                Timestamp = DateTime.Now,
                Topic = string.IsNullOrWhiteSpace(topic) ? DefaultCategory : topic.Trim(),
                Direction = (direction ?? string.Empty).Trim(),
                Source = (source ?? string.Empty).Trim(),
                Member = DescribeCaller(file, member),
                Text = (logText ?? string.Empty).Replace("\x1E\x1D", "\n").Replace("\r\n", "\n").Replace('\r', '\n').Trim()
            };

            // Text built by Compose carries its own fields. With exactly four fields they replace
            // the direction and source the caller gave, while the topic only fills in when the
            // caller passed none. Any other field count turns the separators into spaces, for
            // example "a\x1Fb" becomes "a b".
            int sep = data.Text.IndexOf(FieldSeparator);
            if (sep >= 0)
            {
                string[] p = data.Text.Split(FieldSeparator);
                if (p.Length == 4)
                {
                    if (string.IsNullOrWhiteSpace(topic))
                        data.Topic = string.IsNullOrWhiteSpace(p[0]) ? DefaultCategory : p[0].Trim();
                    data.Direction = p[1].Trim();
                    data.Source = p[2].Trim();
                    data.Text = p[3].Trim();
                }
                else
                {
                    data.Text = data.Text.Replace(FieldSeparator, ' ').Trim();
                }
            }

            string chatterSuffix;
            // With an interval, the repeat key is the member column plus either repeatKey or the
            // text, so the same message from two callers is counted separately. Without an
            // interval, LogChatter decides from topic, direction, source and text. A false result
            // drops the entry; otherwise the returned suffix is appended.
            if (repeatEvery > TimeSpan.Zero)
            {
                string key = data.Member + FieldSeparator + (string.IsNullOrEmpty(repeatKey) ? data.Text : repeatKey);
                if (!LogChatter.ShouldWriteEvery(key, repeatEvery, out chatterSuffix))
                    return;
            }
            else if (!LogChatter.ShouldWrite(data.Topic, data.Direction, data.Source, data.Text, out chatterSuffix))
            {
                return;
            }

            data.Text += chatterSuffix;

            // The channel is unbounded, so TryWrite fails only if the channel has been completed.
            if (!queue.Writer.TryWrite(data)) return;

            // The compare-exchange lets only one caller move writerRunning from 0 to 1 and start
            // the writer, which keeps the channel's single-reader setting true.
            if (Interlocked.CompareExchange(ref writerRunning, 1, 0) == 0)
                _ = Task.Run(() => RunWriterAsync());
        }

        /// <summary>
        /// Reads and updates the shared lastDate, so whether a date header appears depends on which
        /// entry was formatted last.
        /// </summary>
        private static string Format(LogEntry entry)
        {
            string header = string.Empty;
            // The first entry after start, and the first of each new day, gets a date header line
            // in front.
            if (entry.Timestamp.Date != lastDate)
            {
                lastDate = entry.Timestamp.Date;
                header = "┌ " + entry.Timestamp.ToString(DateFormat) + " ─────────────────────────────────────\n";
            }

            string prefix =
                entry.Timestamp.ToString(TimeFormat) +
                Shorten(entry.Topic, TopicWidth).PadRight(TopicWidth) +
                Shorten(entry.Direction, DirectionWidth).PadRight(DirectionWidth) +
                Shorten(entry.Source, SourceWidth).PadRight(SourceWidth) +
                Shorten(entry.Member, MemberWidth).PadRight(MemberWidth);

            // Continuation lines of multi-line text are indented by 13 + 52 = 65 spaces, so they
            // begin under the first text column.
            string indent = new(' ', TimeFormat.Length + PrefixWidth);
            return header + prefix + entry.Text.Replace("\n", "\n" + indent);
        }

        /// <summary>
        /// Runs until the channel completes or an exception escapes, writing up to 500 formatted
        /// entries per file append. Entries in a batch are joined by '\n', which WriteToFileAsync
        /// splits again when encrypting.
        /// </summary>
        private static async Task RunWriterAsync()
        {
            try
            {
                while (await queue.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    var batch = new StringBuilder();
                    int count = 0;
                    while (count < 500 && queue.Reader.TryRead(out LogEntry entry))
                    {
                        if (count > 0) batch.Append('\n');
                        batch.Append(Format(entry));
                        count++;
                    }

                    if (count > 0)
                        await WriteToFileAsync(batch.ToString(), Localization.StringTable.vG(), string.Empty).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // An escaping exception ends this writer and is only reported on the error
                // console.
                Console.Error.WriteLine(Localization.StringTable.BFg() + ex.Message);
            }
            finally
            {
                // The flag is cleared first and the queue checked afterwards, so an entry queued
                // while this task was stopping still gets a new writer; the compare-exchange again
                // prevents a second one.
                Interlocked.Exchange(ref writerRunning, 0);
                if (queue.Reader.TryPeek(out _) && Interlocked.CompareExchange(ref writerRunning, 1, 0) == 0)
                    _ = Task.Run(() => RunWriterAsync());
            }
        }

        /// <summary>
        /// SingleReader matches the one writer that writerRunning allows.
        /// </summary>
        private static readonly Channel<LogEntry> queue = Channel.CreateUnbounded<LogEntry>(
            new UnboundedChannelOptions { SingleReader = true });

        /// <summary>
        /// 1 while a writer task is active, 0 otherwise; changed only through Interlocked.
        /// </summary>
        private static int writerRunning;
        /// <summary>
        /// Date of the last header Format wrote; shared by the writer task and AddCrashLine.
        /// </summary>
        private static DateTime lastDate = DateTime.MinValue;

        /// <summary>
        /// Polls every 25 ms until the queue is empty and no writer is marked running, or until the
        /// timeout passes (3000 ms by default). It returns quietly either way and does not report
        /// whether everything was written.
        /// </summary>
        public static async Task FlushAsync(int timeoutMs = 3000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                if (!queue.Reader.TryPeek(out _) && Volatile.Read(ref writerRunning) == 0) break;
                await Task.Delay(25).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes one line immediately into the same dated file as the writer, ignoring UseLog,
        /// LogMode and LogChatter; FileShare.ReadWrite lets both have the file open at once.
        /// </summary>
        public static void AddCrashLine(string text, [CallerMemberName] string member = null, [CallerFilePath] string file = null)
        {
            string line;
            string path;
            try
            {
                // Folder and file name follow the same string-table formats as WriteToFileAsync,
                // with no file tag, so crash lines join the regular daily file.
                string stampKey = DateTime.Now.ToString(Localization.StringTable.TextAt962());
                string dir = Path.Combine(Localization.StringTable.vG(), stampKey.Substring(2, 2), stampKey.Substring(4, 2));
                path = Path.Combine(dir, DateTime.Now.ToString(Localization.StringTable.TextAt950()) + ".txt");
                Directory.CreateDirectory(dir);

                // Format may also put a date header in front of the line, since it shares lastDate
                // with the writer.
                line = Format(new LogEntry
                {
                    Timestamp = DateTime.Now,
                    Topic = DefaultCategory,
                    Member = DescribeCaller(file, member),
                    Text = (text ?? string.Empty).Replace("\x1E\x1D", "\n").Replace("\r\n", "\n")
                });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Crash-Logging: " + ex.Message);
                return;
            }

            // Up to five tries: each of the first four IOExceptions waits 40 ms before retrying,
            // while a fifth, or any other exception, is reported on the console and ends the call.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    // Unlike the writer, this path encrypts the whole multi-line text as one
                    // record, preceded by its four-byte length in the machine's byte order.
                    if (EncryptLog)
                    {
                        byte[] encrypted = Encrypt(line);
                        byte[] lengthPrefix = BitConverter.GetBytes(encrypted.Length);
                        stream.Write(lengthPrefix, 0, lengthPrefix.Length);
                        stream.Write(encrypted, 0, encrypted.Length);
                    }
                    else
                    {
                        byte[] bytes = new UTF8Encoding(false).GetBytes(line + Environment.NewLine);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    // Flush(true) pushes the bytes through to disk before returning.
                    stream.Flush(true);
                    return;
                }
                catch (IOException) when (attempt < 4)
                {
                    Thread.Sleep(40);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Crash-Logging: " + ex.Message);
                    return;
                }
            }
            Console.Error.WriteLine("Kritischer Fehler: Crash-Log konnte nach " + 5 + " Versuchen nicht geschrieben werden.");
        }

        /// <summary>
        /// Builds crash text made of the headline, facts about the process and the exception chain;
        /// it writes nothing itself.
        /// </summary>
        public static string DescribeCrash(string headline, object error, bool terminating = false)
        {
            var log = new StringBuilder();
            log.AppendLine(headline);

            // Failures while reading process data are swallowed, so the error part is still added.
            try
            {
                var proc = System.Diagnostics.Process.GetCurrentProcess();
                log.AppendLine("Programmordner: " + AppContext.BaseDirectory);
                log.AppendLine("Version:        " + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?"));
                log.AppendLine("Laufzeit:       " + (DateTime.Now - proc.StartTime).ToString(@"hh\:mm\:ss"));
                // Working set in whole megabytes by integer division; 157,286,400 bytes gives 150.
                log.AppendLine("Arbeitsspeicher:" + (proc.WorkingSet64 / 1024 / 1024) + " MB");
                log.AppendLine("Thread:         Id " + Environment.CurrentManagedThreadId +
                               " (" + (Thread.CurrentThread.Name ?? "ohne Namen") + ")" +
                               (Thread.CurrentThread.IsThreadPoolThread ? ", ThreadPool" : ""));
                log.AppendLine("Art:            " + (terminating ? "kritisch (nicht abgefangen)" : "abgefangen"));
            }
            catch
            {
            }

            if (error is Exception ex)
            {
                int depth = 0;
                // Follows InnerException links, indenting each level two more spaces with an
                // arrow; an AggregateException also lists all of its inner exceptions as bullets.
                for (Exception current = ex; current != null; current = current.InnerException)
                {
                    string indent = depth == 0 ? string.Empty : new string(' ', depth * 2) + "→ ";
                    log.AppendLine(indent + current.GetType().FullName + ": " + current.Message);
                    if (!string.IsNullOrWhiteSpace(current.StackTrace)) log.AppendLine(current.StackTrace);
                    if (current is AggregateException agg)
                    {
                        foreach (Exception inner in agg.InnerExceptions)
                            log.AppendLine("  • " + inner.GetType().FullName + ": " + inner.Message + Environment.NewLine + inner.StackTrace);
                    }
                    depth++;
                }
            }
            else
            {
                // Values that are not exceptions use their ToString; null gives a placeholder
                // text.
                log.AppendLine(error?.ToString() ?? "(unbekannter Fehler)");
            }
            return log.ToString();
        }

        /// <summary>
        /// Appends text to the file for the current date below directory. The two folder levels and
        /// the file name are cut from date strings built with formats from the string table, and
        /// fileTag goes in front of ".txt".
        /// </summary>
        private static async Task WriteToFileAsync(string text, string directory, string fileTag)
        {
            CleanupOldLogs();
            string stamp = DateTime.Now.ToString(Localization.StringTable.TextAt962());
            string folder = Path.Combine(directory, stamp.Substring(2, 2), stamp.Substring(4, 2));
            string path = Path.Combine(folder, DateTime.Now.ToString(Localization.StringTable.TextAt950()) + fileTag + ".txt");
            Directory.CreateDirectory(folder);

            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // Encrypted files hold one record per line: a four-byte length in machine byte
                    // order, then the Encrypt output. The date header and every continuation line
                    // each become a record of their own.
                    if (EncryptLog)
                    {
                        await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        foreach (var line in text.Split('\n'))
                        {
                            byte[] bytes = Encrypt(line);
                            byte[] lengthPrefix = BitConverter.GetBytes(bytes.Length);
                            await stream.WriteAsync(lengthPrefix);
                            await stream.WriteAsync(bytes);
                        }
                    }
                    else
                    {
                        // StreamWriter writes the byte order mark only when the stream is at
                        // position 0, so only a newly created file starts with it.
                        var encoding = new UTF8Encoding(true);
                        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        using var writer = new StreamWriter(stream, encoding);
                        await writer.WriteLineAsync(text);
                    }
                    return;
                }
                catch (IOException ex)
                {
                    // Only IOException is retried, with waits of 100, 200 and 400 ms after the
                    // first, second and third failure. After the third, the method reports on the
                    // console and returns without writing; other exceptions go up to
                    // RunWriterAsync.
                    if (attempt >= 2)
                    {
                        System.Console.Error.WriteLine($"Log konnte nach {3} Versuchen nicht geschrieben werden: {ex.Message}");
                    }
                    await Task.Delay(100 * (int)Math.Pow(2, attempt)).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Deletes log files older than 90 days, then empty folders; every error is ignored.
        /// </summary>
        private static void CleanupOldLogs()
        {
            lock (cleanupLock)
            {
                // lastCleanup is set before the work starts, so a failed purge is not repeated on
                // the same day.
                if (lastCleanup.Date == DateTime.Today) return;
                lastCleanup = DateTime.Today;
            }

            try
            {
                string root = Localization.StringTable.vG();
                if (!Directory.Exists(root)) return;
                // A file whose name date is exactly 90 days before today is kept; one a day older
                // is deleted.
                DateTime cutoff = DateTime.Today.AddDays(-90);
                foreach (string file in Directory.EnumerateFiles(root, Localization.StringTable.vo(), SearchOption.AllDirectories))
                {
                    try
                    {
                        string name = Path.GetFileNameWithoutExtension(file);
                        // Only the first ten characters of the name are parsed as a date; names
                        // that are shorter or do not match the format are left alone.
                        if (name.Length < 10) continue;
                        if (DateTime.TryParseExact(name.Substring(0, 10), Localization.StringTable.TextAt950(), null, DateTimeStyles.None, out DateTime date))
                        {
                            if (date < cutoff) File.Delete(file);
                        }
                    }
                    catch
                    {
                    }
                }
                DeleteEmptyDirectories(root);
            }
            catch
            {
            }
        }

        private static void DeleteEmptyDirectories(string root)
        {
            // Longest paths come first, so inner folders are removed before their parents are
            // checked, and a chain of empty folders goes in one pass; the root itself is not among
            // the results.
            foreach (string folder in Directory.GetDirectories(root, Localization.StringTable.Fe(), SearchOption.AllDirectories).OrderByDescending(path => path.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(folder).Any())
                        Directory.Delete(folder);
                }
                catch
                {
                }
            }
        }
    }
}
