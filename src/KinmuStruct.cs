/*
 * Groups three strings: a date and the syukkin and taikin values.
 */
namespace EventLogTimesheet;

public struct KinmuStruct
{
    public string date;
    public string syukkin;
    public string taikin;
}
