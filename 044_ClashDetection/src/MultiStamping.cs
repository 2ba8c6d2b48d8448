/*
 * Creates one issue marker per entity in a list, each with its own screenshot framed on that
 * entity. Process saves the section cut, switches three display settings and sets camera-area
 * margins, and holds undo-ignore and keep-camera scopes. For each entity it then frames the camera
 * and section box on it, selects it, may isolate it, waits briefly for scene streaming, reads a
 * frame and passes it to CreateStamp. The local CleanOnComplitClear undoes the saved state and
 * frees the reused textures before each return.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using aux;
using amazon.lib;
using static vim.AppOp.ResourceGuard;
using EntityID = ralveto.Project.Props5.EntityID;
using System.Diagnostics;
using vim.AppOp;
using settings;

public static class Multistamping
{
    /// <summary>
    /// Upper bound, in seconds, that WaitForSceneStreamingFinish waits for streaming before
    /// capturing anyway.
    /// </summary>
    const int WAIT_FOR_SCREENSHOT_IN_SEC = 2;
    /// <summary>
    /// Margins that PrepareForScreenshot computes and connects to CameraArea, shrinking the camera
    /// area toward the screenshot size below.
    /// </summary>
    static readonly EventedProperty<RectOffsetStruct> cameraConnection = new();

    /// <summary>
    /// Target capture size in pixels, used only to derive those margins.
    /// </summary>
    const int screenshotWidth = 1536;
    const int screenshotHeight = 1152;

    /// <summary>
    /// Returns ResultInfo.Ok when the loop ends, UserCancel when a cancellation token fires, or a
    /// converted tree-model error when visual operations fail. Stamps already created before a
    /// failure are kept.
    /// </summary>
    public static async Task<ResultInfo> Process<T>(NN<T> stampP, List<EntityID> entities, vim.AppOp.Context ctx, IProgressReporter pr) where T : IStampDataForCreation
    {
        // Captured before the cut is cleared so that CleanOnComplitClear can put it back on every
        // exit.
        var saveCut = SectionCutSave.GetCurrent();

        SceneBuilder.ClearSectionCut();
        var keepCamera = new CameraOptimizer.KeepCameraOnProgressScreen();

        // Kept open for the whole run and disposed only in CleanOnComplitClear.
        var undoIgnore = V50.UndoRedo3D.Instance.GetIgnoreChangesDisposable();

        T stampData = stampP.nn;
        // A single template, created once, is shared by every stamp in the batch.
        NN<IssueTemplateData> template = stampData.CreateIssueTemplate(null);

        SceneBuilder sceneBuilder = SceneBuilder.Instance;
        SceneBuilder.ITreeModel treeModel = sceneBuilder?.TreeModel;
        var visualOperations = treeModel?.GetVisualOperations();
        var oldSettingsContext = PrepareForScreenshot(treeModel);

        SceneBuilder.CollectChangedVisualState collectState;
        Texture2D syncScreenShot = null;
        RenderTexture syncRenderTexture = null;

        int pos = 0;
        bool thereIsVolumeChanges = false;
        for (int i = 0; i < entities.Count; ++i)
        {
            EntityID rwId = entities[i];
            {
                // Progress is reported before pos is incremented, so with 4 entities it reads 0,
                // 0.25, 0.5 and 0.75, then 1.0 after the loop.
                ProgressHelperShared.ReportProgress(pr, ((float)pos) / entities.Count);
                pos++;

                if (treeModel == null)
                    break;

                ProgressHelperShared.ReportOperation(pr, string.Format(UserText.CreatingStampsProcess, pos));

                Singleton<SectionBoxModel>.Instance.Clear();

                // Set when the previous entity's isolation changed visibility, so the visual
                // operations are reapplied before the next entity is framed.
                if (thereIsVolumeChanges)
                {
                    thereIsVolumeChanges = false;
                    var res = await HelperV5.SetVisualOperationsAsync(true, ctx.CancellationToken, visualOperations, true);
                    CancellationToken appTokenForCancel = App.Token;
                    if (appTokenForCancel.IsCancellationRequested)
                    {
                        CleanOnComplitClear(saveCut);
                        return ResultInfo.UserCancel;
                    }
                    else if (res != SceneBuilder.TreeModelResult.Ok)
                    {
                        CleanOnComplitClear(saveCut);
                        return new ResultInfo(HelperV5.TreeModelResult2amazonLibResult(res), null, null);
                    }
                }

                // The camera transform produced here is stored in the stamp, so it must match the
                // frame captured further down.
                CameraFocusOnObjectShared.GetBestCameraPosition(treeModel, rwId, out CameraFocusOnObjectShared.PinAndCamera pinAndCamera);
                CameraFocusOnObjectShared.SetSectionBox(treeModel, rwId);
                CameraFocusOnObjectShared.SetCamera(pinAndCamera, out vim.Marker.CameraTransform cameraTransform);

                // Disposed on every branch below before the streaming wait, either inside the
                // isolate branch or in the fallback block.
                collectState = new SceneBuilder.CollectChangedVisualState(false);

                treeModel.UnSelectedAll();
                treeModel.SetIsSelected(rwId, true);

                bool stateApplied = false;

                if (pinAndCamera.isolate)
                {
                    // Isolation runs under the project-or-app token rather than ctx's token. Any
                    // change it makes is recorded so the next iteration resets visibility.
                    var (isSomethingChanged, result) = await CameraFocusOnObjectShared.TryApplyIsolateOperation(treeModel.GetVisualOperations(), ProjectHelperShared.ProjectOrAppCancellationToken);
                    thereIsVolumeChanges |= isSomethingChanged;
                    CancellationToken appTokenForCancel = App.Token;
                    if (appTokenForCancel.IsCancellationRequested)
                    {
                        CleanOnComplitClear(saveCut);
                        return ResultInfo.UserCancel;
                    }
                    else if (result != SceneBuilder.TreeModelResult.Ok)
                    {
                        collectState.Dispose();
                        stateApplied = true;
                        CleanOnComplitClear(saveCut);
                        return new ResultInfo(HelperV5.TreeModelResult2amazonLibResult(result), null, null);
                    }
                    else
                    {
                        collectState.Dispose();
                        stateApplied = true;
                    }
                }

                if (!stateApplied) 
                {
                    collectState.Dispose();
                    stateApplied = true;
                }

                // Returns when streaming stops, after two seconds, or on cancellation; the tokens
                // are checked right after.
                await WaitForSceneStreamingFinish(sceneBuilder, ctx.CancellationToken);

                CancellationToken appToken = App.Token;
                if (appToken.IsCancellationRequested || ctx.CancellationToken.IsCancellationRequested)
                {
                    CleanOnComplitClear(saveCut);
                    return ResultInfo.UserCancel;
                }

                Texture2D texture;
                // The capture is taken inside the RenderAllMode scope, which is disposed straight
                // after it.
                using (new SceneBuilder.RenderAllMode())
                {
                    texture = TakeSynchronousScreenshot(); //Маркер должен быть сделан из точно такого же укадра (или вырезанного по идентичным размерам) как камера выбирается (иначе ошибка FocusObject)
                }
                LocalTexture screenshot = null;
                // When no texture is returned, the stamp is still created with a null screenshot.
                if(texture != null)
                {
                    screenshot = new LocalTexture(TextureOperations.Scale2FitIfLargerForIssue(texture));
                }

                // The section box is cleared after the capture and before the stamp is created.
                Singleton<SectionBoxModel>.Instance.Clear();

                await CreateStamp(ctx.CancellationToken, template, pinAndCamera, cameraTransform, rwId, screenshot);

                // Yields once so each iteration gives control back before the next entity is
                // processed.
                await Task.Yield();
            }
        }

        ProgressHelperShared.ReportProgress(pr, 1.0f);

        CleanOnComplitClear(saveCut);

        return ResultInfo.Ok;

        // Safe to call more than once: each resource is set to null after release, and the
        // settings are restored from the stored values.
        void CleanOnComplitClear(SectionCutSave saveCut)
        {
            SectionCutSave.Restore(saveCut);
            undoIgnore?.Dispose();
            undoIgnore = null;
            if (keepCamera != null)
            {
                keepCamera.Dispose();
                keepCamera = null;
            }

            RestoreFromScreenshots(oldSettingsContext);

            if (syncRenderTexture != null)
            {
                TextureHelper.ReleaseRenderTexture(syncRenderTexture);
                syncRenderTexture = null;
            }
            if (syncScreenShot != null)
            {
                TextureHelper.DestroyTexture(syncScreenShot);
                syncScreenShot = null;
            }
        }

        // The render texture is allocated once at native screen size. The readback texture is
        // recreated only when the camera rectangle changes size, and the same instance is returned
        // each time, so its pixels are overwritten on the next capture.
        Texture2D TakeSynchronousScreenshot()
        {
            RectInt cameraRect = LSingleton<CameraArea>.Instance.GetCurrentRectInScreen_TopY0();
            if (syncRenderTexture == null)
            {
                syncRenderTexture = TextureHelper.GetRenderTexture("MulltiStamp render texture", false, UnityHelpersShared.NativeScreenWidth, UnityHelpersShared.NativeScreenHeight, 24);
            }

            if (syncScreenShot == null || syncScreenShot.width != cameraRect.width || syncScreenShot.height != cameraRect.height)
            {
                if (syncScreenShot != null)
                {
                    TextureHelper.DestroyTexture(syncScreenShot);
                }
                syncScreenShot = TextureHelper.CreateEmpty("MulltiStamp texture", cameraRect.width, cameraRect.height, TextureFormat.RGB24, false);
            }

            ScreenshotMaker.RenderToTarget(UnityHelpersShared.Camera3d, syncRenderTexture, () =>
            {
                // Copies only the camera-area rectangle of the rendered target into the origin of
                // the readback texture.
                syncScreenShot.ReadPixels(new Rect(cameraRect.x, cameraRect.y, cameraRect.width, cameraRect.height), 0, 0);
            });

            return syncScreenShot;
        }
    }

    /// <summary>
    /// Polls once per Task.Yield until SceneStreamingInProgress is false, the timeout passes
    /// (logging a warning), or the token is cancelled. The elapsed time is logged every time.
    /// </summary>
    static async Task WaitForSceneStreamingFinish(SceneBuilder sceneBuilder, CancellationToken cancellationToken)
    {
        var watchScr = Stopwatch.StartNew();
        var waitTimeout = TimeSpan.FromSeconds(WAIT_FOR_SCREENSHOT_IN_SEC);
        sceneBuilder.renderDisableScreenshotRequest(true);
        while (!cancellationToken.IsCancellationRequested)
        {
            if (sceneBuilder.SceneStreamingInProgress == false)
            {
                break;
            }
            if (watchScr.Elapsed > waitTimeout)
            {
                Log.Warning($"Skip wait SceneStreamingInProgress for stamp after {WAIT_FOR_SCREENSHOT_IN_SEC} sec");
                break;
            }
            await Task.Yield();
        }
        watchScr.Stop();
        Log.Write($"screenshot w8 took {watchScr.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Reads the current visual operations and selection names for the entity. When none are
    /// returned, no marker is created and nothing is reported. The same screenshot serves as both
    /// the issue image and the background.
    /// </summary>
    static async Task CreateStamp(CancellationToken cancelToken, NN<IssueTemplateData> template, CameraFocusOnObjectShared.PinAndCamera pinAndCamera, vim.Marker.CameraTransform cameraTransform, EntityID id, ITextureObject screenshot)
    {
        var ops = await MarkersHelperShared.GetCurrentVisualOpsAndSelectionData(cancelToken, true, id, pinAndCamera.isolate, false);
        if (ops.HasValue)
        {
            Markers2.IssueCreateData issueData = new()
            {
                templateDataNN = template,
                issuePos = pinAndCamera.pinPos,
                sceneCameraTransform = cameraTransform,
                createdByHelper = Markers2.CreatedByHelper.MULTI_STAMP,
                visual_operations = ops.Value.Item1,
                selectionNames = ops.Value.Item2,

                issueScreenshot = new(screenshot, true),
                textureBackground = new(screenshot, issue.BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN),

            };
            await Singleton<Markers2>.Instance.UserFinishedMarkerCreation(cancelToken, issueData);
        }
    }

    /// <summary>
    /// Stores the three display settings for RestoreFromScreenshots, then hides issue bubbles and
    /// shows grids in LogicalPict mode for the captures.
    /// </summary>
    static StoredContext PrepareForScreenshot(SceneBuilder.ITreeModel treeModel)
    {
        List<EntityID> ids = new();
        treeModel.GetAllSelected(ids);

        settings.ApplicationOptions settings = Singleton<SettingsService>.Instance.CurrentSettings;

        var context = new StoredContext()
        {
            ShowIssueBubblesIn3D = settings.ShowIssueBubblesIn3D.Value,
            ShowGridsIn3D = settings.ShowGridsIn3D.Value,
            GridsIn3DMode = settings.GridsIn3DMode.Value,
        };

        settings.ShowIssueBubblesIn3D.Value = false;
        settings.ShowGridsIn3D.Value = true;
        settings.GridsIn3DMode.Value = GridsIn3DMode.LogicalPict;

        int winW = UnityHelpersShared.NativeScreenWidth;
        int winH = UnityHelpersShared.NativeScreenHeight;

        float saveUIbtw = LSingleton<CameraArea>.Instance.GetMarginsMultiplier();

        // Margins split the spare screen space evenly on both sides, divided by the margins
        // multiplier. With a width of 1920 and a multiplier of 1, each side gets (1920-1536)/2 =
        // 192. With a height of 1080, the negative result is clamped to 0.
        int sH = Mathf.Max(0, Mathf.RoundToInt((winW - screenshotWidth) / (2 * saveUIbtw)));
        int sV = Mathf.Max(0, Mathf.RoundToInt((winH - screenshotHeight) / (2 * saveUIbtw)));

        cameraConnection.Value = new RectOffsetStruct(sH, sH, sV, sV);
        CameraArea.ConnectHandlerS(cameraConnection);

        return context;
    }

    /// <summary>
    /// Writes back only the three values captured by PrepareForScreenshot.
    /// </summary>
    static void RestoreFromScreenshots(StoredContext context)
    {
        settings.ApplicationOptions settings = Singleton<SettingsService>.Instance.CurrentSettings;

        settings.ShowIssueBubblesIn3D.Value = context.ShowIssueBubblesIn3D;
        settings.ShowGridsIn3D.Value = context.ShowGridsIn3D;
        settings.GridsIn3DMode.Value = context.GridsIn3DMode;
        
    }

    /// <summary>
    /// Holds the settings values that were in force before the batch, so they can be restored
    /// afterward.
    /// </summary>
    struct StoredContext
    {
        public bool ShowIssueBubblesIn3D;
        public bool ShowGridsIn3D;
        public settings.GridsIn3DMode GridsIn3DMode;
    }
}
