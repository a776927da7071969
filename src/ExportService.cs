/*
 * Turns a list of WorkDayItem rows into timesheet files: a filled Excel template, CSV, XML, JSON,
 * an hourly event-count heat-map workbook, and PDF versions of both workbooks. ExportExcel copies
 * a template to a temp file and reads label/address pairs from its setting sheet. It writes each
 * value, or each per-day list, down the 勤務表 sheet from the mapped address, then drops the setting
 * sheet and saves. The PDF exports first build the matching workbook in the temp folder and pass
 * it to ConvertXlsxToPdf, which drives an installed Excel over COM on its own STA thread. CSV and
 * XML build a yyyy/ prefix for the yearless DateStr from yearS and yearE, while JSON formats
 * item.Date directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using System.Xml;
using ClosedXML.Excel;
using EventLogTimesheet.Properties;

namespace EventLogTimesheet
{
    /// <summary>
    /// Holds no instance state: every member is static, so callers use the type name and concurrent
    /// exports share only the two readonly character tables.
    /// </summary>
    public class ExportService
    {
        /// <summary>
        /// Leading characters that make a spreadsheet read a CSV field as a formula; a field
        /// starting with any of them gets a leading apostrophe in EscapeCsvField.
        /// </summary>
        private static readonly char[] CsvInjectionPrefixes = { '=', '+', '-', '@', '\t', '\r' };
        /// <summary>
        /// Characters that force a field into double quotes in EscapeCsvField; '\r' is in both
        /// tables, so a field starting with it is both prefixed and quoted.
        /// </summary>
        private static readonly char[] CsvSpecialChars = { ',', '"', '\r', '\n' };

        /// <summary>
        /// Escapes one CSV field in two steps, formula prefix first and quoting second, so the
        /// apostrophe ends up inside the quotes. Examples: =SUM(A1) becomes '=SUM(A1) unquoted;
        /// a"b,c becomes "a""b,c"; -1,5 becomes "'-1,5". Null and empty both give an empty field.
        /// </summary>
        private static string EscapeCsvField(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            string escaped = value;

            // ダブルクォートで囲まれたフィールドの先頭に ' を付けるとExcelでテキストとして認識されないため、' を付けたうえで全体をエスケープする
            if (Array.IndexOf(CsvInjectionPrefixes, escaped[0]) >= 0)
            {
                escaped = "'" + escaped;
            }

            // RFC 4180 quoting
            if (escaped.IndexOfAny(CsvSpecialChars) >= 0)
            {
                // Quoting is decided after the apostrophe is added, so the check sees the final
                // text; a field with no comma, quote or line break is left bare.
                escaped = "\"" + escaped.Replace("\"", "\"\"") + "\"";
            }

            return escaped;
        }

        /// <summary>
        /// Replace embedded Japanese labels (勤務表 / セルA1 タイトル / 所属・氏名・列見出し ほか)
        /// with the Resource-resolved equivalent for the current UI culture.
        /// </summary>
        private static void LocalizeKinmuLabels(IXLWorksheet? kinmuSheet)
        {
            // A workbook without a 勤務表 sheet passes null here, and nothing is translated.
            if (kinmuSheet == null)
            {
                return;
            }

            // Map embedded Japanese labels -> UI-culture equivalents.
            var labelMap = new Dictionary<string, string>
            {
                { "勤\u3000務\u3000表", Resources.ExcelLabelTitle },
                { "勤務表",             Resources.ExcelLabelTitle },
                { "所属",                 Resources.ExcelLabelDepartment },
                { "氏名",                 Resources.ExcelLabelName },
                { "日",                   Resources.ExcelLabelDay },
                { "曜日",                 Resources.ExcelLabelDayOfWeek },
                { "出勤時間",             Resources.ExcelLabelClockIn },
                { "退勤時間",             Resources.ExcelLabelClockOut },
                { "実働時間",             Resources.ExcelLabelActual },
                { "残業時間",             Resources.ExcelLabelOvertime },
                { "備考",                 Resources.ExcelLabelRemarks },
                { "休",                   Resources.ExcelLabelHoliday },
                { "合計",                 Resources.ExcelLabelTotal },
                { "実働合計",             Resources.ExcelLabelActualTotal },
                { "残業合計",             Resources.ExcelLabelOvertimeTotal },
            };

            // Only whole-cell matches are replaced: a cell reading exactly 氏名 is translated, but a
            // cell whose text merely contains it is left alone. CellsUsed visits only cells
            // ClosedXML reports as used, so empty template cells are not touched.
            foreach (var cell in kinmuSheet.CellsUsed())
            {
                var raw = cell.GetString();
                if (string.IsNullOrEmpty(raw)) continue;
                // The cell is left as it is when the resource string is empty or already equals
                // the Japanese text, so a Japanese UI keeps the template labels unchanged.
                if (labelMap.TryGetValue(raw, out var localized) &&
                    !string.IsNullOrEmpty(localized) &&
                    localized != raw)
                {
                    cell.Value = localized;
                }
            }
        }

        /// <summary>
        /// Fills the timesheet template and saves it as fileName, reporting 0, 10, 20, a value per
        /// mapping row and finally 100 through progress when one is given. Items are read in
        /// collection order, one worksheet row per item, so item j lands j rows below each mapped
        /// address.
        /// </summary>
        public static void ExportExcel(string fileName, ObservableCollection<WorkDayItem> items, string totalJitsudo, string totalZangyo, int yearS, int yearE, int monthS, int monthE, int viewYear, int viewMonth, SettingsManager settings, bool isStoreApp, IProgress<int>? progress)
        {
            progress?.Report(0);

            // Work on a temp copy: the configured template if it exists, otherwise the
            // embedded base.xlsx (tracked with `isNewTemplate` further down).
            string path = Path.Combine(Path.GetTempPath(), "EventLogTimesheet_" + Guid.NewGuid().ToString("N") + ".xlsx");
            // isNewTemplate is true when the configured template path does not exist; it later
            // decides both the label translation and the sheet rename.
            bool isNewTemplate = !File.Exists(settings.ExcelBaseFile);
            if (!isNewTemplate)
            {
                // Work happens on the copy, so the configured template file is only read here.
                File.Copy(settings.ExcelBaseFile, path, true);
            }
            else
            {
                // The resource is looked up by its full manifest name, and its stream is copied
                // byte for byte into the temp path.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("EventLogTimesheet.IncludeFiles.base.xlsx")!)
                using (FileStream fileStream = new FileStream(path, FileMode.Create))
                {
                    s.CopyTo(fileStream);
                }
            }
            progress?.Report(10);

            // Checks that one of the two branches actually produced the temp file; the message
            // comes from the localized resources.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(Resources.ErrorExcelTemplate);
            }

            // The temp copy is removed whether the export succeeds or fails.
            try
            {
                // The using block ends before the finally block runs, so the workbook is disposed
                // before the temp copy is deleted.
                using (var workbook = new XLWorkbook(path))
                {
                    progress?.Report(20);
                    // Both sheets are found by exact name; the setting sheet holds the mapping
                    // table and is read before anything is written to it.
                    IXLWorksheet? settingSheet = workbook.Worksheets.FirstOrDefault(s => s.Name == "setting");
                    // Found by its Japanese name, so a user template must keep this sheet name to
                    // be filled.
                    IXLWorksheet? KinmuSheet = workbook.Worksheets.FirstOrDefault(s => s.Name == "勤務表");

                    // The embedded template ships Japanese labels; translate them to the UI locale.
                    // A user-supplied template keeps its own labels.
                    if (isNewTemplate)
                    {
                        LocalizeKinmuLabels(KinmuSheet);
                    }

                    // Find the end of the mapping block in the setting sheet: the first blank row,
                    // with an upper limit of 50 rows.
                    int settingEnd = 1;
                    // Example: labels in rows 1 to 12 with row 13 empty stop the loop at
                    // settingEnd 13, so rows 1 to 12 are mapped; a block with no empty row stops
                    // at 50 and maps rows 1 to 49.
                    for (; settingEnd < 50; settingEnd++)
                    {
                        if (settingSheet.Cell(settingEnd, 1).Value.ToString().Trim().Length == 0) break;
                    }

                    for (int i = 1; i < settingEnd; i++)
                    {
                        // Column A holds the key matched in the switch below, and column B holds
                        // an A1-style address on the 勤務表 sheet, such as C5 or C5:D5.
                        var item = settingSheet.Cell(i, 1).Value.ToString();
                        if (item.Trim().Length == 0) break;
                        var address = settingSheet.Cell(i, 2).Value.ToString();
                        // The switch writes either to this range once or to copies of it shifted
                        // down one row per item.
                        IXLRange range = KinmuSheet.Range(address);
                        switch (item)
                        {
                            // Year and month cells take the viewed period plus a localized suffix,
                            // not yearS or monthS.
                            case "年":
                                range.Value = viewYear + Resources.ExcelYearSuffix;
                                break;
                            case "月":
                                range.Value = viewMonth + Resources.ExcelMonthSuffix;
                                break;
                            // Holiday rows get a ■ mark; other rows keep whatever the template had
                            // there.
                            case "休":
                                for (int j = 0; j < items.Count; j++)
                                {
                                    if (items[j].Holiday)
                                    {
                                        // GetOffsetRange shifts the whole range j rows down: with
                                        // address C5, item 0 writes C5 and item 3 writes C8.
                                        GetOffsetRange(range, j, 0).Value = "■";
                                    }
                                }
                                break;
                            case "日":
                                for (int j = 0; j < items.Count; j++)
                                {
                                    GetOffsetRange(range, j, 0).Value = items[j].DateStr;
                                }
                                break;
                            case "曜日":
                                for (int j = 0; j < items.Count; j++)
                                {
                                    GetOffsetRange(range, j, 0).Value = items[j].DayOfWeek;
                                }
                                break;
                            case "出勤":
                                for (int j = 0; j < items.Count; j++)
                                {
                                    // Null times are written as empty strings, so the cell ends up
                                    // blank.
                                    GetOffsetRange(range, j, 0).Value = items[j].StartTime ?? "";
                                }
                                break;
                            case "退勤":
                                for (int j = 0; j < items.Count; j++)
                                {
                                    GetOffsetRange(range, j, 0).Value = items[j].EndTime ?? "";
                                }
                                break;
                            case "実働":
                                for (int j = 0; j < items.Count; j++)
                                {
                                    GetOffsetRange(range, j, 0).Value = items[j].ActualHours ?? "";
                                }
                                break;
                            case "残業":
                                for (int j = 0; j < items.Count; j++)
                                {
                                    GetOffsetRange(range, j, 0).Value = items[j].Overtime ?? "";
                                }
                                break;
                            case "備考":
                                for (int j = 0; j < items.Count; j++)
                                {
                                    GetOffsetRange(range, j, 0).Value = items[j].Remarks ?? "";
                                }
                                break;
                            // Totals are written as the caller's preformatted strings into the
                            // single mapped range.
                            case "実働合計":
                                range.Value = totalJitsudo;
                                break;
                            case "残業合計":
                                range.Value = totalZangyo;
                                break;
                            // Any other key is searched for by name among the first
                            // NumOfExcelItems user-defined items in settings; the first match
                            // supplies the value, and a key with no match leaves the range
                            // unchanged.
                            default:
                                for(int j = 0; j < settings.NumOfExcelItems; j++)
                                {
                                    if (settings.ExcelItem[j].itemName == item)
                                    {
                                        range.Value = settings.ExcelItem[j].value;
                                        break;
                                    }
                                }
                                break;
                        }
                        // First 20 % of total progress is template prep; the remaining 80 % maps
                        // onto the number of setting rows.
                        progress?.Report(80 / settingEnd * i + 20);
                    }
                    // The per-row values reported above work out as follows: with settingEnd 10,
                    // 80 / 10 is 8 in integer arithmetic, so rows 1 to 9 report 28 through 92, and
                    // this call then reports 100.
                    progress?.Report(100);

                    // Hide the mapping column on the 勤務表 sheet and remove the setting sheet.
                    KinmuSheet.Columns("A").Hide();
                    // The setting sheet is deleted only after every mapping row has been read, so
                    // the saved file contains no mapping table.
                    settingSheet.Delete();

                    // Rename the 勤務表 sheet to the localized name only for the embedded template.
                    if (isNewTemplate)
                    {
                        var localizedSheetName = Resources.ExcelSheetKinmu;
                        if (!string.IsNullOrWhiteSpace(localizedSheetName) &&
                            localizedSheetName != KinmuSheet.Name)
                        {
                            // Any exception from the rename is swallowed, the sheet keeps its
                            // Japanese name, and the export carries on.
                            try { KinmuSheet.Name = localizedSheetName; } catch { }
                        }
                    }

                    // When CheckLicense returns false, the sheet is marked and protected before
                    // saving; otherwise it goes straight to SaveAs.
                    if (!settings.CheckLicense(isStoreApp))
                    {
                        // Next(4) returns 0 to 3, so about one export in four gets the red trial
                        // notice in B1.
                        if (new Random().Next(4) == 0)
                        {
                            var markCell = KinmuSheet.Cell("B1");
                            markCell.Value = Resources.LicenseTrialPeriod;
                            markCell.Style.Font.FontSize = 9;
                            markCell.Style.Font.FontColor = XLColor.Red;
                            markCell.Style.Font.Bold = true;
                        }

                        // The unregistered mark in B40 is written on every such export, unlike the
                        // random B1 notice.
                        KinmuSheet.Cell("B40").Value = Resources.LicenseUnregisteredMark;
                        var dateString = DateTime.Now.ToString("yyyyMMddHHmm");
                        // The protection password is the current local time formatted as
                        // yyyyMMddHHmm, so it changes from minute to minute.
                        KinmuSheet.Protect(dateString, XLProtectionAlgorithm.Algorithm.SimpleHash);
                    }

                    // The result is written to the caller's path; the temp copy is then deleted in
                    // the finally block.
                    workbook.SaveAs(fileName);
                }
            }
            finally
            {
                try
                {
                    // The existence check and the empty catch let cleanup run even when the copy
                    // never appeared, and stop a cleanup error from replacing an exception thrown
                    // by the export itself.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                    // Best effort — the temp copy may still be locked.
                }
            }
        }
        /// <summary>
        /// Maps the Japanese CsvColumn keys to localized header text; any other key is returned
        /// unchanged and used as its own heading.
        /// </summary>
        private static string LocalizeCsvHeaderKey(string key)
        {
            switch (key)
            {
                case "休日フラグ":   return Resources.SettingCsvHoliday;
                case "日付":         return Resources.SettingCsvDate;
                case "出勤時間":     return Resources.SettingCsvClockIn;
                case "退勤時間":     return Resources.SettingCsvClockOut;
                case "実働時間":     return Resources.SettingCsvActualHours;
                case "残業時間":     return Resources.SettingCsvOvertime;
                case "備考":         return Resources.SettingCsvRemarks;
                default:             return key;
            }
        }

        /// <summary>
        /// Builds the whole CSV in a StringBuilder and opens the output file only after every row
        /// is built, in one of two layouts: the fixed ysad layout or the column list from settings.
        /// </summary>
        public static void ExportCsv(string fileName, ObservableCollection<WorkDayItem> items, string totalJitsudo, string totalZangyo, int yearS, int yearE, SettingsManager settings, bool isStoreApp)
        {
            // With no CsvColumn setting, the columns default to date, clock-in and clock-out.
            var csvColumn = settings.CsvColumn ?? "日付,出勤時間,退勤時間";
            // next is shared by all rows: once set it stays true, switching the year prefix from
            // yearS to yearE for that row and every later one.
            bool next = false;
            var sb = new StringBuilder();

            // The ysad layout ignores CsvColumn and never adds the unregistered mark; it always
            // writes the same six columns.
            if (settings.CustomType == "ysad")
            {
                // Keep CustomType=ysad legacy CSV header / columns in Japanese.
                var user = Environment.GetEnvironmentVariable("USERNAME") ?? "";
                sb.Append("日付,社員番号,曜日,起動時間,停止時間,稼働時間\r\n");

                for (int i = 0; i < items.Count; i++)
                {
                    string ds = items[i].DateStr ?? "";
                    // The first DateStr with 01 at character positions 3 and 4 sets next. With
                    // yearS 2023 and yearE 2024, earlier rows get 2023/ and that row and all later
                    // ones get 2024/; a DateStr shorter than 5 characters never sets it.
                    if (ds.Length >= 5 && ds.Substring(3, 2) == "01")
                    {
                        next = true;
                    }

                    // DateStr has no year; the year prefix is the caller-supplied window bound.
                    string year = next ? yearE.ToString("0000/") : yearS.ToString("0000/");

                    sb.Append(EscapeCsvField(year + ds));
                    sb.Append(',');
                    // The second column is the USERNAME environment variable, the same for every
                    // row, or empty when it is not set.
                    sb.Append(EscapeCsvField(user));
                    sb.Append(',');
                    sb.Append(EscapeCsvField(items[i].DayOfWeek ?? ""));
                    sb.Append(',');
                    sb.Append(EscapeCsvField(items[i].StartTime ?? ""));
                    sb.Append(',');
                    sb.Append(EscapeCsvField(items[i].EndTime ?? ""));
                    sb.Append(',');
                    sb.Append(EscapeCsvField(items[i].ActualHours ?? ""));
                    sb.Append("\r\n");
                }
                // The total row puts 合計 and four empty fields before the total, so the total lands
                // in the sixth column, under 稼働時間.
                sb.Append("合計,,,,,");
                sb.Append(EscapeCsvField(totalJitsudo ?? ""));
                sb.Append("\r\n");
            }
            else
            {
                // Translate the column keys to the current UI locale; the order stays the same.
                var cols = csvColumn.Split(',');
                var translated = new List<string>(cols.Length);
                foreach (var col in cols)
                {
                    // Keys are trimmed before lookup, so "日付, 出勤時間" matches both; headings are
                    // escaped like data because a localized or custom heading may contain commas.
                    translated.Add(EscapeCsvField(LocalizeCsvHeaderKey(col.Trim())));
                }
                sb.Append(string.Join(",", translated));
                sb.Append("\r\n");

                // Each row gets exactly one field per CsvColumn entry, so the field count matches
                // the header.
                for (int i = 0; i < items.Count; i++)
                {
                    var fields = new List<string>();

                    // Columns are emitted in the order of CsvColumn, as the header is. A key that is
                    // not known here gets an empty column under its heading.
                    foreach (var col in cols)
                    {
                        string key = col.Trim();
                        if (key == "休日フラグ")
                        {
                            // bool.ToString writes True or False.
                            fields.Add(EscapeCsvField(items[i].Holiday.ToString()));
                        }
                        else if (key == "日付")
                        {
                            string ds = items[i].DateStr ?? "";
                            if (ds.Length >= 5 && ds.Substring(3, 2) == "01")
                            {
                                next = true;
                            }
                            // DateStr has no year; the year prefix is the caller-supplied window bound.
                            string year = next ? yearE.ToString("0000/") : yearS.ToString("0000/");
                            fields.Add(EscapeCsvField(year + ds));
                        }
                        else if (key == "出勤時間")
                        {
                            fields.Add(EscapeCsvField(items[i].StartTime ?? ""));
                        }
                        else if (key == "退勤時間")
                        {
                            fields.Add(EscapeCsvField(items[i].EndTime ?? ""));
                        }
                        else if (key == "実働時間")
                        {
                            fields.Add(EscapeCsvField(items[i].ActualHours ?? ""));
                        }
                        else if (key == "残業時間")
                        {
                            fields.Add(EscapeCsvField(items[i].Overtime ?? ""));
                        }
                        else if (key == "備考")
                        {
                            fields.Add(EscapeCsvField(items[i].Remarks ?? ""));
                        }
                        else
                        {
                            fields.Add("");
                        }
                    }

                    sb.Append(string.Join(",", fields));
                    sb.Append("\r\n");
                }
                // Only this layout adds the unregistered mark, on about one export in four, after
                // an empty line below the data.
                if (!settings.CheckLicense(isStoreApp))
                {
                    if (new Random().Next(4) == 0)
                    {
                        sb.Append("\r\n").Append(Resources.LicenseUnregisteredMark).Append("\r\n");
                    }
                }
            }

            // Shift_JIS for the Japanese UI, UTF-8 with BOM otherwise.
            System.Text.Encoding csvEncoding;
            if (LocalizationHelper.IsJapanese)
            {
                // Shift_JIS is not available on .NET Core and later without the code pages
                // provider; without it GetEncoding throws.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                csvEncoding = System.Text.Encoding.GetEncoding("Shift_JIS");
            }
            else
            {
                // The true argument makes the writer emit the UTF-8 byte order mark at the start
                // of the file.
                csvEncoding = new System.Text.UTF8Encoding(true);
            }
            // append: false replaces an existing file that the save dialog confirmed.
            using (StreamWriter sw = new StreamWriter(fileName, false, csvEncoding))
            {
                sw.Write(sb.ToString());
            }
        }

        /// <summary>
        /// Writes one WorkDay element per item under a Timesheet root, using the same DateStr
        /// year-prefix rule as the CSV export; no totals are written.
        /// </summary>
        public static void ExportXml(string fileName, ObservableCollection<WorkDayItem> items, int yearS, int yearE)
        {
            bool next = false;
            // UTF-8 without a byte order mark, two-space indentation, and an XML declaration at
            // the top.
            var xmlSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = false
            };
            using (var writer = XmlWriter.Create(fileName, xmlSettings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("Timesheet");
                foreach (var item in items)
                {
                    // DateStr has no year; prefix it with yyyy/ here.
                    string ds = item.DateStr ?? "";
                    if (ds.Length >= 5 && ds.Substring(3, 2) == "01")
                    {
                        next = true;
                    }
                    string dateStr = (next ? yearE.ToString("0000/") : yearS.ToString("0000/")) + ds;

                    writer.WriteStartElement("WorkDay");
                    // XmlConvert writes lowercase true or false, the xs:boolean form, unlike the
                    // True or False written in the CSV.
                    writer.WriteElementString("Holiday", XmlConvert.ToString(item.Holiday));
                    writer.WriteElementString("Date", dateStr);
                    writer.WriteElementString("DayOfWeek", item.DayOfWeek ?? "");
                    writer.WriteElementString("ClockIn", item.StartTime ?? "");
                    writer.WriteElementString("ClockOut", item.EndTime ?? "");
                    writer.WriteElementString("ActualHours", item.ActualHours ?? "");
                    writer.WriteElementString("Overtime", item.Overtime ?? "");
                    writer.WriteElementString("Remarks", item.Remarks ?? "");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Unlike the CSV and XML exports, each date comes from item.Date, which already carries
        /// its year, so there is no year-prefix logic; the viewed year and month go into the
        /// top-level object next to the totals.
        /// </summary>
        public static void ExportJson(string fileName, ObservableCollection<WorkDayItem> items, string totalJitsudo, string totalZangyo, int viewYear, int viewMonth)
        {
            var rows = items.Select(item => new
            {
                date = item.Date.ToString("yyyy/MM/dd"),
                dayOfWeek = item.DayOfWeek,
                holiday = item.Holiday,
                clockIn = item.StartTime ?? "",
                clockOut = item.EndTime ?? "",
                actualHours = item.ActualHours ?? "",
                overtime = item.Overtime ?? "",
                remarks = item.Remarks ?? ""
            }).ToArray();

            var payload = new
            {
                year = viewYear,
                month = viewMonth,
                rows,
                totalActualHours = totalJitsudo,
                totalOvertime = totalZangyo
            };

            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            string json = JsonSerializer.Serialize(payload, jsonOptions);
            // With Encoding.UTF8, File.WriteAllText writes a byte order mark before the JSON.
            File.WriteAllText(fileName, json, Encoding.UTF8);
        }

        /// <summary>
        /// Builds a new one-sheet workbook: a title in row 1, headers in row 3, then one row per
        /// item from row 4, with date, weekday and times in columns 1 to 4 and hour h in column 5 +
        /// h. hourlyCounts and settings may be null; days with no counts leave the hour cells
        /// blank.
        /// </summary>
        public static void ExportLogCountExcel(
            string fileName,
            ObservableCollection<WorkDayItem> items,
            Dictionary<DateTime, int[]>? hourlyCounts,
            int viewYear,
            int viewMonth,
            SettingsManager? settings)
        {
            using var workbook = new XLWorkbook();
            // The sheet name is routed through the localized string table.
            var ws = workbook.Worksheets.Add(Resources.ExcelSheetLogCount);

            // Title row
            var titleCell = ws.Cell(1, 1);
            // LogCountReportTitle is a format string that receives the year as placeholder 0 and
            // the month as placeholder 1.
            titleCell.Value = string.Format(Resources.LogCountReportTitle, viewYear, viewMonth);
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.FontSize = 14;
            titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Row(1).Height = 22;

            // 所属・氏名 info — U+3000 separator for ja/zh; other locales use plain spaces.
            string dept = settings?.GetExcelItemValue(SettingsManager.ExcelItemDepartment) ?? "";
            string name = settings?.GetExcelItemValue(SettingsManager.ExcelItemPersonName) ?? "";
            // Each piece is formatted only when its value is not blank, so a missing department or
            // name also drops its label.
            string deptPiece = !string.IsNullOrWhiteSpace(dept)
                ? string.Format(Resources.LogCountLabelPair, Resources.ExcelLabelDepartment, dept)
                : "";
            string namePiece = !string.IsNullOrWhiteSpace(name)
                ? string.Format(Resources.LogCountLabelPair, Resources.ExcelLabelName, name)
                : "";
            string info;
            // With both pieces set, a Japanese or Chinese UI joins them with one ideographic
            // space, and other locales with three plain spaces.
            if (deptPiece.Length > 0 && namePiece.Length > 0)
            {
                bool wideSeparator = LocalizationHelper.IsJapanese || LocalizationHelper.IsChinese;
                info = deptPiece + (wideSeparator ? "\u3000" : "   ") + namePiece;
            }
            else
            {
                info = deptPiece + namePiece;
            }
            if (!string.IsNullOrEmpty(info))
            {
                // The info goes in column 28, the last hour column, right-aligned so it ends at
                // the table's right edge.
                var infoCell = ws.Cell(1, 28);
                infoCell.Value = info;
                infoCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                infoCell.Style.Font.FontSize = 11;
            }

            // Header row
            string[] headers = { Resources.LogHeaderDate, Resources.LogHeaderDay, Resources.LogHeaderClockIn, Resources.LogHeaderClockOut };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(3, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(0xF0, 0xF4, 0xF8);
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            // Hour column headers (5-28)
            for (int h = 0; h < 24; h++)
            {
                var cell = ws.Cell(3, 5 + h);
                // Each hour heading is LogHeaderHour formatted with h, from 0 to 23.
                cell.Value = string.Format(Resources.LogHeaderHour, h);
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(0xF0, 0xF4, 0xF8);
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            // Data rows
            int maxCount = 1;
            // A first pass finds the largest hourly count over the listed days to scale the heat
            // map; starting at 1 keeps the later division by maxCount from dividing by zero when
            // every count is zero.
            foreach (var item in items)
            {
                if (hourlyCounts != null && hourlyCounts.TryGetValue(item.Date, out var counts))
                    for (int h = 0; h < 24; h++)
                        if (counts[h] > maxCount) maxCount = counts[h];
            }

            // Header row 3 plus one row per item: 30 items end at row 33, and an empty list leaves
            // lastRow at 3, so only the header row gets borders.
            int lastRow = items.Count + 3;
            var borderColor = XLColor.FromArgb(0xBF, 0xBF, 0xBF);

            // Covers the header and all data rows across all 28 columns, so every cell gets a thin
            // grey border.
            var titleRange = ws.Range(3, 1, lastRow, 28);
            titleRange.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            titleRange.Style.Border.TopBorderColor = borderColor;
            titleRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            titleRange.Style.Border.BottomBorderColor = borderColor;
            titleRange.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
            titleRange.Style.Border.LeftBorderColor = borderColor;
            titleRange.Style.Border.RightBorder = XLBorderStyleValues.Thin;
            titleRange.Style.Border.RightBorderColor = borderColor;

            for (int i = 0; i < items.Count; i++)
            {
                int row = 4 + i;
                var item = items[i];

                ws.Cell(row, 1).Value = item.DateStr;
                ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                ws.Cell(row, 2).Value = item.DayOfWeek;
                ws.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                ws.Cell(row, 3).Value = item.StartTime ?? "";
                ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Cell(row, 4).Value = item.EndTime ?? "";
                ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                // Day-of-week color coding gates on the localized day names.
                if (item.DayOfWeek == LocalizationHelper.SaturdayName)
                {
                    ws.Cell(row, 2).Style.Font.FontColor = XLColor.FromArgb(0x33, 0x66, 0xCC);
                }
                else if (item.DayOfWeek == LocalizationHelper.SundayName)
                {
                    ws.Cell(row, 2).Style.Font.FontColor = XLColor.FromArgb(0xCC, 0x33, 0x33);
                }

                XLColor? rowFillColor = null;
                // Saturday is checked first, so a Saturday marked as a holiday gets the Saturday
                // fill; holidays on other days and Sundays get the pink fill.
                if (item.DayOfWeek == LocalizationHelper.SaturdayName)
                {
                    rowFillColor = XLColor.FromArgb(0xF0, 0xF0, 0xFF);
                }
                else if (item.Holiday || item.DayOfWeek == LocalizationHelper.SundayName)
                {
                    rowFillColor = XLColor.FromArgb(0xFF, 0xF0, 0xF0);
                }

                if (rowFillColor != null)
                {
                    ws.Range(row, 1, row, 28).Style.Fill.BackgroundColor = rowFillColor;
                }

                int[]? rowCounts = null;
                // A missing day leaves rowCounts null, and every hour is then treated as zero and
                // left blank.
                hourlyCounts?.TryGetValue(item.Date, out rowCounts);

                for (int h = 0; h < 24; h++)
                {
                    int count = rowCounts != null ? rowCounts[h] : 0;
                    var cell = ws.Cell(row, 5 + h);
                    // Zero counts stay empty, so only active hours are shaded.
                    if (count > 0)
                    {
                        cell.Value = count;
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        // Shade scales with count / maxCount: with maxCount 10, a count of 5 gives
                        // intensity 0.5 and RGB 184, 221, 184, and a count of 10 gives the darkest
                        // shade, 136, 197, 136.
                        double intensity = (double)count / maxCount;
                        byte heatR = (byte)(232 - (int)(96 * intensity));
                        byte heatG = (byte)(245 - (int)(48 * intensity));
                        byte heatB = (byte)(232 - (int)(96 * intensity));
                        cell.Style.Fill.BackgroundColor = XLColor.FromArgb(heatR, heatG, heatB);
                    }
                }

                // Each hour is -1 when its time is missing or cannot be parsed, and the -1 values
                // pick the branches below.
                int startH = ParseHourForExport(item.StartTime);
                int endH = ParseHourForExport(item.EndTime);
                var activityColor = XLColor.FromArgb(0xFF, 0x66, 0x00);

                if (startH >= 0 && endH >= 0)
                {
                    // Same-day span: a start of 9 and an end of 18 outline columns 14 to 23.
                    if (endH >= startH)
                    {
                        var range = ws.Range(row, 5 + startH, row, 5 + endH);
                        range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                        range.Style.Border.TopBorderColor = activityColor;
                        range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                        range.Style.Border.BottomBorderColor = activityColor;
                        ws.Cell(row, 5 + startH).Style.Border.LeftBorder = XLBorderStyleValues.Thin;
                        ws.Cell(row, 5 + startH).Style.Border.LeftBorderColor = activityColor;
                        ws.Cell(row, 5 + endH).Style.Border.RightBorder = XLBorderStyleValues.Thin;
                        ws.Cell(row, 5 + endH).Style.Border.RightBorderColor = activityColor;
                    }
                    else
                    {
                        // An end hour earlier than the start is treated as crossing midnight: a
                        // start of 22 and an end of 2 outline columns 27 to 28 on this row and
                        // columns 5 to 7 on the next.
                        var range = ws.Range(row, 5 + startH, row, 28);
                        range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                        range.Style.Border.TopBorderColor = activityColor;
                        range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                        range.Style.Border.BottomBorderColor = activityColor;
                        ws.Cell(row, 5 + startH).Style.Border.LeftBorder = XLBorderStyleValues.Thin;
                        ws.Cell(row, 5 + startH).Style.Border.LeftBorderColor = activityColor;

                        // The continuation is drawn only when another item row follows; on the
                        // last row only the part up to hour 23 is outlined.
                        if (i + 1 < items.Count)
                        {
                            int nextRow = row + 1;
                            var contRange = ws.Range(nextRow, 5, nextRow, 5 + endH);
                            contRange.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                            contRange.Style.Border.TopBorderColor = activityColor;
                            contRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                            contRange.Style.Border.BottomBorderColor = activityColor;
                            ws.Cell(nextRow, 5 + endH).Style.Border.RightBorder = XLBorderStyleValues.Thin;
                            ws.Cell(nextRow, 5 + endH).Style.Border.RightBorderColor = activityColor;
                        }
                    }
                }
                else if (startH >= 0 && endH < 0)
                {
                    // With a start but no end, only today's row is outlined, up to the current
                    // hour; earlier days with no end get no outline.
                    bool isToday = item.Date.Date == DateTime.Today;
                    if (isToday)
                    {
                        int currentHour = DateTime.Now.Hour;
                        // The end stays between startH and 23: a start of 9 at 14:xx outlines
                        // hours 9 to 14, and a start later than the current hour outlines only the
                        // start hour.
                        int effectiveEnd = Math.Min(23, Math.Max(startH, currentHour));
                        var range = ws.Range(row, 5 + startH, row, 5 + effectiveEnd);
                        range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                        range.Style.Border.TopBorderColor = activityColor;
                        range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                        range.Style.Border.BottomBorderColor = activityColor;
                        ws.Cell(row, 5 + startH).Style.Border.LeftBorder = XLBorderStyleValues.Thin;
                        ws.Cell(row, 5 + startH).Style.Border.LeftBorderColor = activityColor;
                    }
                }
            }

            // Event ID filter note — localized via the Format pattern.
            if (settings != null && settings.EventIdFlg && !string.IsNullOrWhiteSpace(settings.EventIds))
            {
                // The note shares row lastRow + 1 with the computer-name footer, one at the left
                // in column 1 and the other at the right in column 28.
                int noteRow = lastRow + 1;
                var filterNote = ws.Cell(noteRow, 1);
                filterNote.Value = string.Format(Resources.LogCountFilterIds, settings.EventIds);
                filterNote.Style.Font.FontSize = 8;
                filterNote.Style.Font.FontColor = XLColor.FromArgb(0x80, 0x80, 0x80);
                filterNote.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }

            // Computer name footer — localized via the Format pattern.
            string computerName = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "";
            // The footer is always written; if COMPUTERNAME is not set, the pattern is filled with
            // an empty name.
            var footer = ws.Cell(lastRow + 1, 28);
            footer.Value = string.Format(Resources.LogCountComputerName, computerName);
            footer.Style.Font.FontSize = 8;
            footer.Style.Font.FontColor = XLColor.FromArgb(0x80, 0x80, 0x80);
            footer.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            // Column widths
            ws.Column(1).Width = 8;
            ws.Column(2).Width = 4;
            ws.Column(3).Width = 7;
            ws.Column(4).Width = 7;
            for (int h = 0; h < 24; h++)
                ws.Column(5 + h).Width = 5;

            // The sheet prints on one landscape A4 page: PagesWide and PagesTall of 1 make Excel
            // scale the whole table to fit.
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.PageSetup.Margins.Top = 0.4;
            ws.PageSetup.Margins.Bottom = 0.4;
            ws.PageSetup.Margins.Left = 0.25;
            ws.PageSetup.Margins.Right = 0.25;
            ws.PageSetup.Margins.Header = 0.3;
            ws.PageSetup.Margins.Footer = 0.3;
            ws.PageSetup.CenterHorizontally = true;
            ws.PageSetup.PagesWide = 1;
            ws.PageSetup.PagesTall = 1;

            // Nothing is written to disk before this call, so a failure earlier leaves nothing at
            // fileName.
            workbook.SaveAs(fileName);
        }

        /// <summary>
        /// Export the 勤務表 to PDF by building the Excel workbook first and then transcoding via
        /// Excel COM. The intermediate Excel lives in the temp folder and is deleted after the
        /// PDF is written.
        /// </summary>
        public static void ExportKinmuPdf(string fileName, ObservableCollection<WorkDayItem> items, string totalJitsudo, string totalZangyo, int yearS, int yearE, int monthS, int monthE, int viewYear, int viewMonth, SettingsManager settings, bool isStoreApp, IProgress<int>? progress)
        {
            // This is a second temp file besides the template copy ExportExcel makes for itself,
            // and each is removed by its own finally block. Progress reports come only from
            // ExportExcel, so they reach 100 before the PDF conversion starts.
            string tempXlsx = Path.Combine(Path.GetTempPath(), "EventLogTimesheet_pdf_" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                ExportExcel(tempXlsx, items, totalJitsudo, totalZangyo, yearS, yearE, monthS, monthE, viewYear, viewMonth, settings, isStoreApp, progress);
                // Conversion runs only after ExportExcel returns normally; if either step throws,
                // the temp workbook is still deleted before the exception leaves.
                ConvertXlsxToPdf(tempXlsx, fileName);
            }
            finally
            {
                try
                {
                    if (File.Exists(tempXlsx)) File.Delete(tempXlsx);
                }
                catch
                {
                    // Best effort: the temp file is orphan-able but not blocking.
                }
            }
        }

        /// <summary>PDF variant of the LogCount Excel export for users who pick the "PDF" target.</summary>
        public static void ExportLogCountPdf(string fileName, ObservableCollection<WorkDayItem> items, Dictionary<DateTime, int[]>? hourlyCounts, int viewYear, int viewMonth, SettingsManager settings)
        {
            // Same two-step flow as ExportKinmuPdf but with no progress reporting; a failed delete
            // of the intermediate workbook is ignored.
            string tempXlsx = Path.Combine(Path.GetTempPath(), "EventLogTimesheet_pdf_" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                ExportLogCountExcel(tempXlsx, items, hourlyCounts, viewYear, viewMonth, settings);
                ConvertXlsxToPdf(tempXlsx, fileName);
            }
            finally
            {
                try
                {
                    if (File.Exists(tempXlsx)) File.Delete(tempXlsx);
                }
                catch { }
            }
        }

        /// <summary>
        /// Spawn a dedicated STA thread, drive Excel COM through it (Office requires STA), and let
        /// the call to ExportAsFixedFormat produce the PDF.
        /// </summary>
        private static void ConvertXlsxToPdf(string xlsxPath, string pdfPath)
        {
            // Looks up Excel's COM registration. Null means no Excel is registered, and the caller
            // gets the localized PDF error before any thread starts.
            Type? excelType = Type.GetTypeFromProgID("Excel.Application");
            if (excelType == null)
            {
                throw new InvalidOperationException(Resources.ErrorPdfRequiresExcel);
            }

            // An exception on the worker thread does not reach this thread, so the worker stores
            // it here and it is rethrown after Join.
            Exception? workerEx = null;
            var worker = new Thread(() =>
            {
                dynamic? app = null;
                dynamic? workbooks = null;
                dynamic? wb = null;

                try
                {
                    // Members are called through dynamic, so they are resolved at run time on the
                    // COM object.
                    app = Activator.CreateInstance(excelType);
                    app.Visible = false;
                    app.DisplayAlerts = false;
                    workbooks = app.Workbooks;
                    wb = workbooks.Open(xlsxPath, 0, true);  // 0 = no link update, true = read-only

                    // xlTypePDF = 0
                    wb.ExportAsFixedFormat(0, pdfPath);

                    // false closes the workbook without saving, so the read-only source is left as
                    // it was.
                    wb.Close(false);
                }
                catch (Exception ex)
                {
                    workerEx = ex;
                }
                finally
                {
                    // COM object lifetime gotcha — leave no orphan EXCEL.EXE.
                    if (wb != null)
                    {
                        // Release order is the workbook, then the Workbooks collection, then Quit
                        // and the application; each step has its own catch, so one failure does
                        // not skip the rest.
                        try { System.Runtime.InteropServices.Marshal.ReleaseComObject(wb); } catch { }
                    }
                    if (workbooks != null)
                    {
                        try { System.Runtime.InteropServices.Marshal.ReleaseComObject(workbooks); } catch { }
                    }
                    if (app != null)
                    {
                        try { app.Quit(); } catch { }
                        try { System.Runtime.InteropServices.Marshal.ReleaseComObject(app); } catch { }
                    }
                    // Collecting and waiting for finalizers clears runtime wrappers for COM
                    // objects that were not released explicitly, so the Excel process can exit.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            });
            // The apartment state must be set before Start. IsBackground keeps the thread from
            // holding the process open, and Join blocks the caller until the conversion finishes.
            worker.SetApartmentState(ApartmentState.STA);
            worker.IsBackground = true;
            worker.Start();
            worker.Join();

            if (workerEx != null)
            {
                // The worker's exception is kept as InnerException, while the message is always
                // the Excel-required text.
                throw new InvalidOperationException(Resources.ErrorPdfRequiresExcel, workerEx);
            }
        }

        /// <summary>
        /// Reads the hour before the first colon: "9:30" gives 9 and "23:59" gives 23, while null,
        /// empty, "24:10" or "ab:00" give -1. A value with no colon is parsed whole, so "7" gives
        /// 7.
        /// </summary>
        private static int ParseHourForExport(string? time)
        {
            if (string.IsNullOrEmpty(time)) return -1;
            var parts = time.Split(':');
            if (parts.Length >= 1 && int.TryParse(parts[0], out int h) && h >= 0 && h <= 23) return h;
            return -1;
        }

        /// <summary>Return a new range offset from a referenced range.</summary>
        /// <param name="range">Reference range.</param>
        /// <param name="offsetRows">Rows to offset.</param>
        /// <param name="offsetColumns">Columns to offset.</param>
        /// <returns>A new range.</returns>
        private static IXLRange GetOffsetRange(IXLRange range, int offsetRows, int offsetColumns)
        {
            // Both corners move by the same offsets, so a multi-cell range keeps its size: C5:D5
            // shifted down 2 rows becomes C7:D7. The new range is taken from the source range's
            // worksheet.
            int firstRow = range.RangeAddress.FirstAddress.RowNumber + offsetRows;
            int firstCol = range.RangeAddress.FirstAddress.ColumnNumber + offsetColumns;
            int lastRow = range.RangeAddress.LastAddress.RowNumber + offsetRows;
            int lastCol = range.RangeAddress.LastAddress.ColumnNumber + offsetColumns;

            return range.Worksheet.Range(firstRow, firstCol, lastRow, lastCol);
        }
    }
}
