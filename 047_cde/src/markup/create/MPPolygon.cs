/*
 * Closed polygon markup whose vertices live in the PolygonMarkupData behind innerData. Every edit
 * (handle drag, move, scale, restore from a PositionData snapshot) goes back through innerData.
 * The selection outline is drawn with pooled line objects, one per edge. The outline can leave out
 * the final edge and can show a snap marker on the first vertex. Toggle methods only set
 * selectionChanged, and DrawSelection does its work on the next call that sees the flag, so the
 * view catches up lazily. OnBeforeRender reverses the vertex order when the first edge's
 * interior-side test fails, so drawing code can rely on one winding.
 */
using System.Collections.Generic;
using System.Linq;
using static aux.MarkupHelper;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class MPPolygon : SingleEditableMarkupShape<PolygonMarkupData>
    {
        public class PositionData : IPositionData
        {
            /// <summary>
            /// A private copy made in the constructor, so later in-place edits to the shape's own
            /// array do not change a saved snapshot.
            /// </summary>
            public Vector2[] vertices;

            public PositionData(Vector2[] pvertices)
            {
                vertices = new Vector2[pvertices.Length];
                for (int i = 0; i < pvertices.Length; i++)
                {
                    vertices[i] = pvertices[i];
                }
            }
        }

        /// <summary>
        /// Pooled outline lines, kept equal in count to the edges drawn; DrawSelection respawns the
        /// whole set whenever the counts differ.
        /// </summary>
        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
        public Vector2 position;
        public Vector2 size;
        /// <summary>
        /// Exists only while drawSnap is true; DrawSelection spawns it and RecycleSnap returns it
        /// to the pool.
        /// </summary>
        private ISnap spawnedSnap;
        private bool drawSnap;

        public override StatActionType? StatisticsEvent => StatActionType.XMIssueMarkupCreatePolygon;

        protected override string ShapeSaveKey => "polyline";

        protected override bool HasDefaultOpacity => false;

        protected override Save.LineThicknessBucket GetLineThicknessBucket => Save.LineThicknessBucket.RectEllipsePolygonPolyline;

        private Polygon polygon => innerData.polygon;

        private Vector2[] vertices => innerData.vertices;

        public MPPolygon(PolygonMarkupData baseData, IUIData auxData) : base(baseData, auxData)
        {

        }

        /// <summary>
        /// A snapshot is only taken for three or more vertices; a two-point shape yields null.
        /// </summary>
        public override IPositionData GetCurrentPositionData()
        {
            if (vertices != null && vertices.Length > 2)
            {
                return new PositionData(vertices);
            }
            return null;
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            if (pData is PositionData pd)
            {
                SetPosition(pd.vertices);
            }
        }

        /// <summary>
        /// DragHandle and Scale edit the current vertex array in place and then pass that same
        /// array back here.
        /// </summary>
        public void SetPosition(Vector2[] vertices)
        {
            innerData.SetPosition(vertices);
        }

        /// <summary>
        /// The normal (a.y, -a.x) picks one side of the first edge; e.g. an edge (0,0)-&gt;(1,0)
        /// gives a=(1,0), normal (0,-1), test point (0.5,-0.001). If that point is outside, the
        /// vertices are reversed so the interior lies on that side. This needs at least one edge.
        /// </summary>
        public override void OnBeforeRender()
        {
            Vector2 a = polygon.edges[0].p2 - polygon.edges[0].p1;
            Vector2 direction = new Vector2(a.y, -a.x);//there are two perpendicular lines to a. One contains external and internal points
            if (!polygon.IsPointInside(polygon.edges[0].GetMiddle() + direction.normalized * 0.001f)) //Check if middle of first edge is in polygon
            { //If it is not -> we know that we are inside polygon and have incorrect winding
                SetPosition(vertices.Reverse().ToArray()); //Correct winding
            }
        }

        /// <summary>
        /// When false, DrawSelection drops the last entry of polygon.edges from the outline.
        /// </summary>
        private bool drawLastEdge = true;
        public void ToggleDrawLastEdge(bool drawLastEdge)
        {
            // Only a real change flags a redraw.
            if (this.drawLastEdge != drawLastEdge)
            {
                this.drawLastEdge = drawLastEdge;
                selectionChanged = true;
            }
        }

        /// <summary>
        /// Turning the snap off recycles the marker right away instead of waiting for the next
        /// DrawSelection.
        /// </summary>
        public void ToggleDrawSnapAroundStartPoint(bool drawSnap)
        {
            if (this.drawSnap != drawSnap)
            {
                this.drawSnap = drawSnap;
                selectionChanged = true;
                refreshRect = true;

                if (!drawSnap && spawnedSnap != null)
                {
                    RecycleSnap();
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly; the null check makes a second call do nothing.
        /// </summary>
        protected void RecycleSnap()
        {
            if (spawnedSnap != null)
            {
                spawnedSnap.Recycle();
                spawnedSnap = null;
            }
        }

        public override Vector2 GetMassCenter()
        {
            return Math2d.GetMassCenter(vertices);
        }

        public override void ClearView()
        {
            base.ClearView();
            // After the base clear, both extras are switched off so a later selection starts
            // without the last edge and without the snap.
            ToggleDrawLastEdge(false);
            ToggleDrawSnapAroundStartPoint(false);
        }

        /// <summary>
        /// Copies either all edges or all but the last, then lines up the pooled lines and the snap
        /// with the flags. It places the snap on vertex 0 in GUI space and hands edges and lines to
        /// PositionLines, which pairs them by index.
        /// </summary>
        public override void DrawSelection()
        {
            if (!selectionChanged)
            {
                return;
            }

            selectionChanged = false;


            Edge[] edgesToDraw;
            if (drawLastEdge)
            {
                edgesToDraw = new Edge[polygon.edges.Length];
            }
            else
            {
                edgesToDraw = new Edge[polygon.edges.Length - 1];
            }
            for (int i = 0; i < edgesToDraw.Length; i++)
            {
                edgesToDraw[i] = polygon.edges[i];
            }
            // Recycles and respawns all lines instead of adding or removing only the difference;
            // refreshRect then marks the bounds for recomputation.
            if (spawnedLines.Count != edgesToDraw.Length)
            {
                foreach (var line in spawnedLines)
                {
                    line.Recycle();
                }
                spawnedLines.Clear();

                for (int i = 0; i < edgesToDraw.Length; i++)
                {
                    ISelectionLine line = uidata.SpawnLine();
                    spawnedLines.Add(line);
                }
                refreshRect = true;
            }

            if (drawSnap && spawnedSnap == null)
            {
                spawnedSnap = uidata.SpawnSnap();
            }
            else if (!drawSnap && spawnedSnap != null)
            {
                RecycleSnap();
            }

            if (drawSnap && polygon != null && polygon.vertices.Length != 0)
            {
                spawnedSnap.SetPosition(relative2gui(polygon.vertices[0]));
            }

            PositionLines(edgesToDraw, spawnedLines);
            if (isHandlesVisible)
            {
                RedrawHandles();
            }
        }

        public override void Move(Vector2 offset)
        {
            innerData.Move(offset);
        }

        /// <summary>
        /// The handle index is a vertex index, and out-of-range indices are ignored. E.g. vertex
        /// (2,3) dragged from p1 (5,5) to p2 (6,4) becomes (3,2).
        /// </summary>
        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            if (handle < 0 || handle >= vertices.Length)
            {
                return;
            }

            Vector2 delta = p2 - p1;
            vertices[handle] += delta;
            SetPosition(vertices);
        }

        /// <summary>
        /// While the selection is shown, hits are tested against the rect or bounds held by
        /// innerData; otherwise the base hit test applies.
        /// </summary>
        public override bool IsClicked(Vector2 pos)
        {
            if (ShowSelection)
            {
                return innerData.IsRectOrBoundsClicked(pos);
            }
            return base.IsClicked(pos);
        }

        /// <summary>
        /// One handle per vertex, so handle.val indexes polygon.vertices directly.
        /// </summary>
        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            return polygon.vertices[handle.val];
        }

        protected override int InnerGetHandlesCount()
        {
            return polygon.vertices.Length;
        }

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();

            // Recycle UI items.
            this.RecycleItems(spawnedLines);

            RecycleSnap();
        }

        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            inspectors.HandleShowPolygon(this, dummyInspector, openData);
        }

        /// <summary>
        /// Vertices scale about the origin, e.g. (2,3) with mod 0.5 becomes (1,1.5). The stroke
        /// scales by the same factor.
        /// </summary>
        public override void Scale(float mod)
        {
            base.Scale(mod);
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] *= mod;
            }
            SetPosition(vertices);
            strokeThickness = strokeThickness * mod;
        }
    }
}
