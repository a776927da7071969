/*
 * Holds the name and value text of one manual Excel row while it is edited in the grid.
 */
namespace EventLogTimesheet;

/// <summary>Excel 出力手動項目エントリ（設定ダイアログ用）</summary>
public class ExcelOutputItem
{
    public string? Name { get; set; }
    public string? Value { get; set; }
}
