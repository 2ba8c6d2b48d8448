/*
 * Builds the "scheduler" console command and its subcommands, and runs each through an async
 * handler that returns 0 or -1 as the exit code. The run and delete subcommands work through a
 * CacheClientWorker from GetCacheClientAsync, which may start the Windows worker service and
 * reconnect. The other subcommands find the running scheduler service with
 * CacheMasterRpcClient.FindService and send it one RPC request. Handlers log the reason for a
 * failure and report it through the return value. Which subcommands get registered depends on
 * Utils.UseNewScheduler().
 */
using System;
using System.CommandLine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Scheduler.Library;
using Scheduler.Library.Cache;
using Scheduler.Library.RpcServices;
using Scheduler.Library.Tasks;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using amazon.lib;
using ralveto;
using ralveto.AppState;
using ralveto.Utility;
using vim.AppOp;
using PellaTia;
using Task = System.Threading.Tasks.Task;

namespace BelteRel.CommandPrompt.Commands
{
    public class CommandScheduler : EvvirelCommandHandlerBase
    {
        /// <summary>
        /// These are the exit codes the handlers return; the literal -1 returned when no service is
        /// found has the same value as Failure.
        /// </summary>
        private const int Success = 0;
        private const int Failure = -1;

        /// <summary>
        /// Each option gets a long and a short alias. Delete and clear-history both use the
        /// --all/-a pair, each on its own option instance.
        /// </summary>
        private static readonly string[] OptionFromName = { "--from", "-f" };
        private static readonly string[] OptionToName = { "--to", "-t" };
        private static readonly string[] OptionAllName = { "--all", "-a" };

        private static readonly string ArgumentTaskId = PellaTia.Resources.ConsoleCommand_SchedulerRun_Argument;
        private static readonly string ArgumentDays = PellaTia.Resources.ConsoleCommand_Scheduler_DaysArgument;

        private const string CommandName = "scheduler";
        private const string CommandRunName = "run";
        private const string CommandMigrationName = "migrate";
        private const string CommandDeleteName = "delete";
        private const string CommandBackupOldTasksName = "backup-old-tasks";
        private const string CommandBackupNewTasksName = "backup-new-tasks";
        private const string CommandRestoreOldTasksName = "restore-old-tasks";
        private const string CommandClearHistoryName = "clear-history";

