/*
 * Fetches weather warnings for the configured location as an RSS feed, parses each item into an
 * instance of this class, and shows them as colored cards on the fourth monitor tab. CreateTimer
 * is the entry point: it loads the location mapping, starts a three-minute timer, builds the
 * screen and triggers a first update at once. Each update swaps WWList for a freshly parsed list
 * and then rebuilds the cards on the UI thread. GetSendText reads whatever WWList holds at that
 * moment, so the messaging side shows the most recent completed fetch.
 */
using AlarmJobs;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;
using Localization;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

namespace Alarmmonitor.Class.Screens
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class ScreenWeatherWarnings
    {
        // ========================================================================
        // Fields
        // ========================================================================

        private static readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Allows one update at a time, so a timer tick that fires while the initial or a slow
        /// update is still running waits instead of fetching and rendering in parallel.
        /// </summary>
        private static readonly SemaphoreSlim _updateLock = new(1, 1);

        /// <summary>
        /// Left at DateTime.MinValue when the feed value is missing or cannot be parsed, because
        /// TryParse writes the default on failure.
        /// </summary>
        public DateTime _Begin;
        public DateTime _End;

        /// <summary>
        /// Stays null until LoadLocationMapping runs; both CreateTimer and ConvertLocationToKey
        /// load it on first use.
        /// </summary>
        private static Dictionary<string, string>? _locationMapping = null;

        /// <summary>
        /// Interval of 180000 ms is three minutes; the timer starts as soon as IsEnabled is set.
        /// </summary>
        public static DispatcherTimer UpdateWeatherWarning = null;

        /// <summary>
        /// Replaced as a whole by Update rather than modified in place, so a reader iterating it
        /// never sees a half-filled list.
        /// </summary>
        public static List<ScreenWeatherWarnings> WWList = [];

        private static ScreenWeatherWarningsControl? _screenWeatherWarningsControl = null;

        /// <summary>
        /// Evaluated once when the class is first used; if it is null then, the control is created
        /// but never placed on a tab.
        /// </summary>
        private static FormMonitor _tabPegel = FormMonitor.GetThis();

        // ========================================================================
        // Timer
        // ========================================================================

        public static void CreateTimer()
        {
            if (_locationMapping == null) LoadLocationMapping();

            UpdateWeatherWarning = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(180000),
                IsEnabled = true
            };

            // The handler is an async lambda, so the catch keeps any exception from escaping onto
            // the dispatcher.
            UpdateWeatherWarning.Tick += async (s, e) =>
            {
                try
                {
                    await Update();
                }
                catch (Exception ex)
                {
                    Log.AddLine($"Weather warning update failed: {ex}", Log.Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.Brv(), "WeatherWarnings");
                }
            };

            // The control has to exist before the first update renders into it.
            CreateScreen();

            // Not awaited, so the first warnings appear right away instead of after the first
            // three-minute tick.
            _ = Update();
        }

        // ========================================================================
        // Update & Parse
        // ========================================================================

        private static async Task Update()
        {
            // Waits asynchronously, so a queued tick does not block the UI thread while another
            // update holds the lock.
            await _updateLock.WaitAsync();

            try
            {
                var newList = await GetWeatherWarningsAsync(Settings.WeatherWarningsLocation);
                // Stored before rendering, so a send started during the screen rebuild already
                // sees the new list.
                WWList = newList;
                UpdateScreen(newList);
            }
            catch (Exception ex)
            {
                Log.AddLine($"Weather warning update failed: {ex}", Log.Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.Bkn(), "WeatherWarnings");
            }
            finally
            {
                _updateLock.Release();
            }
        }

        /// <summary>
        /// Returns an empty list instead of throwing on any HTTP, timeout or parse failure. The URL
        /// uses the key mapped from the location name, but the XPath uses the unmapped name as an
        /// element name. For example, a CSV row mapping the name Foo to key K fetches the feed for
        /// K and then selects titles below elements named Foo.
        /// </summary>
        private static async Task<List<ScreenWeatherWarnings>> GetWeatherWarningsAsync(string location)
        {
            var result = new List<ScreenWeatherWarnings>();
            var key = ConvertLocationToKey(location);
            var url = @"https://warnung.bund.de/api31/rss/dwd/" + key + @".rss";

            // Only timeouts are retried; a non-success status or any other exception ends the
            // method on the first attempt.
            const int maxAttempts = 2;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    // A fresh 15-second token per attempt; it fires before the client's 20-second
                    // timeout, so it normally decides when an attempt gives up.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);

                    // ResponseHeadersRead returns once headers arrive, and the body is then
                    // streamed straight into the XML parser.
                    using var response = await _httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        cts.Token).ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                        return result;

                    using var stream = await response.Content.ReadAsStreamAsync(cts.Token);

                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(stream);

                    var nsMgr = new XmlNamespaceManager(xmlDoc.NameTable);
                    var docElement = xmlDoc.DocumentElement;
                    if (docElement == null) return result;

                    // The feed elements live in a default namespace, and XPath matches such
                    // elements only through a prefix, so the xmlns value is bound to "ns". A
                    // document without xmlns yields no warnings.
                    var defaultNamespace = docElement.Attributes["xmlns"];
                    if (defaultNamespace == null) return result;

                    nsMgr.AddNamespace(@"ns", defaultNamespace.Value);

                    // Selects every title element anywhere below elements named after the
                    // location; each title's parent is taken as one warning item.
                    var warningNodes = xmlDoc.SelectNodes(@"//ns:" + location + "//ns:title", nsMgr);
                    if (warningNodes == null) return result;

                    foreach (XmlNode warningNode in warningNodes)
                    {
                        var aktuellesItem = warningNode.ParentNode;
                        if (aktuellesItem == null) continue;

                        var warning = new ScreenWeatherWarnings
                        {
                            _Area = location,

                            _headline =
                                aktuellesItem.SelectSingleNode("ns:title", nsMgr)?.InnerText ?? "",
                            _Description =
                                aktuellesItem.SelectSingleNode("ns:description", nsMgr)?.InnerText ?? "",

                            _Instruction =
                                aktuellesItem.SelectSingleNode("ns:instruction", nsMgr)?.InnerText,

                            _Severity =
                                aktuellesItem.SelectSingleNode("ns:severity", nsMgr)?.InnerText ?? ""
                        };

                        // The return values are ignored, so an unparsable date shows up on the
                        // card as 01.01.0001 00:00.
                        DateTime.TryParse(
                            aktuellesItem.SelectSingleNode("ns:effective", nsMgr)?.InnerText,
                            out warning._Begin);
                        DateTime.TryParse(
                            aktuellesItem.SelectSingleNode("ns:expires", nsMgr)?.InnerText,
                            out warning._End);

                        result.Add(warning);
                    }

                    return result;
                }
                catch (TaskCanceledException)
                {
                    // A timeout on the first attempt waits one second and retries once; a second
                    // timeout is logged and yields whatever was collected, which is an empty list.
                    if (attempt == 0)
                    {
                        await Task.Delay(1000);
                        continue;
                    }

                    Log.AddLine(@"Weather warning timeout", Log.Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.BON(), "WeatherWarnings");
                    return result;
                }
                catch (Exception ex)
                {
                    Log.AddLine(@"Weather warning error: " + ex.Message, Log.Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.BON(), "WeatherWarnings");
                    return result;
                }
            }
            return result;
        }


        // ========================================================================
        // Construction of Screen
        // ========================================================================

        private static void CreateScreen()
        {
            // Idempotent: UpdateScreen calls this on every refresh, and only the first call
            // creates and places the control.
            if (_screenWeatherWarningsControl != null) return;

            _screenWeatherWarningsControl = new ScreenWeatherWarningsControl();
            if (_tabPegel != null)
            {
                _tabPegel.TabShell.TabFourContent.Content = _screenWeatherWarningsControl;
                // Registers the control's progress bar under the tab's content in the shared
                // WpfBars map.
                Screens.WpfBars[_tabPegel.TabShell.TabFourContent] = _screenWeatherWarningsControl.progressBar;
            }
        }

        private static void UpdateScreen(List<ScreenWeatherWarnings> wwList)
        {
            // Invoke runs the rebuild on the UI thread and blocks the caller until it has
            // finished, so the lock in Update is held until the cards are shown.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                CreateScreen();

                var items = new List<WeatherWarningCard>();

                foreach (var ww in wwList)
                {
                    var descText = ScreenTextFormatter.Normalize(ww._Description);
                    var instrText = ScreenTextFormatter.Normalize(ww._Instruction);

                    // The headline shows the title with the validity range below it, for example a
                    // title, then 12.03.2024 14:00 - 12.03.2024 20:00.
                    var card = new WeatherWarningCard
                    {
                        HeadlineText = ScreenTextFormatter.Normalize($"{ww._headline}\n{ww._Begin:dd.MM.yyyy HH:mm} - {ww._End:dd.MM.yyyy HH:mm}"),
                        HeadlineBackground = ColorToBrush(GetBackColorFromSeverityLevel(ww._Severity)),
                        HeadlineForeground = ColorToBrush(GetForeColorFromSeverityLevel(ww._Severity)),
                        HasDescription = descText.Length > 0,
                        DescriptionText = descText,
                        HasInstruction = instrText.Length > 0,
                        InstructionText = instrText
                    };

                    items.Add(card);
                }

                _screenWeatherWarningsControl.Renew(items);
            });
        }

        private static System.Windows.Media.Brush ColorToBrush(System.Drawing.Color c)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
            // Freezing makes the brush immutable, so WPF can share it without tracking changes.
            brush.Freeze();
            return brush;
        }

        // =========================================================================
        //  Functions
        // =========================================================================

        private static void LoadLocationMapping()
        {
            // Keys ignore case, so a configured location matches the CSV name whatever its
            // capitalization.
            var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The relative path resolves against the program folder. A missing file throws out
            // of CreateTimer.
            using var reader = new StreamReader(Paths.Resolve(@"Weather\Weather_List.csv"));
            reader.ReadLine(); // Kopfzeile überspringen
            string? linie;
            while ((linie = reader.ReadLine()) != null)
            {
                var teile = linie.Split(';');
                // Rows with fewer than three fields are skipped, and a name that appears again
                // overwrites the earlier key. For example, the row "A;x;Foo" maps Foo to A.
                if (teile.Length >= 3) mapping[teile[2]] = teile[0]; // name → kennung
            }
            _locationMapping = mapping;
        }
        /// <summary>
        /// Falls back to the location string unchanged when no mapping exists, so a configured
        /// value can already be a feed key.
        /// </summary>
        public static string ConvertLocationToKey(string location)
        {
            if (_locationMapping == null) LoadLocationMapping();
            return _locationMapping != null && _locationMapping.TryGetValue(location, out var kennung)
                ? kennung
                : location; // Fallback auf Originalwert
        }
        /// <summary>
        /// Unknown or unlisted severities get the same red as Severe.
        /// </summary>
        public static System.Drawing.Color GetBackColorFromSeverityLevel(string Severity)
        {
            switch (Severity)
            {
                case "Minor":
                    return MonitorColors.WarningYellow;
                case "Moderate":
                    return MonitorColors.WarningOrange;
                case "Severe":
                    return MonitorColors.WarningRed;
                case "Extreme":
                    return MonitorColors.WarningPurple;
                default:
                    return MonitorColors.WarningRed;
            }
        }
        /// <summary>
        /// Only Minor and Moderate get black text, to contrast with their yellow and orange
        /// backgrounds; every other value gets white.
        /// </summary>
        public static System.Drawing.Color GetForeColorFromSeverityLevel(string Severity)
        {
            switch (Severity)
            {
                case "Minor":
                    return System.Drawing.Color.Black;
                case "Moderate":
                    return System.Drawing.Color.Black;
                case "Severe":
                    return System.Drawing.Color.White;
                case "Extreme":
                    return System.Drawing.Color.White;
                case "Unknown":
                    return System.Drawing.Color.White;
                default:
                    return System.Drawing.Color.White;
            }
        }

        public string _Area = string.Empty;
        public string _headline = string.Empty;
        public string _Description = string.Empty;
        /// <summary>
        /// Nullable because the instruction element is optional and its absence is stored as null.
        /// </summary>
        public string? _Instruction = string.Empty;
        public string _Severity = string.Empty;
        /// <summary>
        /// Builds an HTML-tagged text with one bold headline, date range and description per
        /// warning, followed by the instruction only when it is present. With no warnings the
        /// location header is dropped and only the no-warnings sentence is returned.
        /// </summary>
        public static string GetSendText()
        {
            var currentlist = "Wetterwarnungen, Ort: " + Settings.WeatherWarningsLocation + Environment.NewLine + Environment.NewLine;

            if (WWList.Count > 0)
            {
                foreach (var warning in WWList)
                {
                    currentlist += "<b>" + warning._headline + "</b>" + Environment.NewLine +
                        warning._Begin.ToString("dd.MM.yyyy HH:mm") + " - " + warning._End.ToString("dd.MM.yyyy HH:mm") + Environment.NewLine +
                        warning._Description + Environment.NewLine;
                    if (!string.IsNullOrEmpty(warning._Instruction)) currentlist += warning._Instruction;

                    currentlist += Environment.NewLine + Environment.NewLine + Environment.NewLine;
                }
            }
            else
            {
                currentlist = "Keine Wetterwarnungen aktiv.";
            }

            return currentlist;
        }
        /// <summary>
        /// Sends the current weather warnings to Telegram in a background task.
        /// </summary>
        public static void SendWeatherWarningsToTelegram()
        {
            // GetSendText is evaluated separately for each of the two messages, so each reads
            // WWList as it is at that moment.
            BackgroundWork.Run("WeatherWarningsTelegramSend", () =>
            {
                SendMsgToTelegram.Send(
                    SendMsgToTelegram.MsgType.PegelWeather,
                    SendMsgToTelegram.TextPicture.Text,
                    "🌦️ <b>Wetterwarnungen</b>" + Environment.NewLine + Environment.NewLine + GetSendText(),
                    "",
                    false);
                BrivoZaClient.CheckStatusAsync("Wetter", "🌦️ <b>Wetterwarnungen</b>" + Environment.NewLine + Environment.NewLine + GetSendText());
            }, null, "Send weather warnings to Telegram.", "WeatherWarnings");
        }
    }
}
