/*
 * Tracks a background operation cancelled through a CancellationTokenSource. SetInProgress
 * supplies the source and marks it running, SetFinished clears the running flag, and Cancel
 * requests cancellation once.
 */
using System.Threading;

public class ThreadingOperation : IOperation
{
    public string description { get; private set; }

    private CancellationTokenSource source;

    public ThreadingOperation(string description)
    {
        this.description = description;
    }

    public bool InProgress { get; private set; }

    public void Cancel()
    {
        // Does nothing before SetInProgress supplies a source, or if cancellation was already
        // requested.
        if (source != null && source.IsCancellationRequested is false)
            source.Cancel();
    }
    
    public void SetInProgress(CancellationTokenSource cancelSource)
    {
        source = cancelSource;
        InProgress = true;
    }
    
    public void SetFinished() => InProgress = false;
}
