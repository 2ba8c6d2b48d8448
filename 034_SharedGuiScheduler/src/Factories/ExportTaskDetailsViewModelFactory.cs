/*
 * Builds the composite task-details view model for export tasks, either blank for a new task or
 * filled from a stored ExportTask. Both paths assemble a header, a model view model, a settings
 * view model, a schedule view model and an additional-actions view model, plus a
 * ScenesMergeResolver. They pass these to GetViewModel, which subscribes the settings view model
 * to the header's ScenesMatched event and seeds the resolver with the source model. Within one
 * call, the header and the settings view model receive the same ExportParams object and the same
 * RpcProvider. The schedule and additional-actions parts come from the sub-factories held in
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using SharedGui.Helpers;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using vim;
using vimexp;
using ralveto;
using ralveto.DataModels;
using Scheduler.Library.Tasks.ScenesMerge;
using Scheduler.Library.Tasks.Export;
using amazon.lib;

namespace SharedGui.Scheduler.Factories;

/// <summary>
/// The new() constraint lets GetViewModel instantiate whichever concrete TaskDetailsViewModel
/// subtype the caller chose.
/// </summary>
public class ExportTaskDetailsViewModelFactory<TTaskDetailsViewModel> : BaseViewModelFactory<TTaskDetailsViewModel, ExportTaskDetailsViewModelArgs> where TTaskDetailsViewModel : TaskDetailsViewModel, new()
{
    private readonly AdditionalActionsViewModelFactory _additionalActionsViewModelFactory = new();
    private readonly ScheduleViewModelFactory _scheduleViewModelFactory = new();


    /// <summary>
    /// Throws ArgumentNullException when ExportParams is missing. Otherwise it works on a Clone of
    /// the caller's ExportParams rather than the instance passed in.
    /// </summary>
    public override TTaskDetailsViewModel CreateEmpty(ExportTaskDetailsViewModelArgs args)
    {
        if (args.ExportParams == null)
        {
            throw new ArgumentNullException(nameof(args.ExportParams), "ExportParams can't be null");
        }
        var exportParamsClone = args.ExportParams.Clone();
        var sourceModel = args.Model;
        // Without a model there is no RpcProvider, so the header, the settings view model and the
        // resolver all receive null.
        var rpc = sourceModel is not null ? new RpcProvider(sourceModel) : null;
        var scenesMergeResolver = ScenesMergeResolver.CreateExport(rpc);

        // The public CAD id comes from the model when one is given; otherwise HostApp derives it
        // from CadId.
        var taskHeaderViewModel = new TaskHeaderViewModel
        {
            CadId = args.CadId,
            TaskType = TaskType.Export,
            RpcProvider = rpc,
            CadPublicId = args.Model?.GetCadPublicId() ?? HostApp.IdToCadOfficialName(args.CadId),
            ExportParams = exportParamsClone
        };

        // IsLinked is true exactly when a source model was supplied.
        var exportModelViewModel = new ExportModelViewModel
        {
            CadId = args.CadId,
            SourceModel = sourceModel,
            IsLinked = sourceModel != null
        };

        var exportSettingsViewModel = new ExportSettingsViewModel
        {
            CadId = args.CadId,
            IsPointCloudImport = args.IsPointCloudImport,
            IsCadRunning = args.IsCadRunning,
            SceneAccessRights = args.AccessRights,
            ExportParams = exportParamsClone,
            ViewsAndWorksets = args.ViewsAndWorksets,
            IsCadUsingWorksets = HostApp.IsCadUsingWorksets(args.CadId),
            RpcProvider = rpc
        };

        // A new task has no stored task to read, so null is passed alongside TaskType.Export.
        var additionalActionsViewModel = _additionalActionsViewModelFactory.CreateEmpty((null, TaskType.Export));
        var scheduleViewModel = _scheduleViewModelFactory.CreateEmpty(null);

        // New tasks open in Modify mode, while CreateFromTaskData falls back to GetViewModel's
        // default of View.
        return GetViewModel(taskHeaderViewModel, exportModelViewModel, exportSettingsViewModel, scheduleViewModel, additionalActionsViewModel, scenesMergeResolver, mode: DetailsMode.Modify);
    }

    /// <summary>
    /// The support check reads task.Data. For an unsupported version the else branch builds
    /// placeholders marked IsSupportedVersion = false, with an Unknown CadId, an empty public id
    /// and null ExportParams.
    /// </summary>
    public override TTaskDetailsViewModel CreateFromTaskData(ExportTaskDetailsViewModelArgs args)
    {
        var task = args.Task as ExportTask;
        var isSupportedVersion = !task!.Data.Value.IsUnsupported();

        var exportTaskData = task!.ExportData;

        // Prefers args.Model and otherwise takes the first stored model; it is null whenever the
        // version is unsupported.
        var sourceModel = isSupportedVersion ? args.Model ?? exportTaskData?.Models.FirstOrDefault() : null;
        // An RpcProvider is built only when the model reports Exists() as true, and it gets a
        // record copy made with `with { }`. For example, a stored model whose file is gone yields
        // a null rpc.
        var rpc = sourceModel?.Exists() == true ? new RpcProvider((sourceModel with { }) !) : null;

        var projectItemProvider = RevisionControl.GetProjectItemProvider(task.ProjectReference);
        ScenesMergeResolver scenesMergeResolver;
        ExportParams? exportParams;
        HostApp.Id cadId;
        string cadPublicId;
        ExportModelViewModel exportModelViewModel;
        ExportSettingsViewModel exportSettingsViewModel;
        
        if (isSupportedVersion && exportTaskData is not null)
        {
            // The dictionary, merge data and models are copied, so the resolver works on its own
            // collections instead of the task's ExportData.
            var originalPathsToDocUuids = new Dictionary<string, string>(exportTaskData.PathsToDocumentUuids);
            var originalLinksMergeData = exportTaskData.LinksMergeData.Select(lmd => new CadModelMergeData(lmd)).ToList();
            var originalModels = exportTaskData.Models.Select(m => m with { }).ToList();

            scenesMergeResolver = ScenesMergeResolver.CreateExport(originalPathsToDocUuids, originalLinksMergeData, originalModels, projectItemProvider, rpc);
            // Stored params are cloned; when none are stored, default params for the task's CAD
            // are created.
            exportParams = exportTaskData.ExportParams?.Clone() ?? vimexp.DefaultExportParams.CreateWithoutPersistent(exportTaskData.CadId);
            cadId = exportTaskData.CadId;
            cadPublicId = exportTaskData.GetExportCadId();

            // SourceModel here is the first stored model, not args.Model. GetViewModel seeds the
            // resolver from this property.
            exportModelViewModel = new ExportModelViewModel
            {
                CadId = exportTaskData.CadId,
                SourceModel = exportTaskData.Models.FirstOrDefault(),
                IsLinked = exportTaskData.Models.Any()
            };

            // ViewsAndWorksets falls back to a new empty instance when args supplies none.
            exportSettingsViewModel = new ExportSettingsViewModel
            {
                CadId = exportTaskData.CadId,
                SceneAccessRights = args.AccessRights,
                IsCadRunning = args.IsCadRunning,
                ExportParams = exportParams,
                ViewsAndWorksets = args.ViewsAndWorksets ?? new ExportNightViewsAndWorksets(),
                IsCadUsingWorksets = HostApp.IsCadUsingWorksets(exportTaskData.CadId),
                RpcProvider = rpc
            };
        }
        else
        {
            scenesMergeResolver = ScenesMergeResolver.CreateExport(rpc);
            exportParams = null;
            cadId = HostApp.Id.Unknown;
            cadPublicId = string.Empty;
            exportModelViewModel = new ExportModelViewModel { IsSupportedVersion = false };
            exportSettingsViewModel = new ExportSettingsViewModel { IsSupportedVersion = false };
        }

        var taskHeaderViewModel = new TaskHeaderViewModel
                                  {
                                      IsSupportedVersion = isSupportedVersion,
                                      CadId = cadId,
                                      EvvirelProjectItemProvider = projectItemProvider,
                                      TaskName = task.DisplayName.Value!,
                                      TaskUuid = task.Uuid,
                                      TaskAlias = task.Alias.Value!,
                                      TaskType = TaskType.Export,
                                      RpcProvider = rpc,
                                      CadPublicId = cadPublicId,
                                      ExportParams = exportParams,
                                  };

        // The schedule factory itself returns an unsupported placeholder when the stored schedule
        // is of an unsupported kind.
        var scheduleViewModel = _scheduleViewModelFactory.CreateFromTaskData(task.Schedule.Value!);
        
        var additionalActionsViewModel = _additionalActionsViewModelFactory.CreateFromTaskData((task, TaskType.Export));
        // This overrides whatever the factory set: syncing is allowed only for cloud project
        // references.
        additionalActionsViewModel.SyncIsAllowed = task.ProjectReference.IsCloud;


        return GetViewModel(taskHeaderViewModel, exportModelViewModel, exportSettingsViewModel, scheduleViewModel, additionalActionsViewModel, scenesMergeResolver, task);
    }

    /// <summary>
    /// The details object ends up holding every part, and the resolver is told which model to match
    /// against.
    /// </summary>
    private static TTaskDetailsViewModel GetViewModel(TaskHeaderViewModel taskHeaderVm, ExportModelViewModel exportModelVm, ExportSettingsViewModel exportSettingsVm, ScheduleViewModel scheduleVm,
        AdditionalActionsViewModel additionalActionsVm, ScenesMergeResolver scenesMergeResolver, ISchedulerTask? task = null, DetailsMode mode = DetailsMode.View)
    {
        // The settings view model reacts to scene matches raised by the header. This subscription
        // is the only link between the two parts.
        taskHeaderVm.ScenesMatched += exportSettingsVm.TaskHeader_OnScenesMatched;

        // The resolver receives a one-element array when a source model exists and an empty array
        // otherwise.
        scenesMergeResolver.SetModels(exportModelVm.SourceModel != null ? [exportModelVm.SourceModel] : Array.Empty<Model>());

        return new TTaskDetailsViewModel
               {
                   OriginalTask = task,
                   ViewMode = mode,
                   ScenesMergeResolver = scenesMergeResolver,
                   TaskHeaderVm = taskHeaderVm,
                   ExportModelVm = exportModelVm,
                   ExportSettingsVm = exportSettingsVm,
                   ScheduleVm = scheduleVm,
                   AdditionalActionsVm = additionalActionsVm
               };
    }
}
