/*
 * Implements a freehand stroke stored as a list of vertices in innerData. When selected it is
 * outlined by its axis-aligned bounding box, drawn with four lines, and it has no handles;
 * DragHandle just moves the whole stroke. During creation, AddVertex and ReplaceLastVertex can
 * draw preview segments, reusing a capped set of lines. Moves made during a drag skip the polygon
 * rebuild, which then happens once in OnMouseUp.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using vim;
using static aux.MarkupHelper;
using Vector2 = UnityEngine.Vector2;


namespace markup.create
{
    public class MPPen : SingleEditableMarkupShape<PenMarkupData>
    {
        public override StatActionType? StatisticsEvent => StatActionType.PlacedPen;
        
        protected override string ShapeSaveKey => SaveKey;

        protected override bool HasDefaultOpacity => false;

        protected override Save.LineThicknessBucket GetLineThicknessBucket => Save.LineThicknessBucket.PenAndArrow;

        public const string SaveKey = "pen2";

        public float xMin { get { return innerData.xMin; } }
        public float yMin { get { return innerData.yMin; } }
        public float xMax { get { return innerData.xMax; } }
        public float yMax { get { return innerData.yMax; } }
        public Vector2 position { get { return innerData.position; } }
        public Vector2 size { get { return innerData.size; } }
        public Polygon polygonAABB { get { return innerData.polygonAABB; } }
        public List<Vector2> vertices { get { return innerData.vertices; } }

        /// <summary>
        /// Turning this off recycles the preview lines, and any change sets refreshRect.
        /// </summary>
        private bool _buildCreationLinesOnAddVertex = false;
        public bool buildCreationLinesOnAddVertex {
            get
            {
                return _buildCreationLinesOnAddVertex;
            }
            set
            {
                _buildCreationLinesOnAddVertex = value;
                if (!_buildCreationLinesOnAddVertex)
                    RecycleItems(spawnedLines);
                refreshRect = true;
            }
        }
        public List<ISelectionLine> spawnedRectLines = new List<ISelectionLine>();
        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();

        public MPPen(PenMarkupData baseData, IUIData auxData) : base(baseData, auxData)
        {

        }

        public override bool IsClicked(Vector2 pos)
        {
            // While the selection is shown, clicks are tested against the box or bounds instead of
            // the base hit test.
            if (ShowSelection)
            {
                return innerData.IsRectOrBoundsClicked(pos);
            }
            return base.IsClicked(pos);
        }

        public override void ClearView()
        {
            base.ClearView();
            // Clearing the view also turns off preview lines, which recycles them through the
            // setter.
            buildCreationLinesOnAddVertex = false;
        }

        public void CallRebuildPolygon()
        {
            innerData.CallRebuildPolygon();
        }

        public void AddVertex(Vector2 vert)
        {
            innerData.AddVertex(vert);
            // A preview segment needs at least two vertices and joins the last two.
            if (buildCreationLinesOnAddVertex && vertices.Count > 1)
            {
                uint maxCount = 30;
                ISelectionLine spawned;
                // Once the list holds more than 30 lines, the oldest one is moved to the end and
                // reused for the newest segment. At most 31 preview segments stay visible, and the
                // oldest one disappears as each new vertex arrives.
                if (spawnedLines.Count > maxCount)
                {
                    spawned = spawnedLines[0];
                    spawnedLines.RemoveAt(0);
                    spawnedLines.Add(spawned);
                }
                else
                {
                    spawned = uidata.SpawnLine();
                    spawnedLines.Add(spawned);
                }
                spawned.SetPosition(
                    relative2gui(vertices[vertices.Count-2]),
                    relative2gui(vertices[vertices.Count - 1]));
                refreshRect = true;
            }
            
            
        }

        public void ReplaceLastVertex(Vector2 vert)
        {
            innerData.ReplaceLastVertex(vert);
            // Repositions the newest preview segment in place instead of adding one, so the line
            // count does not grow.
            if (buildCreationLinesOnAddVertex && vertices.Count > 1)
                if (spawnedLines.Count > 0)
                {
                    spawnedLines[spawnedLines.Count - 1].SetPosition(
                        relative2gui(vertices[vertices.Count - 2]),
                        relative2gui(vertices[vertices.Count - 1]));
                    refreshRect = true;
                }
        }

        public override IPositionData GetCurrentPositionData()
        {
            return new PositionData(vertices);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            var data = pData as PositionData;
            if (data != null)
                SetPosition(data.vertices);
        }

        public void SetPosition(List<Vector2> vertices)
        {
            innerData.SetPosition(vertices);
        }

        public override Vector2 GetMassCenter()
        {
            // Computed from all stroke vertices through Math2d.GetMassCenter rather than from the
            // bounding box.
            return Math2d.GetMassCenter(this.vertices.ToArray());
        }

        public override void DrawSelection()
        {
            if (!selectionChanged) return;
            selectionChanged = false;
            if (spawnedRectLines.Any() == false)
            {
                // The bounding box always needs exactly four lines, spawned once on the first draw
                // after a change.
                for (int i = 0; i < 4; ++i)
                {
                    var line = uidata.SpawnLine();
                    spawnedRectLines.Add(line);
                }
                refreshRect = true;
            }
            PositionLines(GetRectEdges().ToArray(), spawnedRectLines);

            if(isHandlesVisible)
                RedrawHandles();
        }

        private List<Edge> GetRectEdges()
        {
            // The edges go around the bounds from (xMin,yMin) to (xMin,yMax), then to (xMax,yMax),
            // to (xMax,yMin) and back.
            return new List<Edge>()
            {
                new Edge(new Vector2(xMin,yMin), new Vector2(xMin, yMax)),
                new Edge(new Vector2(xMin,yMax), new Vector2(xMax, yMax)),
                new Edge(new Vector2(xMax,yMax), new Vector2(xMax, yMin)),
                new Edge(new Vector2(xMax,yMin), new Vector2(xMin, yMin))
            };
        }
        
        public override void Move(Vector2 offset)
        {
            // The offset is applied through Math2d.ShiftVertices to the list from vertices, which
            // is then passed to SetPosition. During a drag, CallRebuildPolygon is skipped and
            // OnMouseUp calls it once.
            Math2d.ShiftVertices(vertices, offset);
            SetPosition(vertices);
            if(!isDragging)
                CallRebuildPolygon();
        }

        bool isDragging = false;
        public override void OnStartDrag()
        {
            base.OnStartDrag();
            isDragging = true;
        }

        public override void OnMouseUp()
        {
            base.OnMouseUp();
            // Rebuilds the polygon once after a drag and then clears isDragging, which Move
            // checks.
            CallRebuildPolygon();
            isDragging = false;
        }

        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            Move(p2 - p1);
        }

        protected override int InnerGetHandlesCount()
        {
            return 0;
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            return Vector2.zero;
        }

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();
            RecycleItems(spawnedRectLines);
        }

        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            inspectors.HandleShowPen(this, dummyInspector, openData);
        }
        
        public override void Scale(float mod)
        {
            base.Scale(mod);
            // Each vertex in the list from vertices is scaled, then the list is passed to
            // SetPosition, and stroke thickness is scaled by the same factor.
            for (int i = 0; i < vertices.Count; ++i)
                vertices[i] *= mod;
            SetPosition(vertices);
            strokeThickness *= mod;
        }

        public class PositionData : IPositionData
        {
            public List<Vector2> vertices;
            public PositionData(List<Vector2> pvertices)
            {
                // Copies the vertices into a new list, so later changes to the stroke's own list
                // do not change this snapshot.
                vertices = new List<Vector2>(pvertices.Count);
                vertices.AddRange(pvertices);
            }
        }
    }
}
