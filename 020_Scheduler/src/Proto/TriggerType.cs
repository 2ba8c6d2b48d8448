/*
 * Trigger kinds, with Disabled at zero as the default; the later alias names share values with
 * earlier members.
 */
using System.ComponentModel;

namespace Scheduler.Proto;

public enum TriggerType
{
    Disabled = 0,

    OnEvent = 1,

    /// <summary>
    /// The Description attribute holds display text that differs from the member name.
    /// </summary>
    [Description("Custom dates")]
    OneTime = 2,

    Daily = 3,

    Weekly = 4,

    [Description("Bi-weekly")]
    BiWeekly = 5,

    Monthly = 6,

    MonthlyWeekly = 7,

    NWeekly = 8,
    // the names 034's schedule editor uses
    OneTimeTrigger = OneTime, Custom = OneTime, CustomDates = OneTime, WeeklyTrigger = Weekly, WeeklyByDaysOfTheWeek = Weekly, BiWeeklyTrigger = BiWeekly, BiWeeklyByDaysOfTheWeek = BiWeekly,
}
