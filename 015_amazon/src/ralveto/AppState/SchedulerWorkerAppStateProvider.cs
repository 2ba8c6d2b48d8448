/*
 * Starts and stops the scheduler worker process, found by process name. Start does nothing when
 * Utils.DoNotRunSchedulerWorker is set; otherwise it launches the worker hidden and fails if it
 * exits within two seconds. Stop kills every process with the worker name, without sending any
 * shutdown request. As in the service provider, the static helpers throw ServiceException, and the
 * instance methods log and return false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;

namespace ralveto.AppState;

public class SchedulerWorkerAppStateProvider : IAppStateProvider
{
    public const string SchedulerWorkerProcessName = "Evvirel.Scheduler.WindowsWorker";

    public bool IsStarted
    {
        get
        {
            Process? process = FindActiveWorkerProcess();
            return process != null;
        }
    }

    public static Process? FindActiveWorkerProcess()
    {
        return AppStateProcesses.FindProcessByName(SchedulerWorkerProcessName);
    }

    public async Task<bool> Start(CancellationToken token = default)
    {
        if (IsStarted)
            return true;

        try
        {
            await StartSchedulerWorker(token);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"Failed to start scheduler worker: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> Stop(CancellationToken token = default)
    {
        if (!IsStarted)
            return true;

        try
        {
            await StopSchedulerWorker(token);
            // Reports success without checking the process list again.
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"Failed to stop scheduler worker: {ex.Message}");
            return false;
        }
    }

    public static async Task StartSchedulerWorker(CancellationToken stoppingToken)
    {
        // With this flag set, Start returns true without launching anything.
        if (Utils.DoNotRunSchedulerWorker)
            return;

        string schedulerWorkerPath = Utils.GetSchedulerWorkerLocation();
        if (string.IsNullOrEmpty(schedulerWorkerPath))
            throw new ServiceException("Scheduler worker path is empty");
        if (!File.Exists(schedulerWorkerPath))
            throw new ServiceException("Scheduler worker path does not exist");

        ProcessStartInfo startInfo = new()
        {
            FileName = schedulerWorkerPath,
            CreateNoWindow = true
        };

        Process? process = Process.Start(startInfo);
        if (process == null)
            throw new ServiceException("Scheduler worker did not start");

        // let it start a little bit
        await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        // Cancellation during the two-second delay throws from Task.Delay, and Start returns
        // false.
        if (stoppingToken.IsCancellationRequested)
            return;

        if (process.HasExited)
            throw new ServiceException("Scheduler worker has exited within 5 seconds");
    }

    public static Task StopSchedulerWorker(CancellationToken stoppingToken)
    {
        // Every matching process is killed, and the method returns without waiting for any of them
        // to exit.
        Process[] schedulerWorkerProcesses = AppStateProcesses.FindProcessesByName(SchedulerWorkerProcessName);

        foreach (Process schedulerWorkerProcess in schedulerWorkerProcesses)
        {
            schedulerWorkerProcess.Kill();
        }

        return Task.CompletedTask;
    }
}
