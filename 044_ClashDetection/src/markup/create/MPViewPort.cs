/*
 * A rectangular viewport markup keeps its geometry in innerData as a center, a size and the
 * polygon that innerData exposes, and it always passes a rotation of 0. Moves and handle drags
 * both end in SetPosition, which rewrites innerData. DrawSelection then places pooled selection
 * lines along the polygon's edges, and hit tests and handle positions read that same polygon. A
 * handle drag can leave the size negative, and OnMouseUp makes it positive again around the
 * unchanged center.
 */
using markup.create;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using static aux.MarkupHelper;
using static markup.create.MPRect;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    // Viewport markup
    public class MPViewPort : SingleEditableMarkupShape<ViewportMarkupData>
    {
        /// <summary>
        /// Snapshot used by GetCurrentPositionData and SetPositionFromData; only position and size
        /// are read back, and rotation is written as 0.
        /// </summary>
        public class PositionData : IPositionData
        {
            public Vector2 position;
            public Vector2 size;
            public float rotation;
            public Vector2 positionJoint;
            public Vector2 positionEnd;

            public PositionData(Vector2 position, Vector2 size, float rotation)
            {
                this.position = position;
                this.size = size;
                this.rotation = rotation;
            }
        }

        public override StatActionType? StatisticsEvent => StatActionType.StatMarkupShapeViewport;

        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();

        protected override string ShapeSaveKey
        {
            get => "MPViewPort";
        }

        protected override bool HasDefaultOpacity => false;

        public Vector2 center => innerData.position;
        public Vector2 size => innerData.size;
        public Polygon polygon => innerData.polygon;

        public MPViewPort(ViewportMarkupData baseData, IUIData data) : base(baseData, data)
        {
        }

        /// <summary>
        /// Rotation is recorded as 0 because SetPosition never gives this shape any other rotation.
        /// </summary>
        public override IPositionData GetCurrentPositionData()
        {
            return new PositionData(center, size, 0);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            // Data of any other IPositionData type is ignored, and the shape stays where it is.
            if (pData is PositionData posData)
                SetPosition(posData.position, posData.size);
        }

        public void SetSelectionColor(Color col)
        {
            foreach (var line in spawnedLines)
                line.SetSelectionColor(col);
        }

        const int HANDLE_MAX = 8;

        public void SetPosition(Vector2 positionCenter, Vector2 pSize)
        {
            innerData.SetPosition(positionCenter, pSize, 0);
        }

        public override Vector2 GetMassCenter()
        {
            return center;
        }

        /// <summary>
        /// Runs only while selectionChanged is set and clears it, so repeated calls in the same
        /// state do no work.
        /// </summary>
        public override void DrawSelection()
        {
            if (!selectionChanged)
                return;
            selectionChanged = false;

            // Lines are spawned only while the list is empty, one per polygon vertex, and are then
            // reused on later redraws; refreshRect is set after a new set is spawned.
            if (!spawnedLines.Any())
            {
                var edgeCount = polygon.vcount;
                for (var i = 0; i < edgeCount; i++)
                {
                    var line = uidata.SpawnLine();
                    spawnedLines.Add(line);
                }
                refreshRect = true;
            }

            PositionLines(polygon.edges, spawnedLines);

            if (isHandlesVisible)
                RedrawHandles();
        }

        public override void Move(Vector2 offset)
        {
            SetPosition(center + offset, size);
        }

        /// <summary>
        /// Each handle moves the center by half of the change it applies to size, so the opposite
        /// side or corner stays fixed. Negative indices mean no handle and are ignored. Example for
        /// handle 4: size (10,6) and offset (3,-2) give center +(1.5,-1) and size (13,4), so the
        /// edge on the far side does not move.
        /// </summary>
        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            if (handle < 0)
                return;

            var offset = p2 - p1;

            switch (handle)
            {
                // Handles 0, 2, 4 and 6 change both axes, and the signs in each case decide which
                // edges follow the pointer. Handle 0 subtracts the offset from size while the
                // center moves half of it, so the other corner stays put.
                case 0:
                    SetPosition(center + offset / 2, size - offset);
                    break;
                // Handles 1 and 5 change only the height, and handles 3 and 7 change only the
                // width; the other component of the offset is dropped.
                case 1:
                    {
                        var heightOffset = new Vector2(0, offset.y);
                        var pos = heightOffset / 2;
                        SetPosition(center + pos, size - heightOffset);
                    }
                    break;
                case 2:
                    {
                        var offsetY = new Vector2(offset.x, -offset.y);
                        SetPosition(center + offset / 2, size + offsetY);
                    }
                    break;
                case 3:
                    {
                        var width = new Vector2(offset.x, 0);
                        var pos = width / 2;
                        SetPosition(center + pos, size + width);
                    }
                    break;
                case 4:
                    SetPosition(center + offset / 2, size + offset);
                    break;
                case 5:
                    {
                        var heightOffset = new Vector2(0, offset.y);
                        var pos = heightOffset / 2;
                        SetPosition(center + pos, size + heightOffset);
                    }
                    break;
                case 6:
                    {
                        var offsetY = new Vector2(-offset.x, offset.y);
                        SetPosition(center + offset / 2, size + offsetY);
                    }
                    break;
                case 7:
                    {
                        var width = new Vector2(offset.x, 0);
                        var pos = width / 2;
                        SetPosition(center + pos, size - width);
                    }
                    break;
            }
        }

        /// <summary>
        /// Dragging a handle past the opposite edge leaves a negative size. After the base handling
        /// the signs are flipped, so size (-4,3) becomes (4,3) with the same center, and
        /// SetPosition is called only if a flip happened.
        /// </summary>
        public override void OnMouseUp()
        {
            base.OnMouseUp();
            var s = size;
            bool shouldUpdatePosition = false;
            if (s.x < 0)
            {
                s.x = -s.x;
                shouldUpdatePosition = true;
            }
            if (s.y < 0)
            {
                s.y = -s.y;
                shouldUpdatePosition = true;
            }

            if (shouldUpdatePosition)
            {
                SetPosition(center, s);
            }
        }

        /// <summary>
        /// No handle of this shape rotates it.
        /// </summary>
        public override bool IsRotationHandler(int handleIndx)
        {
            return false;
        }
        public override bool IsClickedOnText(Vector2 pos)
        {
            return false;
        }

        /// <summary>
        /// A hit is a point within lineThreshold of any edge or anywhere inside the polygon, so a
        /// click on the interior also counts.
        /// </summary>
        public override bool IsClicked(Vector2 pos)
        {
            for (var i = 0; i < polygon.edges.Length; i++)
            {
                if (Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold))
                    return true;
            }

            if (polygon.IsPointInside(pos))
                return true;

            return false;
        }

        /// <summary>
        /// Two handles per polygon edge; DragHandle gives indices 0 to 7 their meaning.
        /// </summary>
        protected override int InnerGetHandlesCount()
        {
            return polygon.edges.Length * 2;
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            // Positions come from MPRect's layout for the same polygon, so handle indices here
            // follow that helper's numbering.
            return MPRect.GetHandlePosition(handle, polygon);
        }

        /// <summary>
        /// Returns the spawned selection lines to the pool after the base release.
        /// </summary>
        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();
            RecycleItems(spawnedLines);
        }

        /// <summary>
        /// Empty, so the viewport opens no inspector.
        /// </summary>
        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
        }
    }
}
