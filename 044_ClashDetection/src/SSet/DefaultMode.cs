/*
 * Implements the default interaction mode of the search-set list. On construction it switches the
 * window to the default state, subscribes to the controller's click, double-click, right-click and
 * activate events, and enables selection. Close removes each of these subscriptions and disables
 * selection, so an instance must be closed before another mode takes over, or its handlers stay
 * attached. Clicks select rows, double-clicks activate a set or send a broken one to the find
 * flow, and right-clicks open the context menu.
 */
using vim;

namespace SSet
{
    /// <summary>
    /// Mode of dlg when set mouse over to any row becomes highlited and clickable
    /// </summary>
    class DefaultMode : ISetMode
    {
        /// <summary>
        /// Shared context that gives access to the controller and the selection data.
        /// </summary>
        private SearchSetController.Context context;
        
        public StateEnum currentState => StateEnum.Default;
        public bool IsDragAndDropEnabled => true;
        
        public DefaultMode(SearchSetController.Context context)
        {
            this.context = context;
            this.context.controller.SetWindowState(StateEnum.Default);
            this.context.controller.Presenter_OnClick += OnClick;
            this.context.controller.Presenter_OnDoubleClick += OnDoubleClick;
            this.context.controller.Presenter_OnRightClick += OnRightClick;
            this.context.controller.Presenter_OnActivateClicked += Presenter_OnActivateClicked;

            // SelectionData.Select returns early while CanSelect is false, so row selection only
            // works between this point and Close.
            context.selectionData.CanSelect = true;
        }

        public void Activate()
        {
        }

        public void Close()
        {
            this.context.controller.Presenter_OnClick -= OnClick;
            this.context.controller.Presenter_OnDoubleClick -= OnDoubleClick;
            this.context.controller.Presenter_OnRightClick -= OnRightClick;
            this.context.controller.Presenter_OnActivateClicked -= Presenter_OnActivateClicked;

            this.context.selectionData.CanSelect = false;
        }

        private void Presenter_OnActivateClicked(SearchSetRowPresenter presenter)
        {
            // Activation is refused with a warning only when the presenter has broken reasons and
            // is broken. In every other case the controller activates the set.
            if(presenter.IsBrokenReasons != null && presenter.IsBroken)
            {
                aux.SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(presenter.BrokenStatusString, aux.UserText.OK, ()=>{ } );
                return;
            }

            this.context.controller.ActivateSet(presenter);
        }

        private void OnClick(SearchSetRowPresenter presenter)
        {
            context.selectionData.Select(presenter, SelectionData.ChangesSource.User);

            // While finding is active, a user click also records the clicked row's expand path
            // through the context.
            if (context.controller.IsFinding)
            {
                context.SetExpandPathByUser(presenter);
            }
        }
        
        private void OnDoubleClick(SearchSetRowPresenter presenter)
        {
            // A broken set is not activated on double-click; it is handed to the controller's
            // find-items flow instead.
            if (presenter.IsBroken)
            {
                context.controller.AddSetToFindItemsAndOpen(presenter);
            }
            else
            {
                context.controller.ActivateSet(presenter);
            }
        }

        private void OnRightClick(SearchSetRowPresenter presenter)
        {
            context.controller.OpenContextMenuOnCurrentPresenter(presenter);
        }
        
    }
}
