namespace SharedGui.Scheduler.ViewModels;

/// <summary>
/// Scheduler state changing args.
/// </summary>
public class SchedulerStateChangingArgs : EventArgs {

    public ralveto.SchedulerState NewState { get; init; }
    /// <summary>
    /// Setting this to true lets a handler request that the state change be stopped.
    /// </summary>
    public bool Cancel { get; set; }
}
