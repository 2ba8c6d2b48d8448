/*
 * Gives the default answers for every provider model type the multi-operation view asks about:
 * each item is selectable, unselected and interactable unless a subclass overrides the overload.
 * Subclasses answer by testing ancestor folders against the shared data provider. The generic
 * variant links a read-only folders cache to OnRefresh. Each folder added to that cache raises the
 * event, so listeners ask again, because a newly cached ancestor can change an answer.
 */
using cde.multioperations;
using cde.util;
using System;
using UnityEngine;

namespace cde.maingallery
{
    public abstract class BaseSubfoldersSelectionChecker : IMultiOperationSelectionChecker
    {
        /// <summary>
        /// This is the shared selection state that subclasses query with IsItemSelected. The
        /// constructor sets it.
        /// </summary>
        protected IMultiOperationDataProvider dataProvider;
        public abstract void Dispose();
        /// <summary>
        /// Raised through Refresh. Of the classes here, only the cached variant triggers it, each
        /// time its cache gains a folder.
        /// </summary>
        public event Action OnRefresh;

        protected BaseSubfoldersSelectionChecker(IMultiOperationDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
        }

        /// <summary>
        /// Subclasses call this when listeners must query again. With no subscribers, the call does
        /// nothing.
        /// </summary>
        protected void Refresh()
        {
            OnRefresh?.Invoke();
        }

        public virtual bool IsSelectable(AsiteFolderModel model) { return true; }
        public virtual bool IsSelectable(AsiteFileModel model) { return true; }
        public virtual bool IsSelectable(BoxItemModel model) { return true; }
        public virtual bool IsSelectable(ProcoreFileModel model) { return true; }
        public virtual bool IsSelectable(ProcoreFolderModel model) { return true; }
        public virtual bool IsSelectable(ForgeFileModel model) { return true; }
        public virtual bool IsSelectable(ForgeFolderModel model) { return true; }
        public virtual bool IsSelectable(SharepointFileModel model) { return true; }
        public virtual bool IsSelectable(SharepointFolderModel model) { return true; }
        public virtual bool IsSelectable(SharepointLibraryModel model) { return true; }

        public virtual bool IsSelected(AsiteFolderModel model) { return false; }
        public virtual bool IsSelected(AsiteFileModel model) { return false; }
        public virtual bool IsSelected(BoxItemModel model) { return false; }
        public virtual bool IsSelected(ProcoreFileModel model) { return false; }
        public virtual bool IsSelected(ProcoreFolderModel model) { return false; }
        public virtual bool IsSelected(ForgeFileModel model) { return false; }
        public virtual bool IsSelected(ForgeFolderModel model) { return false; }
        public virtual bool IsSelected(SharepointFileModel model) { return false; }
        public virtual bool IsSelected(SharepointFolderModel model) { return false; }
        public virtual bool IsSelected(SharepointLibraryModel model) { return false; }

        public virtual bool IsInteractable(BoxItemModel model) { return true; }
        public virtual bool IsInteractable(AsiteFileModel model) { return true; }
        public virtual bool IsInteractable(AsiteFolderModel model) { return true; }
        public virtual bool IsInteractable(ProcoreFileModel model) { return true; }
        public virtual bool IsInteractable(ProcoreFolderModel model) { return true; }
        public virtual bool IsInteractable(ForgeFileModel model) { return true; }
        public virtual bool IsInteractable(ForgeFolderModel model) { return true; }
        public virtual bool IsInteractable(SharepointFileModel model) { return true; }
        public virtual bool IsInteractable(SharepointFolderModel model) { return true; }
        public virtual bool IsInteractable(SharepointLibraryModel model) { return true; }
    }

    public abstract class BaseSubfoldersSelectionChecker<CACHE> : BaseSubfoldersSelectionChecker
            where CACHE : IFoldersCacheReadOnly
    {
        /// <summary>
        /// The ancestor walks read this cache. The constructor subscribes to it, and Dispose must
        /// unsubscribe.
        /// </summary>
        protected CACHE subfoldersCache;
        protected BaseSubfoldersSelectionChecker(CACHE subfoldersCache, IMultiOperationDataProvider dataProvider)
            : base(dataProvider)
        {
            this.subfoldersCache = subfoldersCache;
            // Once subscribed, the cache keeps a reference to this checker and keeps calling the
            // handler until Dispose removes it.
            subfoldersCache.OnFolderAdded += SubfoldersCache_OnFolderAdded;
        }
        private void SubfoldersCache_OnFolderAdded()
        {
            Refresh();
        }
        /// <summary>
        /// A subclass that overrides Dispose must call this, as the Forge and Sharepoint checkers
        /// do. Otherwise the handler stays attached to the cache.
        /// </summary>
        public override void Dispose()
        {
            subfoldersCache.OnFolderAdded -= SubfoldersCache_OnFolderAdded;
        }
    }
}
