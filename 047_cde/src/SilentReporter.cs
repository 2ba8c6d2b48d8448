/*
 * Pairs a logger with an optional progress reporter for operations that run without UI.
 */
using vim.AppOp;

public sealed class SilentReporter
{
    public ILogger Logger { get; }
    public IProgressReporter ProgressReporter { get; }

    public SilentReporter(ILogger logger,IProgressReporter progressReporter = null)
    {
        Logger = logger;
        ProgressReporter = progressReporter;
    }
}
