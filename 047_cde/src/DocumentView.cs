/*
 * Shows one page of a vector document and maps its geometry into rotated coordinates scaled by
 * page width. The page descriptor sits in a one-slot array that GetVisiblePages returns as is.
 * SetPageDesc runs in the constructor and after each successful async open. It stores the
 * descriptor, applies rotation and page index, may raise the zoom limit and rebuilds the transform
 * that GetPageSegments and GetPageTextBlocks apply to page points.
 */
using System;
using System.Collections.Generic;
using static VectorDocumentProcessor;
using markup.create;

public sealed class DocumentView : DocumentViewBase
{
    readonly VectorDocumentPageDesc[] _pageDescArray = new VectorDocumentPageDesc[1];
    private UnityEngine.Vector2 _transformBasisX, _transformBasisY, _transformOffset;

    public DocumentView(
        VectorDocumentData data,
        VectorDocumentPageDesc pageDesc,
        IVectorTexureView uiView,
        string sheetUuid,
        int sheetRevisionId,
        int rotation,
        UnityEngine.Vector2 viewportUiSize) : base(
        new TiledDocumentRendererFactory(), data, uiView, sheetUuid, sheetRevisionId, viewportUiSize)
    {
        SetPageDesc(pageDesc, rotation);
    }

    public override float WidthInPoints {
        get {
            // Extents contain values [0, 0] until page is loaded
            if (Extents.x == 0 || Extents.y == 0) {
                // A zero extent means no page data is loaded yet. Instead of failing, the getter
                // returns a fallback width taken from InitialSize for the UI screen size and
                // scaled by 0.75.
                UnityEngine.Debug.LogError($"requesting sheet real size before it is loaded");
                // return default size
                return InitialSize(new UnityEngine.Vector2(aux.UnityHelpersShared.ui3ScreenWidth, aux.UnityHelpersShared.ui3ScreenHeight), 0).x * 0.75f;
            }
            return Extents.x;
        }
    }

    public override IEnumerable<Edge> GetPageSegments() {
        var points = _pageDescArray[0].GetPageSegments();
        if (points == null) {
            yield break;
        }

        // Walks consecutive point pairs. A pair whose second point is a MoveTo starts a new
        // subpath and yields no edge. For points A(MoveTo), B, C(MoveTo), D the edges are A-B and
        // C-D, and B-C is skipped.
        for (int i = 0, cnt = points.Count - 1; i < cnt; i++) {
            if (points[i + 1].flag == PathPointType.MoveTo) {
                continue;
            }
            var p1 = new UnityEngine.Vector2() { x = points[i].x, y = points[i].y };
            var p2 = new UnityEngine.Vector2() { x = points[i + 1].x, y = points[i + 1].y };
            p1 = TransformPoint(p1);
            p2 = TransformPoint(p2);
            yield return new Edge() { p1 = p1, p2 = p2 };
        }
    }

    public override IEnumerable<DocumentViewport> GetDocumentViewports()
    {
        return _pageDescArray[0].GetDocumentViewports();
    }

    public override fts.TextBlocks GetPageTextBlocks() {
        var blocks = _pageDescArray[0].GetPageTextBlocks();
        var list = blocks.Blocks;

        // Each block's bounding box is replaced by its transformed box and written back into
        // list[i], so the caller gets the descriptor's own list holding the new boxes.
        for (int i = 0, cnt = list.Count; i < cnt; i++) {
            fts.TextBlock block = list[i];
            block.bbox = TransformBbox(block.bbox);
            list[i] = block;
        }
        return blocks;
    }

    /// <summary>
    /// The callback gets the result in every case, but the descriptor, rotation and render are
    /// updated only on Success.
    /// </summary>
    protected override void OpenPageImpl(int pageIdx, int rotation, Action<OpenResultCode> onOpened) {
        VectorDocumentProcessor.Instance.AsyncGetPage(DocumentPath, pageIdx, (VectorDocumentPageDesc pd) =>
        {
            OpenResultCode result = OnPageOpened(pd);
            if (OpenResultCode.Success == result) {
                SetPageDesc(pd, rotation);
                InvalidateRender();
            }
            onOpened?.Invoke(result);
        });
    }

