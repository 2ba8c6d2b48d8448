namespace SharedGui.Scheduler.Data.Type;

/// <summary>
/// Default shows the main list; Details shows a single task.
/// </summary>
public enum ViewType
{
    Default,
    Details
}
