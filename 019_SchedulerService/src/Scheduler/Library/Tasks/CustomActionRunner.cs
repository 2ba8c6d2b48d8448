// Written from its caller (TaskRunner): runs a task's custom actions of one kind (before the job,
// after success, after failure) as shell commands, in their listed order. Each command gets the
// run's details in the environment the way the command line (026) reads them back
// (TaskRuntime: EVVIREL_SCHEDULER_TaskName / _TaskRunUuid / _TaskActionType); a command that
// fails to start or exits with a non-zero code is reported as a warning of the run.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Proto;
using ralveto;
using Scheduler.Tests.Common.CustomActions;

namespace Scheduler.Library.Tasks
{
    public static class CustomActionRunner
    {
        public static async Task ExecuteExternalCommands(JsonCustomActions? customActions, TaskActionType type, ITaskRunContext context)
        {
            if (customActions is null || !customActions.Enabled)
                return;
            foreach (var action in customActions.Actions.Where(a => a.Type == type && !string.IsNullOrWhiteSpace(a.Action)))
            {
                if (context.Context.CancellationToken.IsCancellationRequested)
                    return;
                try
                {
                    var exitCode = await RunAsync(action.Action, type, context).ConfigureAwait(false);
                    if (exitCode != 0)
                        context.AddMessage(MessageLevel.Warning, new LocalizedString($"{action.Action}: exit code {exitCode}"));
                }
                catch (Exception e)
                {
                    Log.Write($"{nameof(CustomActionRunner)}: '{action.Action}': {e.Message}");
                    context.AddMessage(MessageLevel.Warning, new LocalizedString(action.Action), new LocalizedString(e.Message));
                }
            }
        }

        static Task<int> RunAsync(string command, TaskActionType type, ITaskRunContext context)
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var psi = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh", (windows ? "/c " : "-c ") + (windows ? command : "\"" + command.Replace("\"", "\\\"") + "\""))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            var prefix = TaskRuntime.EvvirelSchedulerKeyPrefix;
            psi.EnvironmentVariables[$"{prefix}_{nameof(TaskRuntime.TaskName)}"] = context.TaskName;
            psi.EnvironmentVariables[$"{prefix}_{nameof(TaskRuntime.TaskRunUuid)}"] = context.TaskRunUuid;
            psi.EnvironmentVariables[$"{prefix}_{nameof(TaskRuntime.TaskActionType)}"] =
                (type == TaskActionType.Before ? TaskRuntime.ActionType.Before : TaskRuntime.ActionType.After).ToString();

            var tcs = new TaskCompletionSource<int>();
            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            process.Exited += (_, _) => { tcs.TrySetResult(process.ExitCode); process.Dispose(); };
            process.Start();
            return tcs.Task;
        }
    }
}
