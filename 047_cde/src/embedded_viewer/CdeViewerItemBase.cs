/*
 * Exposes an ICdeFile through the viewer-item interfaces: its name, history ID, offline state and
 * toolbar actions (export by copy, show in gallery, make available offline). Whenever the selected
 * version changes (on construction, after a successful SelectRevisionInternal, or in
 * SelectLastVersion), RefreshRevisionValues updates the name and starts an asynchronous check of
 * whether that version is the latest. Each check carries a new token, and only the callback
 * holding the newest token may write IsLatestRevisionProp. Close clears the token, so late answers
 * are dropped.
 */
using loader;
using RevisionStory;
using System;
using UnityEngine;
using aux;

namespace embedded_viewer
{
    public class CdeViewerItemBase : IViewerItem, ICanSelectMyLastVersion, ICanSelectMyLastVersionSheet
    {
        private readonly ICdeFile cdeFile;

        private readonly EventedProperty<string> nameProp;
        /// <summary>
        /// Never assigned in this class, so the aux history ID stays null.
        /// </summary>
        private readonly EventedProperty<string> auxId = new EventedProperty<string>(null);
        private readonly EventedProperty<bool?> IsLatestRevisionProp;

        private readonly IconButtonConnection exportConnection;
        private readonly IconButtonConnection showInGalleryConnection;
        private readonly IconToggleButtonConnection makeAvaliableOfflineConnection;

        private object requestIsLatest_Token;

        public CdeViewerItemBase(ICdeFile cdeFile)
        {
            this.cdeFile = cdeFile;

            nameProp = new EventedProperty<string>();
            IsLatestRevisionProp = new EventedProperty<bool?>();

            // The enabled input is a constant true, the path comes from the file and the default
            // name follows nameProp. ExportIsCopyModule additionally requires a standalone run.
            var exportIsCopyModule = new ExportIsCopyModule(TypeHelperShared.TRUE_PROP, cdeFile.FilePath, nameProp);
            exportIsCopyModule.SetStat(vim.StatActionType.cde_click_export);
            exportConnection = exportIsCopyModule.conection;

            showInGalleryConnection = new IconButtonConnection(ShowInCdeGallery);
            // The button's two flags are always true, and its toggle state follows cdeFile.isMAO.
            makeAvaliableOfflineConnection = new IconToggleButtonConnection(TypeHelperShared.CreateTrueProp(), TypeHelperShared.CreateTrueProp(), cdeFile.isMAO, HandleMaoToggle);

            RefreshRevisionValues();
        }

        private void HandleMaoToggle()
        {
            cdeFile.HandleMaoToggle();
        }

        protected CdeFileLink GetCdeLink()
        {
            return cdeFile.GetCdeLink();
        }

        protected bool SelectRevisionInternal(IRevisionItem revisionItem)
        {
            // Name and latest-state values are refreshed only if the file accepted the selection.
            var res = cdeFile.SelectVersion(revisionItem);

            if (res)
            {
                RefreshRevisionValues();
            }

            return res;
        }

        void ICanSelectMyLastVersion.SelectLastVersion() => SelectLastVersion();
        /// <summary>
        /// The sheet variant resets the page count to null and leaves the page index untouched.
        /// </summary>
        void ICanSelectMyLastVersionSheet.SelectLastVersion(ref int? resultPagesCount, ref int resultPageIndex)
        {
            resultPagesCount = null;
            SelectLastVersion();
        }
        private void SelectLastVersion()
        {
            cdeFile.SelectLastVersion();
            RefreshRevisionValues();
        }

        protected IGetEventedProperty<string> FilePath => cdeFile.FilePath;

        protected void LoadVectorSheetIn(SheetLoadInPresenterData2 data, Vector2 viewportUiSize)
        {
            cdeFile.LoadVectorSheetIn(data, viewportUiSize);
        }

        protected void LoadImageIn(BaseImagePresenter presenter)
        {
            cdeFile.LoadImageIn(presenter);
        }

        #region IViewerItem
        IGetEventedProperty<string> IViewerItem.HistoryIDAux => this.auxId;
        bool IViewerItem.SupportsRevisions => true;
        IGetEventedProperty<string> IViewerItem.HistoryID => cdeFile.HistoryID;

        void IViewerItem.Close()
        {
            // Dropping the token makes every pending latest-version check fail the token match.
            requestIsLatest_Token = null;
        }

        IGetEventedProperty<string> IViewerItem.GetNameProp() => nameProp;
        IGetEventedProperty<bool?> IViewerItem.IsLatestVersionProp() => IsLatestRevisionProp;
        IconButtonConnection IViewerItem.GetShowInCdeGalleryConnection() => showInGalleryConnection;
        private void ShowInCdeGallery()
        {
            cdeFile.ShowInCdeGallery();
        }
        IGetEventedProperty<bool> IViewerItem.IsOfflineProp() => cdeFile.IsOfflineProp();
        IGetEventedProperty<DateTime?> IViewerItem.OfflineSyncDateProp() => cdeFile.OfflineSyncDateProp();

        IRevisionsHolder IViewerItem.CreateNewRevisionsHolder()
        {
            return cdeFile.CreateNewRevisionsHolder();
        }
        #endregion

        private void RefreshRevisionValues()
        {
            nameProp.Value = cdeFile.Name;

            var isv = cdeFile.CreateVersionIsLastChecker();
            CheckIsVersionLast(isv);
        }

        private void CheckIsVersionLast(ICheckerIsVersionLast checker)
        {
            // Null means "unknown" while the check runs.
            IsLatestRevisionProp.Value = null;
            // Example: check A starts with token A, then check B replaces it with token B. A's
            // late answer compares A with B, does not match, and is ignored.
            var token = new object();
            requestIsLatest_Token = token;

            checker.Check((bool? val) =>
            {
                HandleIsLatestDetermined(token, val);
            });
        }

        private void HandleIsLatestDetermined(object token, bool? isLatest)
        {
            // Reference comparison of the token objects.
            if (token == requestIsLatest_Token)
            {
                IsLatestRevisionProp.Value = isLatest;
            }
        }
        IIconButtonConnection IViewerItem.GetExportConnection()
        {
            return exportConnection;
        }

        IconToggleButtonConnection IViewerItem.makeAvaliableOfflineConnection()
        {
            return this.makeAvaliableOfflineConnection;
        }
    }
}
