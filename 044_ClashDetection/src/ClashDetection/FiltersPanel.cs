/*
 * Holds inspector-assigned references for a filters panel and manages its expand/collapse toggle
 * and reset button. Awake sets the expand toggle on and registers a handler that mirrors the
 * toggle's IsOn value onto expandableArea's active state. Each click then inverts that value. A
 * reset click only raises OnResetRequested, and SetResetAvailable shows or hides that button. The
 * nested Prefabs classes group the prefab references that other code uses to build filter widgets.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class FiltersPanel : MonoBehaviour
    {
        /// <summary>
        /// Raised with no arguments when the reset button is clicked; if nothing is subscribed, the
        /// click does nothing.
        /// </summary>
        public event Action OnResetRequested;

        [SerializeField] public RectTransform basicFiltersArea;
        [SerializeField] public RectTransform extraFiltersArea;
        [SerializeField] public RectTransform overlaysArea;

        [SerializeField] public Prefabs prefabs;

        [SerializeField] public MoreFiltersDropdown moreFiltersDropdown;

        [SerializeField] public SimpleFilterViewImpl6 filterView;

        [SerializeField] private ToggleButton6 expandBtn;
        [SerializeField] private Button resetBtn;
        [SerializeField] private GameObject expandableArea;

        private void Awake()
        {
            // The toggle starts on, so once the IsOn handler below mirrors it, the expandable area
            // is active.
            expandBtn.SetState(true);

            expandBtn.OnClick.AddListener(ExpandBtn_OnClick);
            // Keeps expandableArea's active state tied to IsOn, so showing or hiding the area goes
            // only through the toggle state.
            expandBtn.IsOn.SetHandlerAndCall(val => expandableArea.SetActive(val));

            resetBtn.onClick.AddListener(ResetBtn_OnClick);
        }

        public void SetResetAvailable(bool value)
        {
            // Deactivates the button's whole GameObject, so with false it can be neither seen nor
            // clicked.
            resetBtn.gameObject.SetActive(value);
        }

        private void ResetBtn_OnClick()
        {
            OnResetRequested?.Invoke();
        }

        private void ExpandBtn_OnClick()
        {
            // Inverts the current state: on becomes off, and the IsOn handler from Awake then
            // deactivates the expandable area.
            expandBtn.SetState(!expandBtn.IsOn.Value);
        }

        /// <summary>
        /// Serializable lets Unity store these nested reference groups inside the panel's inspector
        /// data.
        /// </summary>
        [Serializable]
        public class Prefabs
        {
            [SerializeField] public FilterDropdownHeader header;
            [SerializeField] public RadioCommon radio;
            [SerializeField] public ListFilterItems listFilterItems;
            [SerializeField] public ListFilterCommon listFilterCommon;
            [SerializeField] public DateFilterDropdown dateDropdown;
            [SerializeField] public CustomFilters customFilters;

            [Serializable]
            public class RadioCommon
            {
                [SerializeField] public FilterRadioGroupView group;
                [SerializeField] public FilterRadioGroupItem groupItem;
            }

            [Serializable]
            public class ListFilterCommon
            {
                [SerializeField] public ListFilterDropdown dropdown;
                [SerializeField] public SceneScreen5Delimiter delimiter;
            }

            [Serializable]
            public class ListFilterItems
            {
                [SerializeField] public DropdownItemSimple simpleItem;
                [SerializeField] public ResultsPanel.ClashingStateDropdownItem clashingStateItem;
                [SerializeField] public ResultsPanel.ClashStatusDropdownItem statusItem;
                [SerializeField] public PriorityDropdownItem priorityItem;
                [SerializeField] public StampDropdownItem stampItem;
            }

            [Serializable]
            public class CustomFilters
            {
                [SerializeField] public CustomFilterDropdown dropdown;
                [SerializeField] public SelectionFilterCustomView selectionView;
                [SerializeField] public SearchSetPickerComponent.SearchSetPickerComponentController searchSetView;
                [SerializeField] public GridFilterCustomView gridView;
                [SerializeField] public ResultsPanel.AdvancedAutomationFilterCustomView ruleCustomView;
            }
        }
    }
}
