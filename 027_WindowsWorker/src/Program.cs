/*
 * Exits early when Utils.DoNotRunSchedulerWorker is set or when ProcessHelper.IsProcessAlreadyRun
 * reports a match for the given process name. Otherwise it initializes logging and hosts the
 * Worker background service until the host shuts down.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Scheduler.WindowsWorker;
using ralveto;
using ralveto.AppState;
using ralveto.Utility;

internal class Program
{
    static async Task Main(string[] args)
    {
        if (Utils.DoNotRunSchedulerWorker)
        {
            Console.WriteLine("DoNotRunSchedulerWorker is set to true, exiting");
            return;
        }
        // A duplicate instance returns silently here, before logging is initialized.
        if (ProcessHelper.IsProcessAlreadyRun("Evvirel.Scheduler.WindowsWorker"))
        {
            return;
        }
        Utils.LogHelper.InitializeLog("scheduler_windows_worker");
        using IHost host = Host.CreateDefaultBuilder(args)
            .ConfigureServices(services => services.AddHostedService<Worker>())
            .Build();
        await host.RunAsync();
    }
}
