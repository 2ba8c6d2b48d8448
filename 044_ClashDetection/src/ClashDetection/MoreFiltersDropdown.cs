/*
 * Dropdown panel with an optional search row and a list builder. It sizes itself to a preferred
 * content height and opens above or below its anchor rect, on whichever side has more free space.
 * The caller supplies the content height through SetPreferredContentHeight, and the search row and
 * layout padding are added here. Search text changes are re-raised as OnSearchViewValueChanged,
 * but only while the panel is open.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class MoreFiltersDropdown : DropdownWithCanvas
    {
        /// <summary>
        /// rt is the anchor the panel is placed against, and dropdownRT is the panel that gets
        /// resized and moved.
        /// </summary>
        [Header("More Filters Dropdown")]
        [SerializeField] 
        private RectTransform rt;
        [SerializeField] 
        private RectTransform dropdownRT;
        [SerializeField] 
        private VerticalLayoutGroup dropdownLayout;
        [SerializeField] 
        private RectTransform searchHolder;
        [SerializeField] 
        private SimpleFilterViewImpl6 searchView;
        [SerializeField] 
        private ZText searchHintLabel;
        [SerializeField]
        private CustomHeightListBuilder5 listBuilder;
        public float Height => rt.rect.height;
        public CustomHeightListBuilder5 ListBuilder => listBuilder;
        public event Action<string> OnSearchViewValueChanged;
        /// <summary>
        /// The cached height starts at 0; ResetPreferredContentHeight sets it to -1 to force the
        /// next resize.
        /// </summary>
        private DropdownHelper.PositioningSide lastPositioning;
        private float basePreferredContentHeight;
        private float cachedPreferredContentHeight;

        /// <summary>
        /// ClearSearch removes and then re-adds DispatchFilterValueChange, so this call attaches
        /// the handler and also starts with an empty field.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            ClearSearch();
        }

        /// <summary>
        /// The list builder's active state follows Expanded. On open, the panel is sized and
        /// placed, and then the search field is focused.
        /// </summary>
        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;
                listBuilder.IsActive = value;
                if (value)
                {
                    RefreshDropdownHeightAndPosition();
                    TryFocusSearch();
                }
            }
        }
        
        public void SetSearchAvailable(bool available)
        {
            searchHolder.gameObject.SetActive(available);
            TryRefreshDropdownSizeAndPosition();
        }

        /// <summary>
        /// Silent by default: the handler is detached while the value is nulled and re-attached
        /// afterwards. With silent set to false, the handler stays attached during the reset.
        /// </summary>
        public void ClearSearch(bool silent = true)
        {
            if (silent)
            {
                searchView.OnFilterValueChanged -= DispatchFilterValueChange;
            }
            searchView.Value = null;
            if (silent)
            {
                searchView.OnFilterValueChanged += DispatchFilterValueChange;
            }
        }

        private void DispatchFilterValueChange()
        {
            if (Expanded)
            {
                OnSearchViewValueChanged?.Invoke(searchView.Value);
            }
        }

        /// <summary>
        /// Focuses only when the search row is shown and not already focused.
        /// </summary>
        public void TryFocusSearch()
        {
            if (searchHolder.gameObject.activeSelf && !searchView.IsFocused)
            {
                searchView.Focus();
            }
        }

        /// <summary>
        /// A null or empty caption hides the label.
        /// </summary>
        public void SetSearchHint(string caption)
        {
            bool visible = !string.IsNullOrEmpty(caption);
            searchHintLabel.gameObject.SetActive(visible);
            searchHintLabel.text = caption;
        }

        public void SetPreferredContentHeight(float value)
        {
            basePreferredContentHeight = value;
            TryRefreshDropdownSizeAndPosition();
        }

        /// <summary>
        /// Setting the cache to -1 makes the next refresh while open resize the panel even if the
        /// content did not grow.
        /// </summary>
        public void ResetPreferredContentHeight()
        {
            basePreferredContentHeight = 0;
            cachedPreferredContentHeight = -1;
            TryRefreshDropdownSizeAndPosition();
        }

        /// <summary>
        /// Runs only while open. It resizes and repositions when the panel was last placed below,
        /// or when content grew past the cached height.
        /// </summary>
        private void TryRefreshDropdownSizeAndPosition()
        {
            if (Expanded) // directed height
            {
                bool wasBottomPositioning = lastPositioning.IsBottom();
                float newContentHeight = GetPreferredContentHeight();
                bool shouldRefreshSize = cachedPreferredContentHeight < newContentHeight;
                if (wasBottomPositioning || shouldRefreshSize)
                {
                    RefreshDropdownHeightAndPosition();
                    cachedPreferredContentHeight = newContentHeight;
                }
            }
        }
        
        private void RefreshDropdownHeightAndPosition()
        {
            float requiredHeight = GetPreferredContentHeight();
            DropdownOpener.EvalFreeVerticalSpaceAtButton(rt, null, out int topSpace, out int bottomSpace);
            if (bottomSpace < topSpace)
            {
                dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(topSpace, requiredHeight));
                lastPositioning = DropdownOpener.UpdatePositionByRectButtonPreferTop(dropdownRT, rt);    
            }
            else
            {
                dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(bottomSpace, requiredHeight));
                lastPositioning = DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt);    
            }
        }

        /// <summary>
        /// For example, base 300, search row 40, spacing 8 and vertical padding 16 give 364;
        /// without the search row the result is 316.
        /// </summary>
        private float GetPreferredContentHeight()
        {
            float height = basePreferredContentHeight;
            if (searchHolder.gameObject.activeSelf)
            {
                height += searchHolder.rect.height;
                height += dropdownLayout.spacing;
            }
            height += dropdownLayout.padding.vertical;
            return height;
        }
        
        /// <summary>
        /// The panel's rect is added only while it is open.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            if (Expanded)
            {
                list.Add(dropdownRT);
            }
        }
    }
}
