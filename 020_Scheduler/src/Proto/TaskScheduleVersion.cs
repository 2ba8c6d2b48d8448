namespace Scheduler.Proto;

public enum TaskScheduleVersion
{
    /// <summary>
    /// Zero is the default value, so this entry stands for a schedule stored without a version.
    /// </summary>
    DefaultSchedule = 0,
    InitialSchedule = 1,
    // The names TaskScheduleConverter reads stored versions by: version 1, and a schedule stored
    // without a version (the older nWeekly data).
    One = InitialSchedule,
    NWeeklyPatch = DefaultSchedule,
}
