/*
 * Share mode of the set list. It sets the window to the share state and routes both row clicks and
 * activate clicks to OnClick, which flips the row's shared state and tells the context there are
 * changes. Close removes both subscriptions, and drag and drop stays off.
 */
using vim;

namespace SSet
{
    /// <summary>
    /// Mode of DLG for shearing and revoking share from row
    /// </summary>
    class ShareMode : ISetMode
    {
        private SearchSetController.Context context;
        
        public StateEnum currentState => StateEnum.Share;
        public bool IsDragAndDropEnabled => false;
        
        public ShareMode(SearchSetController.Context context)
        {
            this.context = context;
            context.controller.SetWindowState(StateEnum.Share);
            context.controller.Presenter_OnClick += OnClick;

            context.controller.Presenter_OnActivateClicked += OnClick;
        }

        public void Activate()
        {
        }

        public void Close()
        {
            context.controller.Presenter_OnClick -= OnClick;
            context.controller.Presenter_OnActivateClicked -= OnClick;
        }

        public void OnClick(SearchSetRowPresenter presenter)
        {
            // The new state is the opposite of isSharedFolder as the presenter reports it.
            presenter.SetIsShared(!presenter.isSharedFolder);
            context.ShareMode_ChangeHasChangesState();
        }
    }
}
