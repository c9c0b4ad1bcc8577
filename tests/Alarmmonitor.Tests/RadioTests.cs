using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using Xunit;

namespace Alarmmonitor.Tests;

public class RadioTests
{
    private static string Hex(string text) => Convert.ToHexString(Encoding.Latin1.GetBytes(text));

    [Fact]
    public void SdsPdusAreClassifiedByProtocolId()
    {
        // TryHandleCommon hands texts on to Subscriber and HandleTextSds, which hold the monitor window: Classify is its switch
        var cases = new (string Hex, SdsPduKind Kind)[]
        {
            ("0A1098765A55555A288000", SdsPduKind.Lip),
            ("E0018031323334", SdsPduKind.RemoteControl),
            ("DC000141", SdsPduKind.HomeModeDisplay),
            ("CC000141", SdsPduKind.HomeModeDisplay),
            ("C30000100", SdsPduKind.Callout),
            ("82000148", SdsPduKind.Text),
            ("88000148", SdsPduKind.Text),    // PID 88: the admin's concatenated text, joined by TryHandleCommon
            ("8C000148", SdsPduKind.Text),
            ("0A12", SdsPduKind.Unknown),     // PID 10 but too short for a LIP report
            ("0B1234", SdsPduKind.Unknown),
            ("8Z00", SdsPduKind.Unknown),
            ("8", SdsPduKind.Unknown),
        };
        foreach (var (hex, kind) in cases)
            Assert.True(kind == SdsIncoming.Classify(hex), hex);

        Assert.True(SdsIncoming.IsAvailabilityAnswer(" baa842f01ff "));
        Assert.False(SdsIncoming.IsAvailabilityAnswer("BAA842F02FF"));
    }

    [Fact]
    public void SdsPartsAreJoinedInOrderOfTheirIndex()
    {
        int issi = 7000000 + Environment.TickCount % 100000;
        bool Part(string hex, out string? text) => SdsIncoming.TryCollectConcatenated(issi, hex, out text);
        string Short(int index, string chunk) => "890007" + "00BC3F00" + "0703" + index.ToString("X2") + Hex(chunk);

        // short form, parts out of order, a repeated part counts once
        Assert.True(Part(Short(3, "Wald"), out var text));
        Assert.Null(text);
        Assert.True(Part(Short(1, "Feuer "), out text));
        Assert.True(Part(Short(1, "Feuer "), out text));
        Assert.Null(text);
        Assert.True(Part(Short(2, "im "), out text));
        Assert.Equal("Feuer im Wald", text);

        // long form (two-byte reference, one byte, total, index) behind a first byte with the top bit set
        Assert.True(Part("890007" + "80AABBCC235E00" + "0101FF" + "0201" + Hex("Ein"), out text));
        Assert.True(Part("890007" + "80AABBCC235E00" + "0101FF" + "0202" + Hex("satz"), out text));
        Assert.Equal("Einsatz", text);

        // PID 88 without the marker: reference, total and index lead; the "80" in front of the text is dropped
        Assert.True(Part("880007" + "090201" + "80" + Hex("Hi "), out text));
        Assert.True(Part("880007" + "090202" + Hex("du"), out text));
        Assert.Equal("Hi du", text);

        Assert.False(Part(Short(0, "x"), out _));                                  // index 0
        Assert.False(Part(Short(4, "x"), out _));                                  // index above the total
        Assert.False(Part("890007" + "00BC3F00" + "072101" + Hex("x"), out _));    // more than 32 parts
        Assert.False(Part("890007" + "090201" + Hex("abcde"), out _));             // PID 89 without the marker
        Assert.False(Part("8900070902", out _));                                   // too short
    }

    [Fact]
    public void PagerCalloutFrameBecomesATriggeredAlarm()
    {
        // PagerRxProcessor.HandleCalloutRx runs on the monitor window; this follows the classes it hands the frame to
        string frame = "C30000" + "100" + "2A" + "1" + "00" + Hex("B3,Brand,Nord,Hauptstr 5,Hinterhaus");
        Assert.True(PagerRxProcessor.IsCalloutFrame(frame));
        Assert.False(PagerRxProcessor.IsCalloutFrame("C30000999" + frame[9..]));
        Assert.False(PagerRxProcessor.IsCalloutFrame(frame[..15]));
        // the hidden second frame prefix is empty, so any frame with the start command at offset 6 counts
        Assert.True(PagerRxProcessor.IsCalloutFrame("8A0000100ABCDEF01"));

        // the modem's header as ProcessRxLine keeps it (6 fields: AI service, sender ISSI, type, GSSI, type, length
        // of the frame in hex digits; 63: cut to 24 bytes)
        var data = new CallOut.AlarmData(frame, "+CTSDSR: 12,262012345,0,0004711,0,63");
        Assert.Equal(262012345, data.SenderISSI);
        Assert.Equal(4711, data.ReceiverGSSI);
        Assert.Equal("42", data.AlarmId);
        Assert.True(Severity.GetSeverity(data.AlarmSeverityLevel).Sosi);
        Assert.Equal("B3,Brand,Nord,Hauptstr 5", data.Alarmtext);

        var alarm = FullAlarmData.ConvertP8GRTextToServerData(data.Alarmtext, data.AlarmId);
        Assert.Equal(("B3", "Brand", "Nord", "Hauptstr 5", "42"), (alarm.Stichwort, alarm.Meldebild, alarm.Ort, alarm.Strasse, alarm.Einsatznummer));
        alarm.Source = FullAlarmData.AlarmSource.Tetra;
        var engine = new AlarmPriorityEngine([new AlarmSequenceItem { Source = FullAlarmData.AlarmSource.Tetra, Active = true }]);
        Assert.Contains(engine.AddAlarm(alarm), e => e.Type == AlarmEventType.Triggered && e.AlarmData == alarm);

        var broken = new CallOut.AlarmData(frame, "RXCTSDSR;1;262012345;0004711;63");   // no such header: nothing is read
        Assert.Equal((0, ""), (broken.SenderISSI, broken.Alarmtext));
        Assert.Null(new CallOut.AlarmData("C300001002", "").AlarmId);
    }

