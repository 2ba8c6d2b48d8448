/*
 * Drives the project menu's items. Initialize decides which items are enabled for the platform and
 * startup settings, and wires each click to a screen change, a dialog or an action. Refresh
 * recomputes which items are interactable from the loaded project, login state, project rights and
 * service availability. It also publishes IsImportHotkeyInteractable, so a hotkey can follow the
 * same rule as the Import item. Closing asks whether to save, optionally syncs under a progress
 * prompt, then unloads the project and shows the projects gallery.
 */
using aux;
using ui.common;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using ralveto;

[System.Serializable]
public sealed class ProjectMenuController
{
    [SerializeField] private ExpandableComboBox projectMenuComboBox = default;

    [SerializeField] private Element projectMenuNewProject = default;   // Projects -> New
    [SerializeField] private Element projectMenuOpenProject = default;  // Projects -> Open

    [SerializeField] private Element projectMenuImportSettings = default;
    [SerializeField] private Element projectMenuExportSettings = default;

    [SerializeField] private Element projectMenuImportElement = default; // Project -> Import Model

    [SerializeField] private Element projectMenuRevisions = default; // Project -> Revisions
    [SerializeField] private Element projectMenuCloseElement = default;

    [SerializeField] private Element projectMenuSaveAsElement = default; // Project -> Save As
    [SerializeField] private Element projectMenuExportIFCElement = default; // Exports -> Export IFC
    [SerializeField] private Element projectMenuExportToExeElement = default; // Exports -> Export Exe file
    [SerializeField] private Element projectMenuExportToAppElement = default; // Exports -> Export as App (will be hidden temporarily)

    [SerializeField] private Element downloadForFieldElement = default;

    /// <summary>
    /// Written only by Refresh, so it stays false until Refresh first runs.
    /// </summary>
    public bool IsImportHotkeyInteractable { get; private set; }


    public void Refresh()
    {
        Project project = LoadedProject.Instance;

        // Each project-dependent flag is ANDed with isOpen first, so project is never dereferenced
        // when nothing is loaded.
        bool isOpen = project != null;
        bool isChangeOperationAvaliable = !LoadedProject.AllChangeOperationsDisabled();
        bool isExportToIFCAvailable = isOpen && RuntimeProperties.Instance.IsExistsCads;
        bool isUserLogIn = vim.UserInfo.IsLogin;
        bool isSPCoreAvalable = amazon.lib.RevisionControl.IsSPCoreAvalable();
        // Non-local projects qualify; a local project qualifies only if it keeps the revision it
        // had before detaching.
        bool isAvailableInProjectActions = isOpen && (!project.IsLocal || !string.IsNullOrEmpty(project.Params.revisionBeforeDetaching));
        bool isEnable3DImport = isOpen && RuntimeProperties.Instance.IsEnableImport3d;
        bool isWriteMarkerRights = isOpen && project.IsEnable(vim.Marker.OP.Create, true);
        bool isReadSourceFilesRights = isOpen && project.IsEnable(vim.Marker.OP.ExportToCAD, false);

        // Import needs an open project, allowed change operations, the SP core and 3D import
        // enabled together.
        bool canImport = isOpen && isChangeOperationAvaliable && isSPCoreAvalable && isEnable3DImport;
        projectMenuImportElement.Interactable = canImport;
        IsImportHotkeyInteractable = canImport;

        projectMenuSaveAsElement.Interactable = isOpen && isWriteMarkerRights;
        projectMenuExportIFCElement.Interactable = isExportToIFCAvailable && isReadSourceFilesRights;
        projectMenuRevisions.Interactable = isUserLogIn && isAvailableInProjectActions;
        projectMenuCloseElement.Interactable = isOpen;
        // isOpen is not tested directly here because isWriteMarkerRights already includes it.
        projectMenuExportToExeElement.Interactable = isUserLogIn && isWriteMarkerRights && isSPCoreAvalable;
        projectMenuImportSettings.Interactable = isUserLogIn && isAvailableInProjectActions && isChangeOperationAvaliable;
        projectMenuExportSettings.Interactable = isUserLogIn && isAvailableInProjectActions && isChangeOperationAvaliable;
        // The click handler for this item checks for a loaded project again.
        downloadForFieldElement.Interactable = isAvailableInProjectActions;
    }

