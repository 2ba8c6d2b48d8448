namespace SharedGui.Data;

/// <summary>
/// Shared outcome and progress state. None is the default value.
/// </summary>
public enum Status
{
    None,
    Success,
    Info,
    Warning,
    Error,
    Canceled,
    Skipped,
    Queued,
    Running, Ok = Success, Neutral = Queued, Unknown = None, // the names 034's run and file-error view models use
}
