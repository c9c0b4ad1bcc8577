/*
 * Sends texts, pictures and PDF files to Telegram groups chosen by message type, and acts on
 * commands typed in the water-level/weather group. ReadCsv loads the group ids and the access key
 * from a csv file and then restarts the bot receiver; no send can succeed until that has created
 * botClient. Send drops repeats of the same message within five seconds. Text is put into a queue
 * for its chat and sent by SendAsyncText, which a semaphore lets only one caller run at a time;
 * pictures and PDFs are sent directly. Incoming errors are logged at most once per ten seconds for
 * each distinct text.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using AlarmJobs;
using Alarmmonitor.Form;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Alarmmonitor.Class.SendDataToWeb;

// *********************************************************************
// Telegram
// Es werden frei definierte Texte versandt
// *********************************************************************
[SupportedOSPlatform("windows")]
public class SendMsgToTelegram
{
    /// <summary>
    /// Maps a message key to the time it was last passed to Send. Entries are overwritten by later
    /// sends and are not removed in this class.
    /// </summary>
    private static ConcurrentDictionary<string, DateTime> _messageSendDictionary = new();
    public static string AccessKey = Permanent.NotUse;

    /// <summary>
    /// Texts waiting to be sent, one queue per chat id. A chat's entry is removed once its queue
    /// has been drained.
    /// </summary>
    private static ConcurrentDictionary<long, ConcurrentQueue<string>> messageQueues = new();


    /// <summary>
    /// One slot only, so queue drains never overlap and the texts of each chat keep their order and
    /// their 1.5 second spacing.
    /// </summary>
    private static SemaphoreSlim SendSemaphore = new(1, 1);

    /// <summary>
    /// Die Gruppen-Id, zu welcher die Nachrichten gesendet werden
    /// </summary>
    public static long GroupIdAlarm, GroupIdRequest, GroupIdHouse, GroupIdStatus, GroupIdPegelWeather;

    /// <summary>
    /// Einstellung, was gesendet wird. Text, ein Bild oder Pdf-Datei
    /// </summary>
    public enum TextPicture { Text, Picture, Pdf };
    /// <summary>
    /// Welcher Informationstyp wird gesendet
    /// </summary>
    public enum MsgType : int { Alarm, Request, Action, Status, PegelWeather, VehicleStatus, Information, Generally }

    // ************************************************************
    // Einstellungen für einen Nachrichtenversand 
    // ************************************************************
    /// <summary>
    /// Telegram - Wichtig: AccessKey, Sender, Empfaenger oder Text dürfen nicht leer sein!!
    /// </summary>
    public static async Task<bool> Send(MsgType typ, TextPicture tp, string text, string path = "", bool manual = false, bool PlayInternalTone = true)
    {
        bool sendOk;
        string messageId = Permanent.NotUse;

        try
        {
            // A disabled Telegram setting is logged and reported as not sent before anything is
            // recorded or queued.
            if (!Settings.UseTelegram) { Log.AddLine(Trans.toTelegramNotUsed, Log.Mode.most, Trans.Hint); return false; } // gibt als Ergebnis false zurück

            // Example: Alarm, Text, "Fire" and an empty path give the key "Alarm:Text:Fire:". A
            // second identical call within 5 seconds returns false without sending. The time is
            // stored before the send is tried, so a failed send also blocks repeats for 5 seconds.
            var key = $"{typ}:{tp}:{text}:{path}";
            if (_messageSendDictionary.TryGetValue(key, out var lastTime) && (DateTime.Now - lastTime).TotalSeconds < 5)
                return false;

            _messageSendDictionary[key] = DateTime.Now;

            // Nachricht anhand des MsgType zu einer bestimmten ID senden
            long id = GetGroupId(typ);

            // Only manually sent text gets a list entry with a new id. For all other sends,
            // messageId stays Permanent.NotUse when the state is set further down.
            if (manual && tp == TextPicture.Text)
            {
                messageId = Guid.NewGuid().ToString();
                FormMonitor.AddMainListBoxStatic(text, FormMonitor.MessageType.System,
                                                 FormMonitor.MessageDirection.Send,
                                                 GetGroupName(typ), true, messageId, ".", ".");
            }
            switch (tp)
            {
                case TextPicture.Text:
                    // SendAsyncText drains the queues of every chat, not just this one. Its result
                    // is true if anything in that drain was sent, so it does not refer to this
                    // text alone.
                    AddMessageToQueue(id, text);
                    sendOk = await SendAsyncText();
                    break;
                case TextPicture.Picture:
                    sendOk = await SendAsyncPicture(id, path, text);
                    break;
                case TextPicture.Pdf:
                    sendOk = await SendAsyncPdf(id, path, text);
                    break;
                default:
                    sendOk = false; break;
            }
            FormMonitor.SetMainListBoxStateStatic(messageId,
                                                  sendOk ? Trans.OKok : Trans.notsend);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the monitor list, is logged, marks the entry as
            // not sent and makes the result false.
            Log.AddLine(ex.ToString(), Log.Mode.most, Trans.Hint);
            FormMonitor.SetMainListBoxStateStatic(messageId, Trans.notsend);
            sendOk = false;
        };

        return sendOk;
    }

    /// <summary>
    /// Anzeigename der Gruppe zum Informationstyp
    /// </summary>
    private static string GetGroupName(MsgType typ)
    {
        // Uses the same grouping as GetGroupId: Generally shares the alarm group, and Status,
        // VehicleStatus and Information share the status group.
        return typ switch
        {
            MsgType.Alarm or MsgType.Generally => Trans.TelegramGroupAlarm,
            MsgType.Request => Trans.TelegramGroupRequest,
            MsgType.Action => Trans.TelegramGroupHouse,
            MsgType.Status or MsgType.VehicleStatus or MsgType.Information => Trans.TelegramGroupStatus,
            MsgType.PegelWeather => Trans.TelegramGroupPegelWeather,
            _ => "."
        };
    }

    /// <summary>
    /// Gruppen-Id zum Informationstyp
    /// </summary>
    private static long GetGroupId(MsgType typ)
    {
        // The ids stay 0 until ReadCsv has read them.
        switch (typ)
        {
            case MsgType.Alarm:
            case MsgType.Generally: return GroupIdAlarm;
            case MsgType.Request: return GroupIdRequest;
            case MsgType.Action: return GroupIdHouse;
            case MsgType.Status:
            case MsgType.VehicleStatus:
            case MsgType.Information: return GroupIdStatus;
            case MsgType.PegelWeather: return GroupIdPegelWeather;
            default: return 0;
        }
    }


    #region Bot Empfangen

    private static ITelegramBotClient? botClient;
    private static CancellationTokenSource? cts;

    /// <summary>
    /// Lesen der csv-Datei und Aufbau der Gruppen-Ids
    /// </summary>
    public static void ReadCsv()
    {
        List<string> gruppenID = [];
        try
        {
            gruppenID.Clear();
            var read = new StreamReader(Permanent.TelegramIniFullname);
            // The first line is a header and is skipped.
            read.ReadLine();
            string? zeile;
            while ((zeile = read.ReadLine()) != null)
            {
                string[] d = zeile.Split(';');        // Die einzelnen Spalten auslesen
                // Only the first column of each row is kept.
                gruppenID.Add(d[0]);
            }
            read.Close();
            // Rows are read in this order: alarm, request, house, status, water level/weather,
            // then the access key. With fewer than six rows, or a row that is not a number, an
            // exception is thrown and logged, and the fields set before it keep their new values.
            if (gruppenID[0] != Permanent.NotUse)
            {
                GroupIdAlarm = Convert.ToInt64(gruppenID[0]);
                GroupIdRequest = Convert.ToInt64(gruppenID[1]);
                GroupIdHouse = Convert.ToInt64(gruppenID[2]);
                GroupIdStatus = Convert.ToInt64(gruppenID[3]);
                GroupIdPegelWeather = Convert.ToInt64(gruppenID[4]);
                AccessKey = gruppenID[5];
            }
            else
                Log.AddLine(Trans.telegramIniError, Log.Mode.most, Trans.Hint);
        }
        catch (Exception ex)
        {
            Log.AddLine(Convert.ToString(ex), Log.Mode.most, Trans.Hint);
        }


        // Any earlier receiver is stopped first, so calling ReadCsv again does not leave two
        // polling loops running. This step also runs when reading failed, and then it uses the
        // AccessKey that was already set.
        StopReceiving();
        if (Settings.UseTelegram && AccessKey != null && AccessKey != Permanent.GetTxt && AccessKey != Permanent.NotUse)
        {
            botClient = new TelegramBotClient(AccessKey);
            cts = new CancellationTokenSource();

            // In the Telegram Bot API, an empty list of allowed update types asks for the default
            // set of update types.
            ReceiverOptions receiverOptions = new() { AllowedUpdates = [] };

            botClient.StartReceiving(
                HandleUpdateAsync,
                HandleErrorAsync,
                receiverOptions,
                cts.Token);

            Log.AddLine(Trans.telegramBotReceiving, Log.Mode.most, Trans.Hint);
        }
    }

    /// <summary>
    /// Stoppt das Empfangen von Telegram-Nachrichten
    /// </summary>
    public static void StopReceiving()
    {
        // Nothing has been started, so there is nothing to stop.
        if (cts == null) return;
        try
        {
            cts.Cancel();
            cts.Dispose();
            Log.AddLine(Trans.telegramBotStop, Log.Mode.most, Trans.Hint);
        }
        catch (Exception ex)
        {
            Log.AddLine(ex.Message, Log.Mode.most, Trans.Hint);
        }
        finally
        {
            // Cleared even if Cancel throws, so later calls return at once. botClient itself is
            // kept.
            cts = null;
        }
    }

    private static async Task HandleUpdateAsync(ITelegramBotClient _, Update update, CancellationToken __)
    {
        // Updates that arrive while offline are dropped, not kept for later.
        if (!Internet.IsAvailable()) return;
        var msg = update.Message;
        if (msg?.Text == null) return;
        long chatId = msg.Chat.Id;
        // Only messages from the water-level/weather group are handled. An id of 0 means the group
        // is not set, so everything is ignored.
        if (chatId == 0 || chatId != GroupIdPegelWeather) return;
        var input = msg.Text.Trim();
        var command = NormalizeCommand(input);
        if (command.Length == 0) return;

        // The command has been lowercased, so it matches only Trans values that are lowercase.
        if (command == Trans.PegelCmdHelp)
        {
            await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.PegelWeather,
                                         SendMsgToTelegram.TextPicture.Text,
                                         Trans.PegelHelpText, Permanent.NotUse);
            return;
        }

        if (command == Trans.PegelCmdRefresh)
        {
            PegelRecord.GetDataFromHighwaysAuthorityToStream();
            return;
        }

        if (command == Trans.PegelCmdStart)
        {
            ServiceStarter.Start();
            return;
        }

        if (command == Trans.PegelCmdWarnings)
        {// Alle Warnungen direkt zurückgeben (unabhängig vom Pegel)
            Alarmmonitor.Class.Screens.ScreenWeatherWarnings.SendWeatherWarningsToTelegram();
            return;
        }

        if (command == Trans.PegelCmdCloseAll)
        {
            // BeginInvoke queues the timer change on the UI thread without waiting, so the reply
            // can go out before polling is switched on. This command turns on polling and every
            // threshold and saves them.
            RunOnUiThread(() => PegelRecord.PollTimer.Enabled = true);
            await SendMsgToTelegram.Send(MsgType.PegelWeather, TextPicture.Text, Trans.PegelAckCloseAll, Permanent.NotUse);
            PegelRecord.GetDataFromHighwaysAuthorityToStream();
            foreach (var threshold in Threshold.Items) threshold.IsActive = true;
            Threshold.Save();
            return;
        }

        if (command == Trans.PegelCmdOpenAll)
        {
            // The opposite of the previous command: polling is switched off and every threshold is
            // turned off and saved.
            RunOnUiThread(() => PegelRecord.PollTimer.Enabled = false);
            await SendMsgToTelegram.Send(MsgType.PegelWeather, TextPicture.Text, Trans.PegelAckOpenAll, Permanent.NotUse);
            foreach (var threshold in Threshold.Items) threshold.IsActive = false;
            Threshold.Save();
            return;
        }

        // Example: "/interval: 15!" becomes "interval: 15", which gives 15 minutes, a timer
        // interval of 900000 ms and 15 minutes on each threshold. Zero, a negative number or text
        // that cannot be parsed is ignored without any reply.
        if (command.StartsWith(Trans.PegelCmdInterval))
        {
            int minutes = ParseIntAfterColon(command);
            if (minutes > 0)
            {
                RunOnUiThread(() => PegelRecord.PollTimer.Interval = 60000 * minutes);
                await SendMsgToTelegram.Send(SendMsgToTelegram.MsgType.PegelWeather, SendMsgToTelegram.TextPicture.Text,
                                             $"{Trans.PegelAckIntervalFrom}{minutes}{Trans.PegelAckIntervalUnit}", Permanent.NotUse);
                foreach (var threshold in Threshold.Items) threshold.IntervalMinutes = minutes;
                Threshold.Save();
            }
            return;
        }

        static void RunOnUiThread(Action action)
        {
            // Without a running WPF application, Current is null and the action is dropped.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(action);
        }

        static int ParseIntAfterColon(string value)
        {
            int colon = value.IndexOf(':');
            // Returns -1 when there is no colon or the colon is the last character.
            if (colon < 0 || colon + 1 >= value.Length) return -1;
            return int.TryParse(value[(colon + 1)..].Trim(), out int number) ? number : -1;
        }
    }

    /// <summary>
    /// Normalisiert einen Telegram-/Gruppenbefehl: entfernt Slash- und @Mention-Teile sowie Satzzeichen.
    /// </summary>
    private static string NormalizeCommand(string? input)
    {
        // Null input falls back to Permanent.NotUse, and the text is trimmed and lowercased.
        var c = (input ?? Permanent.NotUse).Trim().ToLowerInvariant();
        // Removes one leading character when the text starts with Trans.cMslash.
        if (c.StartsWith(Trans.cMslash)) c = c[1..];
        int at = c.IndexOf('@');
        // A mention counts only after the first character. The mention runs up to the next space
        // and the rest is kept. Example: "refresh@somebot now" becomes "refresh now".
        if (at > 0)
        {
            var rest = c[(at + 1)..];
            int space = rest.IndexOf(' ');
            c = space < 0 ? c[..at] : c[..at] + rest[space..];
        }
        // Trailing punctuation is removed, so "help!" and "help?" both become "help".
        return c.Trim().TrimEnd('.', '!', '?', ':', ';');
    }

    /// <summary>
    /// Error text mapped to the time it was last logged, shared by all error callbacks and guarded
    /// by the lock below. Entries are only overwritten, never removed.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _telegramErrorSeen = new();
    private static readonly TimeSpan _telegramErrorTtl = TimeSpan.FromSeconds(10);
    private static readonly object _telegramErrorSeenLock = new();

    private static Task HandleErrorAsync(ITelegramBotClient _, Exception ex, CancellationToken __)
    {
        // API errors are reduced to their code and message so repeats of the same error give the
        // same text. Other exceptions use their full text, including the stack trace.
        string text = ex is ApiRequestException ar ? $"ApiRequestException {ar.ErrorCode}: {ar.Message}" : ex.ToString();

        var now = DateTime.UtcNow;
        bool log = false;
        lock (_telegramErrorSeenLock)
        {
            // Example: an error logged at t=0 is suppressed at t=5 and logged again at t=11,
            // because only a gap of more than 10 seconds allows it again.
            if (!_telegramErrorSeen.TryGetValue(text, out var last) ||
                now - last > _telegramErrorTtl)
            {
                _telegramErrorSeen[text] = now;
                log = true;
            }
        }
        if (log) Log.AddLine(text,Log.Mode.most,Trans.Hint);
        return Task.CompletedTask;
    }
    #endregion bot empfangen

    #region Telegram-Text
    /// <summary>
    /// Sendet alle wartenden Textnachrichten aus den Warteschlangen nacheinander an die jeweilige Gruppe<br/>
    /// Zwischen zwei Nachrichten wird 1,5 Sekunden gewartet
    /// </summary>
    public static async Task<bool> SendAsyncText()
    {
        // Acquired before the try block, so the finally block releases only a slot this call
        // actually holds.
        await SendSemaphore.WaitAsync();

        try
        {
            // When offline or disabled, queued texts stay in their queues and wait for a later
            // drain.
            if (!Internet.IsAvailable()) return false;
            if (!Settings.UseTelegram || botClient == null) return false;

            var anySend = false;
            // A snapshot of the chats: chats added during this loop are left for the next call.
            foreach (var kvp in messageQueues.ToList())
            {
                var chatId = kvp.Key;
                var queue = kvp.Value;

                // Each text is dequeued before sending, so a text that fails is logged and lost,
                // not retried. The delay runs after failures too.
                while (queue.TryDequeue(out var text))
                {
                    try
                    {
                        await botClient.SendMessage(chatId, text);
                        await Task.Delay(1500);
                        anySend = true;
                    }
                    catch (Exception ex)
                    {
                        Log.AddLine(ex.ToString(), Log.Mode.most, Trans.Hint);
                        await Task.Delay(1500);
                    }
                }
                // A queue emptied by this loop is removed. A text added to the same chat later
                // gets a new queue through AddMessageToQueue.
                if (queue.IsEmpty) messageQueues.TryRemove(chatId, out _);
            }
            return anySend;
        }
        catch (Exception ex)
        {
            Log.AddLine(ex.ToString(), Log.Mode.most, Trans.Hint);
            return false;
        }
        finally
        {
            SendSemaphore.Release();
        }
    }

    /// <summary>
    /// Sendet eine Telegram-Nachricht mit Text, direkt mit integrierten Inline-Buttons an eine bestimmte Nachrichtenart/Gruppe.
    /// Im Gegensatz zu <see cref="Send"/> erscheinen die Buttons direkt unter der Textnachricht (keine reply-Tastatur).
    /// </summary>
    /// <param name="typ">Art der Nachricht / Zielgruppe (z.&#160;B. <see cref="MsgType.PegelWeather"/>)</param>
    /// <param name="text">Nachrichtentext</param>
    /// <param name="buttons">Liste (Text, URL) der Buttons – jeder Eintrag wird als eigene Tastatur-Zeile dargestellt</param>
    public static async Task SendWithButtons(MsgType typ, string text, IEnumerable<(string text, string url)> buttons)
    {
        if (!Settings.UseTelegram || botClient == null) return;
        long chatId = GetGroupId(typ);
        // Each button becomes a row of its own with one URL button.
        var rows = buttons.Select(b => new[] { InlineKeyboardButton.WithUrl(b.text, b.url) }).ToList();
        try
        {
            // Unlike the other send methods, this one does not check the internet connection
            // first. Any failure is only logged, and the caller gets no result.
            await botClient.SendMessage(chatId, text, replyMarkup: new InlineKeyboardMarkup(rows));
        }
        catch (Exception ex)
        {
            Log.AddLine(ex.ToString(), Log.Mode.most, Trans.Hint);
        }
    }
    #endregion telegram-Text

    #region Bild/Pdf

    /// <summary>
    /// Sendet Bild per Telegram
    /// </summary> 
    /// <param name="localImagePath">e:My Image.png</param>
    /// <param name="id">-Telegram-ID aus Settings</param>
    public static async Task<bool> SendAsyncPicture(long id, string localImagePath, string caption)
    {
        if (!Internet.IsAvailable()) return false;
        if (!Settings.UseTelegram || botClient == null) return false;
        // Going offline, Telegram being disabled or a missing file each return false without a log
        // entry.
        if (!File.Exists(localImagePath)) return false;

        try
        {
            // The file stays open until the upload has finished and is closed after it, even if
            // the upload fails.
            await using FileStream stream = File.OpenRead(localImagePath);
            await botClient.SendPhoto(chatId: id,photo: InputFile.FromStream(stream), caption: caption);
            return true;
        }
        catch (Exception ex)
        {
            Log.AddLine(ex.ToString(), Log.Mode.most, Trans.Hint);
            return false;
        }
    }


    /// <summary>
    /// Sendet Pdf-Datei per Telegram
    /// </summary>

    public static async Task<bool> SendAsyncPdf(long id, string pdfPath, string caption)
    {
        if (!Internet.IsAvailable()) return false;
        if (!Settings.UseTelegram || botClient == null) return false;
        if (!File.Exists(pdfPath)) return false;

        try
        {
            await using FileStream stream = File.OpenRead(pdfPath);
            await botClient.SendDocument(
                chatId: id,
                document: InputFile.FromStream(stream, Path.GetFileName(pdfPath)),
                caption: caption);
            return true;
        }
        catch (Exception ex)
        {
            Log.AddLine(ex.ToString(), Log.Mode.most, Trans.Hint);
            return false;
        }
    }

    #endregion Bild/Pdf


    private static void AddMessageToQueue(long id, string text)
    {
        // A chat's queue is created the first time a text is queued for it. ConcurrentDictionary
        // makes this safe for calls from several threads at once.
        var queue = messageQueues.GetOrAdd(id, _ => []);

        queue.Enqueue(text);
    }

}
