/*
 * Virtualizes a scrolling list of selection inspector rows. Only rows near the visible area get
 * views, and each is placed at its ID times a fixed row height. Chunks of row presenters come from
 * LinkList. Only an instance with isMain set rebuilds, although every instance still tracks its
 * viewport height. Update rebuilds when the list is marked dirty or when the scroll position has
 * moved at least 10 units since the last rebuild. RebuildList queues the visible rows into a
 * DelayedRefresher, whose entries create and position the views.
 */
using System.Collections.Generic;
using SelInspector;
using UnityEngine;

public class SelectionInspectorScrollViewer : MonoBehaviour
{
    [SerializeField] private MyScroll scrollRect;

    [SerializeField] private bool isMain;
    /// <summary>
    /// Extra margin in content units above and below the viewport. Rows within it get views even
    /// while just off screen.
    /// </summary>
    private float visRange = 150;

    private List<DataChunk<SelectionInspectorRowPresenter>> chunks             = new List<DataChunk<SelectionInspectorRowPresenter>>();
    private float                                           updateDelay        = 0f;
    private float                                           curDelayTimer      = 0f;
    private bool                                            needRebuild        = false;
    private float                                           lastScrollPos      = 0f;
    private float                                           lastScrollViewPortHeight;
    private DelayedRefresher<RowToCreate> rowsToUpdate         = new DelayedRefresher<RowToCreate>();
    private float scrollMinBound;

    public MyScroll ScrollRect => scrollRect;
    public float Height
    {
        get                                           => scrollRect.content.sizeDelta.y;
        set                                           {var size = scrollRect.content.sizeDelta; size.y = value; scrollRect.content.sizeDelta = size;}
    }
    public float ViewportHeight => scrollRect.viewport.rect.height;

    public void LinkList(List<DataChunk<SelectionInspectorRowPresenter>> list)
    {
        chunks = list;
    }

    public void SetDirty()
    {
        needRebuild = true;
    }

    public void SetBounds(float bound)
    {
        scrollMinBound = bound;
    }

    private void Update()
    {
        if (!gameObject.activeInHierarchy) { return; }

        CheckForScrollViewportHeightChanges();

        if (isMain)
        {
            curDelayTimer -= Time.deltaTime;

            // updateDelay is zero, so the timer is at or below zero again every frame and the
            // check runs each frame. The 10-unit threshold is what limits rebuilds while
            // scrolling.
            if (curDelayTimer <= 0f || needRebuild)
            {
                curDelayTimer = updateDelay;
                var pos       = GetScrollPos();

                if (needRebuild || Mathd.Abs(pos - lastScrollPos) >= 10)
                {
                    needRebuild   = false;
                    lastScrollPos = pos;
                    RebuildList();
                }
            }
        }
    }

    void CheckForScrollViewportHeightChanges()
    {
        // A viewport resize changes which rows fall in range, so it marks the list dirty for the
        // next main Update.
        if (lastScrollViewPortHeight != scrollRect.viewport.rect.height)
        {
            lastScrollViewPortHeight = scrollRect.viewport.rect.height;
            SetDirty();
        }
    }

    public void ForceRebuild()
    {
        RebuildList();
    }

    private void RebuildList()
    {
        if (!isMain)
        {
            return;
        }

        var position    = GetScrollPos();
        // Example: at scroll position 1000 with a 400-high viewport, rows whose Y lies between 850
        // and 1550 are queued. Existing views outside that range are released.
        var top    = position - visRange;
        var bottom = position + scrollRect.viewport.rect.height + visRange;


        foreach (var chunk in chunks)
        {
            foreach (var data in chunk.Datas)
            {
                var y = data.ID * HelperV5.UIElementHeight;
                if (y >= top && y <= bottom)
                {
                    rowsToUpdate.Add(new RowToCreate(data, y));
                }
                else if (data.IsViewExist)
                {
                    data.Release();
                }
            }
        }
        rowsToUpdate.Refresh();
    }

    public float GetScrollPos()
    {
        // Clamped so that overscroll never yields a negative position or one past the content
        // height.
        return Mathf.Clamp(scrollRect.TopOffset(), 0, scrollRect.content.rect.height);
    }

    public void SetScrollPos(float pos)
    {
        scrollRect.SetTopOffset(pos);
    }

    public float GetViewportHeight()
    {
        return scrollRect.viewport.rect.height;
    }

    private struct RowToCreate : ICanRefresh
    {
        SelectionInspectorRowPresenter Presenter;
        float Position;

        public RowToCreate(SelectionInspectorRowPresenter presenter, float position)
        {
            Presenter = presenter;
            Position = position;
        }

        /// <summary>
        /// Runs when the refresher flushes. It creates the view only if none exists, then sets the
        /// view's Y position.
        /// </summary>
        public void CallRefresh()
        {
            if (!Presenter.IsViewExist) Presenter.Create();
            Presenter.SetPosY(Position);
        }
    }
}
