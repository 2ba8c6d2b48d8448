/*
 * Holds a freehand pen stroke as a growing list of points with a running bounding box, and answers
 * hit tests against it. Points arrive through the constructor, SetPosition, AddVertex or
 * ReplaceLastVertex, and each of these widens xMin..yMax and flags the render shape as changed.
 * CallRebuildPolygon turns the box into a four-corner polygon and sorts every segment into a
 * square grid over it, so a click tests only the segments in the cells near the pointer. Until a
 * grid exists, or while the box is thinner than the click threshold, hits fall back to a test
 * against the box diagonal.
 */
using System.Collections.Generic;
using System.Linq;
using static aux.MarkupHelper;
using JetBrains.Annotations;
using UnityEngine;
using vim;
using markup.create;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
    public class PenMarkupData : SingleShapeData
    {
        /// <summary>
        /// Running bounds start at plus or minus infinity, so the first vertex sets all four. They
        /// only grow until SetPosition resets them.
        /// </summary>
        public float xMin { get; private set; }
        public float yMin { get; private set; }
        public float xMax { get; private set; }
        public float yMax { get; private set; }
        
        #region recalculate (smart click)
        
        /// <summary>
        /// Start offset of each grid cell's run inside edgesByGrid, indexed by x + cellsInRowCount
        /// * y. A cell's run ends where the next cell's run begins, or at the end of edgesByGrid
        /// for the last cell.
        /// </summary>
        private int[] cellIndexInEdgesArray;
        /// <summary>
        /// Flattened per-cell lists of segment indexes, where segment i joins vertices[i] and
        /// vertices[i + 1].
        /// </summary>
        private List<int> edgesByGrid = new List<int>();
        private float cellWidth;
        private float cellHeight;
        private int cellsInRowCount;
        private int NotifyPer = 20;
        private int lastPointsCountDiv;
        #endregion
        
        public Vector2 position { get; private set; }
        public Vector2 size { get; private set; }

        /// <summary>
        /// Rebuilt only through CallRebuildPolygon; SetPosition builds it only when none exists
        /// yet, so after AddVertex it can lag behind xMin..yMax.
        /// </summary>
        public Polygon polygonAABB { get; private set; }
        
        public List<Vector2> vertices { get; private set; }
        
        private float threshold
        {
            get { return lineThreshold; }
        }
        
        public static PenMarkupData CreateDummy()
        {
            return new PenMarkupData(new List<Vector2>(), null);
        }
        
        public PenMarkupData(List<Vector2> vertices, RawVimMarkupData rawMarkup = null)
            : base(rawMarkup)
        {
            xMin = float.PositiveInfinity;
            yMin = float.PositiveInfinity;
            xMax = float.NegativeInfinity;
            yMax = float.NegativeInfinity;
            eOpacity = OpacityTypeEnum.None;
            eStrokeType = LineTypeEnum.Type1;
            SetPosition(vertices);
        }
        
        public void SetPosition(List<Vector2> vertices)
        {
            xMin = float.PositiveInfinity;
            yMin = float.PositiveInfinity;
            xMax = float.NegativeInfinity;
            yMax = float.NegativeInfinity;
            // The list is kept by reference, so later AddVertex calls also add to the caller's
            // list.
            this.vertices = vertices;
            
            foreach (Vector2 vert in vertices) {
                AddVertexToAABB(vert);
            }
            // Only the first call builds the box polygon and the grid. Later calls keep the old
            // ones until CallRebuildPolygon runs.
            if (polygonAABB == null) CallRebuildPolygon();
            renderShapeChanged = true;
        }

        protected override Markup Convert2Vim()
        {
            MarkupText text = null;
            MarkupArrow arrow = null;
            MarkupRect rect = null;
            MarkupFill fill = null;

            var stroke = GetVimStroke();         
            List<vim.Marker.Vector2> vimVertices = new List<vim.Marker.Vector2>();
            for (int i = 0; i < vertices.Count; i++)
                vimVertices.Add(new vim.Marker.Vector2() {x = vertices[i].x, y = vertices[i].y});

            // Exported as a pen markup with stroke only; the rect, fill, text and arrow parts stay
            // null.
            return new Markup(vim.Marker.MarkupType.Pen, rect, fill, stroke, text, arrow, vimVertices, false);
        }
        
        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            data.markupType = VectorDocumentProcessor.EMarkupType.Pen;
            data.fillColor = FillColorBGRA();
            FillStrokeData(ref data);

            if (vertices.Count / NotifyPer > lastPointsCountDiv)
            {
                lastPointsCountDiv = vertices.Count / NotifyPer;
            }
            
            // Points are written interleaved: vertex i goes to slot 2i (x) and slot 2i+1 (y), so
            // three vertices fill six floats.
            data.points = new float[vertices.Count * 2];
            for (int i = 0; i < vertices.Count; i++)
            {
                data.points[2 * i] = vertices[i].x;
                data.points[2 * i + 1] = vertices[i].y;
            }
        }
        
        public void CallRebuildPolygon()
        {
            CreateAABBPolygon();
        }

        private void CreateAABBPolygon()
        {
            Vector2[] normPolygon = new Vector2[4];
            normPolygon[0] = new Vector2(xMin, yMin);
            normPolygon[1] = new Vector2(xMin, yMax);
            normPolygon[2] = new Vector2(xMax, yMax);
            normPolygon[3] = new Vector2(xMax, yMin);
            polygonAABB = new Polygon(normPolygon);

            RecalculateEdges();
        }

        private void RecalculateEdges() // need for optimization if marker has a lot of points
        {
            if (vertices.Count == 0)
                return;
            // The grid side grows with the cube root of half the point count and is clamped to
            // 2..10. For example, 200 points give floor(100^(1/3)) = 4, a 4x4 grid; 10 points give
            // 1, raised to 2; 4000 points give 12, capped at 10.
            cellsInRowCount = Mathf.FloorToInt(Mathf.Pow(vertices.Count / 2f, 1 / 3f));
            cellsInRowCount = Mathf.Clamp(cellsInRowCount, 2, 10);
            
            cellWidth = polygonAABB.AABB.width / cellsInRowCount;
            cellHeight = polygonAABB.AABB.height / cellsInRowCount;
            // A box with zero width or height, such as a single point or an exactly horizontal or
            // vertical stroke, would divide by zero below. In that case no grid is built and
            // cellIndexInEdgesArray keeps its previous value.
            if (cellWidth == 0 || cellHeight == 0)
                return;
            
            int cellsCount = cellsInRowCount * cellsInRowCount;
            // First pass: for each cell, the shared helper records only the lowest and highest
            // index of the segments whose bounding boxes touch that cell.
            RecalculateHelper.Start(cellsCount);
            edgesByGrid.Clear();
            cellIndexInEdgesArray = new int[cellsCount];
            
            for (int i = 0; i < vertices.Count - 1; i++)
            {
                GetEdgeBounds(i, out int minX, out int maxX, out int minY, out int maxY);
                
                for (int x = minX; x <= maxX; x++) {
                    for (int y = minY; y <= maxY; y++){
                        int cellIndex = x + cellsInRowCount * y;

                        if (RecalculateHelper.IsIndexValid(cellIndex))
                        {
                            RecalculateHelper.SetValue(cellIndex, i);
                        }
                    }
                }
            }
            
            // Second pass walks the cells in row-major order and records where each cell's run
            // starts. It then writes the cell's lowest and highest segment, plus every segment
            // between them whose bounds cover the cell. A cell untouched in the first pass keeps
            // max -1 and gets an empty run.
            int actualEdgesCount = 0;
            for (int y = 0; y < cellsInRowCount; y++){
                for (int x = 0; x < cellsInRowCount; x++){
                    int cellIndex = x + cellsInRowCount * y;
                    cellIndexInEdgesArray[cellIndex] = actualEdgesCount;

                    RecalculateHelper.MinMaxPair minmax = RecalculateHelper.GetValue(cellIndex);
                    if (minmax.max >= 0)
                    {
                        edgesByGrid.Add(minmax.min);
                        actualEdgesCount++;
                        if (minmax.min != minmax.max)
                        {
                            edgesByGrid.Add(minmax.max);
                            actualEdgesCount++;
                        }
                        
                        // Segments between min and max were not stored in the first pass, so their
                        // bounds are recomputed here to drop those that miss this cell.
                        for (int i = minmax.min + 1; i <= minmax.max - 1; i++){
                            GetEdgeBounds(i, out int minX, out int maxX, out int minY, out int maxY);
                            if (x < minX || x > maxX || y < minY || y > maxY)
                                continue;
                            edgesByGrid.Add(i);
                            actualEdgesCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a segment's bounding box to column and row ranges measured from the box's lower
        /// corner. With cellWidth 10 and x running from 5 to 27 above xMin, the columns are 0 to 2.
        /// Needs index + 1 to be a valid vertex.
        /// </summary>
        private void GetEdgeBounds(int index, out int minX, out int maxX, out int minY, out int maxY)
        {
            Vector2 cur = vertices[index];
            Vector2 next = vertices[index + 1];
            minX = Mathf.FloorToInt((Mathf.Min(cur.x, next.x) - polygonAABB.AABB.xMin) / cellWidth);
            maxX = Mathf.FloorToInt((Mathf.Max(cur.x, next.x) - polygonAABB.AABB.xMin) / cellWidth);
            minY = Mathf.FloorToInt((Mathf.Min(cur.y, next.y) - polygonAABB.AABB.yMin) / cellHeight);
            maxY = Mathf.FloorToInt((Mathf.Max(cur.y, next.y) - polygonAABB.AABB.yMin) / cellHeight);
        }
        
        public void AddVertex(Vector2 vert)
        {
            // A point approximately equal to the last one is dropped, so a pointer held still adds
            // no zero-length segments.
            if (vertices.Any())
            {
                Vector2 lastVert = vertices[vertices.Count - 1];
                if (Mathf.Approximately(lastVert.x, vert.x) && Mathf.Approximately(lastVert.y, vert.y))
                {
                    return;
                }
            }
            AddVertexToAABB(vert);
            vertices.Add(vert);
            renderShapeChanged = true;
        }
        
        private void AddVertexToAABB(Vector2 v)
        {
            if(v.x < xMin) xMin = v.x;
            if(v.y < yMin) yMin = v.y;
            if(v.x > xMax) xMax = v.x;
            if(v.y > yMax) yMax = v.y;
        }
        
        protected override bool IsClickedInternal(Vector2 pos)
        {
            if (CanUseSmartClick()) {
                return IsSmartClicked(pos);
            }
            return IsSimpleClicked(pos);
        }

        /// <summary>
        /// Needs a built grid and a box at least one threshold wide and tall.
        /// </summary>
        private bool CanUseSmartClick()
        {
            if (cellIndexInEdgesArray == null || polygonAABB.AABB.width < threshold || polygonAABB.AABB.height < threshold)
                return false;
            return true;
        }

        private bool IsSmartClicked(Vector2 pos)
        {
            // The pointer is widened to a square whose side is threshold, and the cells under its
            // four corners are searched. Duplicate cells are searched again, and indexes outside
            // the grid are skipped.
            int[] cells = GetIndexesUnderMouse(pos);
            int cellsCount = cellsInRowCount * cellsInRowCount;

            foreach (var cell in cells)
            {
                if (cell < 0 || cell >= cellsCount)
                    continue;
                int startEdgesIndex = cellIndexInEdgesArray[cell];
                int endEdgesIndex = GetCellStartIndex(cell + 1);
                for (int i = startEdgesIndex; i < endEdgesIndex; i++)
                {
                    int edgeIndex = edgesByGrid[i];
                    if (Math2d.IsPointNearLine(new Edge(vertices[edgeIndex], vertices[edgeIndex + 1]), pos, threshold))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Coarse fallback: a hit means being within threshold of the diagonal from the box's
        /// lower-left corner to its upper-right corner.
        /// </summary>
        private bool IsSimpleClicked(Vector2 pos)
        {
            Vector2 start = new Vector2(polygonAABB.AABB.xMin, polygonAABB.AABB.yMin);
            Vector2 end = new Vector2(polygonAABB.AABB.xMax, polygonAABB.AABB.yMax);
            return Math2d.IsPointNearLine(new Edge(start, end), pos, threshold);
        }
        
        private int GetCellStartIndex(int index)
        {
            if (index >= cellIndexInEdgesArray.Length)
                return edgesByGrid.Count;
            return cellIndexInEdgesArray[index];
        }

        private int[] GetIndexesUnderMouse(Vector2 point)
        {
            Vector2 p = point - polygonAABB.AABB.min;
            float d = threshold / 2f;
            int xb = Mathf.FloorToInt((p.x - d) / cellWidth);
            int xt = Mathf.FloorToInt((p.x + d) / cellWidth);
            int yb = Mathf.FloorToInt((p.y - d) / cellHeight);
            int yt = Mathf.FloorToInt((p.y + d) / cellHeight);
            return new[]{ xb + cellsInRowCount * yb, xb + cellsInRowCount * yt, xt + cellsInRowCount * yb, xt + cellsInRowCount * yt };
        }
        
        /// <summary>
        /// With a grid, any point inside the bounding box counts; otherwise the same diagonal test
        /// as IsSimpleClicked applies.
        /// </summary>
        public bool IsRectOrBoundsClicked(Vector2 pos)
        {
            if (CanUseSmartClick())
            {
                return polygonAABB.IsPointInside(pos);
            }
            
            return IsSimpleClicked(pos);
        }

        public void ReplaceLastVertex(Vector2 vert)
        {
            // On an empty list nothing is replaced, but the box is still widened by vert. The box
            // only grows, so the replaced point's extent stays in it.
            if(vertices.Any()){
                vertices[vertices.Count - 1] = vert;
            }
            AddVertexToAABB(vert);
            renderShapeChanged = true;
        }


        public override Rect GetBounds()
        {
            // For an empty stroke the width and height come out as negative infinity.
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        #region need for optimization

        /// <summary>
        /// Stores the per-cell min and max segment index in a static list that all instances share.
        /// Start must run before SetValue or GetValue, and each grid build overwrites the previous
        /// one.
        /// </summary>
        private static class RecalculateHelper
        {
            private static List<MinMaxPair> edgeIndexes;

            public static void Start(int capacity)
            {
                // Reuses the list, growing its capacity when needed, then fills exactly capacity
                // cells with the empty pair.
                if (edgeIndexes == null) {
                    edgeIndexes = new List<MinMaxPair>(capacity);
                } 
                else {
                    edgeIndexes.Clear();
                    if (edgeIndexes.Capacity < capacity){
                        edgeIndexes.Capacity = capacity;
                    }
                }
                for (int i = 0; i < capacity; i++){
                    edgeIndexes.Add(MinMaxPair.Default);
                }
            }
            
            public static void Clear()
            {
                edgeIndexes?.Clear();
            }
            
            public static void SetValue(int index, int value)
            {
                edgeIndexes[index] = edgeIndexes[index].SetValue(value);
            }
            
            public static MinMaxPair GetValue(int index)
            {
                if (IsIndexValid(index))
                    return edgeIndexes[index];
                
                // Out-of-range reads log an error and return the empty pair, which callers treat
                // as an untouched cell.
                Debug.LogError("Index out of bounds");
                return MinMaxPair.Default;
            }
            
            public static bool IsIndexValid(int index)
            {
                if (index >= edgeIndexes.Count || index < 0)
                    return false;
                return true;
            }
            
            /// <summary>
            /// min starts at int.MaxValue and max at -1, so max &gt;= 0 marks a cell touched by at
            /// least one segment.
            /// </summary>
            public struct MinMaxPair
            {
                public int min { get; private set; }
                
                public int max { get; private set; }
                
                public static MinMaxPair Default
                {
                    get { return new MinMaxPair(int.MaxValue, -1); }
                }

                /// <summary>
                /// Returns a new pair with the widened range. The helper's SetValue stores that
                /// result back into the list, because the list holds copies of the struct.
                /// </summary>
                public MinMaxPair SetValue(int value)
                {
                    min = Mathf.Min(value, min);
                    max = Mathf.Max(value, max);
                    return new MinMaxPair(min, max);
                }
                
                public MinMaxPair(int _min, int _max)
                {
                    min = _min;
                    max = _max;
                }
            }
        }
        #endregion
    }
}
