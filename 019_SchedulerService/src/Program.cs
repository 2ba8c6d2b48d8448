/*
 * Starts the scheduler service. It fixes the environment and refuses to start when another
 * instance is running outside development. It takes an optional --name, only in development, and
 * derives the scheduler and log names from it. It then builds, migrates and runs the host. Main
 * returns 1 for a duplicate instance or for any exception escaping the host, and 0 when the host
 * run ends normally.
 */
using System;
using System.CommandLine;
using System.Threading.Tasks;
using amazon.lib;
using Microsoft.Extensions.Hosting;
using Scheduler.Service.Hosting;
using Scheduler.Service.Hosting.Logging;
using Scheduler.Library;
using ralveto;
using ralveto.Utility;

namespace Scheduler.Service;

public static class Program
{
    public static string LogName = "scheduler_service";

    /// <summary>
    /// An explicit static constructor runs before Main, so every IsDevelopment check in Main
    /// already sees this environment.
    /// </summary>
    static Program()
    {
        EnvHelper.SetEnv(EnvHelper.ProductionLocal);
    }

    public static async Task<int> Main(string[] args)
    {
        // Outside development, a running process with this name makes Main print a notice and
        // return 1, before any logging or host setup.
        if (!EnvHelper.IsDevelopment() && ProcessHelper.IsProcessAlreadyRun("Evvirel.Scheduler.Service"))
        {
            Console.Write("Another instance of scheduler service is running");
            return 1;
        }

        var options = EnvHelper.IsDevelopment() ? await ParseArgs(args) : RunOptions.Empty;
        Constants.SchedulerName = options.ServiceName; 
        Evvirel.Languages.InitLocale(true);
        
        // For example, --name A gives "scheduler_service_A"; an empty name keeps the default.
        LogName = options.ServiceName.NullOrEmpty() ? LogName : $"scheduler_service_{options.ServiceName}";
        var logger = LogHelper.GetLogger<SchedulerServiceHost>();

        // Registered before the host starts, so faults of tasks that were never awaited are
        // written to the log and flushed.
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        try
        {
            logger.Info("Starting application");
            return await RunSchedulerService(options, LogName);
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "Unhandled exception");
            return 1;
        }
    }

    private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Write($"{nameof(TaskScheduler_UnobservedTaskException)}: {e.Exception}");
        Log.Flush();
    }

    /// <summary>
    /// Build, Migrate and Run are awaited in this order, and 0 is returned only after Run
    /// completes.
    /// </summary>
    private static async Task<int> RunSchedulerService(RunOptions options, string loggerName)
    {
        var host = new SchedulerServiceHost(loggerName);
        await host.Build(options);
        await host.Migrate();
        await host.Run();
        return 0;
    }

    /// <summary>
    /// Without --name the handler still runs and stores an empty string; if parsing fails, the
    /// handler is skipped and runOptions is returned as constructed.
    /// </summary>
    private static async Task<RunOptions> ParseArgs(string[] args)
    {
        RunOptions runOptions = new();

        Option<string> nameOption = new Option<string>("--name", description: "Name of this scheduler");
        var rootCommand = new RootCommand("Scheduler.Service");
        rootCommand.AddOption(nameOption);
        rootCommand.SetHandler((name) =>
        {
            runOptions.ServiceName = name ?? String.Empty;
        }, nameOption);

        await rootCommand.InvokeAsync(args);

        return runOptions;
    }
}
