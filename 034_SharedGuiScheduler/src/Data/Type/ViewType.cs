namespace SharedGui.Scheduler.Data.Type;

/// <summary>
/// Default shows the main list; Details shows a single task.
/// </summary>
public enum ViewType
{
    Default,
    Details,
    // the scheduler app's (030) names: its tables' main view, and a task (or run) opened beside them
    MasterTable = Default, Table = Default, TableMainView = Default, Draft = Default, TaskDetails = Details, History = Details, TableViewAndSubTask = Details, Preview = Details,
}
