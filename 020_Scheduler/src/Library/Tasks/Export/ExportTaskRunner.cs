// Written for the build: the export runner and its RuntimeResources were missing from the tree. The steps
// (Step10..Step55), ClashDetectionTaskRunner and the statistics builders show what they hold and in which order
// the steps run: one import branch, scene, CAD export and import per model, then the move to the viewer and the
// cloud sync.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using amazon.lib;

using DorviLin;

using PellaTia;

using ralveto;

using Scheduler.Library.Tasks.Export.Steps;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;

using vim.AppOp;

using Project = ralveto.Project;
using Void = amazon.lib.Void;
using TaskRunException = ralveto.TaskRunException;

namespace Scheduler.Library.Tasks.Export;

/// <summary>
/// What one export run holds while its steps run: the project, the settings, the scene being exported and the
/// viewer found for the project.
/// </summary>
public sealed class RuntimeResources : ISettableViewerRuntime, IDisposable
{
    public IViewer RpcClient { get; }
    public AppViewerMirrorClient? Viewer { get; set; }
    public bool IsLaunchedByUs { get; set; }
    public RevisionControl.ProjectItem ProjectItem { get; }
    public Project Project { get; }
    public ExportTaskData Settings { get; }
    public vim.MoveImportToViewerArgs MoveImportToViewerArgs { get; set; }
    public Project.Cad CadScene { get; set; }
    public bool AnySceneImported { get; set; }
    public List<Project.Cad> Cads => Project.Prj4_GetCads() ?? new List<Project.Cad>();
    public ProjectReference ProjectReference => Project.GetProjectReference();

    public RuntimeResources(IViewer client, RevisionControl.ProjectItem projectItem, Project project, ExportTaskData settings)
    {
        RpcClient = client;
        ProjectItem = projectItem;
        Project = project;
        Settings = settings;
    }

    /// <summary>
    /// Only a viewer launched by this run is closed; a viewer the user opened is left running.
    /// </summary>
    public void Dispose()
    {
        if (IsLaunchedByUs && Viewer?.IsConnected == true)
            RpcClient.RequestForceClose(Viewer!, Viewer!, new Context(), new Void());
    }
}

public static class ExportTaskRunner
{
    public static async Task<TaskRunStateEnum> Run(TaskRun taskRun, ITaskRunContext context)
    {
        Statistics.ExecutedTaskStarted(taskRun);

        if (taskRun.Settings is not ExportTaskData data || data.Models.Count == 0)
            throw new InvalidOperationException("Export task has no export settings");

        var projectItem = await RevisionControl.GetProjectItemBySchemaReferenceAsync(taskRun.ProjectReference.Schema, taskRun.ProjectReference.Value);
        if (projectItem is null)
            throw new TaskRunException(Resources.Scheduler_RunError_ProjectDataIsUnavailable, Resources.Scheduler_RunError_ProjectDataIsUnavailable_Description);

        var (guard, info) = await ProjectUpdate.TryUpdate(context.Evvirel, projectItem.Reference);
        if (guard is null)
            throw new TaskRunException(Resources.Scheduler_RunError_ProjectDataIsUnavailable, info.ToString());

        using (guard)
        {
            using var runtime = new RuntimeResources(RPC.GetClient<IViewer>(), projectItem, guard.Project, data);
            var progressScale = 1f / data.Models.Count;
            AppViewerMirrorClient? viewer = null;
            foreach (var model in data.Models)
            {
                if (context.IsAborted)
                    throw new TaskAbortedException();

                runtime.MoveImportToViewerArgs = Step10_CreateNewImportBranchStep.Execute(runtime, model);
                Step15_OpenSceneStep.Execute(context, runtime, model, data.Models.Count > 1, out var skip);
                if (skip)
                    continue;

                await using (var cad = await Step20_LaunchCadStep.Execute(context, runtime, model))
                {
                    await Step25_LoadingCadStep.Execute(context, cad.AppCad, runtime, model);
                    await Step30_MergeScenesStep.Execute(context, runtime, cad.HostAppId);
                    await Step35_DoExportStep.Execute(data.ExportParams, context, runtime, model, progressScale);
                }

                await using (var sceneProcessor = await Step40_LaunchSceneProcessorStep.Execute(context, false))
                {
                    await Step45_DoImportStep.Execute(context, sceneProcessor.AppEditor, progressScale);
                }

                runtime.AnySceneImported = true;
                viewer = await Step50_MoveImportToViewerStep.Execute(context, runtime);
            }

            var sync = await Step55_SyncToCloudStep.Execute(taskRun, context, runtime, viewer);
            var state = sync == vim.Rpc.ResultStatus.Ok
                ? (context.NonBlockingErrorsDuringExport.Count == 0 ? TaskRunStateEnum.Success : TaskRunStateEnum.PartialFailure)
                : TaskRunStateEnum.PartialFailure;

            Statistics.ExecuteTaskEnded(taskRun, context, state, runtime);
            return state;
        }
    }

    /// <summary>
    /// Polls the viewer every second until it says the project is in its white list; false when the viewer
    /// disconnects, says it is not, or the run is aborted.
    /// </summary>
    public static async Task<bool> WaitUntilViewerIsInWhiteListState(AppViewerMirrorClient viewer, ITaskRunContext context, RevisionControl.ProjectItem projectItem)
    {
        var client = RPC.GetClient<IViewer>();
        while (!context.IsAborted && viewer?.IsConnected == true)
        {
            var (result, response) = await client.RequestIsViewerInWhiteList(viewer, viewer, context.Context, new Void());
            if (result != RPC.Result.Ok)
                return false;
            switch (response.State)
            {
                case vim.ViewerRpc.IsInWhiteListState.InWhiteList: return true;
                case vim.ViewerRpc.IsInWhiteListState.NotInWhiteList:
                    Log.Write($"Viewer has not project {projectItem?.Title} in its white list");
                    return false;
            }
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
        return false;
    }
}
