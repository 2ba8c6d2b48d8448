/*
 * Virtualizes the picker list: only rows within the viewport plus a 150-unit margin hold pooled
 * views, and the others release theirs. Tick rebuilds when SetDirty was called or the scroll
 * position watcher reports a change; the rebuild walks the tree in display order, summing row
 * heights and widths, queues visible rows for view creation and positioning, then sizes the scroll
 * content.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SSet;
using System.Linq;
using aux;

public class SearchSetPickerListBuilder
{
    private bool isDirty;
    private ScrollRect scrollRect;
    private RectTransform scrollRectRectTransform;
    private List<SearchSetPickerData> linkedList;
    
    private float RenderDistance = 150;
    
    private float minY;
    private float maxY;

    private ScrollPositionWatcher scrollWatcher;

    public SearchSetPickerListBuilder(ScrollRect scrollRect, List<SearchSetPickerData> list)
    {
        this.scrollRect = scrollRect;
        this.scrollRectRectTransform = scrollRect.transform as RectTransform;
        this.scrollWatcher = new ScrollPositionWatcher(() => { return scrollRect.verticalNormalizedPosition; }, 0.0001f);
        linkedList = list;
    }

    public void SetDirty()
    {
        isDirty = true;
    }

    public void Tick()
    {
        if (isDirty || scrollWatcher.IsChanged())
        {
            isDirty = false;
            RefreshVisual();
        }
    }

    /// <summary>
    /// Example: with a top offset of 300 and a viewport 400 high, rows whose top lies strictly
    /// between 150 and 850 are kept. If SetAreaHeight reports a change, another pass is scheduled
    /// for the next Tick.
    /// </summary>
    private void RefreshVisual()
    {
        var width = scrollRect.viewport.rect.width;
        float y = 0;
        minY = UIHelperShared.TopOffset(scrollRect) - RenderDistance;
        maxY = (UIHelperShared.TopOffset(scrollRect) + scrollRect.viewport.rect.height) + RenderDistance;

        for (int index = 0; index < linkedList.Count; index++)
        {
            float rowWidth = 0;
            y = CheckRow(y, linkedList[index], out rowWidth);
            width = Mathf.Max(rowWidth, width);
        }

        elementsToRefresh.Refresh();


        scrollRect.content.sizeDelta = new Vector2(width, scrollRect.content.sizeDelta.y);
        if (UIHelperShared.SetAreaHeight(y, scrollRect, scrollRect.content, scrollRectRectTransform, true))
            SetDirty();
    }

    /// <summary>
    /// Returns the y below this row and its shown descendants; a filtered row adds no height and
    /// releases its subtree, while a collapsed row keeps its own place but releases all
    /// descendants. width is the widest of the row and its shown descendants.
    /// </summary>
    private float CheckRow(float y, SearchSetPickerData data, out float width)
    {
        width = 0;
        if (data.isFiltered)
        {
            data.RunActionRecursive(r => r.Release());
            return y;
        }

        var curY = y;
        y += SearchSetPicker.ROW_HEIGHT;
        width = data.Width;

        if (curY > minY && curY < maxY)
        {
            elementsToRefresh.Add(new ElementToRefresh(data, curY));
        }
        else
        {
            if (data.IsViewerExist)
            {
                data.Release();
            }
        }

        if (data.IsExpanded)
        {
            foreach (var child in data.children)
            {
                float childWidth = 0;
                y = CheckRow(y, child, out childWidth);
                width = Mathf.Max(childWidth, width);
            }
        }
        else
        {
            data.RunActionRecursive(r =>
            {
                if (r != data)
                    r.Release();
            });
        }

        return y;
    }

    /// <summary>
    /// Deferred work for one visible row: creates the views if missing, then moves them to the
    /// recorded y.
    /// </summary>
    private struct ElementToRefresh : ICanRefresh
    {
        public SearchSetPickerData Element;
        public float Position;
        
        public ElementToRefresh(SearchSetPickerData element, float position)
        {
            Element = element;
            Position = position;
        }
        
        public void CallRefresh()
        {
            if (!Element.IsViewerExist)
            {
                Element.Create();
            }
            Element.SetPosition(Position);
        }
    }

    private DelayedRefresher<ElementToRefresh> elementsToRefresh = new DelayedRefresher<ElementToRefresh>();

}
