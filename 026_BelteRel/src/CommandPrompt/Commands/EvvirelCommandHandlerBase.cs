/*
 * Provides the shared base for console command handlers and builds the application's command-line
 * parser from them. GetCommandParser uses reflection to find every concrete subclass in the
 * executing assembly, creates an instance of each, and keeps those whose Enabled is true. It adds
 * each kept handler's GetCommand result under a root command. Its exception handler maps known
 * project and command exceptions to their own exit codes. When the process runs inside a scheduler
 * task, it also reports those exceptions to the scheduler service through
 * ReportIfTaskRuntimeExists.
 */
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DorviLin;
using ralveto;
using amazon.lib;
using PellaTia;
using BelteRel.Common;
using Scheduler.Proto;
using Scheduler.Tests.Common.CustomActions;
using Task = System.Threading.Tasks.Task;

namespace BelteRel.CommandPrompt.Commands;

    public abstract class EvvirelCommandHandlerBase
    {

        protected abstract Command GetCommand();

        protected EvvirelCommandHandlerBase()
        {
            // Every handler instance gets its own ProjectManager. This happens even for handlers
            // whose Enabled is false, because filtering happens after construction.
            ProjectManager = new ProjectManager();
        }

        protected ProjectManager ProjectManager { get; }
        public static TimeSpan RuntimeTimeoutDefault = TimeSpan.FromSeconds(60);
        public static Parser GetCommandParser()
        {
            // Activator.CreateInstance needs an accessible parameterless constructor on each
            // subclass; a subclass without one makes this call throw while the parser is being
            // built.
            var commands = from t in Assembly.GetExecutingAssembly().GetTypes()
                where !t.IsAbstract && t.IsSubclassOf(typeof(EvvirelCommandHandlerBase))
                select Activator.CreateInstance(t) as EvvirelCommandHandlerBase
                into c where c.Enabled select c.GetCommand();


            var rootCommand = new RootCommand(PellaTia.Resources.ConsoleCommandRootDescription);
            foreach (var command in commands)
            {
                rootCommand.AddCommand(command);
            }

            return new CommandLineBuilder(rootCommand)
                .UseDefaults()
                .UseExceptionHandler((exception, context) =>
                {
                    // Exit codes are 7 for project not found, 8 for project locked, 9 for project
                    // open, 10 for a console command error and 5 for anything else. Only the first
                    // four are reported to the scheduler; the default branch reports nothing.
                    switch (exception)
                    {
                        case ProjectLockedException lockException:
                        {
                            var msg = string.Format(PellaTia.Resources.ConsoleCommandsMessageProjectLockedError,
                                lockException.ProjectName);
                            ReportIfTaskRuntimeExists(MessageLevel.Error, msg);
                            context.ExitCode = 8;
                            break;
                        }
                        case ProjectOpenException openException:
                        {
                            var msg = string.Format(PellaTia.Resources.ConsoleCommandsMessageProjectOpenError,
                                openException.ProjectName);
                            ReportIfTaskRuntimeExists(MessageLevel.Error, msg);
                            context.ExitCode = 9;
                            break;
                        }
                        case ProjectNotFoundException notFoundException:
                        {
                            var msg = string.Format(PellaTia.Resources.ConsoleCommandsMessageProjectNotFoundError,
                                notFoundException.ProjectName);
                            ReportIfTaskRuntimeExists(MessageLevel.Error, msg);
                            context.ExitCode = 7;
                            break;
                        }
                        case ConsoleCommandException commandException:
                        {
                            ReportIfTaskRuntimeExists(MessageLevel.Error, commandException.Message);
                            context.ExitCode = 10;
                            break;
                        }
                        default:
                        {
                            context.ExitCode = 5;
                            break;
                        }
                    }
                }).Build();
        }

        /// <summary>
        /// Subclasses override this to keep their command out of the root command.
        /// </summary>
        protected virtual bool Enabled => true;

        /// <summary>
        /// Checks every id against the project and logs one not-found message per missing id
        /// instead of stopping at the first. An empty id list counts as valid.
        /// </summary>
        protected static bool AreDocumentIdsValid(Project project, IEnumerable<string> documentIds)
        {
            var docsDoNotExist = documentIds.Where(item => !project.IsCadPartExist(item)).ToList();
            if (!docsDoNotExist.Any()) return true;

            foreach (var errors in docsDoNotExist)
            {
                Log.Write(PellaTia.Resources.ConsoleCommandsMessageModelNotFoundError, errors);
            }

            return false;
        }

        /// <summary>
        /// Does nothing unless the process runs under a task runtime found in the environment and a
        /// scheduler service app is registered with the service client.
        /// </summary>
        public static void ReportIfTaskRuntimeExists(MessageLevel level, string description)
        {
            var taskRuntime = TaskRuntime.TryGetFromEnvironment();
            if (taskRuntime == null) return;
            try
            {
                var client = RPC.GetClient<ISchedulerService>();
                if (ServiceClient.Singleton.FindApp(x => x.config.type == AppType.SchedulerService) == null) return;
                
                // Before-actions get the 'before failed' title; every other action type gets the
                // 'after failed' title.
                var title = taskRuntime.TaskActionType == TaskRuntime.ActionType.Before
                    ? PellaTia.Resources.ConsoleCommandCustomActionBeforeFailedTitle
                    : PellaTia.Resources.ConsoleCommandCustomActionAfterFailedTitle;

                // Each report gets a new message uuid and a local timestamp, and is linked to the
                // running task through its task-run uuid.
                var runMessage = new TaskRunMessage
                {
                    Uuid = Guid.NewGuid().ToString(),
                    TaskRunUuid = taskRuntime.TaskRunUuid,
                    Level = level,
                    Message = title,
                    When = DateTime.Now,
                    Description = description
                };

                client.ActionReportTaskMessage(ServiceClient.Singleton.appMaster, runMessage);
            }
            catch (Exception ex)
            {
                // Reporting failures are logged and not rethrown, so the exit code the caller set
                // stays unchanged.
                Log.WriteError(nameof(ReportIfTaskRuntimeExists), ex);
            }
        }
    }
