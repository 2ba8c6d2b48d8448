/*
 * Holds one setting, a cloud-sync timeout for network errors, which defaults to three minutes.
 */
using System;

namespace Scheduler.Service.Workers
{
    public class CacheMasterWorkerConfig
    {
        public TimeSpan CloudSyncOnNetworkErrorsTimeout { get; set; } = TimeSpan.FromMinutes(3);
    }
}
