/*
 * Exchanges text lines with a USB relay board over a serial port. Init builds the port from the
 * configured port name and attaches the receive handler, Open opens it only when relay use is
 * enabled, and SendCommand writes the payload between a fixed prefix and suffix. Incoming text
 * goes into one shared static buffer. OnDataReceived cuts newline-terminated lines out of it and
 * hands each to ProcessLine, which logs them by kind and raises OnInputChange for input-change
 * lines. Init must run first, otherwise Open, Close and SendCommand return without doing anything.
 */
using System;
using Alarmmonitor.Class;
using System.IO.Ports;
using System.Runtime.Versioning;
using System.Text;

namespace Alarmmonitor.Class.SerialCom
{
    // CommunicationToRelais
    //
    // Clientseitige Anbindung an den USB-Relaiseingabe-Arduino.
    // Eine Zeile kann über ZWEI DataReceived-Events verteilt ankommen. Deshalb werden
    // nur GARANTIERT vollständige Zeilen (gepuffert bis zum '\n') ausgewertet.

    [SupportedOSPlatform("windows")]
    public class CommunicationToRelais
    {

        /// <summary>
        /// Receives the input name and its integer state from an input-change line; it is raised on
        /// the thread that runs the SerialPort DataReceived event.
        /// </summary>
        public static event System.Action<string, int> OnInputChange;
        /// <summary>
        /// Stays null until Init finds a configured port name.
        /// </summary>
        public static SerialPort SerialPortRelais = null;

        // unvollständiger Zeilenrest über DataReceived-Aufrufe hinweg
        private static StringBuilder _rest = new StringBuilder();

        public static void Init()
        {
            // With no port name configured, no port is created and every other method becomes a
            // no-op.
            if (string.IsNullOrWhiteSpace(Settings.ComPortUsbRelais)) return;

            // Uses 115200 baud, 8 data bits, no parity and one stop bit, with no handshake; a
            // write that blocks longer than 500 ms throws, and SendCommand catches that.
            SerialPortRelais = new SerialPort
            {
                PortName = Settings.ComPortUsbRelais,
                BaudRate = 115200,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true,
                Encoding = Encoding.UTF8,
                ReadTimeout = 500,
                WriteTimeout = 500
            };

            SerialPortRelais.DataReceived += new SerialDataReceivedEventHandler(OnDataReceived);
        }
        public static void Open()
        {
            // Open needs UseUsbRelais as well, so a port can exist after Init but never be opened.
            if (!Settings.UseUsbRelais) return;
            if (SerialPortRelais == null) return;
            try
            {
                if (!SerialPortRelais.IsOpen)
                {
                    SerialPortRelais.Open();
                    // Restinhalt in den Puffern des Ports verwerfen
                    SerialPortRelais.DiscardInBuffer();
                    SerialPortRelais.DiscardOutBuffer();
                    Log.AddLine(
                        Localization.StringTable.akw(),
                        Log.Mode.all);
                }
            }
            catch (Exception ex)
            {
                // A failed open, for example when the port is busy or absent, is only logged and
                // leaves the port closed.
                Log.AddLine(ex.ToString(), Log.Mode.minimal);
            }
        }
        public static void Close()
        {
            if (SerialPortRelais == null) return;

            if (!SerialPortRelais.IsOpen) return;

            try
            {
                // Any exception from Close is swallowed, and the close message is then not logged.
                SerialPortRelais.Close();
                Log.AddLine(
                    Localization.StringTable.akx(),
                    Log.Mode.all);
            }
            catch
            {
            }
        }
        public static void SendCommand(string payload)
        {
            // Commands sent before the port is open are dropped without a log entry.
            if (SerialPortRelais == null || !SerialPortRelais.IsOpen) return;

            string data = Localization.StringTable.aky() + payload + Localization.StringTable.GetCachedString95();
            try
            {
                SerialPortRelais.Write(data);
                // The log shows the sent text trimmed, without the surrounding whitespace such as
                // a line terminator.
                Log.AddLine(Localization.StringTable.akZ() + data.Trim(), Log.Mode.most);
            }
            catch (Exception ex)
            {
                Log.AddLine(ex.ToString(), Log.Mode.minimal);
            }
        }

