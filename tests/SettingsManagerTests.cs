using System.Collections.ObjectModel;
using EventLogTimesheet;
using Xunit;

public class SettingsManagerTests : IDisposable
{
    private static readonly KyukeiStruct Lunch = new() { startHour = 12, startMinute = 0, endHour = 12, endMinute = 45 };
    /// <summary>
    /// Each test gets its own directory, and every file name used here is a separate settings file
    /// in it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private SettingsManager Read(string name)
    {
        var settings = new SettingsManager(Path.Combine(dir, name));
        settings.ReadSettings();
        return settings;
    }

    /// <summary>Settings with one break, the interval and a department name.</summary>
    private SettingsManager Edited(string name, int interval)
    {
        var settings = Read(name);
        settings.NumOfKyukei = 1;
        // NumOfKyukei is set to 1 so that only slot 0 counts.
        settings.KyukeiTime[0] = Lunch;
        settings.IntervalTime = interval;
        settings.ExcelItem[0].value = "Sales";
        return settings;
    }

    private static ObservableCollection<WorkDayItem> Rows(params int[] days) =>
        new(days.Select(d => new WorkDayItem { Date = new DateTime(2025, 4, d), StartTime = "", EndTime = "" }));

    [Fact]
    public void SaveSettings_ThenReadSettings_KeepsTheSettings()
    {
        var settings = Edited("user.xml", 15);
        settings.Kyokaijikan = 5;
        settings.Kaisibi = 21;
        settings.SaveSettings();

        var read = Read("user.xml");
        Assert.Equal(1, read.NumOfKyukei);
        Assert.Equal(Lunch, read.KyukeiTime[0]);
        Assert.Equal((15, 5, 21), (read.IntervalTime, read.Kyokaijikan, read.Kaisibi));
        // ExcelItem[0] is read back as the department item.
        Assert.Equal("Sales", read.GetExcelItemValue(SettingsManager.ExcelItemDepartment));
    }

    [Fact]
    public void ShareableSettings_CarryTheRulesButNoItemValue_AndRefuseAPersonalFile()
    {
        var settings = Edited("user.xml", 30);
        string shared = Path.Combine(dir, "shared.xml");
        settings.ExportShareableSettings(shared);

        var other = Read("other.xml");
        Assert.True(other.ImportShareableSettings(shared));
        Assert.Equal(Lunch, other.KyukeiTime[0]);
        Assert.Equal(30, other.IntervalTime);
        // Item values stay personal and are not carried by the shared file.
        Assert.Equal("", other.GetExcelItemValue(SettingsManager.ExcelItemDepartment));
        // The user's own settings file is refused as shareable input.
        Assert.False(other.ImportShareableSettings(Path.Combine(dir, "user.xml")));
    }

    [Fact]
    public void ModifySave_ThenModifyLoad_SetsTheEditsUntilTheDayIsDeleted()
    {
        var settings = Read("user.xml");
        var day = Rows(2)[0];
        settings.ModifySave(day, (int)WorkDayItem.Columns.EndTime, "19:15");
        // The test expects this later 25:30 not to replace 19:15.
        settings.ModifySave(day, (int)WorkDayItem.Columns.EndTime, "25:30");
        settings.ModifySave(day, (int)WorkDayItem.Columns.ActualHours, "9:00");
        settings.ModifySave(day, (int)WorkDayItem.Columns.Remarks, "visit");

        var rows = Rows(2, 3);
        // A single default entry means the log has no data.
        settings.ModifyLoad(rows, new KinmuStruct[1]);
        Assert.Equal(("19:15", true), (rows[0].EndTime, rows[0].IsEndTimeEdited));
        Assert.Equal(("9:00", true), (rows[0].ActualHours, rows[0].IsActualHoursEdited));
        Assert.Equal("visit", rows[0].Remarks);
        // A day with no edits keeps its own value.
        Assert.Equal("", rows[1].EndTime);

        // A Data node with attributes is another block: it comes first here and is left alone.
        var doc = new System.Xml.XmlDocument();
        doc.Load(settings.SettingFile);
        // This attributed block comes first, so the lookup must skip it.
        var other = doc.CreateElement("Data");
        other.SetAttribute("type", "other");
        other.InnerXml = "<Year value=\"2025\"><Month value=\"4\"><Day value=\"2\" end=\"20:00\" /></Month></Year>";
        doc.DocumentElement!.PrependChild(other);
        doc.Save(settings.SettingFile);

        Assert.True(settings.DeleteXmlDataItem(day.Date));
        rows = Rows(2);
        settings.ModifyLoad(rows, new KinmuStruct[1]);
        // After the delete the remark is null, not empty, and the end is the row's own value.
        Assert.Equal(("", null), (rows[0].EndTime, rows[0].Remarks));
    }

    [Fact]
    public void SaveSyuttaikin_KeepsTheLogTimesForDaysTheLogDropsButNeverAnEdit()
    {
        var settings = Read("user.xml");
        // Keeping old log times is turned on here.
        settings.SaveOldEventlogFlg = true;
        settings.ModifySave(Rows(3)[0], (int)WorkDayItem.Columns.StartTime, "8:00");
        // An empty entry closes the array.
        settings.SaveSyuttaikin(new[]
        {
            new KinmuStruct { date = "2025/04/02", syukkin = "9:05", taikin = "25:45" },
            new KinmuStruct { date = "2025/04/03", syukkin = "8:50", taikin = "17:10" },
            new KinmuStruct(),
        });

        // The log now starts on the 3rd, which has no start of its own.
        var rows = Rows(2, 3);
        rows[1].EndTime = "17:10";
        settings.ModifyLoad(rows, new[] { new KinmuStruct { date = "2025/04/03", taikin = "17:10" }, new KinmuStruct() });
        // The saved 25:45 comes back as 1:45 and is marked as old data.
        Assert.Equal(("9:05", "1:45", true), (rows[0].StartTime, rows[0].EndTime, rows[0].IsOldData));
        // The edited 8:00 wins over the log's 8:50, and the end that comes from the log is not
        // marked as edited.
        Assert.Equal(("8:00", true, false), (rows[1].StartTime, rows[1].IsStartTimeEdited, rows[1].IsEndTimeEdited));
    }
}
