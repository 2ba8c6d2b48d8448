/*
 * Connects the selected gallery item to the info view. Refresh pushes the item's properties,
 * preview or icon, open-issue count, offline toggle and button handlers to the view, or hides
 * everything when no item is given. Property rows can arrive in two steps, first the instant ones
 * and then the rest after an extra download, and the loading flag is mirrored to the view in
 * between. Thumbnail loads and downloads can finish late, so each callback checks that it still
 * belongs to the current item.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using aux;
using cde;
using cde.maingallery;
using cde.util;
using issue.filter;
using loader;
using vim;
using UnityEngine;
using paramData;


public class CdeInfoFassad : ICdeInfoFassad
{
    #region Events
    public event Action<bool> OnChangeSelectedItemAvailableOfflineRequested;
    public event Action OnOpenAsDoc;
    public event Action OnOpenFileFolder;
    #endregion

    ICdeInfoView view;
    IPropertyGridDataProvider currentObject { get; set; }
    List<IParamData> displayingParamDatas = new List<IParamData>();
    EventedProperty<bool> loading = new EventedProperty<bool>(false);
    DocIssuesTracker docIssuesTracker;
    /// <summary>
    /// Identity of the newest thumbnail request; a load callback applies its result only while its
    /// captured token is still this exact object.
    /// </summary>
    object currentLoadingThumbnail_token;

    public CdeInfoFassad(ICdeInfoView view)
    {
        this.view = view;
        docIssuesTracker = DocIssuesTracker.Instance;
        // Copies every change of the local loading flag to the view's own flag.
        loading.OnChanged += (x) => { this.view.loading.Value = loading.Value; };
        this.currentObject = null;
    }

    #region IViewFassad implementation
    public void HideAndClear()
    {
        view.HideAndClear();
        currentObject = null;
        displayingParamDatas.Clear();
    }

    public void Refresh(IMainGalleryItemModel model)
    {
        // The token is dropped first, so a thumbnail still loading for the previous item is
        // ignored, even when the new item is a folder or has no loader.
        currentLoadingThumbnail_token = null;
        if (model == null)
        {
            this.HideAndClear();
            return;
        }

        this.RefreshParamDataProvider(model.GetInfoDataProvider());
        this.ResolveAndRefreshImage(model);
        this.RefreshRelatedIssues(model);
        this.RefreshAvailableOffline(model);
        this.RefreshOpenAsDocButton(model);
        this.RefreshOpenFileFolderButton(model);
    }
    #endregion

    #region Refresh

    void RefreshParamDataProvider(PropertyGridDataProviderBase newParamDataProvider)
    {
        // Same provider, or one over the same source object: the current rows and any running
        // download are kept.
        if (ReferenceEquals(this.currentObject, newParamDataProvider))
        {// no changes
            return;
        }
        if (this.currentObject != null && newParamDataProvider != null &&
            this.currentObject.SourceObjectEquals(newParamDataProvider))
        {// no changes
            return;
        }

        if (this.currentObject != null)
        {
            // Unsubscribed before switching, so a download of the old provider cannot refresh the
            // rows of the new one.
            this.currentObject.OnDownloadFinished -= DownloadFinishedCallBack;
        }
        this.currentObject = newParamDataProvider;
        // Reset first, then set again below only when this provider needs the extra download.
        loading.Value = false;
        this.displayingParamDatas.Clear();
        if (this.currentObject != null)
        {
            this.displayingParamDatas.AddRange(this.currentObject.GetInstantParamDatas());
            if (this.currentObject.RequiresExtraDownload)
            {
                this.loading.Value = true;
                this.currentObject.OnDownloadFinished += DownloadFinishedCallBack;
                this.currentObject.DownloadExtraParamDatas();
            }
        }
        this.view.RefreshAllCustomParams(displayingParamDatas);
    }

    private void DownloadFinishedCallBack(IPropertyGridDataProvider sender)
    {
        // The reference check ignores late finishes from providers that have since been replaced;
        // the rows are then reread from GetInstantParamDatas.
        if (ReferenceEquals(this.currentObject, sender))
        {
            this.loading.Value = false;
            this.displayingParamDatas.Clear();
            this.displayingParamDatas.AddRange(this.currentObject.GetInstantParamDatas());
            this.view.RefreshAllCustomParams(displayingParamDatas);
        }
    }

    void RefreshAvailableOffline(IMainGalleryItemModel model)
    {
        var offlineAvailable = false;
        var state = false;
        var needToShow = false;
        Action<bool> ClickRequest = null;
        if (model != null)
        {
            var itemFlags = model.ItemFlags;
            // Example: with Has2DSheet set, the view gets false as its first argument and true as
            // its second, whatever AvailableOffline says. Without Has2DSheet, the first is true
            // and the second equals AvailableOffline. With no model, all three flags are false and
            // no handler is passed.
            var availableOffline = (itemFlags & CDEItemFlags.AvailableOffline) != 0;
            var has2DSheet = (itemFlags & CDEItemFlags.Has2DSheet) != 0;
            offlineAvailable = !has2DSheet;
            state = availableOffline || has2DSheet;
            needToShow = true;
            ClickRequest = HandleAvailableOfflineClick;
        }
        this.view.RefreshAvaliableOffline(offlineAvailable, state, needToShow, ClickRequest);
    }

    void RefreshOpenAsDocButton(IMainGalleryItemModel model)
    {
        Action request = null;
        if (model != null && model.sheetDoc != null)
        {
            // The panel shows this button only when a handler is given, so a null handler hides
            // it.
            request = () => OnOpenAsDoc?.Invoke();
        }
        this.view.RefreshOpenAsDocButton(request);
    }

    void RefreshOpenFileFolderButton(IMainGalleryItemModel model)
    {
        Action request = null;
        if (model != null)
        {
            request = () => OnOpenFileFolder?.Invoke();
        }
        this.view.RefreshOpenFileFolderButton(request);
    }

    void HandleAvailableOfflineClick(bool shouldBeAvailable)
    {
        OnChangeSelectedItemAvailableOfflineRequested?.Invoke(shouldBeAvailable);
    }

    void ResolveAndRefreshImage(IMainGalleryItemModel model)
    {
        if (model.IsFolder)
        {
            this.RefreshIcon(true, string.Empty);
            return;
        }

        ILoader<string> textureLoader = model.GetThumbnailLoader();
        if (textureLoader != null)
        {
            this.DownloadItemThumbnail(model.FileExtension, textureLoader);
        }
        else
        {
            this.RefreshIcon(false, model.FileExtension);
        }
    }

    void DownloadItemThumbnail(string extension, ILoader<string> textureLoader)
    {
        // Set before Load, so that a callback run synchronously inside Load is not overwritten by
        // the loading state.
        this.view.SetLoadingPreview();
        this.currentLoadingThumbnail_token = new object();
        var d_token = currentLoadingThumbnail_token;
        textureLoader.Load((path) =>
        {
            if (ReferenceEquals(d_token, currentLoadingThumbnail_token))
            {
                Texture2D i = null;
                // A missing path, a missing file or a texture that fails to load all fall back to
                // the extension icon.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    i = TextureOperations.LoadTexture(path, true);
                }
                if (i != null)
                {// show texture
                    this.view.RefreshPreviewImage(i);
                }
                else
                {// fallback to icons
                    this.RefreshIcon(false, extension);
                }
            }
        });
    }

    void RefreshIcon(bool trueFolder_falseIcon, string extension)
    {
        this.view.RefreshIcon(trueFolder_falseIcon, extension);
    }

    void RefreshRelatedIssues(IMainGalleryItemModel model)
    {
        // The count is null when there is no model or no CDE id. It is 0 for folders, empty file
        // ids and documents without tracked issues. Otherwise it is the number of attached issues
        // whose custom status resolves and is not in the done category, and only in that case is a
        // click action given.
        var (count, action) = DefineIssuesRelated();
        this.view.RefreshRelatedIssues(count, action);

        (int?, Action) DefineIssuesRelated()
        {
            if (model is null)
            {
                return (null, null);
            }

            if (model.IsFolder)
            {
                return (0, null);
            }

            var fileId = model.TryGetCdeId();
            if (fileId is null)
            {
                return (null, null);
            }

            var cdeId = fileId.Value;
            if (string.IsNullOrEmpty(cdeId.fileId))
            {
                return (0, null);
            }

            if (!docIssuesTracker.Doc2Issues.TryGetValue(cdeId, out var a))
            {
                return (0, null);
            }

            return (a.issues.Count(issue =>
                                   {
                                       var state = CustomStatusHelper.GetStatusByName(issue.data.CustomStatusName);
                                       return state.HasValue && !CustomStatusHelper.IsDoneCategory(state);
                                   }),
                    () => OpenIssuesTrackerWithFilter(cdeId));
        }
    }

    void OpenIssuesTrackerWithFilter(CDEId id)
    {
        // The issue tracker scene is shown first, and then the filter on documents attached to
        // this id is set.
        aux.SingletonShared<IPlatformSpecific>.Instance.CDE_ShowSceneWithIssueTracker();
        LSingleton<IssueFilteringHost>.Instance.SetFilterByAttachedDocs(id);
    }
    #endregion
}
