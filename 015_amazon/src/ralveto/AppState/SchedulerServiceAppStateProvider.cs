/*
 * Starts and stops the scheduler service as a separate process, detecting it by process name.
 * Start launches the configured executable hidden and treats an exit within five seconds as
 * failure. Stop first asks the scheduler app over RPC to stop, waits with a ten-second limit for
 * the process to exit, and then kills it. The static helpers throw ServiceException, and the
 * instance Start and Stop log any exception and return false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using ralveto.Utility;

namespace ralveto.AppState;

public class SchedulerServiceAppStateProvider : IAppStateProvider
{
    public const string SchedulerServiceProcessName = "Evvirel.Scheduler.Service";

    /// <summary>
    /// Scans the running processes on every read, so the value can change between calls.
    /// </summary>
    public bool IsStarted
    {
        get
        {
            Process? process = FindActiveServiceProcess();
            return process != null;
        }
    }

    public static Process? FindActiveServiceProcess()
    {
        return AppStateProcesses.FindProcessByName(SchedulerServiceProcessName);
    }

    public async Task<bool> Start(CancellationToken token = default)
    {
        if (IsStarted)
            return true;

        try
        {
            await StartSchedulerService(token);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"Failed to start scheduler service: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> Stop(CancellationToken token = default)
    {
        if (!IsStarted)
            return true;

        try
        {
            await StopSchedulerService(token);
            // Success is judged by checking the process list again, not merely by the absence of
            // an exception.
            return !IsStarted;
        }
        catch (Exception ex)
        {
            Log.Write($"Failed to stop scheduler service: {ex.Message}");
            return false;
        }
    }

    public static async Task StartSchedulerService(CancellationToken stoppingToken)
    {
        string schedulerServicePath = Utils.GetSchedulerServiceLocation();
        if (string.IsNullOrEmpty(schedulerServicePath))
            throw new ServiceException("Scheduler service path is empty");
        if (!File.Exists(schedulerServicePath))
            throw new ServiceException("Scheduler service path does not exist");

        ProcessStartInfo startInfo = new()
        {
            FileName = schedulerServicePath,
            CreateNoWindow = true,
            UseShellExecute = false
        };

        Process? process = Process.Start(startInfo);
        if (process == null)
            throw new ServiceException("Scheduler service did not start");

        // let it execute Init() method. if it fails, it will return quickly.
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        // Cancellation during the delay throws from Task.Delay instead of reaching this check, and
        // Start reports that as false. This return is taken only when cancellation arrives after
        // the delay has completed.
        if (stoppingToken.IsCancellationRequested)
            return;

        if (process.HasExited)
            throw new ServiceException("Scheduler service has exited within 5 seconds");
    }

    public static async Task StopSchedulerService(CancellationToken stoppingToken)
    {
        ISchedulerService client = RPC.GetClient<ISchedulerService>();
        // With no scheduler app connected, the RPC step is skipped, and the process gets the same
        // ten-second wait before being killed.
        AppCommon? schedulerApp = ServiceClient.Singleton.FindApp(x => x.config.type == AppType.SchedulerService);
        if (schedulerApp != null)
        {
            var (result, _) = await client.RequestStopSchedulerService(ServiceClient.Singleton.appMaster, schedulerApp, new("StoppingSchedulerService"), null,
                "stopping");
            // A rejected stop request throws before any wait or kill.
            if (result != RPC.Result.SUCCEEDED)
                throw new ServiceException("Failed to stop scheduler service");
        }

        Process? schedulerServiceProcess = FindActiveServiceProcess();
        if (schedulerServiceProcess == null)
            return;

        await WaitHelper.TryWaitUntil(() => schedulerServiceProcess.HasExited, TimeSpan.FromSeconds(10), stoppingToken);
        // The forced kill is skipped only when both the handle and a fresh lookup show the process
        // gone.
        if (schedulerServiceProcess.HasExited && FindActiveServiceProcess() == null)
            return;

        await ForceStopSchedulerService(stoppingToken);
    }

    /// <summary>
    /// Kills the single process returned by the name lookup, then waits with a ten-second limit.
    /// </summary>
    public static async Task ForceStopSchedulerService(CancellationToken stoppingToken)
    {
        Process? schedulerServiceProcess = FindActiveServiceProcess();
        if (schedulerServiceProcess == null)
            return;

        schedulerServiceProcess.Kill();
        await WaitHelper.TryWaitUntil(() => schedulerServiceProcess.HasExited, TimeSpan.FromSeconds(10), stoppingToken);
    }
}
