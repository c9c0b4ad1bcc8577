using Alarmmonitor.Class.Tetra;
using Xunit;

namespace Alarmmonitor.Tests;

public class LipParserTests
{
    [Fact]
    public void ShortReportIsDecodedAndMalformedOnesAreRefused()
    {
        // 0A, short report: time 1, 13.4° E, 52.5° N, error 2, velocity 20, direction 4 (90°), reason 0
        var report = LipParser.Parse("0A1098765A55555A288000");
        Assert.NotNull(report);
        Assert.Equal("Short", report.PduName);
        Assert.Equal(13.4, report.Longitude!.Value, 4);
        Assert.Equal(52.5, report.Latitude!.Value, 4);
        Assert.Equal(20, report.Velocity);
        Assert.Equal(90.0, report.Direction);
        Assert.Equal(0, report.ReasonForSending);
        Assert.True(report.HasFix);

        Assert.Null(LipParser.Parse("0B1098765A55555A288000"));   // not the LIP identifier
        Assert.Null(LipParser.Parse("0A1098765A55555A2880"));     // too short
        Assert.Null(LipParser.Parse("0A1098765A55555A2880ZZ"));   // not hex
    }
}
