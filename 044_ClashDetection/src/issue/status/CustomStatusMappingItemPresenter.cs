/*
 * Presents one row of a status mapping list, with the current status and a dropdown for picking
 * the new status id. Each row owns its dropdown presenter, but the dropdown view is shared between
 * rows. SetView attaches the shared view only when this row unfolds, and ReleaseView hands it back
 * once the dropdown collapses. Input reaches the dropdown only while it is active, and the chosen
 * id is exposed through SelectedStatusId.
 */
using input2;
using ui6;
using vim;

namespace issue.status
{
    public sealed class CustomStatusMappingItemPresenter : CustomHeightPresenter<CustomStatusMappngItemView>, IConsumer
    {
        /// <summary>
        /// Row height passed to the base presenter.
        /// </summary>
        public const float ITEM_HEIGHT = 44f;

        public readonly Marker.CustomType? currentType = null;
        public readonly Marker.CustomStatus? currentStatus = null;
        public IGetEventedProperty<string> SelectedStatusId => customStatusDropdownPresenter.SelectedItem;

        private readonly IssueCustomStatusPickerPresenter customStatusDropdownPresenter = new IssueCustomStatusPickerPresenter();

        private readonly info.ListInfoPickerDropdown sharedDropdownView = null;

        public CustomStatusMappingItemPresenter(Marker.CustomType? issueType, Marker.CustomStatus? currentStatus, string newStatusId, System.Collections.Generic.IEnumerable<string> possibleStatusIds, CustomStatusMappngItemView prefab, info.ListInfoPickerDropdown sharedDropdown):
            base(prefab, ITEM_HEIGHT)
        {
            this.currentType = issueType;
            this.currentStatus = currentStatus;
            // The initial selection and the ids offered in the dropdown come from the caller.
            customStatusDropdownPresenter.SelectedItem.Value = newStatusId;
            customStatusDropdownPresenter.Items = possibleStatusIds;
            this.sharedDropdownView = sharedDropdown;
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                bool isUnfolded = customStatusDropdownPresenter.IsUnfolded;
                View.Repaint(currentStatus, SelectedStatusId.Value, isUnfolded);
            }
        }

        protected override void SubscribeForView()
        {
            View.OnUnfoldButtonClicked += OnUnfoldHandler;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnUnfoldButtonClicked -= OnUnfoldHandler;
        }

        private void OnUnfoldHandler()
        {
            if (!customStatusDropdownPresenter.IsUnfolded)
            {
                // The collapse handler is subscribed before the view is attached and the dropdown
                // unfolds, so the release step is in place for this opening.
                customStatusDropdownPresenter.OnDropdownCollapsed += OnDropdownFoldedHandler;

                customStatusDropdownPresenter.SetView(sharedDropdownView, View.DropdownItemViewPrefab);
                RefreshView();

                var presenterId = customStatusDropdownPresenter.SelectedItem.Value;

                // Unfolds at the button's anchor, starting from the current selection, with the
                // dropdown width taken from the anchor's sizeDelta.x.
                customStatusDropdownPresenter.Unfold(View.UnfoldView, presenterId, View.UnfoldView.sizeDelta.x);
            }
            else
            {
                customStatusDropdownPresenter.Fold();
            }
        }

        /// <summary>
        /// Repaints with the folded state and the selection, then unsubscribes itself so each
        /// unfold subscribes exactly once, and returns the shared view.
        /// </summary>
        private void OnDropdownFoldedHandler()
        {
            RefreshView();
            customStatusDropdownPresenter.OnDropdownCollapsed -= OnDropdownFoldedHandler;
            customStatusDropdownPresenter.ReleaseView();
        }

        /// <summary>
        /// Input is ignored while the dropdown is not active.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            if (customStatusDropdownPresenter.IsActive)
            {
                customStatusDropdownPresenter.Consume(inputData);
            }
        }

        public void Fill(Input2Log log)
        {
            customStatusDropdownPresenter.Fill(log);
        }
    }
}
