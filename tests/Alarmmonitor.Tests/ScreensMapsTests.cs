using System.Globalization;
using AlarmJobs;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Maps;
using SkiaSharp;
using Xunit;

namespace Alarmmonitor.Tests;

public class ScreensMapsTests
{
    // The ICS calendar sync (IcsSync) fills ScreenCalendar, whose type initializer needs WPF (MonitorColors' brushes): no test.
    [Fact]
    public async Task WaterLevelReadingsAreBatchedIntoTheHistoryAndLoadedWithTheCalibration()
    {
        string name = "T" + Guid.NewGuid().ToString("N")[..8];
        string dir = ReadingIndex.TagHistoryDir();
        string history = Path.Combine(dir, name + ".csv"), calibration = Path.Combine(dir, name + "_Kalibrierung.csv");
        var (items, network) = (Threshold.Items, Settings.UseNetworkForPegel);
        try
        {
            File.WriteAllText(calibration, "Eingang;Ausgang\n100;1100\n120;1200\n");
            var at = DateTime.Today.AddHours(DateTime.Now.Hour - 1);
            // As a gauge poll or a server batch hands them on: one value replaced at the same
            // time, one older than the 32 days kept.
            WriteBatcher.Enqueue(name, at.AddMinutes(15), 120, 9.5);
            WriteBatcher.Enqueue(name, at, 99, null);
            WriteBatcher.Enqueue(name, at, 100.2, null);
            WriteBatcher.Enqueue(name, DateTime.Now.AddDays(-40), 50, null);
            for (int i = 0; i < 50 && (!File.Exists(history) || File.ReadAllLines(history).Length < 3); i++) await Task.Delay(100);
            string[] lines = File.ReadAllLines(history);
            Assert.Equal(3, lines.Length);
            Assert.Equal("Datum;Varde", lines[0]);
            Assert.EndsWith(";100.2", lines[1]);
            Assert.EndsWith(";120", lines[2]);

            // A client gets the readings of the resync window; the batch prefix and the time format
            // are hidden strings, empty here (so the time is in the general format).
            ReadingIndex.Add(name, at.AddMinutes(15), 120, 9.5);
            ReadingIndex.Add(name, DateTime.Now.AddHours(-3), 80, null);
            string? batch = null;
            ReadingIndex.SendRecent(120, line => batch = line);
            Assert.Contains(name + ";" + at.AddMinutes(15).ToString(CultureInfo.InvariantCulture) + ";120;9.5", batch);
            Assert.DoesNotContain(";80", batch);

            // The monitor builds its gauges from the threshold list and reads history and calibration.
            Settings.UseNetworkForPegel = true;
            Threshold.Items = [new Threshold { OutputFolder = name }];
            PegelRecord.Load();
            PegelRecord gauge = PegelRecord.GetAll().Single();
            for (int i = 0; i < 50 && gauge.History.GetSamples().Count < 2; i++) await Task.Delay(100);
            var samples = gauge.History.GetSamples();
            Assert.Equal([100.2, 120], samples.Select(s => s.Value));
            Assert.Equal([1100d, 1200d], samples.Select(s => s.Corrected));

            // A new reading within 2 s and 0.5 of a stored one is the same reading.
            gauge.History.AddSample(at.AddSeconds(1), 100.5, null);
            gauge.History.AddSample(at.AddMinutes(5), 110, gauge.Correction.Lookup(110));
            Assert.Equal([100.2, 110, 120], gauge.History.GetSamples().Select(s => s.Value));
            Assert.Equal(0, gauge.History.GetSamples()[1].Corrected);
        }
        finally
        {
            PegelRecord.PollTimer.Stop();
            (Threshold.Items, Settings.UseNetworkForPegel) = (items, network);
            File.Delete(history);
            File.Delete(calibration);
        }
    }

