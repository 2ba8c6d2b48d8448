/*
 * Opens a project and makes it the current one, then loads its scene. makeCurrentAsync runs a
 * fixed chain: sync, user properties, revision restore, a second sync, info refresh, locking,
 * sheet metadata, scene download, then markers, and stops at the first failure. Failures before
 * the scene step dispose the project and show the result, while later failures close through
 * LoadedProject.CloseIfErrOpenScene instead. LoadSceneAsync wraps the scene load, normalises the
 * scene state and waits for the tree model to go idle. setVisualOperationsAsync links the
 * context's cancellation to a tree-model cancel token.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using ralveto;
using vim.AppOp;
using vim.AppOp;

public sealed partial class ProjectOpener : MonoBehaviour
{
    public async Task<amazon.lib.ResultInfo> makeCurrentAsync(string title, ProjectReference reference, int revision, vim.AppOp.Context ctx, IInteractableProgressReporter pr)
    {
        using var sw = ralveto.Utils.LogStopwatch.New("project.MakeCurrent");
        (pr.ProgressMiddle as ProgressMiddle).ProjectTitle = title;
        pr.Report(new ProgressReporterCmd()
                            .OperationName(aux.UserText.MakeCurrent)
                            .Information(string.Empty)
                            .SetProgress(0.0f));

        // The first Sync gets no project and the requested revision; its child progress weights
        // (0.1, 0.1, 0.2, 0.2, 0.2, about 0.2) add up to roughly the whole bar.
        var (result, project_, isOfflineOpen) = await Sync(ctx, pr.CreateChild(0.1f), null, reference, revision, false, true);
        if (!result.IsOk)
        {
            await showOperationResult(pr, result, title, reference);
            return result;
        }

        var project = project_;
        project.Prj4_selectViewerRevision();

        result = await amazon.lib.RevisionControl.RequestUserPropsAsync(ctx, pr.CreateChild(0.1f), project, revision);
        if (!result.IsOk)
        {
            project.Dispose();
            await showOperationResult(pr, result, title, reference);
            return result;
        }

        result = project.UserProps.Open(project, SQLiteIcu.ActionInit, false);

        if (!result.IsOk)
        {
            project.Dispose();
            await showOperationResult(pr, result, title, reference);
            return result;
        }

        result = project.UserProps.RestoreRevision(revision);
        if (!result.IsOk)
        {
            // UserProps.Open succeeded at this point, so this and every later early exit resets
            // the user properties before disposing the project.
            project.UserProps.Reset();
            project.Dispose();
            await showOperationResult(pr, result, title, reference);
            return result;
        }

        result = project.RestoreRevision(revision);
        if (!result.IsOk)
        {
            project.UserProps.Reset();
            project.Dispose();
            await showOperationResult(pr, result, title, reference);
            return result;
        }

        (result, project_, isOfflineOpen) = await Sync(ctx, pr.CreateChild(0.2f), project, reference, -1, true, false);
        // The second Sync passes the now-opened project with revision -1 and both flags reversed.
        if (!result.IsOk)
        {
            project.UserProps.Reset();
            project.Dispose();
            await showOperationResult(pr, result, title, reference);
            return result;
        }

        result = await LoadedProject.refreshProjectInfoAsync(ctx, reference);
        if (!result.IsOk)
        {
            project.UserProps.Reset();
            project.Dispose();
            await showOperationResult(pr, result, title, reference);
            return result;
        }

        await SelectRevisonAndLock(ctx, project, -1);
        result = await amazon.lib.RevisionControl.RequestSheetsMetaAsync(ctx, pr.CreateChild(0.2f), project, project.GetListSheets());
        // Only an Offline result stops here; any other failure from the sheet metadata request
        // carries on to the scene download.
        if (result.res == amazon.lib.Result.Offline)
        {
            LoadedProject.CloseIfErrOpenScene(project);

            return result;
        }

        await Task.Yield();
        await Task.Yield();

        var sceneResult = await DownloadAndOpenScene(ctx, pr.CreateInteractableChild(0.2f), project, title);
        if (!sceneResult.IsOk)
        {
            LoadedProject.CloseIfErrOpenScene(project);
            return sceneResult;
        }

        var markersResult = await OpenAndSyncMarkers(ctx, pr.CreateInteractableChild(0.20000005f), project);
        if (!markersResult.IsOk)
        {
            // Marker failures also close the marker project before the scene is closed.
            Marker.api.CloseProject();
            LoadedProject.CloseIfErrOpenScene(project);
            return markersResult;
        }

        LoadedProject.SetLoaded(project);

        // Returns the sheet-metadata result, since the scene and marker results are only returned
        // when they fail.
        return result;
    }

    public async Task<amazon.lib.ResultInfo> LoadSceneAsync(vim.AppOp.Context ctx, bool isSilentMode, vim.AppOp.IInteractableProgressReporter pr, bool saveHeadsLoadStateForProject, SViewPoint5 savedView = null, Action manyModelsErrorHandler = null)
    {
        var result = await loadSceneImplAsync(ctx, isSilentMode, pr, saveHeadsLoadStateForProject, savedView, manyModelsErrorHandler);

        // Any state other than Loaded, for example from a load that stopped partway, is reset to
        // NotLoaded.
        if (SceneLoader.Instance.SceneState != SceneLoader.StateEnum.Loaded)
        {
            SceneLoader.Instance.SceneState = SceneLoader.StateEnum.NotLoaded;
        }

        await Task.Yield();

        // When Handle or TreeModel is null the comparison is false, so the loop ends at once.
        while (SceneBuilder.Handle?.TreeModel?.IsBusy == true)
        {
            await Task.Yield();
        }
        
        return result;
    }

    public async Task setVisualOperationsAsync(vim.AppOp.Context ctx, List<SceneBuilder.VisualOperation> visualOperations)
    {
        var setVisualCancelToken = new SceneBuilder.TreeModelCancelToken();
        // The registration is disposed after the await, so a later cancellation of ctx no longer
        // reaches the tree model.
        using (ctx.CancellationToken.Register(() => ((SceneBuilder.ISceneProps)SceneBuilder.Instance.TreeModel).Cancel(setVisualCancelToken)))
        {
            await HelperV5.SetVisualOperationsAsync(false, visualOperations, setVisualCancelToken, 0d);
        }
    }
}
