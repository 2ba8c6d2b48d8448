/*
 * Builds the task-details view model for import tasks, which are stored as ExportTask. It creates
 * either a blank model for a new task or one filled from stored data. Both paths create a header,
 * an ImportModelsViewModel, an ImportSettingsViewModel, a schedule view model and an
 * additional-actions view model, plus a ScenesMergeResolver. GetViewModel seeds the resolver with
 * the currently selected models. It also keeps the settings view model's import type in step with
 * the models view model, creating default export params the first time they are needed.
 */
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Proto;
using SharedGui.Helpers;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using vim;

namespace SharedGui.Scheduler.Factories;

public class ImportModelsViewModelFactory : BaseViewModelFactory<TaskDetailsViewModel, ImportTaskDetailsViewModelArgs>
{
    private readonly AdditionalActionsViewModelFactory _additionalActionsViewModelFactory = new();
    private readonly ScheduleViewModelFactory _scheduleViewModelFactory = new();

    public override TaskDetailsViewModel CreateEmpty(ImportTaskDetailsViewModelArgs args)
    {
        // The resolver is bound to a project item provider only when args supplies one.
        var scenesMergeResolver = args.ProjectItemProvider is not null ? ScenesMergeResolver.CreateImport(args.ProjectItemProvider) : ScenesMergeResolver.CreateImport();

        // Uses a clone of the supplied params when present, otherwise defaults for the CAD, and
        // null when CadId is Unknown. For example, Unknown with no params gives null, which the
        // GetViewModel handler can fill in later.
        var exportParams = args.ExportParams?.Clone() ?? (args.CadId == HostApp.Id.Unknown ? null : vimexp.DefaultExportParams.CreateWithoutPersistent(args.CadId));
        var taskHeaderViewModel = new TaskHeaderViewModel
        {
            CadId = args.CadId,
            TaskType = TaskType.Import,
            EvvirelProjectItemProvider = args.ProjectItemProvider
        };

        var importModelVm = new ImportModelsViewModel();
        // The settings start with the models view model's current import type.
        var importSettingsVm = new ImportSettingsViewModel { ExportParams = exportParams, SelectedImportType = importModelVm.SelectedImportType };
        var scheduleVm = _scheduleViewModelFactory.CreateEmpty(null);
        var additionalActionsViewModel = _additionalActionsViewModelFactory.CreateEmpty((null, TaskType.Import));

        return GetViewModel(taskHeaderViewModel, importModelVm, importSettingsVm, scheduleVm, additionalActionsViewModel, scenesMergeResolver, mode: DetailsMode.Modify);
    }

