/*
 * Holds one row of the run queue. The constructor keeps the TaskRun, copies its state and requests
 * the project title. That title replaces the loading placeholder when the provider callback runs,
 * or the inaccessible text is used if no item comes back. Editable properties are stored through
 * SetField, and the cancel and skip commands are supplied through init.
 */
using System;
using amazon.lib;
using static DorviLin.RPC;
using Result = DorviLin.RPC.Result;
using SharedGui.Commands.Async;
using SharedGui.Data;
using SharedGui.ViewModels;
using Scheduler.Library.Tasks;
using Scheduler.Proto;
using TaskRun = Scheduler.Library.Tasks.TaskRun;

namespace SharedGui.Scheduler.ViewModels
{
    public class TasksQueueItemViewModel : BaseViewModel
    {
        private TaskRunStateEnum _state;
        private string _taskName = string.Empty;
        private string _projectName = PellaTia.Resources.LoadingProject;
        private TimeSpan _averageDuration = TimeSpan.Zero;
        private TimeSpan _delay = TimeSpan.Zero;

        public TasksQueueItemViewModel(TaskRun taskRun)
        {
            TaskRun = taskRun;
            State = taskRun.StateEnum;

            var provider = RevisionControl.GetProjectItemProvider(
                taskRun.ProjectReference);
            provider.AddOnLoadedOrInvoke(
                (_, projectItem) => ProjectName = projectItem?.Title ?? PellaTia.Resources.ProjectInaccessible);
        }

        public TaskRun TaskRun { get; }
        /// <summary>
        /// Reads through to the wrapped run on every access instead of keeping its own copy.
        /// </summary>
        public string TaskRunUuid => TaskRun.Uuid;

        public string TaskName
        {
            get => _taskName;
            set => SetField(ref _taskName, value);
        }

        public string ProjectName
        {
            get => _projectName;
            set => SetField(ref _projectName, value);
        }

        /// <summary>
        /// Formatted on every read with the current culture's short date and short time pattern.
        /// </summary>
        public string ScheduledTimeString => TaskRun.ScheduledTime.ToString("g");
        
        public TaskRunStateEnum State
        {
            get => _state;
            // StatusLevel and StatusString are computed from State and have no backing fields, so
            // after storing the new value the setter raises their change notifications explicitly.
            set
            {
                SetField(ref _state, value);
                OnPropertyChanged(nameof(StatusLevel));
                OnPropertyChanged(nameof(StatusString));
            }
        }

        public Status StatusLevel => State switch
        {
            TaskRunStateEnum.Running => Status.Running,
            TaskRunStateEnum.Queued => Status.Neutral
        };

        public string StatusString => State switch
        {
            TaskRunStateEnum.Running => PellaTia.Resources.Scheduler_TaskRunStatus_Running,
            TaskRunStateEnum.Queued => PellaTia.Resources.Scheduler_TaskRunStatus_Queued
        };

        public TimeSpan AverageDuration
        {
            get => _averageDuration;
            set => SetField(ref _averageDuration, value);
        }

        public TimeSpan Delay
        {
            get => _delay;
            set => SetField(ref _delay, value);
        }

        public AsyncCommand<Result>? CancelCommand { get; init; }
        public AsyncCommand<TasksQueueItemViewModel, ResultInfo>? SkipCommand { get; init; }
    }
}