        protected override Command GetCommand()
        {
            var argument = new Argument<string>(ArgumentTaskId,
                PellaTia.Resources.ConsoleCommandsCommonTaskIdDescription);
            var run = new Command(CommandRunName,
                    PellaTia.Resources.ConsoleCommandSchedulerRunDescription)
                { argument };
            // The task id is required here because it keeps the default arity, unlike the optional
            // task id that delete uses.
            run.SetHandler(ExecuteHandlerRun, argument);

            var migration = new Command(CommandMigrationName,
                PellaTia.Resources.ConsoleCommand_Scheduler_Command_Migrate);
            migration.SetHandler(ExecuteHandlerMigration);

            var from = new Option<string>(OptionFromName, PellaTia.Resources.ConsoleCommand_Scheduler_From) { IsRequired = true };
            var to = new Option<string>(OptionToName, PellaTia.Resources.ConsoleCommand_Scheduler_To) { IsRequired = true };

            // The two backup subcommands share one 'to' option instance. It is required, so
            // parsing fails before the handler runs if it is missing.
            var backupOldTasks = new Command(CommandBackupOldTasksName,
                PellaTia.Resources.ConsoleCommand_Scheduler_BackupOldTasks) { to };
            backupOldTasks.SetHandler(ExecuteHandlerBackupOldTasks, to);
            var backupNewTasks = new Command(CommandBackupNewTasksName,
                PellaTia.Resources.ConsoleCommand_Scheduler_BackupNewTasks) { to };
            backupNewTasks.SetHandler(ExecuteHandlerBackupNewTasks, to);
            var restoreOldTasks = new Command(CommandRestoreOldTasksName,
                PellaTia.Resources.ConsoleCommand_Scheduler_RestoreOldTasks) { from};
            restoreOldTasks.SetHandler(ExecuteHandlerRestoreOldTasks, from);

            var optionalTaskIdArgument = new Argument<string>(ArgumentTaskId,
                PellaTia.Resources.ConsoleCommandsCommonTaskIdDescription) {Arity = ArgumentArity.ZeroOrOne};

            var optionAll = new Option<bool>(OptionAllName,
                PellaTia.Resources.ConsoleCommand_Scheduler_All);
            var deleteTask = new Command(CommandDeleteName,
                    PellaTia.Resources.ConsoleCommand_Scheduler_DeleteTask)
                { optionalTaskIdArgument,  optionAll };
            // Exactly one of the task id and --all must appear among the parsed children. 'delete
            // abc' and 'delete --all' pass, while 'delete abc --all' (count 2) and a bare 'delete'
            // (count 0) set the error message, and the handler does not run.
            deleteTask.AddValidator(result =>
            {
                if (result.Children.Count(s =>
                        s.Symbol == optionalTaskIdArgument ||
                        s.Symbol == optionAll) != 1)
                {
                    result.ErrorMessage = PellaTia.Resources.ConsoleCommand_Scheduler_EitherTaskAliasOrAllOptions;
                }
            });
            deleteTask.SetHandler(DeleteTaskHandler, optionalTaskIdArgument, optionAll);

            var optionAllForClearHistory = new Option<bool>(OptionAllName,
                PellaTia.Resources.ConsoleCommand_Scheduler_OptionAllForClearHistoryDescription);
            // The number of days is optional; the handler does not use it when --all is set.
            var optionDaysArgumentForClearHistory = new Argument<int>(ArgumentDays,
                PellaTia.Resources.ConsoleCommand_Scheduler_OptionDaysArgumentForClearHistoryDescription) { Arity = ArgumentArity.ZeroOrOne };

            var clearHistory = new Command(CommandClearHistoryName,
                PellaTia.Resources.ConsoleCommand_Scheduler_CommandClearHistoryDescription)
                { optionDaysArgumentForClearHistory, optionAllForClearHistory };
            // This is the same one-of-two rule as for delete: either a number of days or --all,
            // never both and never neither.
            clearHistory.AddValidator(result =>
            {
                if (result.Children.Count(s =>
                        s.Symbol == optionDaysArgumentForClearHistory ||
                        s.Symbol == optionAllForClearHistory) != 1)
                {
                    result.ErrorMessage = PellaTia.Resources.ConsoleCommand_Scheduler_CommandClearHistoryErrorMessage;
                }
            });
            clearHistory.SetHandler(ExecuteHandlerClearHistoryAfterDate, optionDaysArgumentForClearHistory, optionAllForClearHistory);

            // With the new scheduler all seven subcommands are registered; otherwise only backup
            // and restore of old tasks are available.
            var commands = Utils.UseNewScheduler()
                ? new[] { run, migration, backupNewTasks, deleteTask, clearHistory, backupOldTasks, restoreOldTasks }
                : new[] { backupOldTasks, restoreOldTasks };

            var command = new Command(CommandName, PellaTia.Resources.ConsoleCommandSchedulerDescription);
            foreach (var newCommand in commands)
            {
                command.AddCommand(newCommand);
            }
            return command;
        }


