using System.Runtime.Versioning;
using Alarmmonitor.Class.SendDataToWeb;

namespace Alarmmonitor.Class.Telegram
{
    /// <summary>
    /// Sends a text typed in the send window to the Telegram group of the chosen message type.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class FrmTelegramm
    {
        public static Task<bool> SendText(SendMsgToTelegram.MsgType typ, string text, CancellationToken cancellationToken)
            => SendMsgToTelegram.Send(typ, SendMsgToTelegram.TextPicture.Text, text, manual: true);
    }
}

// Imported by the monitor window; it holds no types of its own.
namespace Alarmmonitor.Class.Telegram.DB { }
