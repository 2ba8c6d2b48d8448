namespace SharedGui.Scheduler.Data.Type;

/// <summary>
/// Order here sets each value's number: Master 0, Upcoming 1, History 2.
/// </summary>
public enum TabType
{
    Master,
    Upcoming,
    History,

    // Other names the scheduler GUI uses for the same tabs.
    MasterTable = Master,
    Tasks = Master,
    UpcomingTable = Upcoming,
    Current = Upcoming,
    TaskHistory = History
}
