#if CLIENTLIB_DISABLED

using System;
using System.Linq;
using aux;
using UnityEngine;
using System.Collections.Generic;
using Overlay;

using static SheetsHelper;

using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;
using Matrix4x4 = UnityEngine.Matrix4x4;
using Mathf = UnityEngine.Mathf;

// ReSharper disable All
#pragma warning disable

public sealed class TiledDocumentRenderer : IDocumentRenderer
{
    private const int TileSizePx = 512;

    private static readonly Vector2 TileSizeVector = new Vector2(TileSizePx, TileSizePx);

    private static readonly WaitForEndOfFrame _waitForEndOfFrame = new WaitForEndOfFrame();

    private static ArrayAs2d<byte> _tmp2dByteArray = new ArrayAs2d<byte>(32, 32);

    private readonly Dictionary<DocumentSheetTileKey, DocumentSheetTile> _spatialTiles =
        new Dictionary<DocumentSheetTileKey, DocumentSheetTile>(100);

    private readonly List<DocumentSheetTile> _tiles = new List<DocumentSheetTile>(100);

    private readonly List<DocumentSheetTile> _currentVisibleTiles = new List<DocumentSheetTile>(10);

    private readonly List<TileTextureRequest> _pendingRequests = new(10);

    private readonly string _sheetUuid;

    private readonly int _sheetRevisionId;

    private TileTextureProvider tileTextureProvider;

    private bool _isReady;

    private bool _isInitializing;

    private bool _anyRelevantTextureUploadedSinceLastEvent;

    private int _rotation;

    private DocumentSheetTileComparer _sheetTileComparer;

    private Texture2D Texture { get; set; }

    public void SetTargetTexture(Texture2D texture)
    {
        Texture = texture;
    }

    private IDocumentView DocumentView { get; set; }

    private bool IsValid => DocumentView != null;

    public System.Collections.IEnumerator WaitForRendered()
    {
        while (!AreDefaultTilesRendered() && IsValid)
        {
            yield return _waitForEndOfFrame;
        }

        _isReady = true;
        _isInitializing = false;

        if (!IsValid)
        {
            yield break;
        }

        OnInvalidateView();
    }

    private bool AreDefaultTilesRendered()
    {
        if (_currentVisibleTiles.Any())
        {
            return _currentVisibleTiles.All(t => t.TextureLoaded);
        }

        return false;
    }

    public TiledDocumentRenderer(IDocumentView documentView, string sheetUuid, int sheetRevisionId, Texture2D texture)
    {
        _sheetUuid = sheetUuid;
        _sheetRevisionId = sheetRevisionId;
        DocumentView = documentView;
        Texture = texture;
        DocumentView.OnInvalidateView += OnInvalidateView;
    }

    public void Close()
    {
        DocumentView.OnInvalidateView -= OnInvalidateView;

        if (tileTextureProvider != null)
        {
            tileTextureProvider.OnTexturesLoaded -= TexturesLoaded;
            tileTextureProvider.Clear();
        }

        foreach (var tile in _tiles)
        {
            tile.ClearTexture();
        }

        _spatialTiles.Clear();
        _tiles.Clear();
        _currentVisibleTiles.Clear();

        foreach (var tile in _pendingRequests)
        {
            tile.Cancel();
        }

        _pendingRequests.Clear();
        DocumentView = null;
    }

    private Vector2 GetSheetSizeWhenFitToScreen(int pageIdx)
    {
        var uiViewportSize = VectorDocumentProcessor.Instance.MinScreenExtentUiScaled;
        return DocumentView.InitialSize(new Vector2(uiViewportSize, uiViewportSize), pageIdx);
    }

    public Rect GetViewportInSheetSpace(int pageIdx)
    {
        var sheetSizeWhenFitToScreen = GetSheetSizeWhenFitToScreen(pageIdx);

        var viewportUV = DocumentView.GetViewUVOnPage(pageIdx);
        return new Rect(viewportUV.position * sheetSizeWhenFitToScreen, viewportUV.size * sheetSizeWhenFitToScreen);
    }

