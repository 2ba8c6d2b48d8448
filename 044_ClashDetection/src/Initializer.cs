/*
 * Bootstraps the application at Start by creating a long list of singletons in the order listed,
 * then initializes CurrentSheetGlobalContext once all of them exist. Each frame it ticks the
 * Clicks3D instance and UndoRedo3D. UndoRedo3D also gets a LateTick after every Update of the
 * frame. An inspector context-menu command feeds clipboard text to the deep-link handler.
 */
using System.Linq;
using ui.screens;
using UnityEngine;
using UnityEngine.Serialization;
using V50;
using Split;
using ClashDetection;
using aux;
using section;

public class Initializer : MonoBehaviour
{
    /// <summary>
    /// Cached once in Start so Update avoids the Instance lookup every frame; Unity runs Start
    /// before the first Update, so it is set by then.
    /// </summary>
    Clicks3D clciker;

    void Start()
    {
        clciker = Clicks3D.Instance;

        LSingleton<input2.Input2>.CreateInstance();

        LSingleton<SectionCutManager>.CreateInstance();
        LSingleton<SceneScreenLogic>.CreateInstance();

        LSingleton<SheetFullscreenLogic>.CreateInstance();
        LSingleton<ManageStampsLogic>.CreateInstance();

        LSingleton<SheetsTagsCollector>.CreateInstance();
        LSingleton<SheetSourceFileCollector>.CreateInstance();
        LSingleton<LastSheetRevisionUpdateDatesCollector>.CreateInstance();
        LSingleton<StampsMode3DPresenter>.CreateInstance();
        LSingleton<Stamps>.CreateInstance();
        LSingleton<cde.Gallery>.CreateInstance();

        //embedded_viewer
        LSingleton<embedded_viewer.Controller>.CreateInstance();
        LSingleton<SimpleWaitingWindowLogic>.CreateInstance();
        LSingleton<SelectLinksForReload3D>.CreateInstance();
        LSingleton<ShowSingleClashTestRevision>.CreateInstance();
        LSingleton<ShowMultiClashTestRevision>.CreateInstance();
        LSingleton<ShowArchivedClashTestsScreen>.CreateInstance();
        LSingleton<SceneAndSchedulerV5>.CreateInstance();
        LSingleton<UserPropertiesManager>.CreateInstance();
        LSingleton<Properties.PropertiesController>.CreateInstance();
        LSingleton<AppearanceTemplatesController>.CreateInstance();
        // UndoRedo3D must be created here because Update and LateUpdate call UndoRedo3D.Instance
        // every frame.
        LSingleton<UndoRedo3D>.CreateInstance();
        LSingleton<ProjectRevisionsScreenLogic>.CreateInstance();
        LSingleton<TrackingViewRecorderScreenLogic>.CreateInstance();
        LSingleton<integration.IntegrationListScreenLogic>.CreateInstance();

        LSingleton<integration.forge.ForgeIntegrationScreenLogic>.CreateInstance();
        LSingleton<integration.procore.ProcoreIntegrationScreenLogic>.CreateInstance();
        LSingleton<integration.box.ConnectBoxFolderScreen>.CreateInstance();
        LSingleton<integration.sharepoint.EnterSharepointURLScreenLogic>.CreateInstance();
        LSingleton<integration.sharepoint.ConnectSharepointLibrariesScreenLogic>.CreateInstance();
        LSingleton<integration.asite.SelectAsiteRegionScreenLogic>.CreateInstance();
        LSingleton<integration.asite.AsiteIntegrationScreenLogic>.CreateInstance();

        LSingleton<settings.transfer.import.ImportSettingsScreenLogic>.CreateInstance();
        LSingleton<settings.transfer.export.ExportSettingsScreenLogic>.CreateInstance();

        LSingleton<IssueTagsEditScreenLogic>.CreateInstance();
        LSingleton<GridsController>.CreateInstance();
        LSingleton<tools.ConnectionContextWindow.DynamicResourcesController>.CreateInstance();
        LSingleton<SuggesionContextMenu.Controller>.CreateInstance();      
        LSingleton<ui.screens.LoginScreen.Controller>.CreateInstance();
        LSingleton<ui.screens.ProfileScreen.Controller>.CreateInstance();
        LSingleton<ui5.ShareProjectScreen2.Controller>.CreateInstance();
        LSingleton<ui5.VisualSettingsScreen.Controller>.CreateInstance();
        LSingleton<ui5.ProjectOptimizationScreen.Controller>.CreateInstance();
        LSingleton<ui5.ProjectPropertiesSettingsScreen.Controller>.CreateInstance();
        LSingleton<ui5.AboutScreen.Controller>.CreateInstance();
        LSingleton<ui5.NewProjectScreen.Controller>.CreateInstance();

        LSingleton<login.DeviceLimitScreen.Controller>.CreateInstance();
        LSingleton<IssueFadeDistanceController>.CreateInstance();
        LSingleton<ClashDetection.RuntimeClashViewSettingsController>.CreateInstance();
        LSingleton<ClashDetection.ClashDetectionWindowController>.CreateInstance();
        Singleton<ApplicationQuitter>.CreateInstance();

        Singleton<LogAfterAppStarts>.CreateInstance();
        LSingleton<ui.screens.SceneAndScheduler.LoadUnloadComponent>.CreateInstance();

        // Runs last, after every singleton above has been created.
        CurrentSheetGlobalContext.Instance.Initialize();
    }

    void Update()
    {
        clciker.Tick();

        UndoRedo3D.Instance.Tick();
    }

    void LateUpdate()
    {
        // LateUpdate follows all Update calls in a frame, so LateTick sees the results of this
        // frame's Tick.
        UndoRedo3D.Instance.LateTick();
    }

    /// <summary>
    /// Appears in this component's inspector context menu, so the deep-link path can be run by hand
    /// from the editor.
    /// </summary>
    [ContextMenu("HandleDeepLinkFromCopyBuffer")]
    void HandleDeepLinkFromCopyBuffer()
    {
        var str = ClipboardHelper.GetTextToPaste();

        // Empty or missing clipboard text is ignored.
        if (!string.IsNullOrEmpty(str))
        {
            if (str.Contains("redirect?url="))
            {
                // Keeps only the text after the last "redirect?url=". For example,
                // "host/redirect?url=target" becomes "target".
                str = str.Split(new[] { "redirect?url=" }, System.StringSplitOptions.None).Last();
            }

            DeepLinksManager.HandleDeepLink(str);
        }
    }
}
