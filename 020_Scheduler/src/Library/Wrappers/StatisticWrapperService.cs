/*
 * Runs Statistic.Init once when the host starts this service, then completes at once, leaving
 * nothing running.
 */
using amazon.lib;
using Microsoft.Extensions.Hosting;

namespace Scheduler.Library.Wrappers;

public class StatisticWrapperService: BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Statistic.Init();
        return Task.CompletedTask;
    }
}