    public float GetPageScaleToFitIntoScreen(int pageIdx)
    {
        var size = VectorDocumentProcessor.Instance.MinScreenExtentUiScaled;
        return DocumentView.GetPageScaleToFitInto(new Vector2(size, size), pageIdx);
    }

    private void InitTilesForDefaultZoom()
    {
        var size = GetSheetSizeWhenFitToScreen(0);
        var pageDesc = DocumentView.GetVisiblePages()[0];

        var nRows = Mathf.CeilToInt(size.y / TileSizePx);
        var nColumns = Mathf.CeilToInt(size.x / TileSizePx);

        for (uint row = 0 * 0; row < nRows; row++)
        {
            for (uint col = 0 * 0; col < nColumns; col++)
            {
                GetTileOrCreateTile(pageDesc, 0, col, row, size);
            }
        }
    }

    private void Init()
    {
        _rotation = DocumentView.Rotation;
        tileTextureProvider = new TileTextureProvider(_rotation, _sheetUuid, _sheetRevisionId, TileSizePx);
        tileTextureProvider.OnTexturesLoaded += TexturesLoaded;

        InitTilesForDefaultZoom();

        foreach (var tile in _tiles)
        {
            _pendingRequests.Add(new TileTextureRequest(tile.PageDesc, tile.TileId,
                tile.RenderRect, tex => { AssignTextureToTile(tile, tex); }));
        }

        tileTextureProvider.Request(_pendingRequests);

        _currentVisibleTiles.AddRange(_tiles);
    }

    private void AssignTextureToTile(DocumentSheetTile tile, ITextureObject texture)
    {
        tile.AssignTexture(texture);
        _anyRelevantTextureUploadedSinceLastEvent = true;
    }

    private void TexturesLoaded()
    {
        if (!_anyRelevantTextureUploadedSinceLastEvent)
        {
            return;
        }

        _anyRelevantTextureUploadedSinceLastEvent = false;
        DrawTilesToTexture();
    }

    private void OnInvalidateView()
    {
        if (_isReady)
        {
            UpdateTilesData();
            RenderImpl();
        }
        else if (!_isInitializing)
        {
            _isInitializing = true;
            Init();
        }
    }

    private void RenderImpl()
    {
        DrawTilesToTexture();
    }

    private static uint GetTargetZoomLevel(float relativeZoom)
    {
        uint targetZoomLevel;
        if (relativeZoom > 1)
        {
            targetZoomLevel = MathHelpersShared.CeilLog2((ulong)Mathf.CeilToInt(relativeZoom));
        }
        else
        {
            targetZoomLevel = 0;
        }

        return targetZoomLevel;
    }

