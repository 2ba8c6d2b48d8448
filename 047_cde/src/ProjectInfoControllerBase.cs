/*
 * Base for a view controller that shows one project's details and loads its slower extra data in
 * the background: cache size, preview texture and link presets. The constructor restores the
 * stored link preset choice and subscribes to project, connection, license, resolution and
 * language events; each of these refreshes the view or reloads. Show starts at most one load at a
 * time. A root cancellation source, linked to the application token, parents one source per
 * request, and each request clears its own source when it finishes. The IsXRequestActive
 * properties read those sources so the view can show progress.
 */
using System;
using AppOp = vim.AppOp;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon;
using amazon.lib;
using static amazon.lib.RevisionControl;
using aux;
using licenses;
using Localization;
using UnityEngine;
using vim;

public abstract class ProjectInfoControllerBase : IDisposable
{
    protected ProjectItem projectItem;

    /// <summary>
    /// Set when a load starts and cleared when the load finishes or is cancelled; while it is
    /// non-null, no new load starts.
    /// </summary>
    protected CancellationTokenSource extraDataCancelationSource;
    CancellationTokenSource cacheSizeCancelationSource;
    CancellationTokenSource linkPresetsCancelationSource;
    CancellationTokenSource previewCancelationSource;

    Texture _preview;

    protected List<ProjectSelectedLinksPreset> linkPresets;

    /// <summary>
    /// -1 means the size is not known yet; ResetExtraData sets it back to -1 before each load.
    /// </summary>
    protected long cacheSize = -1;
    private event Action OnRevertState;

    /// <summary>
    /// The constructor hooks OnChanged to store the id under the project's cloud id, and values
    /// read from storage are applied with SetValueSilent.
    /// </summary>
    protected readonly EventedProperty<string> SelectedLinkPresetId = new();

    protected ProjectInfoControllerBase(ProjectItem projectItem, Action revertStateAction)
    {
        this.projectItem = projectItem;
        OnRevertState = revertStateAction;

        SelectedLinkPresetId.SetValueSilent(ProjectItemHelperShared.ReadSelectedPresetId(projectItem?.CloudUUID));
        SelectedLinkPresetId.OnChanged += (presetId) =>
        {
            ProjectItemHelperShared.WriteSelectedPresetId(projectItem?.CloudUUID, presetId);
        };

        Subscribe();
    }

    public virtual void Dispose()
    {
        Hide();
        Unsubscribe();
        projectItem = null;
    }

    protected virtual void Subscribe()
    {
        ProjectManager.Instance.RemovedProjects += HandleProjectsRemoved;
        ProjectManager.Instance.ChangedProjects += HandleProjectsChanged;
        amazon.lib.Web.OnConnectionChanged += HandleInternetConnectionChanged;
        LicensesHelper.Instance.OnLicenseStateWasChanged += HandleLicenseChanged;
        Events.Subscribe<ResolutionChange>(HandleResolutionWasChanged);
        LocalizationImpl.Instance.OnLanguageWasChanged += RefreshView;
    }

    protected virtual void Unsubscribe()
    {
        ProjectManager.Instance.RemovedProjects -= HandleProjectsRemoved;
        ProjectManager.Instance.ChangedProjects -= HandleProjectsChanged;
        amazon.lib.Web.OnConnectionChanged -= HandleInternetConnectionChanged;
        LicensesHelper.Instance.OnLicenseStateWasChanged -= HandleLicenseChanged;
        Events.Unsubscribe<ResolutionChange>(HandleResolutionWasChanged);
        LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshView;
    }

    public virtual void Show()
    {
        IsViewVisible = true;
        ResetScroll();
        RequestExtraDataAndRefreshViewAsync().HandleExceptions();
    }

    protected virtual void Hide()
    {
        CancelExtraDataRequests();
        IsViewVisible = false;
    }

    async Task RequestExtraDataAndRefreshViewAsync()
    {
        // A load already running is left to finish rather than starting a second one. This also
        // applies when HandleProjectsChanged calls in during Show's load.
        if (extraDataCancelationSource is not null)
        {
            return;
        }

        // The sources come first so the IsXRequestActive properties report true. The data is
        // cleared next, so the first RefreshView shows the empty loading state.
        InitializeExtraDataRequests();
        ResetExtraData();
        RefreshView();

        await RequestExtraDataAsync();
        // Reached only after all three requests have finished; each has already released its own
        // source, so this mainly drops the root source.
        ReleaseExtraDataRequests();
        RefreshView();
    }

