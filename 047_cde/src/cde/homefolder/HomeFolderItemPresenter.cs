/*
 * Binds one home folder model to a HomeFolderItem view and relays the view's detach and double
 * click events upward. On refresh the view is handed to the model through ShowIn, since
 * HomeFolderItem has a separate Show overload per concrete model type, and then the base
 * presenter's selection state is applied. The extra event hookups run after the base ones and are
 * removed in the matching unsubscribe.
 */
using System;
using ui.groups_list;

#nullable enable


namespace cde.homefolder
{
    public class HomeFolderItemPresenter :
        SelectableToggleablePresenter<HomeFolderItem, IHomeFolderItemModel>, IToggleablePresenterInGroup
    {
        public string groupId { get; set; }
        public string orderInGroup { get; set; }


        public event Action? OnDetachClick;
        public event Action? OnDoubleClick;


        // ##  life cycle public  ######################################################################################

        public HomeFolderItemPresenter(IHomeFolderItemModel model, HomeFolderItem prefab)
            : base(model, prefab, prefab.height)
        {
            this.groupId = string.Empty;
        }


        // ##  for super class  ########################################################################################

        protected override void RefreshView()
        {
            // A refresh with no view does nothing, so the presenter can be refreshed before or
            // after its view exists.
            if (View != null)
            {
                data.ShowIn(View);
                View.SetSelected(IsSelected);
            }
        }

        protected override void SubscribeForView()
        {
            base.SubscribeForView();
            View.OnDetachClick += View_OnDetachClick;
            View.OnDoubleClick += View_OnDoubleClick;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();
            View.OnDetachClick -= View_OnDetachClick;
            View.OnDoubleClick -= View_OnDoubleClick;
        }


        // ##  private  ################################################################################################

        private void View_OnDetachClick()
        {
            OnDetachClick?.Invoke();
        }

        private void View_OnDoubleClick()
        {
            OnDoubleClick?.Invoke();
        }
    }
}
