/*
 * Keeps one Windows Task Scheduler task per Windows account that starts a worker executable at a
 * requested time and wakes the machine to do so. The task name is built once from a hash of the
 * current identity's name and cached, so separate accounts get separate tasks. SetNextWakeup
 * resolves the worker path first and stops with a log line if it is empty. Otherwise it registers
 * a new task, re-enables an existing one whose first trigger already starts at the requested time,
 * or replaces all triggers and updates the action path. If that update throws, it deletes the task
 * and registers a new one, and all errors end in the log rather than reaching the caller.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using vim;
using Log = amazon.lib.Log;

namespace BribeRo.Helpers;

public static class WindowsScheduler
{
    /// <summary>
    /// Null until TaskName is first read, then reused for the rest of the process.
    /// </summary>
    private static string _taskName;

    private static string TaskName
    {
        get
        {
            if (string.IsNullOrEmpty(_taskName))
            {
                var login = WindowsIdentity.GetCurrent().Name;
                // The hash of the login name makes the name differ per account, and the caching
                // above means the identity is queried only once.
                _taskName = $@"Evvirel Scheduler Worker ({Hash.Long(login, (ulong)0)})";
            }

            return _taskName;
        }
    }

    /// <summary>
    /// Queried on every read, so SetNextWakeup copies it into a local once.
    /// </summary>
    private static string WorkerPath => ralveto.Utils.GetSchedulerWorkerLocation();


    /// <summary>
    /// The definition has one action that runs the executable with no arguments or working
    /// directory, plus the given trigger. WakeToRun lets the task bring the machine out of sleep.
    /// The task is registered in the root folder under TaskName, and its description is the same
    /// string.
    /// </summary>
    private static void RegisterNewTask(TaskService ts, Trigger trigger, string executablePath)
    {
        var td = ts.NewTask();
        td.RegistrationInfo.Description = TaskName;

        td.Actions.Add(new ExecAction(executablePath, null, null));
        td.Triggers.Add(trigger);
        td.Settings.WakeToRun = true;

        ts.RootFolder.RegisterTaskDefinition(TaskName, td);
    }

    /// <summary>
    /// Fires at dateTime and then every hour, because a zero repetition duration means no limit.
    /// The end boundary stops it 30 days after the start. For example, a start at 09:00 fires at
    /// 09:00, 10:00, 11:00 and so on until 30 days later.
    /// </summary>
    private static Trigger CreateTrigger(DateTime dateTime)
    {
        var trigger = new TimeTrigger();
        trigger.StartBoundary = dateTime;
        trigger.EndBoundary = dateTime + TimeSpan.FromDays(30);
        trigger.Repetition = new RepetitionPattern(TimeSpan.FromHours(1), TimeSpan.Zero, false);
        return trigger;
    }

    public static void SetNextWakeup(DateTime dateTime)
    {
        var localWorkerPath = WorkerPath;

        if (string.IsNullOrEmpty(localWorkerPath))
        {
            Log.Write("Scheduler seems to be not installed for current user " + Environment.UserName);
            return;
        }

        try
        {
            Log.Write($"{nameof(SetNextWakeup)}: {dateTime}");
            using var ts = new TaskService();
            // GetTask returns null when no task with this name exists, which leads to a fresh
            // registration.
            var task = ts.GetTask(TaskName);

            if (task == null)
            {
                var trigger = CreateTrigger(dateTime);
                RegisterNewTask(ts, trigger, localWorkerPath);
            }
            else
            {
                try
                {
                    if (task.Definition.Triggers.Count > 0)
                    {
                        var t = task.Definition.Triggers[0];
                        // An exact match of the start time means the schedule is already correct,
                        // so at most the trigger's enabled flag changes.
                        if (t.StartBoundary == dateTime)
                        {
                            if (!t.Enabled)
                            {
                                Log.Write("Enable task trigger: " + task.Name);
                                t.Enabled = true;
                                task.RegisterChanges();
                            }

                            // Returning here also skips the action-path update below.
                            return;
                        }
                    }

                    // Every existing trigger is removed so that the task ends up with only the new
                    // one.
                    while (task.Definition.Triggers.Count > 0)
                        task.Definition.Triggers.RemoveAt(0);

                    task.Definition.Triggers.Add(CreateTrigger(dateTime));

                    // This expects the first action to be an ExecAction. Any exception in this
                    // block, for example from a different action type, is handled by the
                    // delete-and-recreate path below.
                    var action = task.Definition.Actions[0] as ExecAction;
                    if (!string.Equals(action.Path, localWorkerPath))
                        action.Path = localWorkerPath;

                    task.RegisterChanges();
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    task.Dispose();
                    Log.Write("SetNextWakeup: try delete and create new task");
                    // Passing false means a task that is already gone does not raise an exception,
                    // so the re-registration still runs.
                    ts.RootFolder.DeleteTask(TaskName, false);
                    RegisterNewTask(ts, CreateTrigger(dateTime), localWorkerPath);
                }
            }
        }
        catch (Exception e)
        {
            // Failures are only logged, so callers cannot tell whether the wakeup was scheduled.
            Log.Write(e.ToString());
        }
    }
}
