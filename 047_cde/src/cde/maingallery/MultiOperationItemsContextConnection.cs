/*
 * Keeps the gallery view's multi-operation display in step with the data provider and the current
 * items context. Every handler ends in Refresh. Refresh passes a selection checker only while a
 * view is set, an operation is active and an items context is present; otherwise it disposes the
 * checker and refreshes the view without one. The ItemsContext property owns the subscription to
 * the context's additional-data event.
 */
using cde.multioperations;

namespace cde.maingallery
{
    public class MultiOperationItemsContextConnection
    {
        private IItemsContext _itemsContext;

        private IItemsContext ItemsContext
        {
            get => _itemsContext;
            // The old context is unsubscribed before the switch, so a replaced context no longer
            // triggers refreshes through this object.
            set
            {
                if (_itemsContext != null)
                {
                    _itemsContext.OnReceivedAdditionalData -= HandleReceiveAdditionalItemsData;
                }

                _itemsContext = value;

                if (_itemsContext != null)
                {
                    _itemsContext.OnReceivedAdditionalData += HandleReceiveAdditionalItemsData;
                }
            }
        }

        private IMultiOperationDataProvider dataProvider;
        private IMultiOperationSelectionChecker selectionChecker;
        private MainGalleryModeView view;

        public MultiOperationItemsContextConnection(IMultiOperationDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
        }

        public void SetView(MainGalleryModeView view)
        {
            this.view = view;
            Refresh();
        }

        public void HandleReceiveAdditionalItemsData()
        {
            Refresh();
        }

        public void HandleMultiOperationChanges()
        {
            Refresh();
        }

        /// <summary>
        /// Activating any gallery context drops the items context, so the next Refresh disposes the
        /// checker until SetCurrentItemsContext supplies a new one.
        /// </summary>
        public void HandleContextActivated(IMainGalleryContext context)
        {
            ItemsContext = null;
            Refresh();
        }

        public void SetCurrentItemsContext(IItemsContext context)
        {
            ItemsContext = context;
            Refresh();
        }

        private void Refresh()
        {
            if (view != null && dataProvider.CurrentOperationType != MultiOperationType.None && _itemsContext != null)
            {
                // The checker is built only when none exists, so while an operation stays active
                // the same checker is reused across refreshes.
                if (selectionChecker == null)
                {
                    SetupSelectionCheckers();
                }
                
                view.RefreshMultiOperations(dataProvider.CurrentOperationType,
                    dataProvider.CheckCurrentSelectionIsEmpty(),
                    dataProvider.GetCurrentSelectionText(),
                    selectionChecker);
            }
            else
            {
                // The checker is disposed first, so in this branch the view receives null as the
                // checker.
                if (selectionChecker != null)
                {
                    DisposeSelectionCheckers();
                }
                
                if (view != null)
                {
                    view.RefreshMultiOperations(dataProvider.CurrentOperationType,
                        dataProvider.CheckCurrentSelectionIsEmpty(),
                        dataProvider.GetCurrentSelectionText(),
                        selectionChecker);
                }
            }
        }

        private void SetupSelectionCheckers()
        {
            CoreMultiOperationSelectionChecker coreSelectionChecker = 
                new CoreMultiOperationSelectionChecker(dataProvider);
            IMultiOperationSelectionChecker customSelectionChecker = 
                _itemsContext.GetMultiOperationSelectionChecker(dataProvider);
            // The composite combines the provider-based core checker with whatever checker the
            // items context supplies; its OnRefresh calls Refresh again.
            selectionChecker = new CompositeMultiSelectionChecker(coreSelectionChecker, customSelectionChecker);
            selectionChecker.OnRefresh += SelectionChecker_OnRefresh;
        }

        private void DisposeSelectionCheckers()
        {
            if (selectionChecker != null)
            {
                // Unsubscribing before Dispose keeps a disposed checker from calling Refresh.
                selectionChecker.OnRefresh -= SelectionChecker_OnRefresh;
                selectionChecker.Dispose();
                selectionChecker = null;
            }
        }

        private void SelectionChecker_OnRefresh()
        {
            Refresh();
        }
    }
}
