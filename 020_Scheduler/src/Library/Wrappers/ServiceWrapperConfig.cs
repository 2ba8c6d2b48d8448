/*
 * Holds host settings for the service wrapper. The two worker settings fall back to ralveto.Utils
 * values until they are set explicitly.
 */
using vim;
using vim.AppOp;

namespace Scheduler.Library.Wrappers;

public class ServiceWrapperConfig
{
    public HostApp.Id HostId { get; set; }


    public string LogName { get; set; }

    /// <summary>
    /// Null means unset, and the getter then reads ralveto.Utils on every access, so setting false
    /// still overrides a true default.
    /// </summary>
    private bool? _dontRunSchedulerWorker;
    
    public bool DoNotRunSchedulerWorker
    {
        get => _dontRunSchedulerWorker ?? ralveto.Utils.DoNotRunSchedulerWorker;
        set => _dontRunSchedulerWorker = value;
    }

    private string _schedulerWorkerLocation;

    public string SchedulerWorkerLocation
    {
        get => _schedulerWorkerLocation ?? ralveto.Utils.GetSchedulerWorkerLocation();
        set => _schedulerWorkerLocation = value;
    }
}