    private void UpdateTilesData()
    {
        foreach (var tile in _pendingRequests)
        {
            tile.Cancel();
        }

        _pendingRequests.Clear();

        foreach (var tile in _currentVisibleTiles)
        {
            tile.Visible = false;
        }

        _currentVisibleTiles.Clear();

        var visiblePages = DocumentView.GetVisiblePages();
        var visiblePagesParameters =
            new (uint targetZoomLevel, Vector2 vpCenterInSheetSpace)[visiblePages.Count];
        var xx = 0;

        foreach (var pageDesc in visiblePages)
        {
            var pageIdx = pageDesc.PageIdx;

            var rect = DocumentView.GetCurrentSheetRect(pageIdx);
            var sheetRectMin = rect.position * VectorDocumentProcessor.Instance.UiViewportScale;

            var defaultScale = GetPageScaleToFitIntoScreen(pageIdx);
            var defaultSheetSizeWithZoom = GetSheetSizeWhenFitToScreen(pageIdx);

            var targetZoomLevel =
                GetTargetZoomLevel(DocumentView.Zoom / defaultScale *
                                   VectorDocumentProcessor.Instance.UiViewportScale);
            var vpRect = GetViewportInSheetSpace(pageIdx);

            foreach (var tile in GetTilesWithLoadedTextureInView(pageDesc, targetZoomLevel, defaultSheetSizeWithZoom,
                         vpRect))
            {
                tile.Visible = true;
                tile.DefaultScale = defaultScale;
                tile.SheetRectMin = sheetRectMin;
                _currentVisibleTiles.Add(tile);
            }

            foreach (var tile in GetTilesInView(pageDesc, targetZoomLevel, defaultSheetSizeWithZoom, vpRect))
            {
                tile.Visible = true;
                tile.DefaultScale = defaultScale;
                tile.SheetRectMin = sheetRectMin;
                _currentVisibleTiles.Add(tile);
            }

            visiblePagesParameters[xx++] = (targetZoomLevel, vpRect.center);
        }

        UnloadTextures(visiblePages, visiblePagesParameters);

        var tilesWithoutTextures = _currentVisibleTiles.Where(item => !item.TextureLoaded).ToArray();

        if (tilesWithoutTextures.Length != 0)
        {
            foreach (var tile in tilesWithoutTextures)
            {
                _pendingRequests.Add(new TileTextureRequest(tile.PageDesc, tile.TileId,
                    tile.RenderRect, tex => { AssignTextureToTile(tile, tex); }));
            }

            tileTextureProvider.Request(_pendingRequests);
        }
    }

    private static void ReduceQuadCells(RectInt idxPrevRegion, RectInt idxRegion,
        ArrayAs2d<byte> cells)
    {
        bool isPrevRegionMinXOdd = idxPrevRegion.xMin % 2 == 1;
        bool isPrevRegionMinYOdd = idxPrevRegion.yMin % 2 == 1;
        bool isPrevRegionMaxXOdd = idxPrevRegion.xMax % 2 == 1;
        bool isPrevRegionMaxYOdd = idxPrevRegion.yMax % 2 == 1;

        for (int tileIdxY = 0, bgIdxY = 0;
             tileIdxY < idxRegion.height;
             tileIdxY++)
        {
            bool isLineEdge = tileIdxY == 0 && isPrevRegionMinYOdd || tileIdxY == (idxRegion.height - 1) && isPrevRegionMaxYOdd;
            for (int tileIdxX = 0, bgIdxX = 0;
                 tileIdxX < idxRegion.width;
                 tileIdxX++)
            {
                var sum = cells[bgIdxY, bgIdxX];
                bool isRowEdge = tileIdxX == 0 && isPrevRegionMinXOdd || tileIdxX == (idxRegion.width - 1) && isPrevRegionMaxXOdd;
                sum += (byte)(!isRowEdge ? cells[bgIdxY, bgIdxX + 1] : 1);
                sum += (byte)(!isLineEdge ? cells[bgIdxY + 1, bgIdxX] : 1);
                sum += (byte)(!isRowEdge && !isLineEdge ? cells[bgIdxY + 1, bgIdxX + 1] : 1);
                cells[tileIdxY, tileIdxX] = (sum == 4) ? (byte)1 : (byte)0;
                bgIdxX += isRowEdge ? 1 : 2;
            }

            bgIdxY += isLineEdge ? 1 : 2;
        }
    }

    private static ArrayAs2d<byte> GetTmpCellsArray(int width, int height)
    {
        if (width * height > _tmp2dByteArray.Length)
        {
            _tmp2dByteArray = new ArrayAs2d<byte>(height, width);
        }
        else
        {
            _tmp2dByteArray.Fill(0);
        }

        return _tmp2dByteArray;
    }

