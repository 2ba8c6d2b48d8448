/*
 * A hosted background loop that first moves onto the UI synchronization context. Every 50 ms it
 * then pumps the shared workers queue and the notifier manager, until the host stops.
 */
using amazon.lib;
using Microsoft.Extensions.Hosting;
using vim.AppOp;

namespace Scheduler.Library.Wrappers;

public class MainThreadQueueWorkerWithNotifier : BackgroundService
{
    private readonly TimeSpan _workPeriod = TimeSpan.FromMilliseconds(50);
    private readonly NotifierManager _notifierManager;

    public MainThreadQueueWorkerWithNotifier(NotifierManager notifierManager)
    {
        _notifierManager = notifierManager;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                vim.WorkersQueue.update();
                await _notifierManager.Update();
            }
            catch (Exception e)
            {
                // An exception from either step is logged, and the loop goes on to the next tick.
                Log.WriteError("MainThreadQueueWorker", e);
            }
            // Cancellation during this delay throws, and that is what ends ExecuteAsync on
            // shutdown.
            await Task.Delay(_workPeriod, stoppingToken);
        }
    }
}
