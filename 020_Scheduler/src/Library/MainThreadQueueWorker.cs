/*
 * Runs WorkersQueue.update every 50 ms on the UI synchronization context until the host stops.
 * Errors are logged and the loop goes on; cancellation ends the delay with an exception.
 */
using Microsoft.Extensions.Hosting;
using vim;
using vim.AppOp;

namespace Scheduler.Library;

public class MainThreadQueueWorker : BackgroundService
{
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		await vim.AppOp.AsyncUtil.SynchronizationContextUI;

		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				WorkersQueue.update();
			}
			catch (Exception e)
			{
				amazon.lib.Log.WriteError(nameof(MainThreadQueueWorker), e);
			}

			await Task.Delay(_workPeriod, stoppingToken);
		}
	}

	readonly TimeSpan _workPeriod = TimeSpan.FromMilliseconds(50);
}