    private IReadOnlyList<DocumentSheetTile> GetTilesWithLoadedTextureInView
        (IPageDesc pageDesc, uint targetZoomLevel, Vector2 defaultSheetSizePx, Rect vpScaledRectInSheetSpace)
    {
        var res = new List<DocumentSheetTile>(256);
        ArrayAs2d<byte> visibleTilesCells = null;
        var idxPrevRegion = new RectInt();

        for (var zoom = (int)targetZoomLevel; zoom >= 0; zoom--)
        {
            var targetTileZoom = 1 << zoom;
            var idxRegion = GetTileIndexesRegion(targetTileZoom, defaultSheetSizePx, vpScaledRectInSheetSpace);

            if (visibleTilesCells == null)
            {
                visibleTilesCells = GetTmpCellsArray(idxRegion.width, idxRegion.height);
            }

            if (zoom < targetZoomLevel)
            {
                ReduceQuadCells(idxPrevRegion, idxRegion, visibleTilesCells);
            }

            var cellIdxY = idxRegion.yMin;
            var bgIdxY = 0;

            while (cellIdxY < idxRegion.yMax)
            {
                var cellIdxX = idxRegion.xMin;
                var bgIdxX = 0;

                while (cellIdxX < idxRegion.xMax)
                {
                    if (visibleTilesCells[bgIdxY, bgIdxX] == 0 &&
                        TryGetTile(pageDesc, (uint)zoom, (uint)cellIdxX, (uint)cellIdxY, out var tile) &&
                        tile.TextureLoaded)
                    {
                        visibleTilesCells[bgIdxY, bgIdxX] = 1;

                        if (zoom < targetZoomLevel)
                        {
                            res.Add(tile);
                        }
                    }

                    cellIdxX++;
                    bgIdxX++;
                }

                cellIdxY++;
                bgIdxY++;
            }

            idxPrevRegion = idxRegion;
        }

        res.Sort(LSingleton<DocumentSheetTileOccludingComparer>.Instance);
        return res;
    }

    private RectInt GetTileIndexesRegion(int targetTileZoom, Vector2 defaultSheetSizePx,
        Rect vpScaledRectInSheetSpace)
    {
        vpScaledRectInSheetSpace.position *= targetTileZoom;
        vpScaledRectInSheetSpace.size *= targetTileZoom;

        var sheetRect = new Rect(Vector2.zero, defaultSheetSizePx * targetTileZoom);
        var visibleRect = SceneSheet.Intersect(vpScaledRectInSheetSpace, sheetRect);

        var idxRegion = new RectInt();
        idxRegion.xMin = Mathf.FloorToInt(visibleRect.xMin / TileSizePx);
        idxRegion.yMin = Mathf.FloorToInt(visibleRect.yMin / TileSizePx);
        idxRegion.xMax = Mathf.CeilToInt(visibleRect.xMax / TileSizePx);
        idxRegion.yMax = Mathf.CeilToInt(visibleRect.yMax / TileSizePx);

        return idxRegion;
    }

    private IEnumerable<DocumentSheetTile> GetTilesInView(IPageDesc pageDesc, uint targetZoomLevel,
        Vector2 defaultSheetSizePx,
        Rect vpScaledRectInSheetSpace)
    {
        var targetZoomFactor = 1 << (int)targetZoomLevel;
        var idxRegion = GetTileIndexesRegion(targetZoomFactor, defaultSheetSizePx, vpScaledRectInSheetSpace);

        for (var cellIdxY = idxRegion.yMin; cellIdxY < idxRegion.yMax; cellIdxY++)
        {
            for (var cellIdxX = idxRegion.xMin; cellIdxX < idxRegion.xMax; cellIdxX++)
            {
                yield return GetTileOrCreateTile(pageDesc, targetZoomLevel, (uint)cellIdxX, (uint)cellIdxY,
                    defaultSheetSizePx);
            }
        }
    }