    /// <summary>
    /// Handlers are added with +=, so each further call registers every click handler again.
    /// </summary>
    public void Initialize()
    {
        if (VRManagerShared.Active)
        {
            projectMenuNewProject.setEnabled(false);
        }

        bool isSPCoreAvailable = amazon.lib.RevisionControl.IsSPCoreAvalable();

        projectMenuNewProject.setEnabled(true);
        projectMenuImportElement.setEnabled(isSPCoreAvailable);
        // IFC export is enabled only in the Windows editor or player, outside binary-consolidated
        // startup, and with the SP core available.
        bool exportIFCAvailable = (Application.platform == RuntimePlatform.WindowsEditor ||
                                   Application.platform == RuntimePlatform.WindowsPlayer) &&
                                  !config.StartupSettings.IsBinaryConsolidated &&
                                  isSPCoreAvailable;
        projectMenuExportIFCElement.setEnabled(exportIFCAvailable);
        projectMenuExportToExeElement.setEnabled(isSPCoreAvailable);
        projectMenuExportToAppElement.setEnabled(false);

        projectMenuNewProject.clickCallback += () => Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.NEW_PROJECT_SCREEN;
        projectMenuOpenProject.clickCallback += () => Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN;

        projectMenuImportSettings.clickCallback += () => Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;
        projectMenuExportSettings.clickCallback += () => Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.PROJECT_EXPORT_SETTINGS_SCREEN;

        projectMenuImportElement.clickCallback += Import;

        projectMenuRevisions.clickCallback += () => Singleton<ui.screens.ProjectRevisionsScreen>.Instance.Show();
        projectMenuCloseElement.clickCallback += CloseOpenedProject;

        projectMenuSaveAsElement.clickCallback += ProjectHelper.ShowSaveAsDialog;
        projectMenuExportIFCElement.clickCallback += ProjectHelperShared.ShowExportToIFCDialog;
        projectMenuExportToExeElement.clickCallback += ProjectHelperShared.ShowExportToExeDialog;
        downloadForFieldElement.clickCallback += () =>
        {
            // Checked at click time because the project may have been closed since the last
            // Refresh.
            if (LoadedProject.Instance == null) return;
            ProjectHelperShared.LoadFullCache(LoadedProject.Instance);
        };

        bool isProjectBinaryConsolidated = config.StartupSettings.IsBinaryConsolidated;
        // Can only turn the toggle off: it stays enabled only if it already was and startup is not
        // binary consolidated.
        projectMenuComboBox.ToggleButon.setEnabled(!isProjectBinaryConsolidated && projectMenuComboBox.ToggleButon.enabled);
    }

    /// <summary>
    /// Cancel keeps the project open. Yes shows a progress prompt and syncs; if the prompt returns
    /// false, or the app token is cancelled after the sync, it returns without closing. Any other
    /// decision skips straight to unloading.
    /// </summary>
    private async void CloseOpenedProject()
    {
        if (LoadedProject.Instance == null) return;

        @async.UserDecisionEnum userDecision = await ProjectOpener.Instance.IsSaveProjectChanges();

        if (userDecision == @async.UserDecisionEnum.Cancel) return;

        if (userDecision == @async.UserDecisionEnum.Yes)
        {
            var progressCaption = string.Format(UserText.UploadingChangesFor, LoadedProject.Instance.Title);
            bool shouldSynk = await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(progressCaption, "", 0, true);
            if (!shouldSynk) return;

            await ProjectOpener.Instance.SyncLoadedOp(true, true);

            if (vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested) return;
        }

        // Unloading is awaited so the gallery is shown only after the project is reset.
        await LoadedProject.ResetIfLoaded();
        SingletonShared<IPlatformSpecific>.Instance.ShowProjectsGalleryScreen();
    }

    public void Import()
    {
        ProjectHelperShared.ShowImportNewSourceDialog();
    }
}
