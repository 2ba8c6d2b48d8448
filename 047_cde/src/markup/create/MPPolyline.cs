/*
 * Open polyline markup, built like the closed polygon shape but with no winding correction.
 * Vertices live in PolylineMarkupData behind innerData, and handle drags, moves, scaling and
 * snapshot restores all write through it. The selection is drawn as one pooled line per innerData
 * edge. An optional snap marker sits on the second-to-last vertex. DrawSelection only rebuilds
 * when selectionChanged is set, which the toggle methods and the base class raise.
 */
using System.Collections.Generic;
using static aux.MarkupHelper;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class MPPolyline : SingleEditableMarkupShape<PolylineMarkupData>
    {
        public class PositionData : IPositionData
        {
            /// <summary>
            /// A copy taken at construction, independent of the shape's live vertex array.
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
        /// One pooled line per edge of innerData.edges; respawned as a set whenever the edge count
        /// changes.
        /// </summary>
        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
        public Vector2 position;
        public Vector2 size;
        private ISnap spawnedSnap;
        private bool drawSnap;

        public override StatActionType? StatisticsEvent => StatActionType.XMIssueMarkupCreatePolyline;

        protected override string ShapeSaveKey => "openPolyline";

        protected override bool HasDefaultOpacity => false;

        protected override Save.LineThicknessBucket GetLineThicknessBucket => Save.LineThicknessBucket.RectEllipsePolygonPolyline;

        private Vector2[] vertices => innerData.vertices;

        public MPPolyline(PolylineMarkupData baseData, IUIData auxData) : base(baseData, auxData)
        {

        }

        /// <summary>
        /// Snapshots need more than two vertices; shorter polylines return null, so no position
        /// data is recorded for them.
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
        /// Callers that edit the live array in place (DragHandle, Scale) push it back through here.
        /// </summary>
        public void SetPosition(Vector2[] vertices)
        {
            innerData.SetPosition(vertices);
        }

        /// <summary>
        /// DrawSelection in this class draws every edge whatever this flag is; only the toggle's
        /// change check and redraw flag use it.
        /// </summary>
        private bool drawLastEdge = true;
        public void ToggleDrawLastEdge(bool drawLastEdge)
        {
            if (this.drawLastEdge != drawLastEdge)
            {
                this.drawLastEdge = drawLastEdge;
                selectionChanged = true;
            }
        }

        /// <summary>
        /// Switching off recycles the marker at once; switching on defers spawning to
        /// DrawSelection.
        /// </summary>
        public void ToggleDrawSnapAroundEndPoint(bool drawSnap)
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
        /// Idempotent: the marker reference is cleared after recycling.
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
            // Resets both extras after the base clear so the next selection starts plain.
            ToggleDrawLastEdge(false);
            ToggleDrawSnapAroundEndPoint(false);
        }

        /// <summary>
        /// Copies all edges, keeps the pooled line count equal to the edge count, and syncs the
        /// snap marker with drawSnap. It then positions lines by index via PositionLines and
        /// redraws handles if they are visible.
        /// </summary>
        public override void DrawSelection()
        {
            if (!selectionChanged)
            {
                return;
            }

            selectionChanged = false;

            Edge[] edgesToDraw = new Edge[innerData.edges.Length];

            for (int i = 0; i < edgesToDraw.Length; i++)
            {
                edgesToDraw[i] = innerData.edges[i];
            }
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

            // The snap goes on the second-to-last vertex, e.g. index 3 of five vertices. Fewer
            // than two vertices leaves the marker where it was.
            if (drawSnap && vertices.Length >= 2)
            {
                spawnedSnap.SetPosition(relative2gui(vertices[vertices.Length - 2]));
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
        /// Ignores indices outside the vertex array and adds p2 - p1 to the chosen vertex in place.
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
        /// Handles map one-to-one onto vertices.
        /// </summary>
        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            return vertices[handle.val];
        }
        protected override int InnerGetHandlesCount()
        {
            return vertices.Length;
        }

        /// <summary>
        /// Returns the outline lines and the snap marker to their pools after the base release.
        /// </summary>
        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();

            // Recycle UI items.
            this.RecycleItems(spawnedLines);

            RecycleSnap();
        }

        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            inspectors.HandleShowPolyline(this, dummyInspector, openData);
        }

        /// <summary>
        /// Vertices and stroke thickness scale by mod about the origin, e.g. (4,-2) with mod 2
        /// becomes (8,-4).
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
