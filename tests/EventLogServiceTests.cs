using EventLogTimesheet;
using Xunit;

public class EventLogServiceTests
{
    private const string Everything = "<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\">*</Select></Query></QueryList>";

    [Fact]
    public void GetQuery_FilterOnJoinsValidIdsWithOr()
    {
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
        Assert.Equal(Everything, EventLogService.GetQuery(filter, ids));
    }
}
