/*
 * A group of buttons in which at most one is shown as selected, tracked by its index. Select
 * raises OnSelectionChanged only when the selection actually changes. SelectSilently updates the
 * buttons without raising the event, which lets owners mirror their own state into the group
 * without a feedback loop.
 */
using System;
using UnityEngine;
using ClashDetection.GroupingPopupComponents.SelectionAB;

namespace ClashDetection.ClashIssueViewSettings
{
    public class RadioGroup : MonoBehaviour
    {
        [SerializeField]
        private RadioGroupButton[] items;

        public event Action<int> OnSelectionChanged;

        /// <summary>
        /// -1 means nothing is selected yet.
        /// </summary>
        private int selectedItem = -1;

        public int Value => selectedItem;

        private void Awake()
        {
            if (items.Length == 0)
            {
                return;
            }

            InitButtons();

            // Keeps a selection made before Awake; otherwise it defaults to the first item.
            if (selectedItem == -1)
            {
                SelectSilently(0);
            }
        }

        public void SetIsEditMode(bool value)
        {
            foreach (var item in items)
            {
                item.SetInteractable(value);
            }
        }

        public void Refresh(RadioGroupButton[] buttons)
        {
            items = buttons;
            InitButtons();
            // Reset to -1 so the following SelectSilently(0) still runs when 0 was already
            // selected.
            selectedItem = -1;
            SelectSilently(0);
        }

        public void Select(int index)
        {
            if (selectedItem != index)
            {
                SelectSilently(index);
                OnSelectionChanged?.Invoke(index);
            }
        }

        public void SelectSilently(int index)
        {
            if (selectedItem != index)
            {
                selectedItem = index;
                // The index is not range-checked. An index outside the array turns every button
                // off but is still stored.
                for (int i = 0; i < items.Length; i++)
                {
                    items[i].SetState(i == index);
                }
            }
        }

        private void InitButtons()
        {
            if (items != null && items.Length > 0)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    // Copies the loop counter so each listener selects its own index rather than
                    // the counter's final value.
                    var local = i;
                    items[i].OnClick.AddListener(() => Select(local));
                }
            }
        }
    }
}
