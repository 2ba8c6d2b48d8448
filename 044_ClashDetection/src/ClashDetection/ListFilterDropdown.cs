/*
 * Dropdown body for list filters. It switches between a loading view and a regular view holding
 * search, radio groups and a list. Search input is relayed through OnSearchViewValueChanged only
 * while the dropdown is expanded, and ClearSearch can clear the field without relaying. Expanding
 * activates the list builder and focuses search. GetBasePreferredContentHeight measures the fixed
 * parts above the list and sets the top padding to match.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ClashDetection
{
    /// <summary>
    /// Dropdown view of List Filter.
    /// It includes of 2 view state:
    /// Loading screen - to processed while filter is logging out
    /// Regular screen - the actual content of filter
    /// </summary>
    public class ListFilterDropdown: DropdownWithCanvas, IFilterRadioGroupHolder
    {
        [Header("ListFilter Dropdown")] 
        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private VerticalLayoutGroup dropdownLayout;
        
        [Header("Loading view")] 
        [SerializeField] private GameObject loadingViewHolder;
        [SerializeField] private LayoutElement loadingViewLayout;
        [SerializeField] private RawImageAnimation loadingAnim;
        
        [Header("Regular view")]
        [SerializeField] private GameObject regularViewHolder;
        [SerializeField] private VerticalLayoutGroup regularViewLayout;
        [SerializeField] private int topPaddingWithSearch;
        /// <summary>
        /// Top padding used while loading and when neither search nor radio groups are shown.
        /// </summary>
        [SerializeField] private int topPaddingWithoutSearch = 5;
        [SerializeField] private RectTransform radioGroupsHolder;
        [SerializeField] private RectTransform searchHolder;
        [SerializeField] private SimpleFilterViewImpl6 searchView;
        [SerializeField] private ZText searchHintLabel;
        
        [SerializeField] private CustomListView listView;

        public event Action<string> OnSearchViewValueChanged;
        
        public CustomListView ListView => listView;
        public RectTransform RectTransform => dropdownRT;

        protected override void Awake()
        {
            base.Awake();
            
            // A silent clear also attaches the value-change handler. Because it is removed before
            // being added, repeated silent clears keep exactly one subscription.
            ClearSearch();
        }

        public override bool Expanded {
            get => base.Expanded;
            set
            {
                base.Expanded = value;
                // The list builder runs only while the dropdown is expanded.
                listView.ListBuilder.IsActive = value;
                
                if (value)
                    TryFocusSearch();
            }
        }

        public void SetIsLoading(bool isLoading)
        {
            loadingViewHolder.SetActive(isLoading);
            loadingAnim.IsActive = isLoading;
            regularViewHolder.SetActive(!isLoading);
            
            if (!isLoading)
                TryFocusSearch();
        }

        public FilterRadioGroupView SpawnRadioGroupView(FilterRadioGroupView prefab)
        {
            return prefab.Spawn<FilterRadioGroupView>(radioGroupsHolder);
        }
        
        public void SetSearchAvailable(bool available)
        {
            searchHolder.gameObject.SetActive(available);
        }

        /// <summary>
        /// When silent is false the handler stays attached, so clearing can reach
        /// OnSearchViewValueChanged if the dropdown is expanded.
        /// </summary>
        public void ClearSearch(bool silent = true)
        {
            if (silent)
                searchView.OnFilterValueChanged -= DispatchFilterValueChange;
            
            searchView.Value = null;

            if (silent)
                searchView.OnFilterValueChanged += DispatchFilterValueChange;
        }

        private void DispatchFilterValueChange() 
        {
            // Search changes made while collapsed are dropped.
            if (Expanded)
                OnSearchViewValueChanged?.Invoke(searchView.Value);
        }

        public void TryFocusSearch()
        {
            // Focuses search only when both the regular view and the search field are shown and
            // the field is not already focused.
            if (regularViewHolder.gameObject.activeSelf && searchHolder.gameObject.activeSelf && !searchView.IsFocused)
                searchView.Focus();
        }

        public void TryUnfocus()
        {
            // Deselects whatever UI element the current EventSystem has selected.
            EventSystem.current?.SetSelectedGameObject(null);
        }
        
        public void SetSearchHint(string caption)
        {
            var hasHint = !string.IsNullOrEmpty(caption);
            searchHintLabel.gameObject.SetActive(hasHint);
            searchHintLabel.text = caption;
        }

        /// <summary>
        /// Sums the loading view's preferred height, the search height plus spacing, and extra
        /// spacing when radio groups exist, then adds vertical padding. The list and the radio
        /// groups' own height are not included. For example, search 30, spacing 4, radio groups
        /// present, top padding 8 and bottom padding 5 give 30+4+4+8+5 = 51. The method also hides
        /// the empty radio holder and sets the top padding.
        /// </summary>
        public float GetBasePreferredContentHeight()
        {
            float height = 0;
            
            if (loadingViewHolder.gameObject.activeSelf)
            {
                height += loadingViewLayout.preferredHeight;
                dropdownLayout.padding.top = topPaddingWithoutSearch;
            }
            
            if (regularViewHolder.activeSelf)
            {
                if (searchHolder.gameObject.activeSelf)
                {
                    height += searchHolder.rect.height;
                    height += regularViewLayout.spacing;
                }

                bool hasRadioGroups = radioGroupsHolder.childCount > 0;
                // An empty radio group holder is hidden so it takes no layout space.
                radioGroupsHolder.gameObject.SetActive(hasRadioGroups);
                if (hasRadioGroups)
                    height += regularViewLayout.spacing;

                
                bool hasHeaderContent = searchHolder.gameObject.activeSelf || hasRadioGroups;
                dropdownLayout.padding.top = hasHeaderContent ? topPaddingWithSearch : topPaddingWithoutSearch;
            }

            // Padding is added after the top value is chosen, so the result reflects the new
            // padding.
            height += dropdownLayout.padding.vertical;
            return height;
        }
        
        public void GetActiveGesturesBlockers(System.Collections.Generic.List<RectTransform> list)
        {
            // Only an expanded dropdown blocks gestures.
            if (Expanded)
                list.Add(dropdownRT);
        }
    }
}
