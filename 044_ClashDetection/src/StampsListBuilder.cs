/*
 * A virtualized scrolling list of stamp categories, each followed by its stamps when open. Update
 * runs a layout pass when the list is dirty, or every updateInterval seconds if the scroll
 * position moved. The pass walks all categories from y = 0 in elemHeight steps and creates views
 * only for elements within renderDistance of the viewport, releasing the rest. Open categories are
 * laid out as single rows, as a grid of elementsInRow columns, or as rows capped at three for
 * recent and broken categories. The pass then sets the content height, and LinkList must be called
 * before the builder is activated, since Update and Release read items.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using ui6;

public class StampsListBuilder<CATEGORY_PRESENTER, CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA>
    : MonoBehaviour
    where CATEGORY_PRESENTER : StampCategoryPresenter<CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA>
    where CATEGORY_DATA : ICategoryDataForList<STAMP_DATA>
    where STAMP_PRESENTER : StampTypePresenter<STAMP_DATA>
    where STAMP_DATA : IStampDataForList
{
    [SerializeField]
    private int extraRowsCount = 2;
    [SerializeField]
    private float updateInterval = 0.2f;

    [System.NonSerialized]
    private bool isEnabled; //Initial false
    /// <summary>
    /// Turning the builder on marks it dirty, so the first Update after activation always lays out
    /// the list.
    /// </summary>
    public bool IsActive
    {
        get => isEnabled;
        set
        {
            isEnabled = value;
            if (isEnabled)
                SetDirty();
        }
    }

    /// <summary>
    /// One height for every row and grid line, used for layout and for focusing.
    /// </summary>
    [System.NonSerialized]
    private float elemHeight = 49f;
    [System.NonSerialized]
    private float elemWidthInGridMode = 62f;
    [System.NonSerialized]
    private float gridElementOffset = 29f;
    [System.NonSerialized]
    private float gridSpace = 8f;
    [System.NonSerialized]
    private int elementsInRow = 3;  //grid

    [SerializeField]
    private ScrollRect scrollView;
    private RectTransform content;
    private RectTransform scrollViewTransform;

    [SerializeField]
    private bool listIsDirty;

    private List<CATEGORY_PRESENTER> items;
    private float scrollCurrentTime;
    /// <summary>
    /// Starts at -1 so the first timed check never counts as an unchanged position.
    /// </summary>
    private float lastUpdatePosition = -1f;
    private float renderDistance = 100f;
    private StampListMode viewMode = StampListMode.standard;

    private void Awake()
    {
        scrollViewTransform = scrollView.transform as RectTransform;
        content = scrollView.content;
        // Computed once from the initial elemHeight.
        renderDistance = extraRowsCount * elemHeight;
    }
    public void LinkList(List<CATEGORY_PRESENTER> items, StampListMode viewMode)
    {
        this.items = items;
        this.viewMode = viewMode;
        SetDirty();
    }

    public void RefreshViewMode(StampListMode mode)
    {
        viewMode = mode;
        SetDirty();
    }

    //dirty state
    public void SetDirty()
    {
        listIsDirty = true;
    }

    //clear logic
    public void Release()
    {
        // Each category releases itself and its stamps; the list contents are left as they are.
        for (int i = 0; i < items.Count; i++)
            items[i].ReleaseWithChildren();
    }

    //MONO callbacks
    private void Update()
    {
        if (!isEnabled)
            return;
        scrollCurrentTime -= Time.deltaTime;
        // A dirty list is handled on the next enabled frame; otherwise work happens only when the
        // timer runs out.
        if (listIsDirty || scrollCurrentTime <= 0f)
        {
            // The timer is reset before the early return, so an unchanged position waits another
            // full interval.
            scrollCurrentTime = updateInterval;
            float scrollPos = scrollView.verticalNormalizedPosition;
            if (!listIsDirty && Math.Abs(lastUpdatePosition - scrollPos) < 0.0001f)
                return;
            // Overscroll can push the normalized position outside 0..1; it is clamped before being
            // stored and used.
            if (scrollPos < 0f || scrollPos > 1f)
                scrollView.verticalNormalizedPosition = Mathf.Clamp01(scrollPos);
            lastUpdatePosition = scrollView.verticalNormalizedPosition;
            RefreshElementsVisibility();
        }
    }

    //scroll
    public void FocusOnDrawableElement(IStampListElement element)
    {
        // This runs a full layout pass, so it also creates and releases views as a side effect.
        var res = GetFullVisibleList();
        for (int i = 0; i < res.Count; i++)
        {
            if (res[i].elem == element)
            {
                ShowHeight(res[i].y);
                return;
            }
        }
    }

    public void ShowHeight(float height)
    {
        StartCoroutine(ShowElementCrt(height));
    }

    private IEnumerator ShowElementCrt(float height)
    {
        // Waits one frame so a pending layout pass can update content height before scrolling.
        yield return null;  //and wait list will be refreshed

        float scrollOffset = UIHelperShared.TopOffset(scrollView);
        float viewArea = scrollView.viewport.rect.height;
        float scrollOffsetEnd = scrollOffset + viewArea;
        float elemY = height;
        float elemYEnd = elemY + elemHeight;
        // For example, with top offset 100, viewport 300 and elemY 450, elemYEnd is 499, past 400,
        // so the top offset becomes 199 and the element sits at the bottom edge.
        if (elemY < scrollOffset)
        {
            SetTopOffsetNow(elemY);
        }
        else if (elemYEnd > scrollOffsetEnd)
        {
            SetTopOffsetNow(elemYEnd - viewArea);
        }
        SetDirty();
    }

    public void SetTopOffsetNow(float offset)
    {
        UIHelperShared.SetTopOffset(scrollView, scrollViewTransform, offset);
    }

    public float GetBottomOffset()
    {
        return UIHelperShared.BottomOffset(scrollView, scrollViewTransform);
    }

    public float GetTopOffset()
    {
        return UIHelperShared.TopOffset(scrollView, scrollViewTransform);
    }

    public void SetBottomOffset(float offset)
    {
        UIHelperShared.SetBottomOffset(scrollView, scrollViewTransform, offset);
    }
    public float GetContentHeight()
    {
        return content.sizeDelta.y;
    }
    public float GetViewportHeight()
    {
        return scrollView.viewport.rect.height;
    }

    public List<ElementHeight> GetFullVisibleList()
    {
        var res = new List<ElementHeight>();
        RefreshElementsVisibility(res);
        return res;
    }

    //DrawLogic
    public struct ElementHeight
    {
        public IStampListElement elem;
        public float y;
    }

    private void RefreshElementsVisibility(List<ElementHeight> visibleList = null)
    {
        // The list is filled from empty, so anything already in it is dropped.
        if (visibleList != null && visibleList.Count > 0)
        {
            Debug.LogError("strange behavour");
            visibleList.Clear();
        }
        float contentOffset = UIHelperShared.TopOffset(scrollView);
        float minY = contentOffset - renderDistance;
        // For example, top offset 500, viewport 400 and renderDistance 98 keep elements between
        // 402 and 998 drawn.
        float maxY = contentOffset + scrollViewTransform.rect.height + renderDistance;
        float y = 0f;
        for (int i = 0; i < items.Count; i++)
        {
            CATEGORY_PRESENTER cur = items[i];
            y = RefreshElementVisibility(cur, y, minY, maxY, visibleList);
            int childrenCount = cur.Count;
            if (cur.IsOpen)
            {
                // Grid mode takes precedence, so recent and broken categories are not capped to
                // three in grid mode.
                if (viewMode == StampListMode.grid)
                    y = RefreshGridElementVisibility(cur, y, elementsInRow, minY, maxY, visibleList);
                else if (cur.category.type == StampCategoryType.recentStamps)
                    y = DrawStampsWithMaxCount(cur, 3, y, minY, maxY, visibleList);
                else if (cur.category.type == StampCategoryType.broken)
                    y = DrawStampsWithMaxCount(cur, 3, y, minY, maxY, visibleList);
                else
                {
                    for (int childIndex = 0; childIndex < childrenCount; childIndex++)
                    {
                        var stamp = cur.Get(childIndex);
                        y = RefreshElementVisibility(stamp, y, minY, maxY, visibleList);
                    }
                }
            }
            else
            {
                // Stamps of a closed category take no height and lose their views.
                for (int childIndex = 0; childIndex < childrenCount; childIndex++)
                    cur.Get(childIndex).Release();
            }
        }
        float compressedContentHeight = y;

        // The result of SetAreaHeight decides whether the list stays dirty for another pass on the
        // next Update.
        listIsDirty = UIHelperShared.SetAreaHeight(compressedContentHeight, scrollView, content, scrollViewTransform, true);
    }

    private float DrawStampsWithMaxCount(CATEGORY_PRESENTER recentCategory, int maxCount, float y, float minY, float maxY,
        List<ElementHeight> visibleList)
    {
        // Only the first maxCount stamps take height; the rest are released and add nothing to y.
        int count = recentCategory.Count;
        for (int i = 0; i < count; i++)
        {
            var stamp = recentCategory.Get(i);
            if (i < maxCount)
                y = RefreshElementVisibility(stamp, y, minY, maxY, visibleList);
            else
                stamp.Release();
        }

        return y;
    }

    private float RefreshElementVisibility(IStampListElement element, float y, float minY, float maxY, List<ElementHeight> visibleList)
    {
        float elemY = y;
        float elemYEnd = y + elemHeight;
        // Off-range elements are released, but y still advances, so they keep their space and
        // later positions stay stable.
        if (elemYEnd < minY || elemY > maxY)
        {
            element.Release();
        }
        else
        {
            if (!element.IsViewExist)
                element.Create(content);  //Draw or restore
            element.SetPosition(0f, y);
        }
        // Every laid-out element is recorded, visible or not, so focusing can find off-screen
        // elements too.
        visibleList?.Add(new ElementHeight { elem = element, y = elemY });
        y = elemYEnd;
        return y;
    }
    private float RefreshGridElementVisibility(
        CATEGORY_PRESENTER category,
        float gridHeightStart,
        int elementsCountInLine,
        float minY, float maxY,
        List<ElementHeight> visibleList
    )
    {
        int elementInLineCounter = 0;
        int lineCounter = 0;
        float newY = gridHeightStart;
        for (int i = 0; i < category.Count; i++)
        {
            IStampListElement element = category.Get(i);
            float elemY = gridHeightStart + elemHeight * lineCounter;
            // newY tracks the bottom of the current grid line and becomes the y after the grid.
            float elemYEnd = newY = elemY + elemHeight;
            if (elemYEnd < minY || elemY > maxY)
            {
                element.Release();
            }
            else
            {
                if (!element.IsViewExist)
                    element.Create(content);  //Draw or restore
                float realGridSpace = elementInLineCounter * gridSpace;
                // With width 62, space 8 and offset 29, columns 0, 1 and 2 sit at x = 60, 130 and
                // 200, each value being the element's horizontal centre.
                float poseX = elementInLineCounter * elemWidthInGridMode + realGridSpace + gridElementOffset + elemWidthInGridMode * 0.5f;
                element.SetPosition(poseX, elemY);
            }
            visibleList?.Add(new ElementHeight { elem = element, y = elemY });

            elementInLineCounter++;
            if (elementInLineCounter == elementsCountInLine)
            {
                elementInLineCounter = 0;
                lineCounter++;
            }
        }
        // An empty category returns gridHeightStart, so it adds no height.
        return newY;
    }
}
