/*
 * Forwards ILogger output to a static Log class. Information, Warning, and Error/Critical map to
 * its three write calls, while Trace, Debug and None are dropped. The message is formatted only
 * for levels that are actually written.
 */
using Microsoft.Extensions.Logging;
using vim.AppOp;

namespace Scheduler.Service.Hosting.Logging;

public class EvvirelLogger : ILogger
{
    public void Log<TState>(LogLevel logLevel,
        EventId eventId, TState state, Exception exception,
        Func<TState, Exception, string> formatter)
    {
        switch (logLevel)
        {
            case LogLevel.Debug or LogLevel.Trace or LogLevel.None:
                break;
            case LogLevel.Information:
                amazon.lib.Log.Write(formatter(state, exception));
                break;
            case LogLevel.Warning:
                amazon.lib.Log.Warning(formatter(state, exception));
                break;

            case LogLevel.Critical:
            case LogLevel.Error:
                // Only this branch passes the exception object on; at the other levels it survives
                // only if the formatter puts it into the text.
                amazon.lib.Log.WriteError(formatter(state, exception), exception);
                break;
        }
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return amazon.lib.Log.Enabled;
    }

    public IDisposable BeginScope<TState>(TState state) where TState : notnull
    {
        return amazon.lib.Log.DisableInScope();
    }
}
