/*
 * Reads JSON describing an ISSI from a configured source, which is either a local file path or an
 * HTTP URL, and logs its values. ReadInBackground keeps the task it last started in a static field
 * and starts no new read while that task is still running. RcIncoming is a plain data holder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Alarmmonitor.Class.Tetra
{
    [SupportedOSPlatform("windows")]
    public class ReadDataFromTetraControlServer
    {
        /// <summary>
        /// Created on the first URL read and reused after that, so the 20-second timeout applies to
        /// every request.
        /// </summary>
        private static HttpClient httpClient;
        /// <summary>
        /// Starts completed so that the first tick can start a read.
        /// </summary>
        private static Task reading = Task.CompletedTask;

        /// <summary>
        /// Refresh tick: starts a read when the setting names a source and the last read has ended;
        /// what it reads goes to the log (the same values at most every 5 minutes).
        /// </summary>
        public static void ReadInBackground()
        {
            if (string.IsNullOrWhiteSpace(Settings.TetraControlURL) || !reading.IsCompleted) return;
            reading = BackgroundWork.Run(nameof(ReadDataFromTetraControlServer), async () =>
            {
                // Matches only a non-null result whose Values is also non-null, so a failed read
                // logs nothing.
                if (await Read() is { Values: { } values })
                    Log.AddLine(string.Join(", ", values.Select(v => v.Key + "=" + v.Value)), Log.Mode.most, nameof(ReadDataFromTetraControlServer), repeatEvery: TimeSpan.FromMinutes(5));
            });
        }

        public static async Task<ISSI> Read()
        {
            if (string.IsNullOrWhiteSpace(Settings.TetraControlURL))
                return null;

            // Any exception, such as a missing file, a timeout or malformed JSON, ends as a null
            // result.
            try
            {
                string content;
                // The setting is tried as a file path first; if no such file exists it is used as
                // a URL.
                if (File.Exists(Settings.TetraControlURL))
                    content = await File.ReadAllTextAsync(Settings.TetraControlURL);
                else
                {
                    httpClient ??= new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    content = await httpClient.GetStringAsync(Settings.TetraControlURL);
                }
                return Json.Read<ISSI>(content);
            }
            catch { return null; }
        }
    }

    /// Ein eingegangenes Element vom Server (Befehls-Reaktion, Zustellbericht …).
    public sealed class RcIncoming
    {
        public RcMessageKind Kind;
        public int           CommandReference;
        public int           MessageReference;
        public bool          Delivered;
        /// <summary>
        /// Starts at -1.
        /// </summary>
        public int           DeliveryStatus = -1;
        public string        Text           = Localization.StringTable.GetCachedString20();
    }
}
