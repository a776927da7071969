using EventLogTimesheet;
using Xunit;

public class EventLogServiceTests
{
    private const string Everything = "<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\">*</Select></Query></QueryList>";

    [Fact]
    public void GetQuery_FilterOnJoinsValidIdsWithOr()
    {
        // Ids are trimmed; blank, non-numeric and negative entries are dropped, and the rest are
        // joined with "or" in the given order.
        Assert.Equal(
            "<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\">*[System[(EventID = 1 or EventID = 6005)]]</Select></Query></QueryList>",
            EventLogService.GetQuery(true, " 1, ,abc,-5,6005"));
    }

    [Theory]
    [InlineData(false, "1,12")]
    [InlineData(true, "abc,-1, ")]
    [InlineData(true, "")]
    public void GetQuery_FilterOffOrNoValidIdSelectsEveryEvent(bool filter, string ids)
    {
        // With the filter off the ids are ignored; with no valid id the query is the same as with
        // no filter.
        Assert.Equal(Everything, EventLogService.GetQuery(filter, ids));
    }

    [Fact]
    public async Task ReadEventLogAsync_SplitsTheLogIntoDaysAtTheBorder()
    {
        // The events are given out of order. In the expected result id 12 gives syukkin and id 13
        // gives taikin.
        System.Diagnostics.Eventing.Reader.EventLogReader.Events = new()
        {
            (new DateTime(2025, 4, 3, 8, 50, 0), 12), (new DateTime(2025, 4, 1, 8, 30, 0), 12),
            (new DateTime(2025, 4, 1, 18, 0, 0), 13), (new DateTime(2025, 4, 2, 9, 5, 0), 12),
            (new DateTime(2025, 4, 3, 1, 45, 0), 13), (new DateTime(2025, 4, 3, 17, 10, 0), 13),
        };

        // Border hour 7: the 1:45 end on the 3rd belongs to the 2nd as 25:45. The first day keeps
        // only its end, the last only its start, and an empty entry closes the array.
        var days = await EventLogService.ReadEventLogAsync(false, "", 7, new Progress<int>(), CancellationToken.None);

        Assert.Equal(new[]
        {
            new KinmuStruct { date = "2025/04/01", taikin = "18:00" },
            new KinmuStruct { date = "2025/04/02", syukkin = "9:05", taikin = "25:45" },
            new KinmuStruct { date = "2025/04/03", syukkin = "8:50" },
            new KinmuStruct(),
        }, days);
    }
}
