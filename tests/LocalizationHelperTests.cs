using EventLogTimesheet;
using Xunit;

// The language is global, so the tests that depend on it run one at a time.
[Collection("Language")]
public class LocalizationHelperTests
{
    [Fact]
    public void Initialize_SwitchesResourcesAndWeekdayNames()
    {
        // The finally block restores English even after a failed assert, so the other tests in the
        // collection still see English.
        try
        {
            LocalizationHelper.Initialize("ja");
            Assert.Equal("勤務表", EventLogTimesheet.Properties.Resources.ExcelLabelTitle);
            // The weekday names switch together with the resources.
            Assert.Equal("土", LocalizationHelper.SaturdayName);
            Assert.Equal("日", LocalizationHelper.SundayName);
            Assert.True(LocalizationHelper.IsJapanese);

            LocalizationHelper.Initialize("en");
            Assert.Equal("Timesheet", EventLogTimesheet.Properties.Resources.ExcelLabelTitle);
            Assert.Equal("Sat", LocalizationHelper.SaturdayName);
            Assert.False(LocalizationHelper.IsJapanese);
        }
        finally
        {
            LocalizationHelper.Initialize("en");
        }
    }
}