    private DocumentSheetTile GetTileOrCreateTile(IPageDesc pageDesc, uint zoomLevel, uint column,
        uint row,
        Vector2 defaultSheetSizePx)
    {
        var key = new DocumentSheetTileKey
            { PageIdx = (uint)pageDesc.PageIdx, ZoomLevel = zoomLevel, Column = column, Row = row };

        if (!_spatialTiles.TryGetValue(key, out var tile))
        {
            tile = CreateTile(pageDesc, zoomLevel, column, row, defaultSheetSizePx);
            _spatialTiles[key] = tile;
            _tiles.Add(tile);
        }

        return tile;
    }

    private bool TryGetTile(IPageDesc pageDesc, uint zoomLevel, uint column, uint row, out DocumentSheetTile tile)
    {
        var probeKey = new DocumentSheetTileKey
            { PageIdx = (uint)pageDesc.PageIdx, ZoomLevel = zoomLevel, Column = column, Row = row };

        return _spatialTiles.TryGetValue(probeKey, out tile);
    }

    private DocumentSheetTile CreateTile(IPageDesc pageDesc, uint zoomLevel,
        uint column,
        uint row,
        Vector2 defaultSheetSizePx)
    {
        var targetTileZoom = 1 << (int)zoomLevel;
        var cellSizeScaled = defaultSheetSizePx * targetTileZoom;

        var tileId = $"{_rotation}_{pageDesc.PageIdx}_{zoomLevel}_{row}_{column}";
        var renderRect = new Rect(new Vector2(-column * TileSizePx, -row * TileSizePx), cellSizeScaled);
        var rectMin =
            new Vector2(column * (uint)TileSizePx, row * (uint)TileSizePx);
        return new DocumentSheetTile(pageDesc, tileId, renderRect, rectMin, zoomLevel);
    }

    private DocumentSheetTileComparer SheetTileComparer =>
        _sheetTileComparer ?? (_sheetTileComparer = new DocumentSheetTileComparer());


    private void UnloadTextures(IReadOnlyList<IPageDesc> visiblePages,
        IReadOnlyList<(uint targetZoomLevel, Vector2 vpCenterInSheetSpace)> visiblePagesParameters)
    {
        SheetTileComparer.VisiblePages = visiblePages;
        SheetTileComparer.VisiblePagesParameters = visiblePagesParameters;

        var tilesThatShouldBeUnloaded = _tiles.Where(
            item => item.TextureLoaded && !item.Visible &&
                    (!visiblePages.Contains(item.PageDesc) || item.ZoomLevel != 0)).ToArray();

        Array.Sort(tilesThatShouldBeUnloaded, SheetTileComparer);

        var numberOfTexturesToCleanup =
            _tiles.Count(item => item.Visible && !item.TextureLoaded) -
            TilesTextureCache.GetTextureAllocationsLimit() +
            _tiles.Count(item => item.TextureLoaded);

        var tilesToSoftUnload = Math.Min(numberOfTexturesToCleanup, tilesThatShouldBeUnloaded.Length);

        if (tilesToSoftUnload > 0)
        {
            foreach (var tile in tilesThatShouldBeUnloaded.Reverse().Take(tilesToSoftUnload))
            {
                tile.ClearTexture();
            }
        }
    }

    private void DrawTilesToTexture()
    {
        var zoom = DocumentView.Zoom * VectorDocumentProcessor.Instance.UiViewportScale;
        var temporaryRenderTexture =
            VectorDocumentProcessor.GetCompatibleRenderTexture(Texture.width, Texture.height);

        var prev = RenderTexture.active;
        RenderTexture.active = temporaryRenderTexture;

        var matrix = Matrix4x4.Ortho(0f, Texture.width, 0f, Texture.height, -1, 1);
        GL.LoadIdentity();
        GL.LoadProjectionMatrix(matrix);
        GL.Clear(false, true, SheetBackgroundColor);
        foreach (var tile in _currentVisibleTiles.Where(item => item.TextureLoaded))
        {
            //need to move to "view space"
            var fixedScale = zoom / tile.DefaultScale / (1 << (int)tile.ZoomLevel);
            var size = TileSizePx * fixedScale;
            var origin = tile.RectMin * fixedScale + tile.SheetRectMin;
            var drawRect = new Rect(origin.x, origin.y, size, size);

            Graphics.DrawTexture(drawRect, tile.Texture, new Rect(0, 1, 1, -1), 0, 0, 0, 0);
        }

        Graphics.CopyTexture(temporaryRenderTexture, Texture);

        RenderTexture.active = prev;
        temporaryRenderTexture.DiscardContents();
        TextureHelper.ReleaseRenderTexture(temporaryRenderTexture);
        DisableScreenshot.Call();
    }

