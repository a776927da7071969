using System.Collections.ObjectModel;
using ClosedXML.Excel;
using EventLogTimesheet;
using EventLogTimesheet.Properties;
using Xunit;

/// <summary>
/// Shares the collection with the other tests that switch the global language, so none of them run
/// in parallel.
/// </summary>
[Collection("Language")]
public class ExportServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly SettingsManager settings;

    public ExportServiceTests()
    {
        // English, so the headers match the English resource names read below.
        LocalizationHelper.Initialize("en");
        settings = new SettingsManager(Path.Combine(dir, "user.xml"));
        settings.ReadSettings();
    }

    public void Dispose() => Directory.Delete(dir, true);

    private static readonly ObservableCollection<WorkDayItem> Days = new()
    {
        new WorkDayItem { DateStr = "04/01", DayOfWeek = "Tue", StartTime = "9:00", EndTime = "18:00", ActualHours = "8:00", Overtime = "0:00", Remarks = "visit, Osaka" },
        new WorkDayItem { DateStr = "04/02", DayOfWeek = "Wed", StartTime = "8:45", EndTime = "17:45", ActualHours = "8:00", Overtime = "0:00" },
    };

    [Fact]
    public void ExportCsv_WritesTheHeaderFromCsvColumnAndARowPerDay()
    {
        // The setting lists Japanese column keys, while the header is written with the localised
        // names.
        settings.CsvColumn = "日付,出勤時間,備考";
        string file = Path.Combine(dir, "t.csv");
        ExportService.ExportCsv(file, Days, "16:00", "0:00", 2025, 2025, settings, false);

        var lines = File.ReadAllLines(file);
        Assert.Equal($"{Resources.SettingCsvDate},{Resources.SettingCsvClockIn},{Resources.SettingCsvRemarks}", lines[0]);
        // The year is put before DateStr, and a field containing a comma is quoted.
        Assert.Equal("2025/04/01,9:00,\"visit, Osaka\"", lines[1]);
        // A missing remark still ends the row with an empty field.
        Assert.Equal("2025/04/02,8:45,", lines[2]);
    }

    [Fact]
    public void ExportCsv_ReplacesAnExistingFileWithColumnsInTheSettingOrder()
    {
        string file = Path.Combine(dir, "t.csv");
        // The first export writes the default layout, and the second must replace the file rather
        // than add to it.
        ExportService.ExportCsv(file, Days, "16:00", "0:00", 2025, 2025, settings, false);
        settings.CsvColumn = "備考,unknown,日付";
        ExportService.ExportCsv(file, Days, "16:00", "0:00", 2025, 2025, settings, false);

        var lines = File.ReadAllLines(file);
        // An unknown key is written as its own header and gets empty values.
        Assert.Equal($"{Resources.SettingCsvRemarks},unknown,{Resources.SettingCsvDate}", lines[0]);
        Assert.Equal("\"visit, Osaka\",,2025/04/01", lines[1]);
    }

    [Fact]
    public void ExportExcel_FromTheEmbeddedTemplateFillsTheDaysAndTotals()
    {
        settings.ExcelItem[0].value = "Sales";
        string file = Path.Combine(dir, "t.xlsx");
        ExportService.ExportExcel(file, Days, "16:00", "0:00", 2025, 2025, 4, 4, 2025, 4, settings, false, null);

        using var workbook = new XLWorkbook(file);
        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal(Resources.ExcelSheetKinmu, sheet.Name);
        // ExcelItem[0] lands in C3, and the day rows begin at row 6.
        Assert.Equal("Sales", sheet.Cell("C3").GetString());
        Assert.Equal(new[] { "04/01", "9:00", "18:00", "8:00", "visit, Osaka" },
            new[] { "C6", "E6", "F6", "G6", "I6" }.Select(a => sheet.Cell(a).GetString()));
        Assert.Equal("04/02", sheet.Cell("C7").GetString());
        // The totals are the strings passed in, written unchanged.
        Assert.Equal(("16:00", "0:00"), (sheet.Cell("G37").GetString(), sheet.Cell("H37").GetString()));
    }
}
