/*
 * Tracks the progress of one running task and fans it out to listeners. Creating a
 * ProgressReporterAdapter marks the task as started on the hub and starts a loop that pings the
 * remote reporter every five seconds. Its Report calls feed the hub, and Dispose stops the pings
 * and reports the finish. ProgressHub allows one task at a time and merges incoming reports into a
 * snapshot, so a listener that attaches late first receives the current state. On finish it
 * detaches every attached listener, completes the tasks returned by Attach and notifies the remote
 * reporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.Library.Tasks;
using DorviLin;
using amazon.lib;
using Scheduler.Library.RpcServices;
using Scheduler.Service;
using Scheduler.Library.Wrappers;
using vim.AppOp;
using System.Threading;
using System.Threading.Tasks;
using ralveto;

namespace Scheduler.Library.Tasks.RunContext
{
    public class ProgressReporterAdapter : ProgressReporter, IDisposable
    {
        /// <summary>
        /// Cancelled by Dispose; the same token is handed to the progress presenter in
        /// ProgressHub.StartTask.
        /// </summary>
        public CancellationToken CancellationToken => _cts.Token;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private readonly string _taskName;
        private readonly ProgressHub _hub;

        /// <summary>
        /// The constructor reports the start at once, which sets the hub's HasTask, so StartTask
        /// checks HasTask before it creates an adapter.
        /// </summary>
        public ProgressReporterAdapter(string taskName, ProgressHub hub)
        {
            _taskName = taskName;
            _hub = hub;
            _hub.ReportTaskStart(_taskName);

            // The loop pings first and then waits. A cancel during the delay raises
            // TaskCanceledException, which is swallowed, so the while condition is rechecked and
            // the loop ends.
            Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    _hub.PingAbout(_taskName);
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token);
                    }
                    catch (TaskCanceledException)
                    { }
                }
            });
        }

        /// <summary>
        /// Progress is stored only when the command carries the Progress flag, and child reporters
        /// read it as their starting point; every command is forwarded to the hub regardless.
        /// </summary>
        public override void Report(ProgressReporterCmd progress)
        {
            if (progress.cmdEnum.HasFlag(ProgressReporterCmd.CmdEnum.Progress))
            {
                this.Progress = progress.progress;
            }

            _hub.ReportTaskProgress(progress);
        }

        /// <summary>
        /// Cancelling first ends the ping loop; the finish report then clears HasTask and runs the
        /// callbacks queued by Attach.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            _hub.ReportTaskFinish(_taskName);
        }

        public override IProgressReporter CreateChild(float scale)
        {
            return new VerySimpleChildProgress(this, scale);
        }

        /// <summary>
        /// Maps a child's own 0-to-1 progress onto a slice of its parent, starting at the parent's
        /// Progress when the child is created. For example, with StartingProgress 0.2 and scale
        /// 0.5, a child report of 0.6 reaches the parent as 0.2 + 0.6 * 0.5 = 0.5. Children of
        /// children nest the same way.
        /// </summary>
        class VerySimpleChildProgress : IProgressReporter
        {
            public const ProgressReporterCmd.CmdEnum DefaultMask =
                    ProgressReporterCmd.CmdEnum.Progress
                  | ProgressReporterCmd.CmdEnum.Information
                  | ProgressReporterCmd.CmdEnum.OperationName;

            public VerySimpleChildProgress(IProgressReporter parent, float scale)
            {
                this.Parent = parent;
                this.ProgressScale = scale;
                this.StartingProgress = parent.Progress;
                this.CmdMask = DefaultMask;
            }

            public IProgressReporter Parent { get; }
            public float Progress { get; private set; }
            public float ProgressScale { get; }
            public float StartingProgress { get; }
            public long CompleteBytes => NotImplementedFeature.WithDefault(default(Int32));
            public long TotalBytes => NotImplementedFeature.WithDefault(default(Int32));
            public bool IsComputeProgressFromComplete => NotImplementedFeature.WithDefault(default(bool));
            public ProgressReporterCmd.CmdEnum CmdMask { get; private set; }

            public IProgressMiddle ProgressMiddle => NotImplementedFeature.WithDefault(default(IProgressMiddle)!);

            /// <summary>
            /// Returns itself unchanged.
            /// </summary>
            public IProgressReporter ComputeProgressFromComplete() => this;
            public IProgressReporter SetCmdMask(ProgressReporterCmd.CmdEnum mask)
            {
                CmdMask = mask;
                return this;
            }

            /// <summary>
            /// CmdMask only decides whether this child's own Progress is updated. The command is
            /// always forwarded, and a command without the Progress flag still gets a rescaled
            /// progress computed from its progress field.
            /// </summary>
            public void Report(ProgressReporterCmd cmd)
            {
                if (cmd.cmdEnum.HasFlag(ProgressReporterCmd.CmdEnum.Progress) && CmdMask.HasFlag(ProgressReporterCmd.CmdEnum.Progress))
                {
                    Progress = cmd.progress;
                }

                this.Parent.Report(cmd with
                {
                    progress = StartingProgress + (cmd.progress * ProgressScale)
                });
            }

            public IProgressReporter CreateChild(float scale) => new VerySimpleChildProgress(this, scale);
        }
    }

    public class ProgressHub
    {
        private readonly ISchedulerServiceReporter _reporter;
        private readonly SchedulerServiceMaster _dorviLin;
        public event TaskStartEventHandler TaskStarted;
        public event ProgressReportEventHandler ProgressReported;
        public event TaskFinishEventHandler TaskFinished;

        /// <summary>
        /// True from ReportTaskStart until the end of ReportTaskFinish; StartTask throws while it
        /// is set.
        /// </summary>
        public bool HasTask { get; private set; }

        /// <summary>
        /// Merged snapshot of the latest progress, information and operation name, with their
        /// flags. It is null before any report of the current task and after the task finishes.
        /// </summary>
        private ProgressReporterCmd? _lastState;
        /// <summary>
        /// Holds one callback per Attach call; all of them are drained when the task finishes.
        /// </summary>
        private readonly Queue<Action<string>> OnTaskFinishCallbacks = new();

        public ProgressHub(SchedulerServiceMaster dorviLin)
        {
            _dorviLin = dorviLin;
            _reporter = RPC.GetClient<ISchedulerServiceReporter>();
            // Subscribed in the constructor, so this handler runs before any TaskFinished handler
            // added later.
            TaskFinished += OnTaskFinished;
        }

        private void OnTaskFinished(string taskname)
        {
            while (OnTaskFinishCallbacks.Any())
            {
                var callback = OnTaskFinishCallbacks.Dequeue();
                callback(taskname);
            }
        }

        /// <summary>
        /// Throws if a task is already running. When a scheduler service app is found, an existing
        /// scheduler GUI is focused instead of opening a local progress presenter; otherwise the
        /// presenter gets the adapter and its cancellation token. The caller owns the returned
        /// adapter, and disposing it finishes the task.
        /// </summary>
        public ProgressReporterAdapter StartTask(string taskName, EvvirelConnector evvirel, TaskRunInfo taskRunInfo)
        {
            if (HasTask)
                throw new Exception("Task is already running");

            _lastState = new ProgressReporterCmd
            {
                cmdEnum = ProgressReporterCmd.CmdEnum.Information | ProgressReporterCmd.CmdEnum.Progress,
                progress = 0, information = "Task is starting"
            };
            var scope = new ProgressReporterAdapter(taskName, this);

            var asService = ServiceClient.Singleton.FindApp(app => app.config.type == AppType.SchedulerService);
            if (asService != null)
            {
                ServiceDialogs.FocusAnySchedulerGui(false);
            }
            else
            {
                ServiceDialogs.ShowProgressPresenterAsync(evvirel, scope, token: scope.CancellationToken, taskRunInfo);
            }
            return scope;
        }

        /// <summary>
        /// The returned task completes with the task name when the current task finishes, or when
        /// the next one finishes if none is running. The listener is sent the snapshot at once, so
        /// attaching mid-run still shows the current state.
        /// </summary>
        public Task<string> Attach(IProgressReporter progress)
        {
            var tcs = new TaskCompletionSource<string>();
            // Kept in a local so the same delegate instance can be removed in the finish callback.
            ProgressReportEventHandler handler = progress.Report;

            this.ProgressReported += handler;

            OnTaskFinishCallbacks.Enqueue(taskName =>
            {
                this.ProgressReported -= handler;
                tcs.SetResult(taskName);
                _reporter.ActionReportTaskFinish(_dorviLin, taskName);
            });
            if (_lastState != null)
            {
                progress.Report(_lastState.Value);
            }

            return tcs.Task;
        }

        public void ReportTaskStart(string taskName)
        {
            this._lastState = null;
            this.HasTask = true;
            this.TaskStarted?.Invoke(taskName);
        }

        /// <summary>
        /// Each flagged field is copied into the snapshot and its flag added, while unflagged
        /// fields keep their earlier values. For example, a snapshot with progress 0.3 and
        /// information "A", followed by an Information-only report "B", becomes progress 0.3 and
        /// "B" with both flags. Listeners receive the raw command, not the snapshot.
        /// </summary>
        public void ReportTaskProgress(ProgressReporterCmd progress)
        {
            if (this._lastState == null)
            {
                this._lastState = new ProgressReporterCmd();
            }

            if (progress.cmdEnum.HasFlag(ProgressReporterCmd.CmdEnum.Progress))
            {
                this._lastState = this._lastState.Value with
                {
                    progress = progress.progress,
                    cmdEnum = this._lastState.Value.cmdEnum | ProgressReporterCmd.CmdEnum.Progress
                };
            }

            if (progress.cmdEnum.HasFlag(ProgressReporterCmd.CmdEnum.Information))
            {
                this._lastState = this._lastState.Value with
                {
                    information = progress.information,
                    cmdEnum = this._lastState.Value.cmdEnum | ProgressReporterCmd.CmdEnum.Information
                };
            }

            if (progress.cmdEnum.HasFlag(ProgressReporterCmd.CmdEnum.OperationName))
            {
                this._lastState = this._lastState.Value with
                {
                    operationName = progress.operationName,
                    cmdEnum = this._lastState.Value.cmdEnum | ProgressReporterCmd.CmdEnum.OperationName
                };
            }

            this.ProgressReported?.Invoke(progress);
        }

        /// <summary>
        /// HasTask is cleared only after the TaskFinished handlers, including the Attach callbacks,
        /// have run, so those handlers still see it set.
        /// </summary>
        public void ReportTaskFinish(string taskName)
        {
            this._lastState = null;
            this.TaskFinished?.Invoke(taskName);
            this.HasTask = false;
        }

        /// <summary>
        /// Sends only the task name; the adapter calls this every five seconds while the task runs.
        /// </summary>
        public void PingAbout(string taskName)
        {
            _reporter.ActionReportTaskProgress(_dorviLin, taskName);
        }
    }
}
