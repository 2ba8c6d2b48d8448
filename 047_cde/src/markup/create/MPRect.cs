/*
 * One shape model covers rectangles, text boxes and ellipses, each stored as centre, size and
 * rotation in degrees inside RectMarkupData. The type picks the statistics event, save key,
 * thickness bucket, opacity default and inspector. There are nine handles: eight on the outline
 * plus a rotation handle set out beyond the midpoint of edges[2]. DragHandle turns a pointer delta
 * into local, unrotated space to resize, or rotates with angle snapping. OnMouseUp then ends the
 * gesture, hides the rotation helper and turns any negative size positive. Creation by drag starts
 * at zero size and then drives the TOP_RIGHT handle.
 */
using static aux.MarkupHelper;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class MPRect : SingleEditableMarkupShape<RectMarkupData>, ICreatableByDrag
    {
        public const string RectShapeSaveKey = "rect";
        public const string TextShapeSaveKey = "text";
        public const string EllipseShapeSaveKey = "ellipse";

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
        private ISelectionLine rotationHandleLine;

        /// <summary>
        /// The static GetHandlePosition turns these indices into outline points: edges[val/2],
        /// where an even value gives the edge start and an odd value gives its midpoint. E.g. 5
        /// gives the midpoint of edges[2].
        /// </summary>
        private const int BOTTOM_LEFT = 0;
        private const int LEFT_MIDDLE = 1;
        private const int TOP_LEFT = 2;
        private const int TOP_MIDDLE = 3;
        private const int TOP_RIGHT = 4;
        private const int RIGHT_MIDDLE = 5;
        private const int BOTTOM_RIGHT = 6;
        private const int BOTTOM_MIDDLE = 7;
        private const int ROTATION_HANDLE = 8;
        private const int HANDLES_COUNT = 9;

        /// <summary>
        /// Set by ShowIfRotationHandler and cleared on mouse up; while set, DrawSelection draws the
        /// rotation helper.
        /// </summary>
        private bool isDrawRotationHandler = false;

        public Vector2 Position
        {
            get => position;
        }
        public Vector2 Size
        {
            get => size;
        }

        public override StatActionType? StatisticsEvent
        {
            get
            {
                // Unknown types fall back to the rect event, as the save key and inspector choice
                // also do.
                switch (type)
                {
                    case eRectType.RECT:
                        return StatActionType.XMIssueMarkupCreateRect;
                    case eRectType.TEXT:
                        return StatActionType.XMIssueMarkupCreateText;
                    case eRectType.ELLIPSE:
                        return StatActionType.XMIssueMarkupCreateEllipse;
                    default:
                        return StatActionType.XMIssueMarkupCreateRect;
                }
            }
        }

        protected override Save.LineThicknessBucket GetLineThicknessBucket
        {
            get
            {
                // Text has its own private bucket, while rects and ellipses share the bucket used
                // by polygons and polylines.
                switch (type)
                {
                    case eRectType.RECT:
                    case eRectType.ELLIPSE:
                        return Save.LineThicknessBucket.RectEllipsePolygonPolyline;
                    case eRectType.TEXT:
                        return Save.LineThicknessBucket.Private;
                    default:
                        return Save.LineThicknessBucket.Private;
                }
            }
        }

        protected override string ShapeSaveKey
        {
            get
            {
                switch (type)
                {
                    case eRectType.RECT:
                        return RectShapeSaveKey;
                    case eRectType.TEXT:
                        return TextShapeSaveKey;
                    case eRectType.ELLIPSE:
                        return EllipseShapeSaveKey;
                    default:
                        return RectShapeSaveKey;
                }
            }
        }

        protected override Save.TextAndBackgroundBucket GetTextAndBackgroundBucket
        {
            get
            {
                if (type == eRectType.TEXT)
                {
                    return Save.TextAndBackgroundBucket.CalloutAndText;
                }
                return Save.TextAndBackgroundBucket.Private;
            }
        }

        /// <summary>
        /// Only text shapes use the default opacity.
        /// </summary>
        protected override bool HasDefaultOpacity => type == eRectType.TEXT;

        public override IPositionData GetCurrentPositionData()
        {
            return new PositionData(position, size, rotation);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            if (pData is PositionData pd)
            {
                SetPosition(pd.position, pd.size, pd.rotation);
            }
        }

        public eRectType type { get => innerData.type; }
        public Vector2 position { get => innerData.position; }
        public Vector2 size { get => innerData.size; }
        public float rotation { get => innerData.rotation; }
        public float rotationRad { get => innerData.rotationRad; }
        public Polygon polygon { get => innerData.polygon; }

        /// <summary>
        /// Creates a dummy bounds markup model instance. Use it to create a whole pack of markups with common parameters.
        /// </summary>
        public static MPRect CreateDummy(eRectType type, IUIData auxData)
        {
            RectMarkupData dummyData = RectMarkupData.CreateDummy(type);
            return new MPRect(dummyData, auxData);
        }

        /// <summary>
        /// Spawned once, one per polygon vertex, the first time DrawSelection runs with an empty
        /// list.
        /// </summary>
        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
        /// <summary>
        /// The end point of the rotation helper line. It is the cursor itself, or the cursor
        /// projected onto the snapped direction when a snap applies.
        /// </summary>
        private Vector2 lastSnappingMousePos = Vector2.zero;

        public MPRect(RectMarkupData baseData, IUIData auxData) : base(baseData, auxData)
        {

        }

        public void SetPosition(Vector2 positionCenter, Vector2 pSize, float pRotation)
        {
            innerData.SetPosition(positionCenter, pSize, pRotation);
        }
        /// <summary>
        /// Keeps the bottom-left anchor fixed and treats topRight as the new opposite corner. The
        /// corner difference is rotated back by -rotationRad to get the local size. With IsShift()
        /// true, the smaller absolute component takes the larger magnitude, keeping its own sign,
        /// e.g. (4,-2) becomes (4,-4). topRight is then rebuilt from that square, and the centre
        /// becomes the midpoint of the two corners.
        /// </summary>
        private void Set_TOP_RIGHT_PositionWithSameRotation(Vector2 bottomLeft, Vector2 topRight)
        {
            Vector2 sizeClon = Math2d.RotateVertex(topRight - bottomLeft, -rotationRad);
            if (IsShift())
            {
                Vector2 sizeUnconstraint = sizeClon;
                Vector2 sizeConstraint;
                if (Mathf.Abs(sizeUnconstraint.x) > Mathf.Abs(sizeUnconstraint.y))//Square
                {
                    sizeConstraint = new Vector2(sizeUnconstraint.x, Mathf.Sign(sizeUnconstraint.y) * Mathf.Abs(sizeUnconstraint.x));
                }
                else
                {
                    sizeConstraint = new Vector2(Mathf.Sign(sizeUnconstraint.x) * Mathf.Abs(sizeUnconstraint.y), sizeUnconstraint.y);
                }

                Vector2 deltaVector = Math2d.RotateVertex(sizeConstraint, rotationRad);//To minimize side effects RotateVertex long way applied instead litle vertex * rotationDeg
                topRight = bottomLeft + deltaVector;
                sizeClon = sizeConstraint;
            }


            SetPosition((topRight + bottomLeft) / 2, sizeClon, rotation);
        }

        public override Vector2 GetMassCenter()
        {
            return position;
        }

        /// <summary>
        /// Draws the selection
        /// </summary>
        public override void DrawSelection()
        {
            // Positions are recomputed only after something set selectionChanged; the line count
            // never changes after the first spawn.
            if (!selectionChanged)
            {
                return;
            }

            selectionChanged = false;
            if (!spawnedLines.Any())
            {
                for (int i = 0; i < polygon.vcount; i++)
                {
                    ISelectionLine line = uidata.SpawnLine();
                    spawnedLines.Add(line);
                }
                refreshRect = true;
            }

            PositionLines(polygon.edges, spawnedLines);
            if (isHandlesVisible)
            {
                RedrawHandles();
            }
            // The helper runs from the centre to lastSnappingMousePos, both turned into GUI
            // coordinates.
            if (isDrawRotationHandler)
            {
                DrawRotationHelper(relative2gui(position), relative2gui(lastSnappingMousePos));
            }
        }

        public override void Move(Vector2 offset)
        {
            innerData.Move(offset);
        }

        /// <summary>
        /// Distinguishes the first DragHandle call of a gesture; OnMouseUp resets it so each drag
        /// captures a fresh rotation baseline.
        /// </summary>
        bool isDrag = false;
        Vector2 startingRotationPos;
        float startDragRotation;
        float realDeltaAngle;
        /// <summary>
        /// Negative handles are ignored, and unknown positive ones fall to the default branch. On
        /// the first call of a gesture, a point one unit from the centre along the current rotation
        /// and the starting angle are saved for the rotation handle.
        /// </summary>
        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            if (handle < 0)
            {
                return;
            }


            if (!isDrag)
            {
                startingRotationPos = position + Math2d.RotateVertex(new Vector2(0, 1), rotation * Mathf.Deg2Rad);
                startDragRotation = rotation;
                realDeltaAngle = 0;
            }

            isDrag = true;
            Vector2 delta = p2 - p1;

            //Rotate vertex to local coorination. Compensate rotation
            Vector2 deltaLocal = Math2d.RotateVertex(delta, -rotationRad);
            // sizeGlobal is the size diagonal in world orientation; TOP_RIGHT uses half of it to
            // find the fixed opposite corner.
            Vector2 sizeGlobal = Math2d.RotateVertex(size, rotationRad);

            switch (handle)
            {
                // Corner handles move the centre by half the delta and change the size by the
                // local delta with per-corner signs. E.g. at rotation 0, centre (0,0), size (4,2)
                // and delta (-1,-1) give centre (-0.5,-0.5) and size (5,3).
                case BOTTOM_LEFT:
                    SetPosition(position + delta / 2, size - deltaLocal, rotation);
                    break;
                // Middle handles keep one local component of the delta, change the size by it and
                // shift the centre by half of it turned back into world space, so the opposite
                // side stays put.
                case LEFT_MIDDLE:
                    Vector2 sizeDeltaLeftMidleLocal = new Vector2(0, deltaLocal.y);
                    Vector2 sizeDeltaLeftMidleGlobal = Math2d.RotateVertex(sizeDeltaLeftMidleLocal, rotationRad) / 2;
                    SetPosition(position + sizeDeltaLeftMidleGlobal, size - sizeDeltaLeftMidleLocal, rotation);
                    break;
                case TOP_LEFT:
                    Vector2 sizeDeltaTopLeftVector = new Vector2(deltaLocal.x, -deltaLocal.y);
                    SetPosition(position + delta / 2, size + sizeDeltaTopLeftVector, rotation);
                    break;
                case TOP_MIDDLE:
                    Vector2 sizeDeltaTopMidleLocal = new Vector2(deltaLocal.x, 0);
                    Vector2 sizeDeltaTopMidleGlobal = Math2d.RotateVertex(sizeDeltaTopMidleLocal, rotationRad) / 2;
                    SetPosition(position + sizeDeltaTopMidleGlobal, size + sizeDeltaTopMidleLocal, rotation);
                    break;
                case TOP_RIGHT:
                    Vector2 bottomLeftGlobal = position - sizeGlobal / 2;
                    Set_TOP_RIGHT_PositionWithSameRotation(bottomLeftGlobal, p2);
                    break;
                case RIGHT_MIDDLE:
                    Vector2 sizeDeltaRightMidleLocal = new Vector2(0, deltaLocal.y);
                    Vector2 sizeDeltaRighMidleGlobal = Math2d.RotateVertex(sizeDeltaRightMidleLocal, rotationRad) / 2;
                    SetPosition(position + sizeDeltaRighMidleGlobal, size + sizeDeltaRightMidleLocal, rotation);
                    break;
                case BOTTOM_RIGHT:
                    Vector2 sizeDeltaBottomRightVector = new Vector2(-deltaLocal.x, deltaLocal.y);
                    SetPosition(position + delta / 2, size + sizeDeltaBottomRightVector, rotation);
                    break;
                case BOTTOM_MIDDLE:
                    Vector2 sizeDeltaBottomMidleLocal = new Vector2(deltaLocal.x, 0);
                    Vector2 sizeDeltaBottomMidleGlobal = Math2d.RotateVertex(sizeDeltaBottomMidleLocal, rotationRad) / 2;
                    SetPosition(position + sizeDeltaBottomMidleGlobal, size - sizeDeltaBottomMidleLocal, rotation);
                    break;
                // The angle between the saved start direction and the cursor direction is added to
                // the starting rotation. It is then rounded to the nearest multiple of snapAngle
                // (e.g. with a step of 15, 31 becomes 30) and snapped if within snapRadiusDeg. A
                // zero-length vector gives a zero delta instead of normalising zero.
                case ROTATION_HANDLE:
                    Vector2 dragVectorProjection = startingRotationPos - position;
                    Vector2 dragVectorCursor = p2 - position;
                    if (dragVectorProjection == Vector2.zero || dragVectorCursor == Vector2.zero)
                    {
                        realDeltaAngle = 0;
                    }
                    else
                    {
                        realDeltaAngle = Math2d.AngleRad(dragVectorProjection.normalized, dragVectorCursor.normalized) * Mathf.Rad2Deg;
                    }
                    realDeltaAngle %= 360;
                    float proposedRotation = startDragRotation + realDeltaAngle;
                    int roundedToSnapStep = (Mathf.RoundToInt(proposedRotation / snapAngle)) * snapAngle;
                    if (Mathf.Abs(proposedRotation - roundedToSnapStep) < snapRadiusDeg)
                    {
                        proposedRotation = roundedToSnapStep;
                        Vector2 deltaDirection = Math2d.RotateVertex(Vector2.up, roundedToSnapStep * Mathf.Deg2Rad);
                        float deltaProjectionOnSnappingLine = Vector2.Dot(deltaDirection, p2 - position);
                        // Projects the cursor onto the snapped direction, so the helper line shows
                        // the snapped angle, not the raw cursor.
                        lastSnappingMousePos = position + deltaDirection * deltaProjectionOnSnappingLine;
                    }
                    else
                    {
                        lastSnappingMousePos = p2;
                    }

                    SetPosition(position, size, proposedRotation);
                    break;
                default:
                    return;
            }
        }

        public void SetCanEditText(bool value)
        {
            innerData.SetCanEditText(value);
        }

        /// <summary>
        /// Ends the drag so the next DragHandle call recaptures the rotation baseline. If the
        /// rotation helper was shown, it is removed and a redraw is flagged.
        /// </summary>
        public override void OnMouseUp()
        {
            base.OnMouseUp();
            isDrag = false;

            if (isDrawRotationHandler)
            {
                isDrawRotationHandler = false;
                ClearRotationHelper();
                selectionChanged = true;
            }

            float deltaPositiveRotation = 0;

            //stage2, normalization negative size
            Vector2 positiveSize = size;
            bool isRectWasFlipped = false;
            if (positiveSize.x < .0f)
            {
                positiveSize.x = -positiveSize.x;
                isRectWasFlipped = true;
            }
            if (positiveSize.y < .0f)
            {
                positiveSize.y = -positiveSize.y;
                isRectWasFlipped = true;
            }
            if (isRectWasFlipped)
            {
                SetPosition(position, positiveSize, rotation + deltaPositiveRotation);
            }
        }

        #region ICompositeIssue
        public override bool IsRotationHandler(int handleIndx)
        {
            return handleIndx == ROTATION_HANDLE;
        }
        /// <summary>
        /// Arms the helper before any drag happens, starting its line at the given mouse position.
        /// </summary>
        public override void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative)
        {
            if (handleIndx == ROTATION_HANDLE)
            {
                isDrawRotationHandler = true;
                selectionChanged = true;
                lastSnappingMousePos = mouseposRelative;
            }
        }

        public override int GetRotateHandleIndex()
        {
            return ROTATION_HANDLE;
        }

        #endregion

        /// <summary>
        /// Creation by drag uses the TOP_RIGHT handle. Because SetPositionByDragStart sets a zero
        /// size, the fixed bottom-left corner is the start point.
        /// </summary>
        public HandleData GetCreationHandleData()
        {
            return GetHandleByIndex(new HandleIndex(TOP_RIGHT));
        }
        /// <summary>
        /// Places a zero-size, unrotated shape centred on the press point.
        /// </summary>
        public void SetPositionByDragStart(Vector2 pos, float imgWidth)
        {
            SetPosition(pos, Vector2.zero, 0);
        }

        /// <summary>
        /// Returns the position of handle with given index
        /// </summary>
        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            //Rotation handle is custom. It does not belong to rect edges
            if (handle.val == GetRotateHandleIndex())
            {
                // Takes the midpoint of edges[2] and pushes it outward along the direction from
                // the centre by dist2RotationHandle. At zero size that direction normalises to
                // zero, and the midpoint itself is returned.
                Edge eTop = polygon.edges[2];/*TOP_MIDDLE*/
                Vector2 middleTop = eTop.GetMiddle();
                Vector2 toRotationVecor = (middleTop - position).normalized;
                return middleTop + toRotationVecor * dist2RotationHandle;

            }
            else
            {
                return GetHandlePosition(handle, polygon);
            }
        }

        /// <summary>
        /// Only normal handle indices map onto the polygon. Anything else is logged as an error and
        /// yields the origin.
        /// </summary>
        public static Vector2 GetHandlePosition(HandleIndex handle, Polygon polygon)
        {
            if (handle.isNormal)
            {
                int handleVal = handle.val;
                Edge edge = polygon.edges[handleVal / 2];
                if (handleVal % 2 == 0)
                {
                    return edge.p1;
                }
                else
                {
                    return edge.GetMiddle();
                }
            }
            Debug.LogError("Wrong call GetHandlePosition");
            return Vector2.zero;
        }

        /// <summary>
        /// Draw rect handles and rotation handle line
        /// </summary>
        protected override void RedrawHandles()
        {
            // After the base handles are drawn, one extra pooled line, spawned only once, links
            // the midpoint of edges[2] to the rotation handle.
            base.RedrawHandles();

            Edge eLeft = polygon.edges[2];/*TOP_MIDDLE*/
            Vector2 middle = eLeft.GetMiddle();

            //draw line
            if (rotationHandleLine == null)
            {
                rotationHandleLine = uidata.SpawnLine();
            }
            Vector2 rotationPos = this.GetHandlePosition(new HandleIndex(GetRotateHandleIndex()));
            rotationHandleLine.SetPosition(relative2gui(middle), relative2gui(rotationPos));
        }

        protected override int InnerGetHandlesCount()
        {
            return HANDLES_COUNT;
        }

        /// <summary>
        /// Only text shapes report text hits; rects and ellipses always return false here.
        /// </summary>
        public override bool IsClickedOnText(Vector2 pos)
        {
            if (type != eRectType.TEXT)
            {
                return false;
            }

            return IsClicked(pos);
        }
        public override bool IsClicked(Vector2 pos)
        {
            if (ShowSelection)
            {
                return innerData.IsRectOrBoundsClicked(pos);
            }
            return base.IsClicked(pos);
        }

        /// <summary>
        /// The rotation line is tied to handle visibility, so it is recycled together with the
        /// handles.
        /// </summary>
        protected override void ClearHandles()
        {
            base.ClearHandles();
            rotationHandleLine?.Recycle();
            rotationHandleLine = null;
        }

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();

            // Recycle UI items.
            this.RecycleItems(spawnedLines);

            // Also returns the outline lines and the rotation line to their pools, by reference.
            RecycleLine(ref rotationHandleLine);
        }

        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            if (type == eRectType.TEXT)
            {
                inspectors.HandleShowText(this, dummyInspector, openData);
            }
            else if (type == eRectType.ELLIPSE)
            {
                inspectors.HandleShowEllipse(this, dummyInspector, openData);
            }
            else
            {
                inspectors.HandleShowRect(this, dummyInspector, openData);
            }
        }

        /// <summary>
        /// Centre, size, text size and stroke all scale by mod about the origin, e.g. centre (10,4)
        /// and size (6,2) with mod 0.5 become (5,2) and (3,1). The rotation is kept.
        /// </summary>
        public override void Scale(float mod)
        {
            base.Scale(mod);
            textSize *= mod;

            var newPos = position * mod;
            var newSize = size * mod;

            SetPosition(newPos, newSize, rotation);
            strokeThickness *= mod;
        }
    }

}
