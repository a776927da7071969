/*
 * Holds an hour and a minute as two integers, with no range checks.
 */
namespace EventLogTimesheet;

public struct SyoteiStruct
{
    public int hour;
    public int minute;
}
