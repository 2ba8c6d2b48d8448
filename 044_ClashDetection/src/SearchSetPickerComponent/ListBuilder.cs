/*
 * Renders the presenter tree into a scroll view, giving views only to rows near the viewport. Each
 * Tick, if the list is marked dirty or the vertical scroll position has moved, RefreshVisual walks
 * the tree from the top. Every unfiltered row, and every row under an expanded parent, gets a Y
 * offset one ROW_HEIGHT below the previous row. Rows inside the viewport band plus a margin are
 * queued to be created and positioned. Rows outside the band, filtered out, or under collapsed
 * parents are released. It then sets the content width to the widest row and the content height to
 * the total of all rows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SearchSetPickerComponent
{
    public class ListBuilder
    {
        /// <summary>
        /// Margin in pixels added above and below the viewport, so rows get their views a little
        /// before scrolling brings them into sight.
        /// </summary>
        private readonly float RenderDistance = 150f;
        /// <summary>
        /// Collects the rows that need a view during the walk, so all creation and positioning runs
        /// together in one Refresh call after the walk.
        /// </summary>
        private readonly DelayedRefresher<ElementToRefresh> elementsToRefresh = new DelayedRefresher<ElementToRefresh>();

        bool isDirty;

        ScrollRect scrollRect;
        RectTransform scrollRectRectTransform;
        List<SearchSetPresenter> linkedList;

        float minY;
        float maxY;

        SSet.ScrollPositionWatcher scrollWatcher;

        public ListBuilder(ScrollRect scrollRect, List<SearchSetPresenter> list)
        {
            this.scrollRect             = scrollRect;
            scrollRectRectTransform     = scrollRect.transform as RectTransform;
            // A change in the normalized vertical position smaller than 0.0001 does not count as a
            // scroll and does not trigger a rebuild.
            scrollWatcher               = new SSet.ScrollPositionWatcher(() => scrollRect.verticalNormalizedPosition, 0.0001f);

            linkedList = list;
        }

        public void SetDirty()
        {
            isDirty = true;
        }

        public void Tick()
        {
            if(isDirty || scrollWatcher.IsChanged())
            {
                // The flag is cleared before the rebuild, so a SetDirty raised during
                // RefreshVisual stays set and causes one more rebuild on the next Tick.
                isDirty = false;
                RefreshVisual();
            }
        }

        void RefreshVisual()
        {
            float maxWidth      = scrollRect.viewport.rect.width;
            float currentY      = 0f;

            // Example: with a top offset of 300 and a viewport height of 400, the band runs from
            // 150 to 850. A row starting at 100 is released, and a row starting at 200 is queued.
            minY                = UIHelperShared.TopOffset(scrollRect) - RenderDistance;
            maxY                = UIHelperShared.TopOffset(scrollRect) + scrollRect.viewport.rect.height + RenderDistance;

            for(int i = 0; i < linkedList.Count; i++)
            {
                // currentY keeps growing row by row, so after the loop it holds the total height
                // of all visible rows.
                currentY = CheckRow(currentY, linkedList[i], out var width);
                maxWidth = Mathf.Max(width, maxWidth);
            }

            elementsToRefresh.Refresh();

            // The content is never narrower than the viewport, because maxWidth starts at the
            // viewport width.
            scrollRect.content.sizeDelta = new Vector2(maxWidth, scrollRect.content.sizeDelta.y);
            // When SetAreaHeight returns true, the list is marked dirty, so the layout is computed
            // again on the next Tick.
            if(UIHelperShared.SetAreaHeight(currentY, scrollRect, scrollRect.content, scrollRectRectTransform))
            {
                SetDirty();
            }
        }

        /// <summary>
        /// Recursive. It returns the Y just below this row and its visible descendants. Through
        /// width it returns the largest width among this row and its expanded descendants, or 0 if
        /// the row is filtered.
        /// </summary>
        float CheckRow(float y, SearchSetPresenter data, out float width)
        {
            width = 0f;

            // A filtered row takes up no height, and its whole subtree loses its views.
            if (data.isFiltered)
            {
                data.RunActionRecursive(r =>
                {
                    r.Release();
                });
                return y;
            }    

            float cy = y;

            y += SearchSetPicker.ROW_HEIGHT;
            width = data.Width;
            // The bounds are strict, so a row whose top lies exactly on minY or maxY is not
            // queued.
            if(minY < cy && maxY > cy)
            {
                elementsToRefresh.Add(new ElementToRefresh(data, cy));
            }
            else if(data.IsViewerExist)
            {
                data.Release();
            }

            if(data.IsExpanded)
            {
                foreach(var child in data.children)
                {
                    y = CheckRow(y, child, out var cw);
                    width = Mathf.Max(cw, width);
                }
            }
            else
            {
                // A collapsed row keeps its own view, which the band check above decides. Only its
                // descendants are released.
                data.RunActionRecursive(r =>
                {
                    if(r == data) return;
                    r.Release();
                });
                
            }

            return y;
        }

        /// <summary>
        /// Deferred work for one visible row. It creates the view only if none exists, then moves
        /// it to the Y the walk computed.
        /// </summary>
        struct ElementToRefresh : ICanRefresh
        {
            public SearchSetPresenter Presenter;
            public float Position;

            public ElementToRefresh(SearchSetPresenter presenter, float position)
            {
                Presenter = presenter;
                Position = position;
            }

            public void CallRefresh()
            {
                if(!Presenter.IsViewerExist)
                {
                    Presenter.Create();
                }

                Presenter.SetPosition(Position);
            }
        }
    }
}