    public override bool IsMultipage => false;

    protected override void OnRotationChanged() {
        CalculateSegmentTransformMatrix();
    }

    public override IReadOnlyList<IPageDesc> GetVisiblePages() =>
        _pageDescArray;

    protected override UnityEngine.Vector2 GetExtents(int pageIdx) => Extents;

    protected override UnityEngine.Vector2 GetPageCenter(int pageIdx) => UnityEngine.Vector2.zero;

    protected override void OnPageChanged() {
        Extents = _pageDescArray[0].Extents;
        base.OnPageChanged();
    }

    public VectorDocumentPageDesc PageDesc => _pageDescArray[0];

    private UnityEngine.Vector2 TransformPoint(UnityEngine.Vector2 point) {
        return new UnityEngine.Vector2(
            UnityEngine.Vector2.Dot(_transformBasisX, point),
            UnityEngine.Vector2.Dot(_transformBasisY, point)) + _transformOffset;
    }

    private BBox TransformBbox(BBox bbox) {
        UnityEngine.Vector2 bl = TransformPoint(new UnityEngine.Vector2(bbox.left, bbox.bottom));
        UnityEngine.Vector2 tr = TransformPoint(new UnityEngine.Vector2(bbox.right, bbox.top));
        // Rotation can swap which corner is lower-left, so min and max sort the edges again. Under
        // rotation 2 the original bottom-left maps to the larger coordinates.
        bbox.left = Math.Min(bl.x, tr.x);
        bbox.bottom = Math.Min(bl.y, tr.y);
        bbox.right = Math.Max(bl.x, tr.x);
        bbox.top = Math.Max(bl.y, tr.y);
        return bbox;
    }

    private void UpdateMaxZoom() {
        // This only ever raises maxZoom. With Extents.y of 1200 the automatic limit is 100, and a
        // larger existing maxZoom is kept.
        float autoMaxZoom = Extents.y / 12.0f;
        if (autoMaxZoom > maxZoom) {
            maxZoom = autoMaxZoom;
        }
    }

    /// <summary>
    /// Builds a 2x2 basis plus an offset for Rotation values 0 to 3, then divides all of them by
    /// WidthInPoints. For extents (200, 100) and rotation 1, point (50, 20) becomes (20, 100 - 50)
    /// = (20, 50), then (0.1, 0.25).
    /// </summary>
    private void CalculateSegmentTransformMatrix() {
        var ex = Extents;
        switch (Rotation) {
        case 0:
            _transformBasisX.Set(1.0f, 0);
            _transformBasisY.Set(0, 1.0f);
            _transformOffset.Set(0, 0);
            break;
        case 1:
            _transformBasisX.Set(0, 1.0f);
            _transformBasisY.Set(-1.0f, 0);
            _transformOffset.Set(0, ex.y);
            break;
        case 2:
            _transformBasisX.Set(-1.0f, 0);
            _transformBasisY.Set(0, -1.0f);
            _transformOffset = ex;
            break;
        case 3:
            _transformBasisX.Set(0, -1.0f);
            _transformBasisY.Set(1.0f, 0);
            _transformOffset.Set(ex.x, 0);
            break;
        }

        // include scale into matrix
        float scale = WidthInPoints;
        _transformBasisX /= scale;
        _transformBasisY /= scale;
        _transformOffset /= scale;
    }

    private void SetPageDesc(VectorDocumentPageDesc pageDesc, int rotation) {
        // The descriptor is stored first because OnPageChanged copies Extents from slot 0.
        // UpdateMaxZoom and the transform read Extents after that.
        _pageDescArray[0] = pageDesc;
        SetRotation(rotation);
        Page = pageDesc.PageIdx;
        UpdateMaxZoom();
        CalculateSegmentTransformMatrix();
    }
}
