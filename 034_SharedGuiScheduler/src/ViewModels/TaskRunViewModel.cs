/*
 * Presents one scheduler run as a read-only row. The constructor copies the run's identifiers,
 * state and times, and puts zero or fallback values in place of missing ones. It asks the revision
 * control provider for the project title and adds a synthesized note to Messages for queued,
 * running or never-started canceled runs. A one-second DispatcherTimer, switched by StartElapsing
 * and StopElapsing, refreshes Elapsed while a run is Running. Equality and hashing use only Uuid.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.Data;
using SharedGui.ViewModels;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Proto;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using amazon.lib;
using SharedGui.Extensions;

namespace SharedGui.Scheduler.ViewModels
{
    public class TaskRunViewModel : BaseViewModel, IEquatable<TaskRunViewModel>
    {
        private string _projectName;
        /// <summary>
        /// The timer is created along with the instance, so its Tick events run on the dispatcher
        /// of the thread that constructed this view model.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        private TimeSpan _elapsed;

        public ICollection<TaskRunMessageViewModel> Messages { get; set; } = new List<TaskRunMessageViewModel>();
        public TaskRunViewModel(TaskRun taskRun, TaskStatistics? statistics)
        {
            OriginalTaskRun = taskRun;

            Created = OriginalTaskRun.CreatedAt;

            Uuid = taskRun.Uuid;
            State = taskRun.StateEnum;
            TaskUuid = taskRun.TaskUuid;
            TaskName = taskRun.TaskName;
            TaskType = taskRun.TaskType;
            Started = taskRun.StartTime;
            // A missing end time (MinValue) is replaced by the start time, so a run with no
            // recorded end shows Ended equal to Started.
            Ended = taskRun.EndTime == DateTime.MinValue ? taskRun.StartTime : taskRun.EndTime;
            ScheduledStart = taskRun.ScheduledTime;
            Delay = taskRun.ActualDelay ?? TimeSpan.Zero;
            Duration = taskRun.Duration ?? TimeSpan.Zero;
            // Zero when no statistics object was supplied.
            AverageDuration = statistics?.AverageDuration ?? TimeSpan.Zero;

            var provider = RevisionControl.GetProjectItemProvider(taskRun.ProjectReference);
            // The callback goes through the private ProjectName setter and SetField rather than
            // writing the cache field directly; a null project item gives the inaccessible
            // placeholder instead of a title.
            provider.AddOnLoadedOrInvoke(
                (_, item) => ProjectName = item?.Title ?? PellaTia.Resources.ProjectInaccessible);

            ProjectItemProvider = provider;

            // This must run after Started is assigned, because the Canceled case compares Started
            // with default to detect a run that was dequeued before it started.
            var statusMessage = GetStatusMessage(State);
            if (statusMessage != null)
            {
                Messages.Add(statusMessage);
            }
        }

        public Command? ViewLogsCommand { get; init; }
        public AsyncCommand<string, ResultInfo>? GoToTaskCommand { get; init; }
        public TaskRun OriginalTaskRun { get; }
        public DateTime Created { get; }
        public string Uuid { get; }
        public string TaskUuid { get; }
        public string TitleTooltip => string.Format(
            PellaTia.Resources.Scheduler_TaskRunDetails_TaskNameTooltipWithUuid,
            Uuid,
            TaskUuid);

        /// <summary>
        /// Maps run states onto the shared status indicator; DeviceUnreachable shares Error with
        /// Failure, and unlisted states give Unknown.
        /// </summary>
        public Status StatusLevel => State switch
        {
            TaskRunStateEnum.Running => Status.Running,
            TaskRunStateEnum.Success => Status.Success,
            TaskRunStateEnum.Failure => Status.Error,
            TaskRunStateEnum.PartialFailure => Status.Warning,
            TaskRunStateEnum.DeviceUnreachable => Status.Error,
            TaskRunStateEnum.Queued => Status.Neutral,
            TaskRunStateEnum.Skipped => Status.Skipped,
            TaskRunStateEnum.Canceled => Status.Canceled,
            _ => Status.Unknown
        };

        public string StatusString => State switch
        {
            TaskRunStateEnum.Running => PellaTia.Resources.Scheduler_TaskRunStatus_Running,
            TaskRunStateEnum.Success => PellaTia.Resources.Scheduler_TaskRunStatus_Success,
            TaskRunStateEnum.Failure => PellaTia.Resources.Scheduler_TaskRunStatus_Failure,
            TaskRunStateEnum.DeviceUnreachable => PellaTia.Resources.Scheduler_TaskRunStatus_DeviceUnreachable,
            TaskRunStateEnum.PartialFailure => PellaTia.Resources.Scheduler_TaskRunStatus_PartialFailure,
            TaskRunStateEnum.Canceled => PellaTia.Resources.Scheduler_TaskRunStatus_Canceled,
            TaskRunStateEnum.Skipped => PellaTia.Resources.Scheduler_TaskRunStatus_Skipped,
            TaskRunStateEnum.Queued => PellaTia.Resources.Scheduler_TaskRunStatus_Queued,
            _ => State.ToString()
        };

        public TaskRunStateEnum State { get; set; }

        #region FromTask

        public string TaskName { get; }

        public RevisionControl.ProjectItemProvider ProjectItemProvider { get; }
        public string ProjectName
        {
            // The first read before the callback caches either the provider's current item title
            // or the loading placeholder; after that, only the setter replaces the cached value.
            get => _projectName ??=
                ProjectItemProvider.ProjectItem?.Title ?? PellaTia.Resources.LoadingProject;
            private set => SetField(ref _projectName, value);
        }

        public TaskType TaskType { get; }
        /// <summary>
        /// Shows the unavailable text when the run has no settings or SchedulerTaskHelpers reports
        /// them as unsupported.
        /// </summary>
        public string TaskTypeString => OriginalTaskRun.Settings is { } settings &&
                                        !SchedulerTaskHelpers.IsUnsupported(settings)
            ? BaseSchedulerTask.GetTaskTypeString(TaskType, OriginalTaskRun.Settings)
            : PellaTia.Resources.Scheduler_TaskTypeIsUnavailable;

        #endregion

        #region FromTaskStatistics

        public DateTime Started { get; }
        public string StartedString => Started.Format(SchedulerDateTimeFormatter.NoYearWithComma);
        public DateTime Ended { get; }
        /// <summary>
        /// Because Ended falls back to Started, this is empty only when both the end time and the
        /// start time are DateTime.MinValue.
        /// </summary>
        public string EndedString => Ended != default ? Ended.ToString("g") : string.Empty;
        public DateTime ScheduledStart { get; }
        public string ScheduledStartString => ScheduledStart.ToString("g");
        public TimeSpan Delay { get; }
        public TimeSpan Duration { get; }
        public TimeSpan AverageDuration { get; }

        public TimeSpan Elapsed
        {
            get => _elapsed;
            set => SetField(ref _elapsed, value);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Hashes only Uuid, matching Equals, so instances for the same run land in the same hash
        /// bucket even when their other fields differ.
        /// </summary>
        public override int GetHashCode()
        {
            return Uuid.GetHashCode();
        }

        public bool Equals(TaskRunViewModel other)
        {
            return Uuid == other?.Uuid;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;

            return Equals(obj as TaskRunViewModel);
        }

        #endregion

        /// <summary>
        /// Does nothing unless State is Running. Otherwise it sets Elapsed right away, so the first
        /// value does not wait a full second, then hooks the tick handler and starts the timer.
        /// </summary>
        public void StartElapsing()
        {
            if (State != TaskRunStateEnum.Running)
            {
                return;
            }

            _elapsedTimer.Tick += ElapsedTimer_OnTick;

            // Elapsed counts from the scheduled start, not the actual start: scheduled at 10:00:00
            // UTC with now at 10:02:30 UTC gives 00:02:30.
            Elapsed = DateTime.UtcNow - ScheduledStart.ToUniversalTime();

            _elapsedTimer.Start();
        }

        /// <summary>
        /// Detaches the handler as well as stopping the timer, which undoes both steps of
        /// StartElapsing.
        /// </summary>
        public void StopElapsing()
        {
            _elapsedTimer.Tick -= ElapsedTimer_OnTick;
            _elapsedTimer.Stop();
        }

        /// <summary>
        /// Each synthesized message sets only the Info level and a Description, so
        /// TaskRunMessageViewModel takes its title from the level and uses the text as the
        /// description. All other states add no message.
        /// </summary>
        private TaskRunMessageViewModel? GetStatusMessage(TaskRunStateEnum status)
        {
            return status switch
            {
                TaskRunStateEnum.Queued => new TaskRunMessageViewModel(
                    new global::Scheduler.Proto.TaskRunMessage
                    {
                        Level = ralveto.MessageLevel.Info,
                        Description = PellaTia.Resources.Scheduler_TaskIsQueuedMessage,
                    }),

                TaskRunStateEnum.Running => new TaskRunMessageViewModel(
                    new global::Scheduler.Proto.TaskRunMessage
                    {
                        Level = ralveto.MessageLevel.Info,
                        Description = PellaTia.Resources.Scheduler_TaskIsRunningMessage,
                    }),

                TaskRunStateEnum.Canceled when Started == default => new TaskRunMessageViewModel(
                    new global::Scheduler.Proto.TaskRunMessage
                    {
                        Level = ralveto.MessageLevel.Info,
                        Description = PellaTia.Resources.Scheduler_TaskWasDequeuedMessage,
                    }),

                _ => null
            };
        }

        private void ElapsedTimer_OnTick(object sender, EventArgs e)
        {
            Elapsed = DateTime.UtcNow - ScheduledStart.ToUniversalTime();
        }
    }
}
