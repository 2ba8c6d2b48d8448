/*
 * Shows the filter-by-selection panel and turns clicks on three buttons into events. Refresh
 * chooses between the empty and normal layouts, sets which buttons are visible and fills both
 * labels from the filter-active and auto-update flags.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui6;

namespace ClashDetection
{
    public class SelectionFilterCustomView : MonoBehaviour
    {
        [SerializeField] private GameObject emptyViewHolder;
        [SerializeField] private GameObject normalViewHolder;
        [SerializeField] private ZText updateBtnLabel;
        [SerializeField] private ZText selectionStateLabel;
        [SerializeField] private ui6.ToggleButton6 autoUpdateBtn;
        [SerializeField] private Button updateBtn;
        [SerializeField] private Button clearBtn;

        public event Action OnUpdateSelectionClick;
        public event Action OnClearSelectionClick;
        public event Action OnToggleAutoUpdateClick;

        private void Awake()
        {
            updateBtn.onClick.AddListener(UpdateBtn_OnClick);
            clearBtn.onClick.AddListener(ClearBtn_OnClick);
            autoUpdateBtn.OnClick.AddListener(AutoUpdateBtn_OnClick);
        }

        public void Refresh(bool isFilterActive, int selectionCount, bool isAutoUpdateMode)
        {
            // The empty layout appears only when the filter is inactive and the count is zero or
            // less; an inactive filter with 3 selected objects still shows the normal layout.
            var isEmpty = !isFilterActive && selectionCount <= 0;
            emptyViewHolder.SetActive(isEmpty);
            normalViewHolder.SetActive(!isEmpty);

            // Clear shows only for an active filter; update is hidden only when the filter is
            // active and auto-update is on.
            clearBtn.gameObject.SetActive(isFilterActive);
            updateBtn.gameObject.SetActive(!isFilterActive || !isAutoUpdateMode);

            // An inactive filter's button offers activation in auto-update mode and use of the
            // current selection otherwise; an active filter shows its object count and an update
            // label.
            if (!isFilterActive)
            {
                if (isAutoUpdateMode)
                {
                    updateBtnLabel.text = UserText.Filters_BySelection_Activate;
                }
                else
                {
                    updateBtnLabel.text = UserText.Filters_BySelection_UseCurrent;
                }

                selectionStateLabel.text = UserText.Filters_BySelection_FilterNotActive;
            }
            else
            {
                selectionStateLabel.text = string.Format(UserText.Filters_BySelection_CurrentlyActiveForXObjectsFormat,
                                                        selectionCount);
                updateBtnLabel.text = UserText.Filters_BySelection_UpdateWithCurrent;
            }

            autoUpdateBtn.SetState(isAutoUpdateMode);
        }

        private void UpdateBtn_OnClick()
        {
            OnUpdateSelectionClick?.Invoke();
        }

        private void ClearBtn_OnClick()
        {
            OnClearSelectionClick?.Invoke();
        }

        private void AutoUpdateBtn_OnClick()
        {
            OnToggleAutoUpdateClick?.Invoke();
        }
    }
}
