/*
 * Pairs an item name with a value, both held as plain public strings.
 */
namespace EventLogTimesheet;

public struct ExcelItemStruct
{
    public string itemName;
    public string value;
}