    private struct DocumentSheetTileKey : IEquatable<DocumentSheetTileKey>
    {
        public uint PageIdx;
        public uint ZoomLevel;
        public uint Column;
        public uint Row;

        public bool Equals(DocumentSheetTileKey other)
        {
            return PageIdx == other.PageIdx && ZoomLevel == other.ZoomLevel && Column == other.Column &&
                   Row == other.Row;
        }

        public override int GetHashCode()
        {
            return ((int)PageIdx & 0xFF) << 24 |
                   ((int)ZoomLevel & 0x0F) << 20 |
                   ((int)Row & 0x3FF) << 10 |
                   ((int)Column & 0x3FF);
        }
    }

    private sealed class DocumentSheetTileComparer : IComparer<DocumentSheetTile>
    {
        private int _minVisiblePageIdx;
        private int _maxVisiblePageIdx;
        private IReadOnlyList<IPageDesc> _visiblePages;

        public IReadOnlyList<IPageDesc> VisiblePages
        {
            get => _visiblePages;
            set
            {
                _visiblePages = value;
                _minVisiblePageIdx = _visiblePages.Min(item => item.PageIdx);
                _maxVisiblePageIdx = _visiblePages.Max(item => item.PageIdx);
            }
        }

        public IReadOnlyList<(uint targetZoomLevel, Vector2 vpCenterInSheetSpace)> VisiblePagesParameters
        {
            get;
            set;
        }

