/*
 * Turns the state of a task details view model into a scheduler task object, so that it can be
 * compared with the task the view model was opened with. Create picks an empty or a prefilled view
 * model through the factory, depending on whether the arguments carry a task. GetTaskDiff calls
 * GetTask, which dispatches on the header's task type: import and export both go to GetExportTask,
 * and clash detection goes to GetClashDetectionTask. Both builders reuse the original task's
 * header, skip conditions and average duration when there is one. Otherwise they fall back to a
 * fresh header and default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.Library;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.ClashDetection;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using SharedGui.Scheduler.Factories;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.ViewModels;
using TaskHeader = Scheduler.Proto.TaskHeader;

namespace SharedGui.Scheduler.Extensions;

public static class TaskDetailsViewModelExtensions
{
    public static TTaskDetailsViewModel Create<TTaskDetailsViewModel>(this TaskDetailsViewModelArgs args) where TTaskDetailsViewModel : TaskDetailsViewModel, new()
    {
        var factory = new TaskDetailsViewModelFactory<TTaskDetailsViewModel>();
        // A null Task means a new task is being created, so the factory builds an empty view
        // model; otherwise the factory fills one from the existing task data.
        return args.Task is null ? factory.CreateEmpty(args) : factory.CreateFromTaskData(args);
    }
    
    public static TaskDiff GetTaskDiff(this TaskDetailsViewModel viewModel)
    {
        // OriginalTask can be null here for a new task, since the builders read it through
        // null-conditional access.
        return TaskDiff.Get(viewModel.GetTask(), viewModel.OriginalTask);
    }

    private static ISchedulerTask GetTask(this TaskDetailsViewModel viewModel)
    {
        var taskType = viewModel.TaskHeaderVm.TaskType;

        // Any task type other than import, export or clash detection throws NotSupportedException,
        // so a new type has to be added here before it can be edited.
        return taskType switch
        {
            TaskType.Im or TaskType.Ex => viewModel.GetExportTask(),
            TaskType.Cd => viewModel.GetClashDetectionTask(),
            _ => throw new NotSupportedException($"Task type {viewModel.TaskHeaderVm.TaskType} is unsupported")
        };
    }

    private static ExportTask GetExportTask(this TaskDetailsViewModel viewModel)
    {
        // An edited task keeps its original header, so its owner and creation time stay the same;
        // a new task gets the current device, the current user and the local time.
        var header = viewModel.OriginalTask?.Header ?? new TaskHeader
        {
            Type = viewModel.TaskHeaderVm.TaskType,
            OwnerDeviceUuid = ralveto.Utils.GlobalConfig.DeviceId,
            OwnerEmail = vim.UserInfo.CurrentUserEMail,
            CreatedAt = DateTime.Now,
        };

        // This switch has no fallback arm and is reached only for import and export. For example,
        // an export task without export settings params gets defaults built for the header's
        // CadId, while an import task falls back to defaults for the Clouder host id.
        var persistentOptions = viewModel.TaskHeaderVm.TaskType switch
        {
            TaskType.Ex => viewModel.ExportSettingsVm?.ExportParams?.Clone() ?? vimexp.DefaultExportParams.CreateWithoutPersistent(viewModel.TaskHeaderVm.CadId),
            TaskType.Im => viewModel.ImportSettingsVm?.ExportParams?.Clone() ?? vimexp.DefaultExportParams.CreateWithoutPersistent(vim.HostApp.Id.Clouder),
        };
        // Writing the options into the selected project is best effort: any exception is logged,
        // and the task is still built.
        try
        {
            var selectedProject = viewModel.TaskHeaderVm.EvvirelProjectItem?.Reference;
            if (selectedProject is not null && persistentOptions is not null)
            {
                // The opened project is disposed when this block ends, after its options have been
                // stored.
                using var projectFromSelectedTask = ralveto.Project.TryOpen(selectedProject.FilePath, selectedProject.BucketName);
                if (projectFromSelectedTask is not null)
                {
                    projectFromSelectedTask.Prj4_selectViewerRevision();
                    projectFromSelectedTask.StorePersistentOptions(persistentOptions.persistent_options);
                }
            }
        }
        catch (Exception ex)
        {
            amazon.lib.Log.Write($"Failed to save project persistent options: {ex}");
        }
        // Each collection falls back to an empty one when its view model or the merge resolver is
        // null, so Models, PathsToDocumentUuids and LinksMergeData are never null.
        var exportData = new ExportTaskData
        {
            CadId = viewModel.ExportSettingsVm?.CadId ?? vim.HostApp.Id.Unknown,
            ExportParams = persistentOptions,
            Models = viewModel.ImportModelsVm?.GetSelectedModels().ToList() ?? new List<ralveto.DataModels.Model>(),
            PathsToDocumentUuids = viewModel.ScenesMergeResolver != null ? viewModel.ScenesMergeResolver.GetScenesMapping().ToDictionary(p => p.Key, p => p.Value) : new Dictionary<string, string>(),
            LinksMergeData = viewModel.ScenesMergeResolver != null ? new List<vim.CadModelMergeData>(viewModel.ScenesMergeResolver.GetLinksMergeData()) : new List<vim.CadModelMergeData>()
        };
        
        // If no models are picked in the import list, the export model's source model, if there is
        // one, becomes the single model.
        if (exportData.Models.Count == 0 && viewModel.ExportModelVm?.SourceModel is {} sourceModel)
        {
            exportData.Models.Add(sourceModel);
        }
        
        // Positioning from the scenes merge resolver overwrites the type and name in ExportParams,
        // and this happens after the options were handed to the project above.
        if (viewModel.ScenesMergeResolver?.GetInitialPositioning() is {} initialPositioning)
        {
            var (type, groundedPathPart) = initialPositioning;
            exportData.ExportParams.positioning_type = type;
            exportData.ExportParams.positioning_name = groundedPathPart;
        }
            
        var customActions = new CustomActionsView
        {
            Enabled = viewModel.AdditionalActionsVm.PerformCommandLineActions,
            Actions = viewModel.AdditionalActionsVm.GetTaskActions().ToList()
        };

        // A new task starts with an average duration of 0 seconds, while an edited task keeps its
        // recorded value.
        var statistics = new TaskStatistics
        {
            AverageDurationInSec = viewModel.OriginalTask?.Statistics.AverageDurationInSec ?? 0
        };
        
        var projectReference = viewModel.TaskHeaderVm.EvvirelProjectItem.ToProjectReferenceV2();
        // SyncProject is true only when syncing is both allowed and chosen, and Region is set only
        // for cloud projects; otherwise it is null.
        return new ExportTask
        {
            Uuid = viewModel.TaskUuid,
            Header = header,
            Data = new PropertyWithTimestamp<ITaskSettings> { Value = exportData },
            Schedule = new PropertyWithTimestamp<ITaskSchedule> { Value = viewModel.ScheduleVm.GetSchedule() },
            SkipConditions = viewModel.OriginalTask?.SkipConditions ?? BaseSchedulerTask.GetDefaultSkipConditions(),
            SyncProject = viewModel.AdditionalActionsVm?.SyncIsAllowed == true && viewModel.AdditionalActionsVm.SyncAfterTaskRunning,
            DisplayName = new StringWithTimestamp { Value = viewModel.TaskHeaderVm.TaskName },
            Alias = new StringWithTimestamp { Value = viewModel.TaskHeaderVm.TaskAlias },
            CustomActions = new PropertyWithTimestamp<ITaskCustomActions> { Value = customActions },
            UserNotifications = new PropertyWithTimestamp<ITaskUserNotifications> { Value = viewModel.AdditionalActionsVm.GetNotifications() },
            Region = viewModel.TaskHeaderVm.EvvirelProjectItem.IsCloud ? Constants.CurrentRegion : null,
            Statistics = statistics,
            ProjectReference = projectReference
        };
    }

    private static ISchedulerTask GetClashDetectionTask(this TaskDetailsViewModel viewModel)
    {
        var header = viewModel.OriginalTask?.Header ?? new TaskHeader
        {
            Type = viewModel.TaskHeaderVm.TaskType,
            OwnerDeviceUuid = ralveto.Utils.GlobalConfig.DeviceId,
            OwnerEmail = vim.UserInfo.CurrentUserEMail,
            CreatedAt = DateTime.Now,
        };

        // Unlike the export builder, this builder has no fallback settings, so a missing
        // ClashDetectionVm stops the build with an exception.
        if (viewModel.ClashDetectionVm == null)
            throw new Exception("ClashDetectionVm should not be null");
        
        // Both flags set gives Both, RunClashDetection alone gives Detection, and any other case,
        // including neither flag set, gives Sync.
        var clashDetectionData = new ClashDetectionTaskData
        {
            OperationType = viewModel.ClashDetectionVm.RunClashDetection && viewModel.ClashDetectionVm.SyncWithIssueTracker
                ? Evvirel.Clashes.ClashDetectionOperation.Both
                : viewModel.ClashDetectionVm.RunClashDetection ? Evvirel.Clashes.ClashDetectionOperation.Detection : Evvirel.Clashes.ClashDetectionOperation.Sync,
            ReviewedOnly = viewModel.ClashDetectionVm.TestsSyncType == ClashDetectionTestsSyncType.ReviewedOnly
        };

        // Only ByLabels and BySelection fill in data, and any other selection leaves both Labels
        // and Tests unset. Item NodeIds serve as labels in the first case and as test guids in the
        // second.
        switch (viewModel.ClashDetectionVm.SelectedTestsType)
        {
            case ClashDetectionTestsType.ByLabels:
                clashDetectionData.Labels = viewModel.ClashDetectionVm.ItemsCollection.Select(t => t.NodeId).ToList();
                break;
            case ClashDetectionTestsType.BySelection:
                clashDetectionData.Tests = viewModel.ClashDetectionVm.ItemsCollection.Select(t => new Evvirel.Clashes.ShortClashTestDescription() {DisplayName = t.DisplayName, Guid = t.NodeId}).ToList();
                break;
        }
        
        var customActions = new CustomActionsView
        {
            Enabled = viewModel.AdditionalActionsVm.PerformCommandLineActions,
            Actions = viewModel.AdditionalActionsVm.GetTaskActions().ToList()
        };

        var userNotifications = viewModel.AdditionalActionsVm.GetNotifications();

        var statistics = new TaskStatistics
        {
            AverageDurationInSec = viewModel.OriginalTask?.Statistics.AverageDurationInSec ?? 0
        };
        
        var projectReference = viewModel.TaskHeaderVm.EvvirelProjectItem.ToProjectReferenceV2();
        // SyncProject here follows SyncAfterTaskRunning alone, without the SyncIsAllowed check
        // used for export tasks; the other properties are built the same way as in the export
        // builder.
        return new ClashDetectionTask
        {
            Uuid = viewModel.TaskUuid,
            Header = header,
            Data = new PropertyWithTimestamp<ITaskSettings> { Value = clashDetectionData },
            Schedule = new PropertyWithTimestamp<ITaskSchedule> { Value = viewModel.ScheduleVm.GetSchedule() },
            SkipConditions = viewModel.OriginalTask?.SkipConditions ?? BaseSchedulerTask.GetDefaultSkipConditions(),
            SyncProject = viewModel.AdditionalActionsVm.SyncAfterTaskRunning,
            DisplayName = new StringWithTimestamp { Value = viewModel.TaskHeaderVm.TaskName },
            Alias = new StringWithTimestamp { Value = viewModel.TaskHeaderVm.TaskAlias },
            CustomActions = new PropertyWithTimestamp<ITaskCustomActions> { Value = customActions },
            UserNotifications = new PropertyWithTimestamp<ITaskUserNotifications> { Value = userNotifications },
            Region = viewModel.TaskHeaderVm.EvvirelProjectItem.IsCloud ? Constants.CurrentRegion : null,
            Statistics = statistics,
            ProjectReference = projectReference
        };
    }
}
