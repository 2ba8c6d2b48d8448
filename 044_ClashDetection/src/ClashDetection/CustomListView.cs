/*
 * Unity view for one custom list. It shows either the list with a select-all row or an empty-state
 * label, following the RefreshData it receives, and raises OnToggleSelectAllClick when the
 * select-all button is pressed. GetPreferredHeight estimates the height from the item count and
 * the current state of the select-all row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using aux;

namespace ClashDetection
{
    public class CustomListView : MonoBehaviour
    {
        [Header("Normal view")]
        [SerializeField] private GameObject normalViewHolder;
        [SerializeField] private VerticalLayoutGroup selectAllHolder;
        [SerializeField] private LayoutElement selectAllBtnLayout;
        [SerializeField] private MultiStateButton6 selectAllBtn;
        [SerializeField] private ZText selectAllLabel;
        [SerializeField] private CustomHeightListBuilder5 listBuilder;

        [Header("Empty view")]
        [SerializeField] private GameObject emptyViewHolder;
        [SerializeField] private LayoutElement emptyViewLayout;
        [SerializeField] private ZText noItemsLabel;

        public IListBuilder ListBuilder => listBuilder;

        public event Action OnToggleSelectAllClick;

        #region Unity methods
        private void Awake()
        {
            selectAllBtn.OnClick.AddListener(SelectAllBtn_OnClick);
            // Fixes the button height to the shared element height that GetPreferredHeight
            // assumes.
            selectAllBtnLayout.minHeight = selectAllBtnLayout.preferredHeight = HelperV5.UIElementHeight;
        }
        #endregion

        #region Public methods
        public void Refresh(RefreshData refreshData)
        {
            RefreshState(refreshData.anyItemsVisible, refreshData.anyItemsFilteredOut);
            RefreshToggleSelectAllState(refreshData.allowToggleSelectAll, refreshData.selectionState);
        }

        /// <summary>
        /// Zero items give the empty view's preferred height. Otherwise the result is the list
        /// height plus, if the select-all row is active, the element height, vertical padding,
        /// spacing and 1. The presenter calls Refresh first, so the row's active state is current.
        /// </summary>
        public float GetPreferredHeight(int visibleItemCount, float itemHeight)
        {
            if (visibleItemCount == 0)
            {
                return emptyViewLayout.preferredHeight;
            }
            var selectAllHolderHeight = selectAllHolder.gameObject.activeSelf ? HelperV5.UIElementHeight + selectAllHolder.padding.vertical + selectAllHolder.spacing + 1 : 0;
            return listBuilder.GetHeightForXElementsSameHeight(visibleItemCount, itemHeight) + selectAllHolderHeight;
        }
        #endregion

        #region Private methods
        private void RefreshState(bool anyItemsVisible, bool anyItemsFilteredOut)
        {
            normalViewHolder.SetActive(anyItemsVisible);
            emptyViewHolder.SetActive(!anyItemsVisible);

            if (!anyItemsVisible)
            {
                // "No matches" when items exist but are all filtered out; otherwise "no items".
                noItemsLabel.text = anyItemsFilteredOut ? UserText.NoMatchesFound : UserText.NoItems;
            }
        }

        private void RefreshToggleSelectAllState(bool isAvailable, SelectionState state)
        {
            selectAllHolder.gameObject.SetActive(isAvailable);

            // The enum value is used directly as the button's state index: Off 0, Multiple 1, On
            // 2.
            selectAllBtn.SetState((int)state);

            // Only Off shows "select all"; Multiple and On show "deselect all", matching the
            // presenter, which requests deselection when any visible item is toggled.
            if (state == SelectionState.Off)
            {
                selectAllLabel.text = UserText.SelectAll;
            }
            else
            {
                selectAllLabel.text = UserText.DeselectAll;
            }
        }
        #endregion

        public void Release()
        {
            listBuilder.Release();
        }

        #region UI callbacks
        private void SelectAllBtn_OnClick()
        {
            OnToggleSelectAllClick?.Invoke();
        }
        #endregion

        public enum SelectionState
        {
            Off = 0,
            Multiple = 1,
            On = 2
        }

        public struct RefreshData
        {
            public bool anyItemsVisible;
            public bool anyItemsFilteredOut;
            public bool allowToggleSelectAll;
            public SelectionState selectionState;
        }
    }
}