        public int Compare(DocumentSheetTile left, DocumentSheetTile right)
        {
            var leftPageDesc = left.PageDesc;
            var rightPageDesc = right.PageDesc;

            var leftIdx = TypeHelperShared.IndexOf(VisiblePages, leftPageDesc);
            var rightIdx = TypeHelperShared.IndexOf(VisiblePages, rightPageDesc);

            var leftIdx2 = leftPageDesc.PageIdx;
            var rightIdx2 = rightPageDesc.PageIdx;

            //BEGIN: closer page go first
            var leftSign = Math.Min(leftIdx2 - _minVisiblePageIdx, 0) + Math.Max(leftIdx2 - _maxVisiblePageIdx, 0);
            var rightSign = Math.Min(rightIdx2 - _minVisiblePageIdx, 0) + Math.Max(rightIdx2 - _maxVisiblePageIdx, 0);

            var visibleCompare = Math.Abs(leftSign).CompareTo(Math.Abs(rightSign));
            if (visibleCompare != 0)
            {
                return visibleCompare;
            }

            if (leftSign != 0 && rightSign != 0)
            {
                var leftScreenY = Math.Max(left.RectMin.y + TileSizeVector.y / 2, left.RenderRect.size.y);
                if (leftSign < 0)
                {
                    leftScreenY = left.RenderRect.size.y - leftScreenY;
                }

                var rightScreenY = Math.Max(right.RectMin.y + TileSizeVector.y / 2, right.RenderRect.size.y);
                if (rightSign < 0)
                {
                    rightScreenY = right.RenderRect.size.y - rightScreenY;
                }

                var leftScreenYPerTileFactor = leftScreenY / (1 << (int)left.ZoomLevel);
                var rightScreenYPerTileFactor = rightScreenY / (1 << (int)right.ZoomLevel);
                return leftScreenYPerTileFactor.CompareTo(rightScreenYPerTileFactor);
            }
            //END: closer page go first

            //BEGIN: lower zoom first
            var zoomCompare = left.ZoomLevel.CompareTo(right.ZoomLevel);
            if (zoomCompare != 0)
            {
                //zero zoom needed as a background for a higher zoom
                if (left.ZoomLevel == 0)
                {
                    return -1;
                }
                else if (right.ZoomLevel == 0)
                {
                    return 1;
                }
            }

            var leftVisibleParam = VisiblePagesParameters[leftIdx];
            var rightVisibleParam = VisiblePagesParameters[rightIdx];

            if (zoomCompare != 0 || leftVisibleParam.Item1 != rightVisibleParam.Item1)
            {
                var leftPageRenderZoomDiff = (int)left.ZoomLevel - (int)leftVisibleParam.Item1;
                var rightPageRenderZoomDiff = (int)right.ZoomLevel - (int)rightVisibleParam.Item1;

                if (leftPageRenderZoomDiff > 0 || rightPageRenderZoomDiff > 0)
                {
                    zoomCompare = leftPageRenderZoomDiff.CompareTo(rightPageRenderZoomDiff);
                    if (zoomCompare != 0)
                    {
                        return zoomCompare;
                    }
                }
            }
            //END: lower zoom first

            //BEGIN: close to viewport center first
            var leftTileCenterInSheetSpace =
                (left.RectMin + TileSizeVector / 2) / (1 << (int)left.ZoomLevel);

            var rightTileCenterInSheetSpace =
                (right.RectMin + TileSizeVector / 2) / (1 << (int)right.ZoomLevel);

            return MathHelpersShared.GetManhattanDistance(leftTileCenterInSheetSpace,
                    leftVisibleParam.vpCenterInSheetSpace)
                .CompareTo(MathHelpersShared.GetManhattanDistance(rightTileCenterInSheetSpace,
                    rightVisibleParam.vpCenterInSheetSpace));
            //END: close to viewport center first
        }
    }

    private sealed class DocumentSheetTile
    {
        private ITextureObject _texture;
        public IPageDesc PageDesc { get; }

        public string TileId { get; }

        public Rect RenderRect { get; }

        public Vector2 RectMin { get; }

        public bool Visible { get; set; }

        public bool TextureLoaded => _texture != null;

        public uint ZoomLevel { get; }

        public float DefaultScale { get; set; }

        public Vector2 SheetRectMin { get; set; }

        public Texture2D Texture => _texture?.texture;

        public DocumentSheetTile(IPageDesc pageDesc, string tileId, Rect renderRect, Vector2 rectMin, uint zoomLevel)
        {
            PageDesc = pageDesc;
            TileId = tileId;
            RenderRect = renderRect;
            RectMin = rectMin;
            ZoomLevel = zoomLevel;
        }

        public void AssignTexture(ITextureObject tex)
        {
            if (_texture == null)
            {
                _texture = tex;
            }
            else
            {
                if (_texture.texture != tex.texture)
                {
                    Debug.LogWarning("Changing texture unexpectedly!");
                }

                if (_texture != tex)
                {
                    tex.Dispose();
                }
            }
        }

        public void ClearTexture()
        {
            Visible = false;
            if (_texture == null)
            {
                return;
            }

            _texture.Dispose();
            _texture = null;
        }
    }

    private sealed class DocumentSheetTileOccludingComparer : IComparer<DocumentSheetTile>
    {
        public int Compare(DocumentSheetTile left, DocumentSheetTile right)
        {
            var zoomComp = left.ZoomLevel.CompareTo(right.ZoomLevel);
            if (zoomComp != 0)
            {
                return zoomComp;
            }

            var topComp = left.RectMin.y.CompareTo(right.RectMin.y);
            return topComp != 0 ? topComp : left.RectMin.x.CompareTo(right.RectMin.x);
        }
    }
}

#pragma warning restore
#endif