        private static void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // den gerade angekommenen Block lesen und an den Puffer hängen
                string chunk = SerialPortRelais.ReadExisting();
                _rest.Append(chunk);

                // nur GARANTIERT vollständige Zeilen auswerten (mit '\n'); der Rest
                // bleibt im Puffer bis zur nächsten Sendung (kam die Zeile über zwei
                // Events, wird sie erst beim zweiten komplett)
                int idx;
                // Several lines in one chunk are handled in one call. For example, a buffer
                // holding "A\r\nB" yields the line "A" (Trim removes the '\r'), while "B" waits
                // for its '\n'.
                while ((idx = _rest.ToString().IndexOf('\n')) >= 0)
                {
                    string line = _rest.ToString(0, idx).Trim();
                    // Removes the line together with its '\n', so the next search starts at the
                    // following line.
                    _rest.Remove(0, idx + 1);

                    // Blank lines such as a lone "\r\n" are skipped.
                    if (line.Length > 0)
                        ProcessLine(line);
                }
            }
            catch (Exception ex)
            {
                // A read error is logged, and whatever was already buffered stays for the next
                // event.
                Log.AddLine(ex.ToString(), Log.Mode.minimal);
            }
        }

        /// <summary>
        /// Eine vollständige Zeile vom USB-Relais-Arduino auswerten.
        /// </summary>
        private static void ProcessLine(string line)
        {
            // Branches are tested in order and the first match wins, so the exact matches come
            // before the prefix checks.
            if (line == Localization.StringTable.Fs())
            {
                Log.AddLine(
                    Localization.StringTable.aLa(),
                    Log.Mode.most);
            }
            else if (line == Localization.StringTable.abq())
            {
                Log.AddLine(
                   Localization.StringTable.aLb(),
                    Log.Mode.all);
            }
            else if (line.StartsWith(Localization.StringTable.aLC()))
            {
                Log.AddLine(
                    Localization.StringTable.aLc() + line,
                    Log.Mode.all);
            }
            else if (line.StartsWith(Localization.StringTable.aLD()))
            {
                Log.AddLine(
                    Localization.StringTable.aLd() + line,
                    Log.Mode.all);
            }
            else if (line.StartsWith(Localization.StringTable.aLE()))
            {
                try
                {
                    string[] parts = line.Split(',');
                    // Only lines with exactly three comma-separated fields are used. For example,
                    // fields prefix, "IN1" and "0" give inputName "IN1" and inputState 0; lines
                    // with any other field count are ignored without logging.
                    if (parts.Length == 3)
                    {
                        string inputName = parts[1];
                        // A state that is not an integer throws a FormatException, which is caught
                        // below, and the event is not raised.
                        int inputState = int.Parse(parts[2]);
                        Log.AddLine(
                            Localization.StringTable.aLe() + inputName + Localization.StringTable.aLF() + inputState,
                            Log.Mode.all);
                        // Handlers run inside this try block, so an exception they throw is also
                        // logged by the catch below.
                        OnInputChange?.Invoke(inputName, inputState);
                    }
                }
                catch (Exception ex)
                {
                    Log.AddLine(
                        Localization.StringTable.aLf() + ex,
                        Log.Mode.minimal);
                }
            }
            else if (!(!line.StartsWith(Localization.StringTable.aLG()) && !line.StartsWith(Localization.StringTable.aLg()) && !line.StartsWith(Localization.StringTable.aLH())) || line.StartsWith(Localization.StringTable.aLh()))
            {
                // After the double negation this branch is taken when the line starts with any one
                // of four string-table prefixes.
                Log.AddLine(
                    Localization.StringTable.aLI() + line,
                    Log.Mode.all);
            }
            else
            {
                // Lines that match no known form are still logged, at Mode.most.
                Log.AddLine(
                    Localization.StringTable.aLi() + line,
                    Log.Mode.most);
            }
        }
    }
}
