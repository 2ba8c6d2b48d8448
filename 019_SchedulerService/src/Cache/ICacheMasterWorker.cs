/*
 * Extends the cache worker contract with listener subscription, deletion of task runs up to a
 * cutoff time, and enqueue notifications.
 */
using amazon.lib;
using Scheduler.Library.Cache;
using vim.AppOp;

namespace Scheduler.Service.Cache;

public interface ICacheMasterWorker : ICacheWorker
{
    void Subscribe(ICacheListener listener);
    void Unsubscribe(ICacheListener listener);

    Task<ResultInfo> DeleteTaskRunsAsync(Context ctx, DateTime until);

    void NotifyTaskRunEnqueued();
}