    [Fact]
    public async Task AHistoryWrittenInTheLocalFormatKeepsItsValues()
    {
        string name = "T" + Guid.NewGuid().ToString("N")[..8];
        string history = Path.Combine(ReadingIndex.TagHistoryDir(), name + ".csv");
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // a line as an older version wrote it on a German system
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var at = DateTime.Today.AddHours(DateTime.Now.Hour - 1);
            File.WriteAllLines(history, ["Datum;Varde", at.ToString(CultureInfo.CurrentCulture) + ";1,5"]);
            WriteBatcher.Enqueue(name, at.AddMinutes(15), 2.5, null);
            for (int i = 0; i < 50 && File.ReadAllLines(history).Length < 3; i++) await Task.Delay(100);
            string[] lines = File.ReadAllLines(history);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith(";1.5", lines[1]);
            Assert.EndsWith(";2.5", lines[2]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            File.Delete(history);
        }
    }

    [Fact]
    public void RouteInfoBoxOfAWege2RouteShowsTheTotalTimeSinceDeparture()
    {
        // The alarm screens' map hands the departure on; the box grows by that line (22 px, below the 76 px of two).
        SKColor BelowTwoLines(DateTime? since)
        {
            using var picture = new SKBitmap(400, 200);
            picture.Erase(SKColors.Black);
            using (var canvas = new SKCanvas(picture))
                StaticMapRenderer.DrawInfoBox(canvas, new StaticMapRenderer.RouteInfo { DistanceMeters = 4200, DurationSeconds = 420 }, 1f, 0f, since);
            return picture.GetPixel(300, 90);
        }
        Assert.Equal(SKColors.Black, BelowTwoLines(null));
        Assert.NotEqual(SKColors.Black, BelowTwoLines(DateTime.Now.AddMinutes(-12)));
    }

    [Fact]
    public async Task AlarmMapIsDrawnFromTheTileFolderWithTheMarker()
    {
        // The four tiles meet in the middle of the picture, where the alarm lies; one is missing.
        const int zoom = 12, x0 = 2200, y0 = 1343;
        double lon = x0 / 4096.0 * 360 - 180;
        double lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * y0 / 4096))) * 180 / Math.PI;
        string dir = Directory.CreateTempSubdirectory().FullName;
        var colours = new Dictionary<(int, int), SKColor> { [(-1, -1)] = SKColors.Green, [(0, -1)] = SKColors.Yellow, [(-1, 0)] = SKColors.Blue };
        foreach (var ((dx, dy), colour) in colours)
        {
            using var tile = new SKBitmap(256, 256);
            tile.Erase(colour);
            Directory.CreateDirectory(Path.Combine(dir, "12", (x0 + dx).ToString()));
            File.WriteAllBytes(Path.Combine(dir, "12", (x0 + dx).ToString(), (y0 + dy) + ".png"), tile.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        string tiles = Settings.MapTileType;
        try
        {
            Settings.MapTileType = dir;
            Assert.Equal("", await StaticMap.CreateMapLeaflet(new FullAlarmData(), 400, 300, zoom, 10000, false));

            string? path = await StaticMap.CreateMapLeaflet(new FullAlarmData { Latitude = lat, Longitude = lon, Stichwort = "B3" }, 400, 300, zoom, 10000, false);
            Assert.True(File.Exists(path));
            using var map = SKBitmap.Decode(path);
            File.Delete(path!);
            Assert.Equal((400, 300), (map.Width, map.Height));
            Assert.Equal(SKColors.Green, map.GetPixel(50, 50));
            Assert.Equal(SKColors.Yellow, map.GetPixel(350, 50));
            Assert.Equal(SKColors.Blue, map.GetPixel(50, 250));
            Assert.Equal(new SKColor(230, 230, 230), map.GetPixel(350, 250));
            Assert.Equal(SKColors.Red, map.GetPixel(200, 150));
        }
        finally
        {
            Settings.MapTileType = tiles;
            Directory.Delete(dir, true);
        }
    }
}
