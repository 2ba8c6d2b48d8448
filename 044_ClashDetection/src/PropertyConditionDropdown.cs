/*
 * Runs one dropdown slot of a property condition, with an optional search field, a load-more and
 * page row, a fixed error row, a temporary error row, a search hint and a loading indicator. The
 * owner switches these parts with the Set methods. Each method that changes the height calls
 * TryRefreshDropdownSizeAndPosition. While the panel is open, that method totals the content
 * height of the visible parts and resizes and places the panel above or below rt, whichever has
 * more free space. Sizes are cached while the panel is open, and the caches reset on collapse.
 * Filter text and load-more clicks reach listeners only while the panel is open, and the Escape
 * trigger collapses it.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using ui5;
using UnityEngine.Events;
using ui6;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// This dropdown has logic and elements for search filter and "Load More".
/// </summary>
public class PropertyConditionDropdown : DropdownWithCanvas, IInteractableConsumer
{
    [Header("PropertyCondition Dropdown")]
    [SerializeField] RectTransform rt;
    [SerializeField] RectTransform dropdownRT;
    [SerializeField] RectTransform underlineRT;
    /// <summary>
    /// Lower bound for GetEstimateHeight; SetMinimalHeight also sizes rt to this value.
    /// </summary>
    [SerializeField] float minHeight = 0;
    /// <summary>
    /// The top and bottom pairs are written into dropdownLayout.padding by
    /// GetPreferredContentHeight. Which value is used depends on whether search or the extra rows
    /// are visible.
    /// </summary>
    [SerializeField] int topPaddingWithSearch = 0;
    [SerializeField] int topPaddingWithoutSearch = 5;
    [SerializeField] int bottomPaddingWithExtras = 0;
    [SerializeField] int bottomPaddingWithoutExtras = 5;
    /// <summary>
    /// Subtracted from the available width and height when the caption is measured, and its
    /// vertical part is added back to the result.
    /// </summary>
    [SerializeField] RectOffset valueLabelOffset;

    [SerializeField] LayoutGroup dropdownLayout;

    [SerializeField] RectTransform filterHolder;

    [SerializeField] GameObject loadMoreHolder;
    [SerializeField] GameObject errorHolder;
    [SerializeField] GameObject tempErrorHolder;
    [SerializeField] GameObject searchHintHolder;
    [SerializeField] GameObject loadingHolder;

    [SerializeField] LayoutElement loadMoreBtnLayout;
    [SerializeField] LayoutElement errorLayout;
    [SerializeField] LayoutElement tempErrorLayout;
    [SerializeField] LayoutElement loadingLayout;
    /// <summary>
    /// Added on top of UIElementHeight whenever the load-more row is visible.
    /// </summary>
    [SerializeField] float loadMoreExtraHeight = 0;

    [SerializeField] RawImageAnimation loadingAnim = default;
    [SerializeField] SimpleFilterViewImpl6 filterView = default;
    [SerializeField] Button loadMoreButton = default;
    [SerializeField] ZText valueLabel = default;
    [SerializeField] ZText valuePlaceholderLabel = default;
    [SerializeField] ZText errorLabel = default;
    [SerializeField] ZText tempErrorLabel = default;
    [SerializeField] ZText loadMoreLabel = default;
    [SerializeField] ZText pageCountLabel = default;
    [SerializeField] ZText searchHintLabel = default;

    /// <summary>
    /// Optional. TryUnfocus selects it to move focus away from the search field.
    /// </summary>
    [SerializeField] Selectable focusDummy;

    /// <summary>
    /// The side chosen by the last placement. When it is a bottom side, every size refresh places
    /// the panel again.
    /// </summary>
    DropdownHelper.PositioningSide lastPositioning;
    /// <summary>
    /// The height of the owner's content alone. GetPreferredContentHeight adds search, extra rows
    /// and padding to it.
    /// </summary>
    float basePreferredContentHeight = 0;
    /// <summary>
    /// The height applied by the last size refresh. A value of -1 means none was applied, so -1
    /// &lt; any height forces the next refresh.
    /// </summary>
    float cachedPreferredContentHeight = 0;
    float preferredContentWidth;
    /// <summary>
    /// The width applied last. Setting it to -1 makes the next refresh apply preferredContentWidth.
    /// </summary>
    float cachedContentWidth;
    /// <summary>
    /// The panel width as laid out at Awake, before anything resizes it. ResetDropdownWidth returns
    /// to this value.
    /// </summary>
    float defaultContentWidth;
    IList<TriggerData> triggers;
    public event Action<string> OnFilterValueChanged;

    public event Action OnLoadMoreClicked;

    public float Height { get => rt.rect.height; }

    public string Caption { get => valueLabel.text; }

    protected override void Awake()
    {
        base.Awake();

        // The rows get a fixed height of UIElementHeight, so the sum in GetPreferredContentHeight
        // matches their real size.
        loadMoreBtnLayout.minHeight = loadMoreBtnLayout.preferredHeight = HelperV5.UIElementHeight;
        errorLayout.minHeight = errorLayout.preferredHeight = HelperV5.UIElementHeight;
        tempErrorLayout.minHeight = tempErrorLayout.preferredHeight = HelperV5.UIElementHeight;
        loadingLayout.minHeight = loadingLayout.preferredHeight = HelperV5.UIElementHeight;

        defaultContentWidth = dropdownRT.rect.width;
        ResetDropdownWidth();

        loadMoreButton.onClick.AddListener(DispatchLoadMoreClick);
        // The silent ClearSearch removes the handler and then adds it again. Here in Awake that
        // also makes the first subscription of DispatchFilterValueChange.
        ClearSearch();

        // The only trigger is Escape, which Consume matches against input.
        triggers = new List<TriggerData>() {
             new TriggerData("Collapse Escape", EscapeHandler, KeyCode.Escape)
        };
    }

    public override bool Expanded
    {
        get => base.Expanded;
        set
        {
            // Opening sizes and places the panel at once, then focuses search if it is shown.
            // Closing sets the height cache to -1 so the next opening refreshes. It also returns
            // the width to the default, restores the underline order used for bottom placement and
            // clears the filter without raising an event.
            base.Expanded = value;
            if (value)
            {
                RefreshDropdownHeightAndPosition();
                TryFocusSearch();
                OnInteracted?.Invoke();
            }
            else
            {
                cachedPreferredContentHeight = -1;
                ResetDropdownWidth();
                underlineRT.SetAsLastSibling();
                ClearSearch();
            }
        }
    }

    public void TryFocusSearch()
    {
        // Focuses only if the search row is active and the field is not already focused.
        if (filterHolder.gameObject.activeSelf
            && !filterView.IsFocused)
        {
            filterView.Focus();
        }
    }

    public void TryUnfocus()
    {
        if (focusDummy != null)
        {
            focusDummy.Select();
        }
    }

    /// <summary>
    /// When silent, the handler is detached while Value is set to null, so no filter event is
    /// raised. With silent false, the change passes through DispatchFilterValueChange, which raises
    /// it only while the panel is open.
    /// </summary>
    public void ClearSearch(bool silent = true)
    {
        if (silent) filterView.OnFilterValueChanged -= DispatchFilterValueChange;
        filterView.Value = null;
        if (silent) filterView.OnFilterValueChanged += DispatchFilterValueChange;
    }

    public void SetValueCaption(string caption)
    {
        // Only null shows the placeholder. An empty string still counts as a value and shows an
        // empty label.
        var has = caption != null;
        valueLabel.gameObject.SetActive(has);
        valuePlaceholderLabel.gameObject.SetActive(!has);
        valueLabel.text = caption;
    }

    public void SetSearchAvailable(bool available)
    {
        filterHolder.gameObject.SetActive(available);
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// With indices 0 and 19 of 20 items, the last item is shown, so the label offers GoToFirstPage
    /// and the page text reads "1-20 of 20 items". With 50 items it offers LoadMore and reads "1-20
    /// of 50 items". When the row is unavailable, both labels are left unchanged.
    /// </summary>
    public void SetLoadMoreState(bool available, bool showPages = false, int firstShownItemIndex = 0, int lastShownItemIndex = 0, int totalItemsCount = 0)
    {
        loadMoreHolder.gameObject.SetActive(available);
        if (available)
        {
            var isLastPage = lastShownItemIndex == (totalItemsCount - 1);
            loadMoreLabel.text = isLastPage ? UserText.GoToFirstPage : UserText.LoadMore;

            pageCountLabel.enabled = showPages;
            if (showPages)
            {
                var firstOneBasedIndex = firstShownItemIndex + 1;
                var lastOneBasedIndex = lastShownItemIndex + 1;

                pageCountLabel.text = string.Format(UserText.GetLocalizedString("{0}-{1} of {2} items"),
                    firstOneBasedIndex, lastOneBasedIndex, totalItemsCount);
            }
        }
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// sets caption to error
    /// </summary>
    public void SetError(string caption)
    {
        // A null or empty caption hides the row. The text is still assigned.
        var has = !string.IsNullOrEmpty(caption);
        errorHolder.gameObject.SetActive(has);
        errorLabel.text = caption;
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// sets caption to temporary error (will be shown below data)
    /// </summary>
    public void SetTemporaryError(string caption)
    {
        var has = !string.IsNullOrEmpty(caption);
        tempErrorHolder.gameObject.SetActive(has);
        tempErrorLabel.text = caption;
        TryRefreshDropdownSizeAndPosition();
    }

    public void SetSearchHint(string caption)
    {
        // Does not refresh the size, and GetPreferredContentHeight never counts this row.
        var has = !string.IsNullOrEmpty(caption);
        searchHintHolder.gameObject.SetActive(has);
        searchHintLabel.text = caption;
    }

    public void SetLoading(bool isLoading)
    {
        loadingHolder.gameObject.SetActive(isLoading);

        if (isLoading) loadingAnim.Play();
        else loadingAnim.Stop();

        TryRefreshDropdownSizeAndPosition();
    }

    public void SetPreferredContentHeight(float value)
    {
        // Holds the content height only. The search, extra rows and padding are added on top of it
        // later.
        basePreferredContentHeight = value;
        TryRefreshDropdownSizeAndPosition();
    }

    public void ResetPreferredContentHeight()
    {
        // The cache is also set to -1, so the next refresh applies the new height even when the
        // panel opens above and the height shrank.
        basePreferredContentHeight = 0;
        cachedPreferredContentHeight = -1;
        TryRefreshDropdownSizeAndPosition();
    }

    public void SetPreferredContentWidth(float value)
    {
        // Takes effect only if it is wider than the cached width, or after a reset.
        preferredContentWidth = value;
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// With no caption the result is minHeight. With a caption, the label is measured at the
    /// available width minus the horizontal offset, and the vertical offset is added, with
    /// minHeight as the floor. For minHeight 30 and vertical offset 10, a 48 label gives 58, and a
    /// 12 label gives 22, raised to 30.
    /// </summary>
    public float GetEstimateHeight(float availableWidth, string caption = null)
    {
        float height = minHeight;
        if (!string.IsNullOrEmpty(caption))
        {
            var available = new Vector2(availableWidth - valueLabelOffset.horizontal, minHeight - valueLabelOffset.vertical);
            height = UIHelperShared.GetPreferredHeight(valueLabel, ref available, caption)
                + valueLabelOffset.vertical;
            if (height < minHeight) height = minHeight;
        }

        return height;
    }

    public void SetSizeAndPosition(float width, float height, float posX, float posY)
    {
        // rt is the closed control the panel is anchored to, so the open panel is placed again
        // after rt changes.
        rt.anchoredPosition = new Vector2(posX, posY);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        TryRefreshDropdownSizeAndPosition();
    }

    public void SetMinimalHeight()
    {
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, minHeight);
        TryRefreshDropdownSizeAndPosition();
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        if (Expanded)
        {
            list.Add(dropdownRT);
        }
    }

    /// <summary>
    /// Does nothing while the panel is closed. A panel below rt is always placed again. A panel
    /// above is updated only when the content grew taller or wider than last applied. For example,
    /// with cached 200 and new 180, it keeps its size. Width is applied before height and position.
    /// </summary>
    void TryRefreshDropdownSizeAndPosition()
    {
        if (Expanded)
        {
            var needRefreshPosition = DropdownHelper.IsBottom(lastPositioning);
            var contentHeight = GetPreferredContentHeight();
            var isHeightGreater = cachedPreferredContentHeight < contentHeight;
            var isWidthGreater = cachedContentWidth < preferredContentWidth;

            if (isWidthGreater)
            {
                RefreshDropdownWidth();
                cachedContentWidth = preferredContentWidth;
            }

            if (needRefreshPosition || isHeightGreater || isWidthGreater)
            {
                RefreshDropdownHeightAndPosition();
                cachedPreferredContentHeight = contentHeight;
            }
        }
    }

    void RefreshDropdownWidth()
    {
        // A width of zero or less leaves the panel width unchanged.
        if (preferredContentWidth > 0)
        {
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, preferredContentWidth);
        }
    }

    void ResetDropdownWidth()
    {
        cachedContentWidth = -1;
        preferredContentWidth = defaultContentWidth;
    }

    /// <summary>
    /// Opens toward the side with more free space, and a tie goes below. The height is clamped to
    /// that space, so with top 300, bottom 120 and content 400, the panel opens above at 300. The
    /// underline's sibling order then follows the chosen side.
    /// </summary>
    void RefreshDropdownHeightAndPosition()
    {
        var contentHeight = GetPreferredContentHeight();
        DropdownOpener.EvalFreeVerticalSpaceAtButton(rt, null, out var topSpace, out var bottomSpace);
        if (bottomSpace < topSpace)
        {
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(topSpace, contentHeight));
            lastPositioning = DropdownOpener.UpdatePositionByRectButtonPreferTop(dropdownRT, rt);
        }
        else
        {
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(bottomSpace, contentHeight));
            lastPositioning = DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt);
        }

        if (DropdownHelper.IsBottom(lastPositioning))
        {
            underlineRT.SetAsLastSibling();
        }
        else
        {
            underlineRT.SetAsFirstSibling();
        }
    }

    float GetPreferredContentHeight()
    {
        // With base 100, a 40 search row, load-more extra 10 and UIElementHeight 30, the total
        // before padding is 180. This method also writes the padding into dropdownLayout, so
        // calling it changes the layout.
        var contentHeight = basePreferredContentHeight;
        if (filterHolder.gameObject.activeSelf)
        {
            contentHeight += filterHolder.rect.height;
        }
        if (loadMoreHolder.activeSelf)
        {
            contentHeight += loadMoreExtraHeight;
            contentHeight += HelperV5.UIElementHeight;
        }
        if (errorHolder.activeSelf)
        {
            contentHeight += HelperV5.UIElementHeight;
        }
        if (tempErrorHolder.activeSelf)
        {
            contentHeight += HelperV5.UIElementHeight;
        }
        if (loadingHolder.activeSelf)
        {
            contentHeight += HelperV5.UIElementHeight;
        }

        var hasExtras = tempErrorHolder.activeSelf || errorHolder.activeSelf || loadMoreHolder.activeSelf;
        dropdownLayout.padding.bottom = hasExtras ? bottomPaddingWithExtras : bottomPaddingWithoutExtras;
        dropdownLayout.padding.top = filterHolder.gameObject.activeSelf ? topPaddingWithSearch : topPaddingWithoutSearch;
        contentHeight += dropdownLayout.padding.vertical;

        return contentHeight;
    }

    void DispatchFilterValueChange()
    {
        // Filter changes made while the panel is closed are dropped.
        if (Expanded)
        {
            OnFilterValueChanged?.Invoke(filterView.Value);
        }
    }

    void DispatchLoadMoreClick()
    {
        if (Expanded)
        {
            OnLoadMoreClicked?.Invoke();
        }
    }

    #region Interaction 2.0

    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
    }

    public void Fill(Input2Log log)
    {
        log.Add("Property Condition Dropdown");
    }

    public bool IsActive => Expanded;

    public event Action OnInteracted;

    /// <summary>
    /// Goes through the Expanded setter, so the collapse cleanup runs.
    /// </summary>
    void EscapeHandler()
    {
        if (Expanded)
        {
            Expanded = false;
        }
    }
    #endregion
}