    [Fact]
    public async Task TetraControlReaderReadsItsSource()
    {
        string saved = Settings.TetraControlURL, file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "{\"issi\":\"2012345\",\"status\":3}");
            Settings.TetraControlURL = file;
            var read = await ReadDataFromTetraControlServer.Read();
            Assert.Equal(("2012345", 3), (read!.Values!["issi"].GetString(), read.Values["status"].GetInt32()));
            File.WriteAllText(file, "no json");
            Assert.Null(await ReadDataFromTetraControlServer.Read());
        }
        finally
        {
            Settings.TetraControlURL = saved;
            File.Delete(file);
        }
    }

    [Fact]
    public void MotorolaRadioTakesTheServersLines()
    {
        // the hidden device prefixes are empty, so every port name is read as a radio on the server: its sends go
        // through SessionManager (which holds the monitor window); what is left is the server's lines reaching it
        var radio = new ComToMotorola("/dev/ttyUSB9", 115200);
        Assert.True(radio.IsNetworkDevice);
        var raw = new List<string>();
        var answers = new List<string>();
        var blocks = new List<string>();
        radio.OnRawLineReceived += raw.Add;
        radio.OnAtResponseLine += answers.Add;
        radio.OnAtBlock += (tag, lines) => blocks.Add(tag + "=" + string.Join("|", lines));

        radio.FeedRemoteLine("  +CSQ: 21,99\r\n");
        radio.FeedRemoteLine("   ");
        radio.FeedRemoteBlock(null, ["OK"]);
        radio.FeedRemoteBlock("+CSQ", ["+CSQ: 21,99", "OK"]);
        Assert.Equal(new[] { "+CSQ: 21,99" }, raw);
        Assert.Equal(raw, answers);
        Assert.Equal(new[] { "+CSQ=+CSQ: 21,99|OK" }, blocks);
        // with the hidden answer-tag prefixes empty, no answer ever counts as fresh
        Assert.False(radio.IsAnswerFresh("AT+CSQ?", TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public async Task RelayBoardOverAPseudoTerminal()
    {
        var socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0") { RedirectStandardError = true })!;
        (string port, bool use) saved = (Settings.ComPortUsbRelais, Settings.UseUsbRelais);
        var inputs = new List<string>();
        Action<string, int> onInput = (name, state) => inputs.Add(name + "=" + state);
        try
        {
            var ptys = new List<string>();
            while (ptys.Count < 2 && socat.StandardError.ReadLine() is { } line)
                if (line.IndexOf("PTY is ", StringComparison.Ordinal) is var i and >= 0) ptys.Add(line[(i + 7)..].Trim());
            Settings.ComPortUsbRelais = ptys[0];
            Settings.UseUsbRelais = true;
            CommunicationToRelais.OnInputChange += onInput;
            CommunicationToRelais.Init();
            // a pseudo-terminal has no DTR/RTS lines (the ioctl fails): only these are turned off
            CommunicationToRelais.SerialPortRelais.DtrEnable = CommunicationToRelais.SerialPortRelais.RtsEnable = false;
            CommunicationToRelais.Open();
            Assert.True(CommunicationToRelais.SerialPortRelais.IsOpen);

            using var board = new SerialPort(ptys[1], 115200) { ReadTimeout = 3000 };
            board.Open();
            CommunicationToRelais.SendCommand("R1,1");
            await Task.Delay(300);
            // the hidden command prefix and line end are empty: the payload goes out bare
            Assert.Equal("R1,1", board.ReadExisting());

            board.Write("IN,Tor");
            await Task.Delay(100);
            board.Write("1,1\r\n");
            await Task.Delay(500);
            Assert.Equal(0, CommunicationToRelais.SerialPortRelais.BytesToRead);
            // the hidden line prefixes are empty: the first (a plain log line) takes every line, so no input fires
            Assert.Empty(inputs);
        }
        finally
        {
            CommunicationToRelais.OnInputChange -= onInput;
            CommunicationToRelais.Close();
            (Settings.ComPortUsbRelais, Settings.UseUsbRelais) = saved;
            socat.Kill();
            socat.Dispose();
        }
    }
}
