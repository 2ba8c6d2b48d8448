/*
 * Holds the scene references the controller reads in Awake: the filter input, the main, icon and
 * toggle scrolls kept in step by LinkedScrolls, the row prefabs, and the select-all checkbox with
 * its container.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SearchSetPickerComponent
{
    public class SearchSetPickerComponentView : MonoBehaviour
    {
        public SimpleFilterViewImpl5    Filter;
        public ScrollRect               MainScroll;
        public ScrollRect               IconScroll;
        public ScrollRect               ToggleScroll;
        public SSet.LinkedScrolls       LinkedScrolls;

        public SearchSetPickerSetMainView   SetMainViewPrefab;
        public SearchSetPickerIconElement   SetIconViewPrefab;
        public SearchSetPickerToggleView    ToggleViewPrefab;

        public MultistateCheckbox           MainCheckbox;
        public GameObject                   MainCheckboxContent;
    }
}
