/*
 * Gives any object logging extension methods backed by one lazily created logger factory. A logger
 * is resolved per call from the receiver: a Type receiver uses its name as the category, and
 * anything else uses the static type T. These loggers are independent of any host's logging setup.
 */
using Microsoft.Extensions.Logging;
using vim.AppOp;

namespace Scheduler.Service.Hosting.Logging;

public static class LogHelper
{
    public static void Trace<T>(this T o, string msg, params object[] args) => GetLogger(o).LogTrace(msg, args);
    public static void Debug<T>(this T o, string msg, params object[] args) => GetLogger(o).LogDebug(msg, args);
    public static void Info<T>(this T o, string msg, params object[] args) => GetLogger(o).LogInformation(msg, args);
    public static void Warn<T>(this T o, string msg, params object[] args) => GetLogger(o).LogWarning(msg, args);


    public static void Error<T>(this T o, string msg, params object[] args) => GetLogger(o).LogError(msg, args);

    public static void Error<T>(this T o, Exception ex, string msg, params object[] args) =>
        GetLogger(o).LogError(ex, msg, args);

    public static void Fatal<T>(this T o, Exception ex, string msg, params object[] args) =>
        GetLogger(o).LogCritical(ex, msg, args);


    private static ILogger GetLogger<T>(this T o)
    {
        // The category comes from the compile-time T, not the runtime type. A derived object held
        // in a base-typed variable therefore logs under the base type, while typeof(X) logs under
        // X's short Name.
        if (o is Type type)
            return LogManager.GetEvvirelLogger(type.Name);

        return LogManager.GetEvvirelLogger<T>();
    }

    public static ILogger GetLogger<T>() => LogManager.GetEvvirelLogger<T>();

    public static ILogger GetLogger(string loggerName) => LogManager.GetEvvirelLogger(loggerName);


    private static class LogManager
    {
        public static ILogger GetEvvirelLogger(string loggerName) => LoggerFactory.Value.CreateLogger(loggerName);
        
        public static ILogger<T> GetEvvirelLogger<T>() => LoggerFactory.Value.CreateLogger<T>();
       
        /// <summary>
        /// Lazy builds the factory on first use, and every logger after that comes from the same
        /// instance.
        /// </summary>
        static readonly Lazy<ILoggerFactory> LoggerFactory = new(CreateStdLoggerFactory);
    }

    /// <summary>
    /// Only the Evvirel provider is added, so output from these loggers goes nowhere else.
    /// </summary>
    public static ILoggerFactory CreateStdLoggerFactory() =>
        Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
        {
            builder.AddEvvirelLogger();
        });
}
