/*
 * Week-of-month flags that combine bitwise into one value.
 */
namespace Scheduler.Proto;

[Flags]
public enum WhichWeek
{
    NoneWeek = 0,
    FirstWeek = 0x1,
    SecondWeek = 0x2,
    ThirdWeek = 0x4,
    FourthWeek = 0x8,
    LastWeek = 0x10,

    /// <summary>
    /// Sets all five bits, 0x1F.
    /// </summary>
    AllWeeks = FirstWeek | SecondWeek | ThirdWeek | FourthWeek | LastWeek
}
