/*
 * Fills the project info popup from one ProjectItem and routes its buttons to open, download,
 * delete, clear-cache and unsubscribe actions. The view is fetched from its singleton on each
 * access. View handlers are attached and detached inside the base class's Subscribe and
 * Unsubscribe hooks. RefreshView repaints from a RefreshData snapshot. Actions that succeed in
 * removing or emptying the project call FireRevertStateRequest to leave the popup.
 */
using application.logic;
using aux;
using System;
using vim;
using static amazon.lib.RevisionControl;

namespace CyteMex
{
    public sealed class ProjectInfoController : ProjectInfoControllerBase
    {
        private ProjectInfoView View
        {
            get { return Singleton<ProjectInfoView>.Instance; }
        }

        protected override bool IsViewVisible
        {
            get { return View.IsVisible.Value; }
            set { View.IsVisible.Value = value; }
        }

        public ProjectInfoController(ProjectItem projectItem, Action hideAction) : base(projectItem, hideAction)
        {
            // Picking another link preset repaints the popup with the new selection.
            SelectedLinkPresetId.OnChanged += (string _) => RefreshView();
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            SubscribeToView();
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            UnsubscribeFromView();
        }

        private void SubscribeToView()
        {
            View.OnHideClicked += HandleHideButtonClicked;
            View.OnOpenClicked += HandleOpenProjectButtonClicked;
            View.OnSelectedPresetChanged += HandleLinkPresetChanged;
            View.OnDownloadForFieldClicked += HandleDownloadForField;
            View.OnDeleteLocalDataClicked += HandleDeleteDataButtonClicked;
            View.OnUnsubscribeClicked += HandleUnsubscribeButtonClicked;
        }

        private void UnsubscribeFromView()
        {
            View.OnHideClicked -= HandleHideButtonClicked;
            View.OnOpenClicked -= HandleOpenProjectButtonClicked;
            View.OnSelectedPresetChanged -= HandleLinkPresetChanged;
            View.OnDownloadForFieldClicked -= HandleDownloadForField;
            View.OnDeleteLocalDataClicked -= HandleDeleteDataButtonClicked;
            View.OnUnsubscribeClicked -= HandleUnsubscribeButtonClicked;
        }

        protected override void RefreshView()
        {
            // Painting is skipped while the popup is hidden.
            if (!IsViewVisible)
            {
                return;
            }

            // Finds the preset by GUID. The result is null when the list is missing or no GUID
            // matches.
            var selectedLinkPreset = linkPresets?.Find(preset => preset.GUID == (string)SelectedLinkPresetId);

            var refreshData = new ProjectInfoView.RefreshData
            {
                projectTitle = projectItem?.Title,

                isPreviewRequestActive = IsPreviewRequestActive,
                preview = Preview as UnityEngine.Texture2D,

                storageType = projectItem.GetStorageTypeForProject(),
                cloudStatus = projectItem.GetCloudStatusForProject(),

                creationDate = projectItem is { IsCloud: true, IsValidCloud: true }
                    ? projectItem.GetProjectCreationDate()
                    : null,

                modificationDate = projectItem is { IsCloud: false } or { IsValidCloud: true }
                    ? projectItem.GetProjectLastModificationDate()
                    : null,

                ownerFullName = projectItem is { IsCloud: true, IsValidCloud: true }
                    ? projectItem.GetProjectOwner()
                    : null,

                licenseTitle = projectItem is { IsCloud: true, IsValidCloud: true }
                    ? projectItem.GetProjectLicenseTitle()
                    : null,

                lastCacheCompletenessDate = projectItem?.CacheLastLoadFull ?? DateTime.MinValue,
                isLinkPresetsRequestActive = IsLinksRequestActive,
                selectedLinkPreset = selectedLinkPreset,
                linkPresets = linkPresets,

                hasCache = projectItem.HasCache,
                isCacheSizeRequestActive = IsCacheSizeRequestActive,
                cacheSize = cacheSize,

                canDeleteLocalData = projectItem.CanDeleteLocalData(),
                canUnsubscribeFrpmProject = projectItem.CanUnsubscribeFromProject(),
                canArchiveProject = projectItem.CanArchiveProject()
            };

            View.Repaint(refreshData);
        }

        protected override void ResetScroll()
        {
            View.ResetScroll();
        }

        private void HandleLinkPresetChanged(ProjectSelectedLinksPreset preset)
        {
            SelectedLinkPresetId.Value = preset.GUID;
        }

        private void HandleHideButtonClicked()
        {
            FireRevertStateRequest();
        }

        private void HandleDownloadForField()
        {
            aux.ProjectHelperShared.LoadFullCache(projectItem.Reference, projectItem.Title);
        }

        private void HandleOpenProjectButtonClicked()
        {
            aux.ProjectHelper.TryToOpenProjectItem(projectItem);
        }

        /// <summary>
        /// Cloud projects only have their cache cleared. Local projects, and a null item, go
        /// through deletion.
        /// </summary>
        private void HandleDeleteDataButtonClicked()
        {
            (projectItem?.IsCloud == true
                ? (Action)ClearCache
                : DeleteProject)();
        }

        /// <summary>
        /// Unsubscribes when the project allows it, and otherwise deletes it instead.
        /// </summary>
        private void HandleUnsubscribeButtonClicked()
        {
            (projectItem.CanUnsubscribeFromProject()
                ? (Action)UnsubscribeFromProject
                : DeleteProject)();
        }

        private void ClearCache()
        {
            ClearCachePopup.Instance.Show(projectItem?.Title, async (options) =>
            {
                // The popup closes only if clearing succeeded and the item is neither a valid
                // cloud project nor still clearable. For example, a successful clear of a valid
                // cloud project keeps the popup open.
                if ((await projectItem.ClearCacheAsync(options)).IsOk
                    && projectItem.IsValidCloud == false
                    && projectItem.CanClearCache() == false)
                {
                    FireRevertStateRequest();
                }
            });
        }

        private async void DeleteProject()
        {
            // A failed deletion leaves the popup open.
            if ((await DeleteProjectAsync()).IsOk)
            {
                FireRevertStateRequest();
            }
        }

        private async void UnsubscribeFromProject()
        {
            if ((await UnsubscribeFromProjectAsync()).IsOk)
            {
                FireRevertStateRequest();
            }
        }
    }
}
