/*
 * Runs one scheduled task from start to end. Run records start and end times, announces the start
 * by toast and progress report, and marks the run Running in the cache. It then runs the Before
 * custom actions and executes the task through RunWrapper, which dispatches on TaskType and turns
 * every exception into a final state. After that it stores the state, updates the average duration
 * after a success, runs the OnSuccess or OnFailure actions, and reports progress 1 with a result
 * message. Finally it adds a note when global settings changed and shows a result toast; a
 * GlobalConfig flag decides whether each action phase is waited for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using static DorviLin.RPC;
using DorviLin;
using Scheduler.Service.Cache;
using Scheduler.Service.Hosting;
using Scheduler.Library;
using Scheduler.Library.Extensions;
using Scheduler.Library.RpcServices;
using Scheduler.Library.Services;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.ClashDetection;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using Scheduler.Service.Tasks;
using ralveto;
using vim.AppOp;
using PellaTia;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using vim;
using ralveto.Utility;
using static ralveto.Utils;
using Result = DorviLin.RPC.Result;

namespace Scheduler.Library.Tasks
{
    public class TaskRunner
    {
        /// <summary>
        /// Used only to find the ITaskProcessor services that run PluginRuleRun tasks.
        /// </summary>
        private readonly IApplicationHost _host;

        public TaskRunner(IApplicationHost host)
        {
            _host = host;
        }

        public async Task Run(TaskRun taskRun, ITaskRunContext context)
        {
            taskRun.StartTime = DateTime.Now;

            string startMessage = string.Format(Resources.Scheduler_ToastNotification_TaskStarted, taskRun.TaskName);
            ShowToast(taskRun, startMessage, MessageLevel.Success);
            context.ProgressReporter.Report(new ProgressReporterCmd { cmdEnum = ProgressReporterCmd.CmdEnum.Information | ProgressReporterCmd.CmdEnum.Progress, information = startMessage, progress = 0.005f });

            // The Running state is stored before any custom action or task code runs; the final
            // state replaces it after RunWrapper.
            await context.CacheMaster.SwitchTaskRunState(taskRun, TaskRunStateEnum.Running);

            CancellationToken token = context.Context.CancellationToken;

            // Deserialized once; the same actions object serves the Before, OnSuccess and
            // OnFailure phases.
            JsonCustomActions customActions = JsonSerializer.Deserialize<JsonCustomActions>(taskRun.Actions, Constants.SerializerOptions);
            // The Before actions start here whether or not they are awaited, so with
            // WaitActionsOnBefore off the task runs alongside them.
            var onBeforeActionTask = CustomActionRunner.ExecuteExternalCommands(customActions, TaskActionType.Before, context);

            if (GlobalConfig.WaitActionsOnBefore)
            {
                // The wait ends when the actions finish or when the run's token is cancelled,
                // whichever comes first; WhenAny does not stop the other task. Registering on an
                // already cancelled token runs the callback at once, so the wait then ends
                // immediately.
                var tcs = new TaskCompletionSource();
                token.Register(() => tcs.SetResult());

                await Task.WhenAny(onBeforeActionTask, tcs.Task);
            }

            // Exceptions from the task are turned into a state inside RunWrapper, so execution
            // continues here even after a failure or a cancel.
            TaskRunStateEnum runResult = await RunWrapper(taskRun, context);
            taskRun.EndTime = DateTime.Now;

            await context.CacheMaster.SwitchTaskRunState(taskRun, runResult);

            if (runResult == TaskRunStateEnum.Success)
            {
                // Only a CacheMasterWorker updates the average duration, and only after a success.
                // An update error is logged as a warning and leaves the result unchanged.
                if (context.CacheMaster is CacheMasterWorker cacheMasterWorker)
                {
                    var resInfo = await cacheMasterWorker.UpdateAverageDuration(context.Context, taskRun.TaskUuid);
                    if (!resInfo.IsOk)
                        Log.Warning(resInfo.info);
                }

                // Passing the token to Task.Run means the actions do not start at all if the run
                // is already cancelled when the task would begin.
                var onSuccessActionTask = Task.Run(() => CustomActionRunner.ExecuteExternalCommands(customActions, TaskActionType.OnSuccess, context), token);

                if (GlobalConfig.WaitActionsOnSuccess)
                {
                    var tcs = new TaskCompletionSource();
                    token.Register(() => tcs.SetResult());

                    await Task.WhenAny(onSuccessActionTask, tcs.Task);
                }
            }
            else if (runResult is TaskRunStateEnum.Failure or TaskRunStateEnum.PartialFailure)
            {
                // PartialFailure also runs the OnFailure actions, while UserCancel and any other
                // state run no post-task actions. The wait works as in the OnSuccess branch.
                var onFailActionTask = Task.Run(() => CustomActionRunner.ExecuteExternalCommands(customActions, TaskActionType.OnFailure, context), token);

                if (GlobalConfig.WaitActionsOnFailure)
                {
                    var tcs = new TaskCompletionSource();
                    token.Register(() => tcs.SetResult());

                    await Task.WhenAny(onFailActionTask, tcs.Task);
                }
            }

            string endMessage;
            MessageLevel notifyLevel;

            // Success uses the Info level, UserCancel and unlisted states use Success, and Failure
            // and PartialFailure use Error.
            switch (runResult)
            {
                case TaskRunStateEnum.Success:
                    endMessage = string.Format(Resources.Scheduler_ToastNotification_TaskCompleted, taskRun.TaskName);
                    notifyLevel = MessageLevel.Info;
                    break;
                case TaskRunStateEnum.Failure:
                    endMessage = string.Format(Resources.Scheduler_ToastNotification_TaskFailed, taskRun.TaskName);
                    notifyLevel = MessageLevel.Error;
                    break;
                case TaskRunStateEnum.PartialFailure:
                    endMessage = string.Format(Resources.Scheduler_ToastNotification_TaskPartiallyFailed, taskRun.TaskName);
                    notifyLevel = MessageLevel.Error;
                    break;
                case TaskRunStateEnum.UserCancel:
                    endMessage = string.Format(Resources.Scheduler_ToastNotification_TaskCanceled, taskRun.TaskName);
                    notifyLevel = MessageLevel.Success;
                    break;
                default:
                    endMessage = string.Format(Resources.Scheduler_ToastNotification_TaskCompleted, taskRun.TaskName);
                    notifyLevel = MessageLevel.Success;
                    break;
            }

            // Progress is set to 1 for every outcome, carrying the result message.
            context.ProgressReporter.Report(
                new ProgressReporterCmd()
                {
                    cmdEnum = ProgressReporterCmd.CmdEnum.Information | ProgressReporterCmd.CmdEnum.Progress,
                    information = endMessage,
                    progress = 1f
                });

            // When global settings changed, a Success-level message with the change summary is
            // added to the run's messages.
            var changedConfigParts = GlobalSettingsHelper.GetChanges().ToList();
            if (changedConfigParts.Any())
            {
                var changesMessage = GlobalSettingsHelper.GetChangesMessageString();
                context.AddMessage(MessageLevel.Success, new LocalizedString(Resources.Scheduler_GlobalSettingsModifiedTitle), new LocalizedString(changesMessage));
            }

            ShowToast(taskRun, endMessage, notifyLevel);
        }

        /// <summary>
        /// Created once and shared by all TaskRunner instances.
        /// </summary>
        private static IToastNotificationService ToastNotificationService { get; } = RPC.GetClient<IToastNotificationService>();

        /// <summary>
        /// First asks the scheduler service app to show the toast; only a successful call that
        /// answers true skips the local toast. Otherwise a local Windows toast is shown with the
        /// ToastText02 template, with the message on the first text line and the task name on the
        /// second. Every exception is swallowed, so a toast failure never changes the run result.
        /// </summary>
        private static async Task ShowToast(TaskRun taskRun, string message, MessageLevel level)
        {
            try
            {
                var rpc = new ToastNotificationArgs
                {
                    Message = message,
                    Level = (int)level
                };
                var asService = ServiceClient.Singleton.FindApp(client => client.config.type == AppType.SchedulerService);
                if (asService != null)
                {
                    var (result, val) = await ToastNotificationService.RequestNotifyAsync(asService, asService, new Context("ShowToast"), rpc);
                    if (result == Result.R_SUCCESS && val.val)
                        return; // Skip local notification
                }

                // This registry flag suppresses only the local toast; forwarding to the service
                // app was already tried above.
                if (ralveto.Utils.GetRegistryFlag("", "DisableSchedulerToastNotifications", false))
                    return;

                string appName = Resources.Scheduler_ProductName;
                var toastNotifier = ToastNotificationManager.CreateToastNotifier(appName);
                var template = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);
                var textNodes = template.GetElementsByTagName("text");
                textNodes[0].AppendChild(template.CreateTextNode(message));
                textNodes[1].AppendChild(template.CreateTextNode(taskRun.TaskName));
                var notification = new ToastNotification(template);
                toastNotifier.Show(notification);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Converts the outcome of RunImpl into a final state. The user name is captured before
        /// running, so a logout message can name the user who was signed in at the start.
        /// </summary>
        private async Task<TaskRunStateEnum> RunWrapper(TaskRun taskRun, ITaskRunContext context)
        {
            string originalUser = UserInfo.CurrentUser?.FullName;

            try
            {
                return await RunImpl(taskRun, context);
            }
            catch (TaskAbortedException)
            {
                taskRun.EndTime = DateTime.Now;
                if (context.FailedOnTimeout)
                {
                    context.AddMessage(MessageLevel.Error, new LocalizedString(
                        string.Format(Resources.Scheduler_Timeout_TaksRunRunning, context.LimitRunTime.ConvertToString(showSeconds: false))));
                    return TaskRunStateEnum.Failure;
                }
                else if (UserInfo.CurrentUser == null || !UserInfo.IsLogin)
                {
                    context.AddMessage(MessageLevel.Error, new LocalizedString(string.Format(Resources.Scheduler_RunError_UserLogOut, originalUser)));
                    return TaskRunStateEnum.Failure;
                }
                else
                {
                    context.AddMessage(MessageLevel.Success, new LocalizedString(string.Format(Resources.Scheduler_RunTask_TaskWasCancelled, UserInfo.CurrentUser.FullName)));
                    return TaskRunStateEnum.UserCancel;
                }
            }
            catch (TaskRunException e)
            {
                context.AddMessage(MessageLevel.Error, new LocalizedString(e.Message), new LocalizedString(e.Description));
                taskRun.EndTime = DateTime.Now;
                return TaskRunStateEnum.Failure;
            }
            catch (Exception e)
            {
                Log.WriteError(nameof(RunWrapper), e);
                context.AddMessage(MessageLevel.Error, new LocalizedString(Resources.Scheduler_UnexpectedError), new LocalizedString(e.ToString()));
                taskRun.EndTime = DateTime.Now;
                return TaskRunStateEnum.Failure;
            }
        }

        /// <summary>
        /// An already aborted context throws before dispatch, and RunWrapper maps it like any other
        /// abort. Export and RenderExport share the export runner, and an unlisted type yields a
        /// Failure with a not-implemented message.
        /// </summary>
        private Task<TaskRunStateEnum> RunImpl(TaskRun taskRun, ITaskRunContext context)
        {
            if (context.IsAborted)
                throw new TaskAbortedException();

            return taskRun.TaskType switch
            {
                TaskType.Export or TaskType.RenderExport => ExportTaskRunner.Run(taskRun, context),
                TaskType.ClashDetection => ClashDetectionTaskRunner.Run(taskRun, context),
                TaskType.PluginRuleRun => GetTaskProcessor(taskRun).ProcessTaskRunAsync(taskRun, context),
                _ => Failure(taskRun.TaskType, context)
            };
        }

        /// <summary>
        /// Picks the first processor whose TaskType and TaskClassTypeName both match, so with
        /// several matches the enumeration order decides. With no match it throws instead of
        /// returning null.
        /// </summary>
        private ITaskProcessor? GetTaskProcessor(TaskRun taskRun)
        {
            IEnumerable<ITaskProcessor> processors = _host.EnumerateServices<ITaskProcessor>();
            return processors
            .Where(x => x.TaskType == taskRun.TaskType)
            .FirstOrDefault(x => x.TaskClassTypeName == taskRun.TaskClassTypeName) ?? throw new InvalidOperationException(string.Format(Resources.Scheduler_NotImplementTaskType, taskRun.TaskType));
        }

        /// <summary>
        /// Records the not-implemented message and returns an already completed Failure.
        /// </summary>
        private static Task<TaskRunStateEnum> Failure(TaskType taskType, ITaskRunContext context)
        {
            context.AddMessage(MessageLevel.Error, new LocalizedString(string.Format(Resources.Scheduler_NotImplementTaskType, taskType)));
            return Task.FromResult(TaskRunStateEnum.Failure);
        }
    }
}