    public override TaskDetailsViewModel CreateFromTaskData(ImportTaskDetailsViewModelArgs args)
    {
        // Stored import tasks are ExportTask instances; the cast throws for any other task type.
        var task = (ExportTask) args.Task!;
        var isSupportedVersion = !task!.Data.Value.IsUnsupported();
        var exportTaskData = task!.ExportData;

        // A provider supplied in args wins; otherwise one is resolved from the task's project
        // reference.
        var projectItemProvider = args.ProjectItemProvider ?? RevisionControl.GetProjectItemProvider(task.ProjectReference);
        HostApp.Id cadId;
        ScenesMergeResolver scenesMergeResolver;
        ImportModelsViewModel importModelsVm;
        ImportSettingsViewModel importSettingsVm;

        if (isSupportedVersion && exportTaskData is not null)
        {
            // These copies keep the resolver's collections separate from the task's ExportData.
            var originalPathsToDocUuids = new Dictionary<string, string>(exportTaskData.PathsToDocumentUuids);
            var originalLinksMergeData = exportTaskData.LinksMergeData.Select(lmd => new CadModelMergeData(lmd)).ToList();
            var originalModels = exportTaskData.Models.Select(m => m with { }).ToList();
            scenesMergeResolver = ScenesMergeResolver.CreateImport(originalPathsToDocUuids, originalLinksMergeData, originalModels, projectItemProvider);
            cadId = exportTaskData.CadId;

            importModelsVm = new ImportModelsViewModel();
            // The selection is restored from the stored models' file paths. SelectedImportType is
            // read only after that, so the settings reflect the models view model's state once the
            // files are set.
            importModelsVm.SetSelectedFiles(exportTaskData.Models.Select(m => m.FilePath));
            // The stored params may be null here. In that case the import-type handler fills them
            // on the first type change.
            importSettingsVm = new ImportSettingsViewModel
            {
                ExportParams = exportTaskData.ExportParams?.Clone(),
                SelectedImportType = importModelsVm.SelectedImportType
            };
        }
        else
        {
            // Unsupported versions get placeholder view models marked IsSupportedVersion = false,
            // and the CAD id is Unknown.
            cadId = HostApp.Id.Unknown;
            scenesMergeResolver = ScenesMergeResolver.CreateImport(projectItemProvider);
            importModelsVm = new ImportModelsViewModel { IsSupportedVersion = false };
            importSettingsVm = new ImportSettingsViewModel { IsSupportedVersion = false };
        }

        // Unlike the export header, this one carries no RpcProvider and no ExportParams.
        var taskHeaderViewModel = new TaskHeaderViewModel
                                  {
                                      IsSupportedVersion = isSupportedVersion,
                                      CadId = cadId,
                                      EvvirelProjectItemProvider = projectItemProvider,
                                      TaskName = task.DisplayName.Value!,
                                      TaskUuid = task.Uuid,
                                      TaskAlias = task.Alias.Value!,
                                      TaskType = TaskType.Import
                                  };

        var additionalActionsViewModel = _additionalActionsViewModelFactory.CreateFromTaskData((task, TaskType.Import));
        
        var scheduleVm = _scheduleViewModelFactory.CreateFromTaskData(task.Schedule.Value!);

        return GetViewModel(taskHeaderViewModel, importModelsVm, importSettingsVm, scheduleVm, additionalActionsViewModel, scenesMergeResolver, task);
    }


    /// <summary>
    /// Seeds the resolver and installs the synchronisation handler before the details object is
    /// built.
    /// </summary>
    private static TaskDetailsViewModel GetViewModel(TaskHeaderViewModel taskHeaderVm, ImportModelsViewModel importModelsVm, ImportSettingsViewModel importSettingsVm, ScheduleViewModel scheduleVm,
        AdditionalActionsViewModel additionalActionsVm, ScenesMergeResolver scenesMergeResolver, ISchedulerTask? task = null, DetailsMode mode = DetailsMode.View)
    {
        // The resolver sees only the models selected at build time; the handler below does not
        // update it.
        scenesMergeResolver.SetModels(importModelsVm.GetSelectedModels());
        // The lambda captures both view models, so the settings view model stays reachable as long
        // as the models view model is.
        importModelsVm.PropertyChanged += (_, e) =>
                                          {
                                              // Only notifications named exactly
                                              // SelectedImportType take effect; any other property
                                              // change is ignored.
                                              if (e.PropertyName == nameof(importModelsVm.SelectedImportType))
                                              {
                                                  importSettingsVm.SelectedImportType = importModelsVm.SelectedImportType;
                                                  // `??=` fills ExportParams only while it is still
                                                  // null, so loaded or already-edited params are never
                                                  // replaced.
                                                  importSettingsVm.ExportParams ??= importModelsVm.GenerateDefaultExportParams();
                                              }
                                          };

        return new TaskDetailsViewModel
               {
                   OriginalTask = task,
                   ViewMode = mode,
                   ScenesMergeResolver = scenesMergeResolver,
                   TaskHeaderVm = taskHeaderVm,
                   ImportModelsVm = importModelsVm,
                   ImportSettingsVm = importSettingsVm,
                   ScheduleVm = scheduleVm,
                   AdditionalActionsVm = additionalActionsVm
               };
    }
}
