/*
 * A filter header row that shows a label, the count of selected items and a toggle state. It
 * forwards toggle clicks and clear clicks as events, and Refresh sets all three displayed values
 * in one call.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace issue.filter
{
    public class FilterHeaderView6 : BaseView5, IFilterHeaderView, IViewPrefab
    {
        [SerializeField] private ToggleButton6 toggle;
        [SerializeField] private ZText labelElem;
        [SerializeField] private ZText countElement;
        [SerializeField] private Button clearBtn;

        public event Action OnSelectClick;
        public event Action OnClearClick;

        private void Awake()
        {
            toggle.OnClick.AddListener(HandleSelectClick);
            clearBtn.onClick.AddListener(HandleClearClick);
        }

        public void Refresh(string text, int count, bool selected)
        {
            labelElem.text = text;
            SetSelectedCount(count);
            Toggle(selected);
        }

        private void SetSelectedCount(int count)
        {
            // The count text and the clear button are shown only for a positive count. For
            // example, 0 hides both, while 3 shows "3" together with the clear button.
            countElement.text = count.ToString();
            countElement.gameObject.SetActive(count > 0);
            clearBtn.gameObject.SetActive(count > 0);
        }

        private void Toggle(bool selected)
        {
            // This only sets the toggle's visual state; user clicks are reported through
            // OnSelectClick and nothing more.
            toggle.SetState(selected);
        }

        private void HandleSelectClick()
        {
            OnSelectClick?.Invoke();
        }

        private void HandleClearClick()
        {
            OnClearClick?.Invoke();
        }
    }
}
