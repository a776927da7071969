/*
 * Holds the start and end text of one break-time row while it is edited in the grid.
 */
namespace EventLogTimesheet;

/// <summary>休憩時間エントリ（設定ダイアログ用）</summary>
public class BreakTimeItem
{
    public string? Start { get; set; }
    public string? End { get; set; }
}
