/*
 * Holds a start and end time as separate hour and minute integers, with no range checks.
 */
namespace EventLogTimesheet;

public struct KyukeiStruct
{
    public int startHour;
    public int startMinute;
    public int endHour;
    public int endMinute;
}