        /// <summary>
        /// Enqueues the named task to run now. Returns Failure if no ready cache worker can be
        /// obtained or if the id does not resolve to a task; the helpers log both cases.
        /// </summary>
        private static async Task<int> ExecuteHandlerRun(string taskId)
        {
            try
            {
                var cacheClientWorker = await GetCacheClientAsync();
                if (cacheClientWorker == null) return Failure;
                var task = await GetTaskByIdAsync(taskId, cacheClientWorker);
                if (task == null) return Failure;
                await cacheClientWorker
                    .Enqueue(new UpcomingTask(DateTime.Now, task), true);
                return Success;
            }
            catch (Exception ex)
            {
                // Rethrowing as a plain Exception keeps only the message, so the parser's
                // exception handler matches none of its specific cases and sets exit code 5.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Asks the running scheduler service to migrate old tasks to new ones. The response
        /// payload is discarded, and only the RPC result decides the exit code.
        /// </summary>
        private static async Task<int> ExecuteHandlerMigration()
        {
            var client = CacheMasterRpcClient.FindService();

            if (client == null)
            {
                Log.Write(PellaTia.Resources.ConsoleCommand_Scheduler_CannotFindRunningSchedulerService);
                return -1;
            }
            var (result, _) = await client.RequestMigrateOldToNewTasks(new Context(nameof(ExecuteHandlerMigration)));
            return result == DorviLin.RPC.Result.Ok ? Success : Failure;
        }

        /// <summary>
        /// Success needs both an Ok RPC result and something existing at the given path afterwards,
        /// whether a file or a folder.
        /// </summary>
        private static async Task<int> ExecuteHandlerBackupOldTasks(string path)
        {
            var client = CacheMasterRpcClient.FindService();

            if (client == null)
            {
                Log.Write(PellaTia.Resources.ConsoleCommand_Scheduler_CannotFindRunningSchedulerService);
                return -1;
            }

            var (result, _) = await client.RequestBackupOldTasks(new Context(nameof(ExecuteHandlerBackupOldTasks)), path);

            return result == DorviLin.RPC.Result.Ok && (File.Exists(path) || Directory.Exists(path)) ? Success : Failure; // the service writes the backup into the given folder (as the GUI passes it)
        }

        /// <summary>
        /// Works like the old-task backup, but after the RPC it accepts only an existing folder at
        /// pathToFolder.
        /// </summary>
        private static async Task<int> ExecuteHandlerBackupNewTasks(string pathToFolder)
        {
            var client = CacheMasterRpcClient.FindService();

            if (client == null)
            {
                Log.Write(PellaTia.Resources.ConsoleCommand_Scheduler_CannotFindRunningSchedulerService);
                return -1;
            }

            var (result, _) = await client.RequestBackupNewTasks(new Context(nameof(ExecuteHandlerBackupOldTasks)), pathToFolder);

            return result == DorviLin.RPC.Result.Ok && Directory.Exists(pathToFolder) ? Success : Failure;
        }

        /// <summary>
        /// Restores old tasks from a backup and prints one line per item in the form 'status :
        /// project path : scene uuid'.
        /// </summary>
        private static async Task<int> ExecuteHandlerRestoreOldTasks(string path)
        {
            var client = CacheMasterRpcClient.FindService();

            if (client == null)
            {
                Log.Write(PellaTia.Resources.ConsoleCommand_Scheduler_CannotFindRunningSchedulerService);
                return -1;
            }

            var (result, resp) = await client.RequestRestoreOldTasksFromBackup(new Context(nameof(ExecuteHandlerBackupOldTasks)), path);

            if (resp.Result is not null)
            {
                foreach (var r in resp.Result)
                {
                    Console.WriteLine($"{r.Status} : {r.ProjectPath} : {r.SceneExternalUuid}");
                }
            }

            // Success needs an Ok RPC result and a non-null result list in which every entry has
            // status Ok. A null list gives Failure, while an empty list counts as all Ok.
            return result == DorviLin.RPC.Result.Ok &&
                   (resp.Result?.All(r => r.Status == RestoreStatus.Ok) ?? false) ? Success : Failure;
        }

        /// <summary>
        /// Returns the inner Task&lt;int&gt; typed as Task. EvvirelCommandHandler.InvokeAsync can
        /// still find the int exit code by testing for Task&lt;int&gt; at runtime.
        /// </summary>
        private static Task DeleteTaskHandler(string taskId, bool deleteAll)
        {
	        // When --all is absent, the validator has already made sure a task id was given.
	        if (!deleteAll)
		        return ExecuteHandlerDeleteTask(taskId);

	        return ExecuteHandlerDeleteAllTask();
        }

        private static async Task<int> ExecuteHandlerDeleteTask(string taskId)
        {
            try
            {
                var cacheClientWorker = await GetCacheClientAsync();
                if (cacheClientWorker == null) return Failure;
                return await DeleteTaskByIdAsync(taskId, cacheClientWorker);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private static async Task<int> ExecuteHandlerDeleteAllTask()
        {
            try
            {
                var cacheClientWorker = await GetCacheClientAsync();
                if (cacheClientWorker == null) return Failure;
                return await DeleteAllTasksAsync(cacheClientWorker);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// The id is resolved to a task before deleting, because the deletion is sent as a task
        /// definition event that carries the whole task, not just its id.
        /// </summary>
        private static async Task<int> DeleteTaskByIdAsync(string taskId, AbstractCacheWorker cacheClientWorker)
        {
            var task = await GetTaskByIdAsync(taskId, cacheClientWorker);
            if (task == null) return Failure;
            return (await DeleteTaskAsync(task, cacheClientWorker)).IsOk ? Success : Failure;
        }

        /// <summary>
        /// Fetches every task definition, parses each one, and deletes them one at a time without
        /// stopping at the first failure.
        /// </summary>
        private static async Task<int> DeleteAllTasksAsync(ICacheWorker cacheClientWorker)
        {
            var (info, taskDefinitions) = await cacheClientWorker.GetTaskDefinitionsAsync(
                new Context(nameof(DeleteAllTasksAsync))).ConfigureAwait(false);

            if (!info.IsOk)
            {
                return Failure;
            }

            // Definitions that TryParseProto cannot turn into an ISchedulerTask are dropped by
            // OfType, so they are neither deleted nor counted.
            var tasks = taskDefinitions.Select(t => TaskConverter.TryParseProto(t)).OfType<ISchedulerTask>();

            var results = new List<ResultInfo>();
            foreach (var task in tasks)
            {
                results.Add(await DeleteTaskAsync(task, cacheClientWorker));
            }

            // With no tasks the list is empty and All returns true, so deleting from an empty
            // schedule succeeds.
            return results.All(r => r.IsOk) ? Success : Failure;
        }

        /// <summary>
        /// Creates a new worker. If it is not ready after starting, this starts the Windows worker
        /// service, waits up to five seconds for the scheduler service to report started, and
        /// reconnects once. If the worker is still not ready it logs and returns null, which every
        /// caller turns into Failure.
        /// </summary>
        private static async Task<CacheClientWorker> GetCacheClientAsync()
        {
            var cacheClientRpc = new CacheClientRpcImplementation();
            var cacheClientWorker = new CacheClientWorker(cacheClientRpc);
            await cacheClientWorker.StartAsync(default);
            if (!cacheClientWorker.IsReady)
            {
                await ServiceWrapper.StartWindowsWorker();
                try
                {
                    var schedulerServiceProvider = new SchedulerServiceAppStateProvider();
                    await WaitHelper.WaitUntil(() => Task.FromResult(schedulerServiceProvider.IsStarted),
                        TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    // Errors while waiting are logged and not rethrown, so the reconnect below
                    // still runs.
                    Log.Write(ex.ToString());
                }

                await cacheClientWorker.Reconnect();
            }

            if (cacheClientWorker.IsReady)
            {
                return cacheClientWorker;
            }


            Log.Write(PellaTia.Resources.ConsoleCommand_Scheduler_Run_ErrorCacheWorkerIsNotReady);
            return null;
        }

        /// <summary>
        /// A deletion is sent as a Delete operation on the task's proto definition through the
        /// worker's task-definition event, and the resulting ResultInfo is returned as is.
        /// </summary>
        private static async Task<ResultInfo> DeleteTaskAsync(ISchedulerTask task, ICacheWorker cacheClientWorker)
        {
            var args = new TaskDefinitionEventArgs
            {
                Task = TaskConverter.ToProto(task),
                Operation = TaskDefinitionOperationType.Delete
            };

            return await cacheClientWorker.OnTaskDefinitionEventAsync(
                new Context(nameof(DeleteTaskAsync)), args
            );
        }

        private static async Task<ISchedulerTask> GetTaskByIdAsync(string taskId, AbstractCacheWorker cacheClientWorker)
        {
            // Only a value that is a BaseSchedulerTask counts as found; null or any other type
            // falls through to the not-found log with the id.
            if (await cacheClientWorker.TryGetTaskValueByIdAsync(taskId) is BaseSchedulerTask task) return task;

            Log.Write(string.Format(PellaTia.Resources.ConsoleCommand_Scheduler_Run_ErrorTaskWasNotFound, taskId));
            return null;
        }

        private static async Task<int> ExecuteHandlerClearHistoryAfterDate(int days, bool deleteAllTaskRuns)
        {
            var client = CacheMasterRpcClient.FindService();

            if (client == null)
            {
                Log.Write(PellaTia.Resources.ConsoleCommand_Scheduler_CannotFindRunningSchedulerService);
                return -1;
            }

            // With --all the cutoff is the current UTC time. Otherwise it is local midnight today
            // minus the given days: 7 gives midnight seven days ago, and 0 gives midnight today.
            var request = new ClearHistoryArgs
            {
                ClearHistoryDateTime = deleteAllTaskRuns ? DateTime.UtcNow : DateTime.Today.AddDays(-days)
            };

            var (result, _) = await client.RequestClearHistoryAfterDate(
                new Context(nameof(ExecuteHandlerClearHistoryAfterDate)), request);
            return result == DorviLin.RPC.Result.Ok ? Success : Failure;
        }
    }
}
