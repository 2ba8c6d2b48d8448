/*
 * Lays out all pages of a vector document in one vertical column and keeps Page and Position
 * consistent through scrolling and zooming. Page rectangles are rebuilt from unzoomed extents when
 * zoom changes, stacked with a fixed margin between them. Position is measured from the current
 * page's center. Each move therefore finds the page under the viewport center by binary search and
 * rebases Position onto that page. Moves and zooms can add a vertical correction that keeps the
 * viewport near the first and last pages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static VectorDocumentProcessor;
using aux;
using markup.create;

public sealed class MultipageDocumentView : DocumentViewBase
{
    readonly Vector2[] _pagesExtentsPts;
    readonly Rect[] _pageRects;

    /// <summary>
    /// Orders rects only by vertical span, and any overlap counts as equal. A binary search over
    /// the stacked page rects therefore finds a page whose span meets the search rect.
    /// </summary>
    class YPosRectComparer : IComparer<Rect>
    {
        public int Compare(Rect left, Rect right) {
            if (left.yMax < right.yMin) {
                return -1;
            } else if (left.yMin > right.yMax) {
                return 1;
            } else {
                return 0;
            }
        }
    }

    private static readonly YPosRectComparer PosYRectComparer = new();

    public const float PageMarginWidthInch = 0.25f;
    /// <summary>
    /// 0.25 inch converted to UI units using screen dpi and UI scale. It serves both as the gap
    /// between pages and as the height of the page search rect.
    /// </summary>
    public static float PageMarginWidth { get; } = (PageMarginWidthInch * UnityHelpersShared.dpiNot0) / UnityHelpersShared.ui3Scale;

    Vector2 maxExtentsSize = Vector2.zero;
    public MultipageDocumentView(VectorDocumentData documentDesc, VectorDocumentPageDesc pageDesc, IVectorTexureView uiView, UnityEngine.Vector2 viewportUiSize)
        : base(new TiledDocumentRendererFactory(), documentDesc, uiView, sheetUuid: null, sheetRevisionId: 0, viewportUiSize) {
        _pagesExtentsPts = documentDesc.PagesExtents;
        // Takes the component-wise maximum over all page extents, so (600, 800) and (800, 500)
        // give (800, 800). ComputeZoomMin uses this value.
        Array.ForEach(_pagesExtentsPts, item => maxExtentsSize = Vector2.Max(maxExtentsSize, item));

        _pageRects = new Rect[PagesCount];
        Page = pageDesc.PageIdx;
    }

    public override float WidthInPoints => throw new NotSupportedException();

    public override IEnumerable<Edge> GetPageSegments() {
        throw new NotSupportedException();
    }

    public override IEnumerable<DocumentViewport> GetDocumentViewports() {
        throw new NotSupportedException();
    }

    public override fts.TextBlocks GetPageTextBlocks() {
        throw new NotSupportedException();
    }

    protected override float ComputeZoomMin() {
        return ComputeZoomMin(maxExtentsSize);
    }

    public IReadOnlyList<Rect> PagesRects => _pageRects;

    private Vector2 CalculateOffsetToSuitInBounds(Vector2 position) {
        float diffY = 0;
        Rect viewport = Viewport;
        viewport.center = _pageRects[Page].center - position;
        const float overloadOffset = 194f;
        const float underloadOffset = -128f;
        // overloadTop turns negative when the viewport top lies more than 194 units above the
        // first page. overloadBottom turns positive when the viewport bottom lies more than 128
        // units past the last page.
        float overloadTop = viewport.yMin - _pageRects[0].yMin;
        float overloadBottom = viewport.yMax - _pageRects[^1].yMax;

        overloadTop += overloadOffset;
        overloadBottom += underloadOffset;

        if (overloadTop < 0 && overloadBottom > 0) {
            diffY = (overloadTop + overloadBottom) * 0.5f;
        } else if (overloadTop < 0) {
            // Shifting Position by diffY moves the viewport by -diffY. With top -50 and bottom
            // -20, a full shift of 50 would push the bottom 30 past its limit. The two values are
            // averaged to -35 instead, leaving -15 and 15.
            if (overloadBottom - overloadTop > 0) {
                diffY = (overloadTop + overloadBottom) * 0.5f;
            } else {
                diffY = overloadTop;
            }
        } else if (overloadBottom > 0) {
            if (overloadTop - overloadBottom < 0) {
                diffY = (overloadTop + overloadBottom) * 0.5f;
            } else {
                diffY = overloadBottom;
            }
        }

        return new Vector2(0, diffY);
    }

    public Vector2 GetCurrentPageCenter() {
        return _pageRects[Page].center;
    }

    private Vector2 GetViewportCenter(Vector2 position) {
        return GetCurrentPageCenter() - position;
    }

    private int FindPageAtPosition(Vector2 viewportCenter, float margin) {
        Rect searchRect = new Rect(viewportCenter.x, viewportCenter.y - margin * 0.5f, 0f, margin);
        // A miss returns the complement of the insertion point. A center below every page gives
        // PagesCount, which is clamped to the last page; a center above every page gives 0.
        int idx = Array.BinarySearch(_pageRects, searchRect, PosYRectComparer);
        if (idx < 0) {
            idx = ~idx;
        }
        idx = Math.Min(idx, PagesCount - 1);
        return idx;
    }

    private int CalculateNewPage(Vector2 viewportCenter) {
        return FindPageAtPosition(viewportCenter, PageMarginWidth);
    }

    /// <summary>
    /// Pages are centered on x = 0 and stacked from y = 0. Extents (100, 200) and (100, 300) at
    /// zoom 2 give rects starting at y 0 and at 400 + margin.
    /// </summary>
    private void CalculatePageRects() {
        float zoom = Zoom;
        float y = 0;
        for (int i = 0; i < _pagesExtentsPts.Length; i++) {
            Vector2 ptsSize = _pagesExtentsPts[i] * zoom;
            Vector2 posRect = new Vector2(-ptsSize.x * 0.5f, y);
            _pageRects[i] = new Rect(posRect, ptsSize);
            y += ptsSize.y + PageMarginWidth;
        }
    }

    public override IReadOnlyList<IPageDesc> GetVisiblePages() {
        // Both viewport corners are located with zero margin, and every page index from the first
        // hit to the last gets one descriptor.
        var viewport_center = GetCurrentPageCenter() - Position;
        var halfSize = Viewport.size / 2.0f;
        var pt1 = viewport_center - halfSize;
        var pt2 = viewport_center + halfSize;
        var first = FindPageAtPosition(pt1, 0f);
        var last = FindPageAtPosition(pt2, 0f);
        var result = new IPageDesc[last - first + 1];
        for (int i = 0; i < result.Length; i++) {
            if (!DocumentDesc.GetPage(i+first, out var pg)) {
                Debug.Log($"GetVisiblePages: Error during GetPage");
            }
            result[i] = pg;
        }
        return result;
    }

    protected override Vector2 GetExtents(int pageIdx) =>
        _pagesExtentsPts[pageIdx];

    protected override Vector2 GetPageCenter(int pageIdx) =>
        _pageRects[pageIdx].center;

    protected override void OnPageChanged() {
        Extents = _pagesExtentsPts[Page];
    }

    protected override void InnerSetPosition(Vector2 newPosition, bool finalizeBoundsCheck) {
        Vector2 proposedNewPosition = newPosition;
        if (finalizeBoundsCheck) {
            proposedNewPosition += CalculateOffsetToSuitInBounds(proposedNewPosition);
        }

        // After the optional bounds shift, the page under the viewport center becomes current.
        // Position is then recomputed from that page's center, so the viewport stays in the same
        // place.
        Vector2 viewportCenter = GetViewportCenter(proposedNewPosition);
        int newPage = CalculateNewPage(viewportCenter);
        if (newPage != Page) {
            Page = newPage;
            proposedNewPosition = _pageRects[Page].center - viewportCenter;
        }
        base.InnerSetPosition(proposedNewPosition, finalizeBoundsCheck);
    }

    protected override bool InnerChangeZoom(float zoomValue, bool finalizeBoundsCheck) {
        // The base zoom runs with false, and rects are rebuilt only when it returns true. With
        // finalizeBoundsCheck, the value returned is the one from the corrective ChangePosition.
        bool result = base.InnerChangeZoom(zoomValue, false);
        if (result) {
            CalculatePageRects();
        }
        if (finalizeBoundsCheck) {
            result = ChangePosition(Position + CalculateOffsetToSuitInBounds(Position), false);
        }
        return result;
    }

    protected override void OpenPageImpl(int pageIdx, int rotation, System.Action<OpenResultCode> onOpened) {
        VectorDocumentProcessor.Instance.AsyncGetPage(DocumentPath, pageIdx, (VectorDocumentPageDesc pd) =>
        {
            var result = OnPageOpened(pd);
            if (OpenResultCode.Success == result) {
                Page = pageIdx;
                InvalidateRender();
            }
            onOpened?.Invoke(result);
        });
    }

    public override bool IsMultipage => true;

    protected override void SetPositionDelta(Vector2 value, bool finalizeBoundsCheck) {
        Vector2 valueWithOffset = value;
        if (finalizeBoundsCheck) {
            // The correction is computed for the absolute target Position + value. false is then
            // passed on so the base does not correct a second time.
            valueWithOffset += CalculateOffsetToSuitInBounds(valueWithOffset + Position);
        }
        base.SetPositionDelta(valueWithOffset, false);//finalizeBoundsCheck already applied to value
    }
}
