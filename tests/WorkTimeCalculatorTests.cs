using EventLogTimesheet;
using Xunit;

public class WorkTimeCalculatorTests
{
    /// <summary>
    /// A single 12:00–13:00 break shared by most tests below.
    /// </summary>
    private static readonly KyukeiStruct[] Lunch =
        { new KyukeiStruct { startHour = 12, startMinute = 0, endHour = 13, endMinute = 0 } };

    /// <summary>
    /// "-0:30" expects hour 0 and minute -30, so the sign must ride on the minute as well.
    /// Unparsable or empty text gives -1 for both parts.
    /// </summary>
    [Theory]
    [InlineData("9:05", 9, 5)]
    [InlineData("-1:30", -1, -30)]
    [InlineData("-0:30", 0, -30)]
    [InlineData("abc", -1, -1)]
    [InlineData("", -1, -1)]
    public void GetHourAndMinute_ParseHmmWithSignOnBothParts(string time, int hour, int minute)
    {
        Assert.Equal(hour, WorkTimeCalculator.GetHour(time));
        Assert.Equal(minute, WorkTimeCalculator.GetMinute(time));
    }

    [Fact]
    public void GetMinuteStr_IsTwoDigits() => Assert.Equal("05", WorkTimeCalculator.GetMinuteStr("26:05"));

    [Theory]
    [InlineData("8:52", true, 15, "9:00")]
    [InlineData("18:07", false, 15, "18:00")]
    [InlineData("8:52", true, 1, "8:52")]
    public void ChangeTimeInterval_RoundsStartUpAndEndDown(string time, bool isStart, int interval, string expected)
    {
        Assert.Equal(expected, WorkTimeCalculator.ChangeTimeInterval(time, isStart, 0, Lunch, interval, 7));
    }

    [Theory]
    [InlineData("12:20", true, "13:00")]
    [InlineData("12:40", false, "12:00")]
    public void ChangeTimeInterval_MovesOutOfBreak(string time, bool isStart, string expected)
    {
        // A start of 12:20 inside the break moves to its end, 13:00. An end of 12:40 moves back to
        // its start, 12:00.
        Assert.Equal(expected, WorkTimeCalculator.ChangeTimeInterval(time, isStart, 1, Lunch, 1, 7));
    }

    [Fact]
    public void ChangeTimeInterval_AfterMidnightKeepsItsFormAndBadTextComesBack()
    {
        // 0:55 lies after midnight with border 7, rounds to 1:00 and stays under 24.
        Assert.Equal("1:00", WorkTimeCalculator.ChangeTimeInterval("0:55", true, 0, Lunch, 15, 7));
        // 26:20 rounds down to 26:15 and keeps its over-24 form. Text that cannot be parsed comes
        // back unchanged.
        Assert.Equal("26:15", WorkTimeCalculator.ChangeTimeInterval("26:20", false, 0, Lunch, 15, 7));
        Assert.Equal("x:1", WorkTimeCalculator.ChangeTimeInterval("x:1", true, 0, Lunch, 15, 7));
    }

    [Theory]
    [InlineData("9:00", "18:00", 1, 7, "8:00")]
    [InlineData("22:00", "2:30", 1, 7, "4:30")]
    [InlineData("22:00", "2:30", 1, 0, "4:30")]
    [InlineData("12:10", "12:50", 1, 7, "0:00")]
    [InlineData("8:52", "18:07", 15, 7, "8:00")]
    public void GetJitsudoTime_SubtractsBreaksAcrossTheBorder(string start, string end, int interval, int border, string expected)
    {
        // Example: 8:52–18:07 at interval 15 becomes 9:00–18:00, minus the one-hour lunch, giving
        // 8:00. 22:00–2:30 gives 4:30 with border 7 or 0.
        Assert.Equal(expected, WorkTimeCalculator.GetJitsudoTime(start, end, 1, Lunch, interval, border));
    }

    [Theory]
    [InlineData("9:10", "9:10", 15, "0:00")]
    [InlineData("12:10", "12:30", 1, "0:00")]
    public void GetJitsudoTime_OfShownTimesThatCrossWorksNothing(string start, string end, int interval, string expected)
    {
        // As the grid does: round the times, then compute from the rounded pair.
        string s = WorkTimeCalculator.ChangeTimeInterval(start, true, 1, Lunch, interval, 7);
        string e = WorkTimeCalculator.ChangeTimeInterval(end, false, 1, Lunch, interval, 7);
        // 12:10 rounds to 13:00 and 12:30 to 12:00. With 9:10 at interval 15, the start rounds to
        // 9:15 and the end to 9:00. Either way the start passes the end, and the result must be
        // 0:00.
        Assert.Equal(expected, WorkTimeCalculator.GetJitsudoTime(s, e, 1, Lunch, interval, 7));
    }

    [Fact]
    public void GetJitsudoTime_OfAStartMovedOutOfABreakIsTheShownSpan()
    {
        var shortLunch = new[] { new KyukeiStruct { startHour = 12, startMinute = 0, endHour = 12, endMinute = 45 } };
        string s = WorkTimeCalculator.ChangeTimeInterval("12:10", true, 1, shortLunch, 30, 7);
        Assert.Equal("12:45", s);
        // Rounding 12:45 again keeps it, though it is off the 30-minute grid.
        Assert.Equal(s, WorkTimeCalculator.ChangeTimeInterval(s, true, 1, shortLunch, 30, 7));
        // 12:45 to 18:00 is 5:15, with no break left to subtract.
        Assert.Equal("5:15", WorkTimeCalculator.GetJitsudoTime(s, "18:00", 1, shortLunch, 30, 7));
    }

    [Theory]
    [InlineData("9:15", "1:15")]
    [InlineData("7:30", "-0:30")]
    [InlineData("bad", "")]
    public void GetZangyoTime_IsWorkedLessScheduled(string jitsudo, string expected)
    {
        // Against 8:00 scheduled, 9:15 gives 1:15 and 7:30 gives -0:30.
        Assert.Equal(expected, WorkTimeCalculator.GetZangyoTime(jitsudo, new SyoteiStruct { hour = 8, minute = 0 }));
    }

    [Theory]
    [InlineData("25:30", "1:30")]
    [InlineData("31:00", "31:00")]
    [InlineData("18:00", "18:00")]
    public void GetKyokaijikanByTime_BringsBackOnlyHoursBeforeTheBorder(string time, string expected)
    {
        // 25:30 folds to 1:30 because 1 is under border 7. 31:00 folds to 7:00, which is not under
        // the border, so it stays unchanged.
        Assert.Equal(expected, WorkTimeCalculator.GetKyokaijikanByTime(time, 7));
    }
}
