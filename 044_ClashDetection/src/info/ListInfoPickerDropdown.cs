/*
 * A Unity dropdown panel shared by list pickers: it holds the list builder, an optional search
 * field, a clear-selection row, an empty-state label and a bottom bar with reset, cancel and apply
 * buttons, and forwards their clicks as events. Setting Expanded also switches the list builder
 * and canvas, and opening focuses the search field when it is shown. RefreshHeight sizes the panel
 * as the height of its visible parts plus the rows' preferred height, capped by a maximum. Escape
 * collapses it.
 */
using aux;
using input2;
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace info
{
    public class ListInfoPickerDropdown : ui6.Dropdown, IToggleConsumer
    {
        [Header("ListInfoPickerDropdown")]
        [SerializeField] private RectTransform rt = null;
        [SerializeField] private Canvas canvas = null;

        [SerializeField] private VerticalLayoutGroup dropdownLayout = null;

        [SerializeField] private RectTransform searchHolder = null;
        [SerializeField] private LayoutGroup searchLayoutGroup = null;
        [SerializeField] private SimpleFilterViewImpl6 searchView = null;

        [SerializeField] private RectTransform clearSelectionHolder = null;
        [SerializeField] private Button clearSelectionBtn = null;

        [SerializeField] private HorizontalLayoutGroup emptyViewHolder = null;
        [SerializeField] protected ZText emptyViewLabel = null;

        [SerializeField] private LayoutElement bottomBarLayout = null;
        [SerializeField] private RectTransform bottomBarHolder = null;
        [SerializeField] private Button resetBtn = null;
        [SerializeField] private Button cancelBtn = null;
        [SerializeField] private Button applyBtn = null;

        [SerializeField] private CustomHeightListBuilder5 listBuilder = null;

        /// <summary>
        /// Default cap used by RefreshHeight unless a positive overrideMaxHeight is given.
        /// </summary>
        [SerializeField] float maxAllowedHeight = 600f;

        /// <summary>
        /// Fixed height added for the clear-selection row instead of measuring its layout.
        /// </summary>
        [SerializeField] float clearSelectionHeight = 33f;
        
        public event Action OnResetClicked;
        public event Action OnCancelClicked;
        public event Action OnApplyClicked;
        public event Action OnClearSelectionClicked;
        /// <summary>
        /// Receives the filter text and whether Unity's input field canceled it; raised only while
        /// expanded.
        /// </summary>
        public event Action<string, bool> OnSearchViewValueChanged;

        public RectTransform RectTransform => rt;

        public CustomHeightListBuilder5 ListBuilder => this.listBuilder;

        public bool EmptyViewVisible => emptyViewHolder.gameObject.activeSelf;      

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;
                listBuilder.IsActive = value;
                canvas.enabled = value;

                // Opening refreshes the canvas and focuses search; closing only disables the list
                // and canvas.
                if (value)
                {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                    TryFocusSearch();
                }
            }
        }

        // input2

        private TriggerData[] triggers;

        bool IToggleConsumer.IsActive => Expanded;

        private void Awake()
        {
            resetBtn.onClick.AddListener(() => OnResetClicked?.Invoke());
            cancelBtn.onClick.AddListener(() => OnCancelClicked?.Invoke());
            applyBtn.onClick.AddListener(() => OnApplyClicked?.Invoke());
            clearSelectionBtn.onClick.AddListener(() => OnClearSelectionClicked?.Invoke());

            // The silent path removes and then adds DispatchFilterValueChange, so this first call
            // is what subscribes it, without raising a search event.
            ClearSearch(silent: true);

            InitHotkeys();
        }

        public virtual void SetEmptyViewCaption(string caption)
        {
            // A null or empty caption hides the empty view, which also removes it from
            // GetBaseHeight.
            bool show = !string.IsNullOrEmpty(caption);
            emptyViewHolder.gameObject.SetActive(show);
            emptyViewLabel.text = caption;
        }

        public void SetClearSelectionButtonActive(bool isActive)
        {
            clearSelectionHolder.gameObject.SetActive(isActive);
        }

        public void SetBottomBarButtonsActive(bool showReset, bool showCancel, bool showApply)
        {
            resetBtn.gameObject.SetActive(showReset);
            cancelBtn.gameObject.SetActive(showCancel);
            applyBtn.gameObject.SetActive(showApply);

            // The bar is hidden when no button shows, so GetBaseHeight stops counting its height.
            bool show = showReset || showCancel || showApply;
            bottomBarHolder.gameObject.SetActive(show);
        }

        public void SetApplyButtonInteractive(bool value)
        {
            applyBtn.interactable = value;
        }

        public void SetSearchValue(string str, bool silent = true)
        {
            // Silent mode detaches the handler around the assignment so no event fires; removing
            // before adding also keeps it attached once however often this runs. A non-silent call
            // leaves the subscription as it was.
            if (silent) searchView.OnFilterValueChanged -= DispatchFilterValueChange;
            searchView.Value = str;
            if (silent) searchView.OnFilterValueChanged += DispatchFilterValueChange;
        }

        public void SetSearchVisible(bool show)
        {
            this.searchHolder.gameObject.SetActive(show);
        }

        public void ClearSearch(bool silent = true)
        {
            SetSearchValue(null, silent);
        }

        private void DispatchFilterValueChange()
        {
            // Filter changes while collapsed are dropped.
            if (Expanded)
            {
                OnSearchViewValueChanged?.Invoke(searchView.Value, searchView.WasCanceledByUnity);
            }
        }

        public void TryFocusSearch()
        {
            if (this.searchHolder.gameObject.activeSelf && !this.searchView.IsFocused)
            {
                this.searchView.Focus();
            }
        }

        /// <summary>
        /// Example: base 80, elements 320, max 600 gives 400; elements 900 gives 600. A
        /// non-positive overrideMaxHeight uses maxAllowedHeight. When base height reaches the
        /// maximum, the panel gets only its base height.
        /// </summary>
        public void RefreshHeight(float preferredElementsHeight, float overrideMaxHeight = -1)
        {
            float baseHeight = GetBaseHeight();
            float maxAvailableHeight = overrideMaxHeight > 0 ? overrideMaxHeight : maxAllowedHeight;
            if (maxAvailableHeight - baseHeight > 0)
            {
                float newHeight = baseHeight + preferredElementsHeight;
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(newHeight, maxAvailableHeight));
            }
            else
            {
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, baseHeight);
            }
        }

        /// <summary>
        /// Sums each visible part plus one layout spacing after it, then vertical padding; the
        /// rows' height is added by RefreshHeight.
        /// </summary>
        private float GetBaseHeight()
        {
            float baseHeight = 0;

            if (searchHolder.gameObject.activeSelf)
            {
                // Layout input is recalculated first so preferredHeight reflects the current
                // search row.
                searchLayoutGroup.CalculateLayoutInputHorizontal();
                searchLayoutGroup.CalculateLayoutInputVertical();
                baseHeight += searchLayoutGroup.preferredHeight;
                baseHeight += dropdownLayout.spacing;
            }

            if (clearSelectionHolder.gameObject.activeSelf)
            {
                baseHeight += clearSelectionHeight;
                baseHeight += dropdownLayout.spacing;
            }

            baseHeight += this.GetEmptyViewHolderHeight();

            if (bottomBarHolder.gameObject.activeSelf)
            {
                baseHeight += bottomBarLayout.preferredHeight;
                baseHeight += dropdownLayout.spacing;
            }

            baseHeight += this.dropdownLayout.padding.vertical;

            return baseHeight;
        }

        protected virtual float GetEmptyViewHolderHeight()
        {
            float result = 0;

            if (this.emptyViewHolder.gameObject.activeSelf)
            {
                result += this.emptyViewHolder.padding.vertical;
                // A zero-sized label rect means layout has not run yet; the rebuild gives it a
                // size before the text height is measured.
                if (this.emptyViewLabel.rectTransform.rect.size == Vector2.zero)
                    UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(this.rt);
                result += UIHelperShared.GetPreferredHeight(this.emptyViewLabel, this.emptyViewLabel.rectTransform.rect.size);
                result += this.dropdownLayout.spacing;
            }

            return result;
        }

        private void InitHotkeys()
        {
            this.triggers = new TriggerData[]
            {
                new TriggerData("ListInfoPickerDropdown", () => Expanded = false, KeyCode.Escape),
            };
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, this.triggers);
        }

        void IConsumer.Fill(Input2Log log)
        {
            UIHelperShared.Fill(log, this.triggers);
        }
    }
}