    /// <summary>
    /// Returns each extra field to its unknown value: cache size -1, no preview (the old texture is
    /// released through the Preview setter), no selected preset and no preset list.
    /// </summary>
    protected virtual void ResetExtraData()
    {
        cacheSize = -1;
        Preview = null;
        SelectedLinkPresetId.SetValueSilent(null);
        linkPresets = null;
    }

    protected virtual void InitializeExtraDataRequests()
    {
        // The root source follows the application-wide token and each per-request source is linked
        // to the root, so cancelling either the root or the application stops all three requests.
        extraDataCancelationSource = InitializeExtraDataRequest(ProjectHelperShared.ApplicationCancellationToken);
        cacheSizeCancelationSource = InitializeExtraDataRequest(extraDataCancelationSource.Token);
        previewCancelationSource = InitializeExtraDataRequest(extraDataCancelationSource.Token);
        linkPresetsCancelationSource = InitializeExtraDataRequest(extraDataCancelationSource.Token);
    }

    static CancellationTokenSource InitializeExtraDataRequest(CancellationToken token)
    {
        // Linking with CancellationToken.None adds nothing, so the new source is cancelled only by
        // the given token or by its own Cancel.
        return CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None, token);
    }

    protected virtual void CancelExtraDataRequests()
    {
        // Cancel comes before Dispose so that awaiting requests see the cancellation. Dropping the
        // sources afterwards lets a later Show start a fresh load.
        extraDataCancelationSource?.Cancel();
        ReleaseExtraDataRequests();
    }

    void ReleaseExtraDataRequests()
    {
        extraDataCancelationSource?.Dispose();
        extraDataCancelationSource = null;

        cacheSizeCancelationSource?.Dispose();
        cacheSizeCancelationSource = null;

        previewCancelationSource?.Dispose();
        previewCancelationSource = null;

        linkPresetsCancelationSource?.Dispose();
        linkPresetsCancelationSource = null;
    }

    protected virtual async Task RequestExtraDataAsync()
    {
        // The optional 5-second wait uses the root token, so a cancel during the wait ends the
        // load with TaskCanceledException.
        if (PlatformHelperShared.AreExtraDelaysAllowed)
        {
            await Task.Delay(5000, extraDataCancelationSource.Token);
        }
        // The three requests run concurrently, and each refreshes the view as soon as its own
        // result arrives; WhenAll completes once all of them have finished.
        await Task.WhenAll(
            RequestLinkPresetsAsync(),
            RequestPreviewAsync(),
            RequestCacheSizeAsync()
        );
    }

    async Task RequestCacheSizeAsync()
    {
        cacheSize = await ProjectItemHelperShared.RequestCacheSizeAsync(projectItem.Reference, cacheSizeCancelationSource.Token);
        // Clearing the source before the refresh makes IsCacheSizeRequestActive false when the
        // view redraws; the other two requests follow the same pattern.
        cacheSizeCancelationSource?.Dispose();
        cacheSizeCancelationSource = null;
        RefreshView();
    }

    async Task RequestLinkPresetsAsync()
    {
        (_, linkPresets) = await ProjectInfoHelperShared.RequestLinkPresetsAsync(projectItem?.CloudUUID, linkPresetsCancelationSource.Token);
        // Re-reads the stored preset id once the list has arrived, because ResetExtraData cleared
        // it at the start of the load.
        SelectedLinkPresetId.SetValueSilent(ProjectItemHelperShared.ReadSelectedPresetId(projectItem?.CloudUUID));
        linkPresetsCancelationSource?.Dispose();
        linkPresetsCancelationSource = null;
        RefreshView();
    }

    async Task RequestPreviewAsync()
    {
        Preview = await ProjectItemHelperShared.RequestPreviewAsync(projectItem, previewCancelationSource.Token);
        previewCancelationSource?.Dispose();
        previewCancelationSource = null;
        RefreshView();
    }

    protected bool IsCacheSizeRequestActive
    {
        // True only while the source exists and is not cancelled. A null source (no request, or
        // one already finished) gives null == false, which is false, and a cancelled source also
        // gives false.
        get { return cacheSizeCancelationSource?.IsCancellationRequested == false; }
    }

    protected Texture Preview
    {
        get
        {
            return _preview;
        }

        private set
        {
            // Before it is replaced, the previous texture is passed to UnUse, including when the
            // new value is null.
            if (_preview != null)
            {
                _preview.UnUse();
            }
            _preview = value;
        }
    }

    protected bool IsPreviewRequestActive
    {
        get { return previewCancelationSource?.IsCancellationRequested == false; }
    }

    protected bool IsLinksRequestActive
    {
        get { return linkPresetsCancelationSource?.IsCancellationRequested == false; }
    }

    protected abstract bool IsViewVisible { get; set; }

    protected virtual void HandleInternetConnectionChanged(bool a)
    {
        RefreshView();
    }

    protected abstract void ResetScroll();
    protected abstract void RefreshView();

    void HandleResolutionWasChanged(ResolutionChange a)
    {
        RefreshView();
    }

    private void HandleProjectsRemoved(List<ProjectItem> list)
    {
        // Removals matter only while the view is shown. If a removed item matches this project's
        // Id, the revert action passed to the constructor is fired.
        if (!IsViewVisible)
        {
            return;
        }

        if (list.Any(item => item.Id == projectItem.Id))
        {
            FireRevertStateRequest();
        }
    }

    protected void FireRevertStateRequest()
    {
        OnRevertState?.Invoke();
    }

    private void HandleProjectsChanged(List<ProjectItem> list)
    {
        // Unlike removals, changes are taken even while the view is hidden. A null list or no item
        // with the same Id leaves the controller unchanged; otherwise the stored item is swapped,
        // and only a visible view reloads.
        var updatedProject = list?.Find(item => item.Id == projectItem.Id);
        if (updatedProject is null)
        {
            return;
        }

        projectItem = updatedProject;
        if (IsViewVisible)
        {
            RequestExtraDataAndRefreshViewAsync().HandleExceptions();
        }
    }

    void HandleLicenseChanged(LicensesHelper.LicenseStateEnum from, LicensesHelper.LicenseStateEnum to)
    {
        RefreshView();
    }

    protected async Task<ResultInfo> DeleteProjectAsync()
    {
        var message = projectItem.IsCloud
            ? "ProjectInfo.DeleteAction.Confirmation.ForCloud.Message".LocalizeString()
            : "ProjectInfo.DeleteAction.Confirmation.ForLocal.Message".LocalizeString();

        var result = await SingletonShared<IMessageBoxAsync>.Instance.ShowConfirmation(message, UserText.OK, UserText.Cancel);
        // No and UserCancel both return ResultInfo.UserCancel without deleting anything; any other
        // decision goes ahead.
        if (result is @async.UserDecisionEnum.No
            or @async.UserDecisionEnum.UserCancel)
        {
            return ResultInfo.UserCancel;
        }

        var deleteResult = await ProjectItemHelperShared.DeleteAsync(projectItem);
        // On failure the user sees an error with the project title inserted into the format
        // string. The failed result is still returned to the caller.
        if (!deleteResult.IsOk)
        {
            var errorMessageFormat = projectItem.IsCloud
                ? "ProjectInfo.DeleteAction.Error.UnableToArchive.Title".LocalizeString()
                : "ProjectInfo.DeleteAction.Error.UnableToDelete.Title".LocalizeString();

            await SingletonShared<IMessageBoxAsync>.Instance.ShowError(
                string.Format(errorMessageFormat, projectItem.Title),
                UserText.OK
            );
        }

        return deleteResult;
    }

    /// <summary>
    /// Same confirm, act and report flow as DeleteProjectAsync, with one message for cloud and
    /// local projects alike.
    /// </summary>
    protected async Task<ResultInfo> UnsubscribeFromProjectAsync()
    {
        var message = "ProjectInfo.UnsubscribeAction.Confirmation.Message".LocalizeString();

        var result = await SingletonShared<IMessageBoxAsync>.Instance.ShowConfirmation(message, UserText.OK, UserText.Cancel);
        if (result is @async.UserDecisionEnum.No
            or @async.UserDecisionEnum.UserCancel)
        {
            return ResultInfo.UserCancel;
        }

        var unsubscribeResult = await ProjectItemHelperShared.UnsubscribeAsync(projectItem);
        if (!unsubscribeResult.IsOk)
        {
            var errorMessageFormat = "ProjectInfo.UnsubscribeAction.Error.UnableToUnsubscribe.Title".LocalizeString();
            await
                SingletonShared<IMessageBoxAsync>.Instance.ShowError(
                    String.Format(errorMessageFormat, projectItem.Title),
                    UserText.OK);
        }

        return unsubscribeResult;
    }
}
