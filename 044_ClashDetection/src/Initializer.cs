using System.Linq;
using ui.screens;
using UnityEngine;
using UnityEngine.Serialization;
using V50;
using Split;
using ClashDetection;
using aux;
using section;

/// <summary>
/// Creates the app's controllers once at scene start and drives per-frame ticks for click handling
/// and undo/redo.
/// </summary>
public class Initializer : MonoBehaviour
{
    Clicks3D clciker;

    void Start()
    {
        // Cached here so Update does not look the instance up every frame.
        clciker = Clicks3D.Instance;

        input2.Input2.CreateInstance();

        SectionCutManager.CreateInstance();
        SceneScreenLogic.CreateInstance();

        SheetFullscreenLogic.CreateInstance();
        ManageStampsLogic.CreateInstance();

        SheetsTagsCollector.CreateInstance();
        SheetSourceFileCollector.CreateInstance();
        LastSheetRevisionUpdateDatesCollector.CreateInstance();
        StampsMode3DPresenter.CreateInstance();
        Stamps.CreateInstance();
        cde.Gallery.CreateInstance();

        //embedded_viewer
        embedded_viewer.Controller.CreateInstance();
        SimpleWaitingWindowLogic.CreateInstance();
        SelectLinksForReload3D.CreateInstance();
        ShowSingleClashTestRevision.CreateInstance();
        ShowMultiClashTestRevision.CreateInstance();
        ShowArchivedClashTestsScreen.CreateInstance();
        SceneAndSchedulerV5.CreateInstance();
        UserPropertiesManager.CreateInstance();
        Properties.PropertiesController.CreateInstance();
        AppearanceTemplatesController.CreateInstance();
        UndoRedo3D.CreateInstance();
        ProjectRevisionsScreenLogic.CreateInstance();
        TrackingViewRecorderScreenLogic.CreateInstance();
        integration.IntegrationListScreenLogic.CreateInstance();

        integration.forge.ForgeIntegrationScreenLogic.CreateInstance();
        integration.procore.ProcoreIntegrationScreenLogic.CreateInstance();
        integration.box.ConnectBoxFolderScreen.CreateInstance();
        integration.sharepoint.EnterSharepointURLScreenLogic.CreateInstance();
        integration.sharepoint.ConnectSharepointLibrariesScreenLogic.CreateInstance();
        integration.asite.SelectAsiteRegionScreenLogic.CreateInstance();
        integration.asite.AsiteIntegrationScreenLogic.CreateInstance();

        settings.transfer.import.ImportSettingsScreenLogic.CreateInstance();
        settings.transfer.export.ExportSettingsScreenLogic.CreateInstance();

        IssueTagsEditScreenLogic.CreateInstance();
        GridsController.CreateInstance();
        tools.ConnectionContextWindow.DynamicResourcesController.CreateInstance();
        SuggesionContextMenu.Controller.CreateInstance();      
        ui.screens.LoginScreen.Controller.CreateInstance();
        ui.screens.ProfileScreen.Controller.CreateInstance();
        ui5.ShareProjectScreen2.Controller.CreateInstance();
        ui5.VisualSettingsScreen.Controller.CreateInstance();
        ui5.ProjectOptimizationScreen.Controller.CreateInstance();
        ui5.ProjectPropertiesSettingsScreen.Controller.CreateInstance();
        ui5.AboutScreen.Controller.CreateInstance();
        ui5.NewProjectScreen.Controller.CreateInstance();

        login.DeviceLimitScreen.Controller.CreateInstance();
        IssueFadeDistanceController.CreateInstance();
        ClashDetection.RuntimeClashViewSettingsController.CreateInstance();
        ClashDetection.ClashDetectionWindowController.CreateInstance();
        ApplicationQuitter.CreateInstance();

        LogAfterAppStarts.CreateInstance();
        ui.screens.SceneAndScheduler.LoadUnloadComponent.CreateInstance();

        // Runs last, after all controllers above exist.
        CurrentSheetGlobalContext.Instance.Initialize();
    }

    void Update()
    {
        // Click handling ticks before undo/redo within the same frame.
        clciker.Tick();

        UndoRedo3D.Instance.Tick();
    }

    void LateUpdate()
    {
        // LateTick runs after every Update, so changes made during the frame are already applied.
        UndoRedo3D.Instance.LateTick();
    }

    /// <summary>
    /// Available from the component's context menu in the editor to test a deep link copied to the
    /// clipboard.
    /// </summary>
    [ContextMenu("HandleDeepLinkFromCopyBuffer")]
    void HandleDeepLinkFromCopyBuffer()
    {
        var str = ClipboardHelper.GetTextToPaste();

        if (!string.IsNullOrEmpty(str))
        {
            if (str.Contains("redirect?url="))
            {
                // Keeps only the text after the last redirect marker, so a wrapped link is
                // unwrapped; a link without the marker passes through unchanged.
                str = str.Split("redirect?url=").Last();
            }

            DeepLinksManager.HandleDeepLink(str);
        }
    }
}
