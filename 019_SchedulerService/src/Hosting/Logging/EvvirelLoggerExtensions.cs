/*
 * Registers a provider that returns a new EvvirelLogger for every category, so all categories
 * behave the same; disposing the provider does nothing.
 */
using Microsoft.Extensions.Logging;

namespace Scheduler.Service.Hosting.Logging;

public static class EvvirelLoggerExtensions
{
    public static ILoggingBuilder AddEvvirelLogger(
        this ILoggingBuilder builder)
    {
        builder.AddProvider(new EvvirelLoggerProvider());

        return builder;
    }
}

public class EvvirelLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName)
    {
        return new EvvirelLogger();
    }

    public void Dispose()
    {
    }
}
