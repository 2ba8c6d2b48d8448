// Written for the build: the day and month flags the triggers and the task editor use
// (declared nowhere in the tree; bit values from ArgsForCreateTask's "timeOfWeek & 127").
namespace Scheduler.Proto;

[Flags]
public enum DaysOfTheWeek
{
    Never = 0,
    None = Never,
    Sunday = 0x1,
    Monday = 0x2,
    Tuesday = 0x4,
    Wednesday = 0x8,
    Thursday = 0x10,
    Friday = 0x20,
    Saturday = 0x40,
    AllDays = 0x7F,
    /// <summary>
    /// A value outside the day bits: no day matches it.
    /// </summary>
    Invalid = 0x80
}

[Flags]
public enum MonthsOfTheYear
{
    Never = 0,
    January = 0x1,
    February = 0x2,
    March = 0x4,
    April = 0x8,
    May = 0x10,
    June = 0x20,
    July = 0x40,
    August = 0x80,
    September = 0x100,
    October = 0x200,
    November = 0x400,
    December = 0x800,
    AllMonths = 0xFFF
}
