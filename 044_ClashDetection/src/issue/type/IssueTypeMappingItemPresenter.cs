/*
 * Presents one row of a type mapping list, with the current issue type and a dropdown for picking
 * the new type id. The row owns its type dropdown presenter, but the dropdown view is shared. The
 * shared view is attached only when this row unfolds and handed back when the dropdown collapses.
 * Input goes to the dropdown only while it is active, and SelectedStatusId exposes the chosen type
 * id.
 */
using input2;
using ui6;
using vim;

namespace issue.type
{
    public sealed class IssueTypeMappingItemPresenter : CustomHeightPresenter<IssueTypeMappngItemView>, IConsumer
    {
        public const float ITEM_HEIGHT = 44f;

        public readonly Marker.CustomType? currentType = null;
        public IGetEventedProperty<string> SelectedStatusId => issueTypeDropdownPresenter.SelectedItem;

        private readonly IssueTypePickerPresenter issueTypeDropdownPresenter = new IssueTypePickerPresenter();

        private readonly info.ListInfoPickerDropdown sharedDropdownView = null;

        public IssueTypeMappingItemPresenter(Marker.CustomType? currentType, string newTypeId, System.Collections.Generic.IEnumerable<string> possibleTypes, IssueTypeMappngItemView prefab, info.ListInfoPickerDropdown sharedDropdown):
            base(prefab, ITEM_HEIGHT)
        {
            this.currentType = currentType;
            // The initial selection and the ids offered come from the caller.
            issueTypeDropdownPresenter.SelectedItem.Value = newTypeId;
            issueTypeDropdownPresenter.Items = possibleTypes;
            this.sharedDropdownView = sharedDropdown;
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                bool isUnfolded = issueTypeDropdownPresenter.IsUnfolded;
                View.Repaint(currentType, SelectedStatusId.Value, isUnfolded);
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
            if (!issueTypeDropdownPresenter.IsUnfolded)
            {
                // Subscribing before SetView and Unfold makes sure the collapse handler, which
                // releases the shared view, runs for this opening.
                issueTypeDropdownPresenter.OnDropdownCollapsed += OnDropdownFoldedHandler;

                issueTypeDropdownPresenter.SetView(sharedDropdownView, View.DropdownItemViewPrefab);
                RefreshView();

                var presenterId = issueTypeDropdownPresenter.SelectedItem.Value;

                // The dropdown opens at the button's anchor, starting from the current selection,
                // with its width taken from the anchor's sizeDelta.x.
                issueTypeDropdownPresenter.Unfold(View.UnfoldView, presenterId, View.UnfoldView.sizeDelta.x);
            }
            else
            {
                issueTypeDropdownPresenter.Fold();
            }
        }

        /// <summary>
        /// Repaints the row, then unsubscribes itself so each unfold adds exactly one subscription,
        /// and hands the shared view back.
        /// </summary>
        private void OnDropdownFoldedHandler()
        {
            RefreshView();
            issueTypeDropdownPresenter.OnDropdownCollapsed -= OnDropdownFoldedHandler;
            issueTypeDropdownPresenter.ReleaseView();
        }

        public void Consume(IReusableData inputData)
        {
            // Input is dropped while the dropdown is inactive.
            if (issueTypeDropdownPresenter.IsActive)
            {
                issueTypeDropdownPresenter.Consume(inputData);
            }
        }

        public void Fill(Input2Log log)
        {
            issueTypeDropdownPresenter.Fill(log);
        }
    }
}
