/*
 * Shared base for viewer modes. It exposes an item's properties and actions to the toolbar through
 * one DependentUIConnection and keeps a revision table in step with the item. Revisions are
 * fetched lazily: only while the panel is visible and revisionsHasActualInfo is false. Activate
 * opens the item and then starts watching panel visibility. Subscribe calls Unsubscribe first, so
 * calling it twice does not register handlers twice. Close unsubscribes, closes the item and
 * empties the table.
 */
using UnityEngine;
using aux;
using RevisionStory;

namespace embedded_viewer
{
    public abstract class BaseViewer<T> : IMode where T : IViewerItem
    {
        protected readonly DependentUIConnection toolbarConnection;

        protected readonly T item;
        protected readonly IRevisionStoryTable revisions;

        private readonly EventedProperty<bool> IsRevisionsPanelVisible;
        private readonly EventedProperty<bool> refreshVisible;
        bool IMode.IsVisible => true;
        DependentUIConnection IMode.ToolbarConnection => toolbarConnection;
        bool IMode.IsRevisionPanelOpened => IsRevisionsPanelVisible.Value;


        /// <summary>
        /// True once the table has been filled for the current open. OpenItem(true, ...) resets it
        /// so the next showing of the panel fetches again.
        /// </summary>
        private bool revisionsHasActualInfo;

        protected BaseViewer(T item, IRevisionStoryTable revisions, bool tryOpenRevisionsPanel = false)
        {
            this.item = item;
            this.revisions = revisions;

            // The panel starts open only if the caller asked for it and the item supports
            // revisions.
            IsRevisionsPanelVisible = new EventedProperty<bool>(tryOpenRevisionsPanel && item.SupportsRevisions);

            toolbarConnection = new DependentUIConnection()
            {
                text = item.GetNameProp(),
                revisionsPanelVisible = IsRevisionsPanelVisible,
                revisions = new IconToggleButtonConnection(new EventedProperty<bool>(item.SupportsRevisions), IsRevisionsPanelVisible, HandleRevisionsClick),
                makeAvaliableOffline = item.makeAvaliableOfflineConnection(),

                isLatestRevision = item.IsLatestVersionProp(),
                isOffline = item.IsOfflineProp(),
                offlineSyncDate = item.OfflineSyncDateProp(),

                showInCdeGallery = item.GetShowInCdeGalleryConnection(),
            };

            toolbarConnection.export = item.GetExportConnection();
        }

        void IMode.Activate()
        {
            // The item is opened before the visibility handler is attached. A panel that is
            // visible from the start therefore gets its revisions through OpenItem, not through
            // the handler.
            OpenItem(true, Operation.Activate);
            IsRevisionsPanelVisible.OnChanged += IsRevisionsPanelVisible_OnChanged;
        }

        public virtual void Close()
        {
            Unsubscribe();
            item.Close();
            revisions.Refresh(null);
            revisions.SelectRevision(null);
        }

        /// <summary>
        /// Example: with refreshRevisionsTable true and the panel hidden, the flag is set to false
        /// and nothing is fetched. Opening the panel later fires IsRevisionsPanelVisible_OnChanged,
        /// which does the fetch.
        /// </summary>
        protected void OpenItem(bool refreshRevisionsTable, Operation op)
        {
            if (refreshRevisionsTable)
            {
                revisionsHasActualInfo = false;
                if (IsRevisionsPanelVisible.Value)
                {
                    RefreshRevisions(item);
                }
            }

            revisions.SelectRevision(item.HistoryID.Value);

            Load(op);
        }

        protected abstract void Load(Operation op);

        protected virtual void Subscribe()
        {
            Unsubscribe();
            TypeHelperShared.SetHandlerAndCall(item.HistoryID, HandleIdChanged);
            TypeHelperShared.SetHandlerAndCall(item.HistoryIDAux, HandleAuxIdChanged);
            revisions.OnRevisionDoubleClicked += Revisions_OnRevisionDoubleClicked;
        }

        protected virtual void Unsubscribe()
        {
            item.HistoryID.OnChanged -= HandleIdChanged;
            revisions.ToggleRevision(null);

            item.HistoryIDAux.OnChanged -= HandleAuxIdChanged;
            revisions.ToggleAuxRevision(null);

            revisions.OnRevisionDoubleClicked -= Revisions_OnRevisionDoubleClicked;
        }

        private void IsRevisionsPanelVisible_OnChanged(bool visible)
        {
            if (visible && !revisionsHasActualInfo)
            {
                RefreshRevisions(item);
            }
        }

        private void HandleAuxIdChanged(string id) => revisions.ToggleAuxRevision(id);
        private void HandleIdChanged(string id) => revisions.ToggleRevision(id);

        private void HandleRevisionsClick()
        {
            if (item.SupportsRevisions)
            {
                // Flipping the value raises OnChanged, which may trigger a fetch through
                // IsRevisionsPanelVisible_OnChanged.
                IsRevisionsPanelVisible.Value = !IsRevisionsPanelVisible.Value;
            }
            else
            {
                Debug.LogError("Exception: HandleRevisionsClick");
            }
        }

        private void RefreshRevisions(T item)
        {
            // The flag is set before Refresh, so a visibility change raised during the refresh
            // does not fetch a second time.
            revisionsHasActualInfo = true;
            revisions.Refresh(item.CreateNewRevisionsHolder());
        }

        protected abstract void Revisions_OnRevisionDoubleClicked(NN<IRevision> revision);
    }
}
