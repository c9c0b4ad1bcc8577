using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>Art eines Elements, das über die Fernsteuerung eingeht.</summary>
    public enum RcMessageKind { Unknown, CommandResponse, DeliveryReport }

    /// <summary>Ergebnis einer Fernsteuer-Anmeldung oder eines Befehls.</summary>
    public sealed class RcResult
    {
        public bool Success;
        public string Text = "";
        public string? Error;
    }

    /// <summary>
    /// Fernsteuerung von Funkgeräten per SDS (Protokoll-ID 224 = E0). Ein Befehl geht als PDU
    /// "E0" + Befehlsreferenz (1 Byte) + Art (00 Abfrage, 01 Aktion) + Text "PIN;Befehl" (ASCII, hex)
    /// an die ISSI; die Antwort kommt als "E0" + dieselbe Referenz + "80" + Text zurück (mehrere Zeilen
    /// mit '\n'). Die PIN gehört zum Funkgerät, über das gesendet wird (Settings.MotorolaRcPins, gleicher
    /// Index wie FormMonitor.ComToMotorolaList). Nach drei Anmeldungen mit ungültiger PIN ist der Port gesperrt.
    /// </summary>
    public static class RemoteControl
    {
        private const string Pid = "E0";
        private const string KindQuery = "00";
        private const string KindAction = "01";
        private const string KindResponse = "80";
        private const int MaxFailedLogins = 3;

        private static int _nextReference;
        private static readonly ConcurrentDictionary<int, int> _failedLogins = new();
        private static readonly ConcurrentDictionary<IRadioDevice, string> _pinByDevice = new();
        private static readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _pending = new();

        public static string GetPin(int index) =>
            index >= 0 && index < Settings.MotorolaRcPins.Count ? Settings.MotorolaRcPins[index] ?? "" : "";

        public static bool IsValidPin(string? pin) =>
            !string.IsNullOrWhiteSpace(pin) && pin.Length is >= 4 and <= 8 && pin.All(char.IsDigit);

        public static bool IsLocked(int index) => _failedLogins.TryGetValue(index, out int n) && n >= MaxFailedLogins;

        public static bool IsRemoteControlPdu(string hex) =>
            !string.IsNullOrWhiteSpace(hex) && hex.Length >= 6 && hex.StartsWith(Pid, StringComparison.OrdinalIgnoreCase);

        /// <summary>Meldet das Funkgerät mit der PIN seines Ports an; die folgenden Befehle tragen diese PIN.</summary>
        public static Task<RcResult> LoginAsync(IRadioDevice device, int index)
        {
            if (IsLocked(index))
                return Task.FromResult(new RcResult { Error = "Fernsteuerung gesperrt: zu viele ungültige PINs" });
            string pin = GetPin(index);
            if (!IsValidPin(pin))
            {
                _failedLogins.AddOrUpdate(index, 1, (_, n) => n + 1);
                return Task.FromResult(new RcResult { Error = "Fernsteuer-PIN fehlt oder ist ungültig" });
            }
            _failedLogins.TryRemove(index, out _);
            _pinByDevice[device] = pin;
            return Task.FromResult(new RcResult { Success = true });
        }

        /// <summary>Sendet einen Befehl an die ISSI und wartet auf die Antwort des Geräts.</summary>
        public static async Task<RcResult> SendCommandAsync(IRadioDevice device, string issi, string command, bool isAction = false, TimeSpan? timeout = null)
        {
            if (device == null || !device.IsOpen)
                return new RcResult { Error = "Funkgerät nicht verbunden" };

            int reference = Interlocked.Increment(ref _nextReference) & 0xFF;
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[reference] = tcs;
            try
            {
                _pinByDevice.TryGetValue(device, out string? pin);
                string pdu = Pid + reference.ToString("X2") + (isAction ? KindAction : KindQuery)
                             + Convert.ToHexString(Encoding.ASCII.GetBytes((pin ?? "") + ";" + command));

                List<string> answer;
                await ModemGate.Gate.WaitAsync();
                try
                {
                    answer = await device.SendCmgsAsync(TetraId.Short(issi), pdu, true, TimeSpan.FromSeconds(20), pdu.Length * 4);
                }
                finally
                {
                    ModemGate.Gate.Release();
                }
                if (answer == null || answer.Any(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase)))
                    return new RcResult { Error = "Senden fehlgeschlagen: " + string.Join(" ", answer ?? new List<string>()) };

                var done = await Task.WhenAny(tcs.Task, Task.Delay(timeout ?? TimeSpan.FromSeconds(30)));
                if (done != tcs.Task)
                    return new RcResult { Error = "Keine Antwort vom Gerät" };
                return new RcResult { Success = true, Text = tcs.Task.Result };
            }
            catch (Exception ex)
            {
                return new RcResult { Error = ex.Message };
            }
            finally
            {
                _pending.TryRemove(reference, out _);
            }
        }

        public static RcIncoming? Parse(string hex)
        {
            if (!IsRemoteControlPdu(hex)) return null;
            var item = new RcIncoming
            {
                CommandReference = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber),
                Kind = hex.Substring(4, 2).Equals(KindResponse, StringComparison.OrdinalIgnoreCase) ? RcMessageKind.CommandResponse : RcMessageKind.Unknown
            };
            item.Text = SdsIncoming.HexToText(hex.Substring(6));
            return item;
        }

        /// <summary>Eine eingegangene Fernsteuer-PDU; true, wenn sie eine offene Anfrage beantwortet.</summary>
        public static bool HandleIncoming(string hex)
        {
            RcIncoming? item = Parse(hex);
            if (item == null || item.Kind != RcMessageKind.CommandResponse) return false;
            if (!_pending.TryGetValue(item.CommandReference, out var tcs)) return false;
            return tcs.TrySetResult(item.Text);
        }

        /// <summary>
        /// Antwort zum Anzeigen: eine Zeile je Antwortzeile; Gruppennummern in den Feldern
        /// ("Second_Line: 1, 4711, x") werden über resolve durch ihren Namen ersetzt.
        /// </summary>
        public static string FormatResponse(string? text, Func<string?, string> resolve)
        {
            var lines = new List<string>();
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                lines.Add(Regex.Replace(line, @"\b\d{4,8}\b", m => resolve(m.Value) is { Length: > 0 } name ? name : m.Value));
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}
