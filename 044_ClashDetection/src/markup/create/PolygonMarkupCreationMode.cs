/*
 * Polygon markup is created by clicks and drags: a click on empty space or a drag start creates a
 * PolygonMarkupCreatingSubMode. The sub-mode keeps a list of local points whose last entry is a
 * dynamic point that follows the pointer. Clicks, drag ends and double clicks fix that point and
 * append a new dynamic one, while hovering and dragging move it and snap it to the first point
 * once the outline has enough points to close. Completing drops the dynamic point, closes the
 * outline, saves history and passes the shape to OnCreated, and Close removes any shape still
 * being built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class PolygonMarkupCreationMode : MarkupCreationMode<MPPolygon>
    {

        public PolygonMarkupCreationMode(IContext context) : base(context, context.toolbar.polygon, true)
        {
        }

        protected override MPPolygon Constuctor()
        {
            return new MPPolygon(
                PolygonMarkupData.CreateDummy(), 
                context.GetAuxData());
        }

        protected override IMarkupCreationSubMode CreatingModeGetterByDragStart(Vector2 mousefrom, Vector2 delta)
        {
            var result = new PolygonMarkupCreatingSubMode(context, ConstuctorWithProps, mousefrom, delta);
            SubscribeCreatingMode(result);
            return result;
        }

        /// <summary>
        /// Only a click on empty space (mp null) yields a getter; a click on an existing markup
        /// returns null and starts nothing.
        /// </summary>
        protected override Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(Vector2 mouse, IEditableMarkup mp)
        {
            if (mp == null)
            {
                return () =>
                {
                    var result = new PolygonMarkupCreatingSubMode(context, ConstuctorWithProps, mouse);
                    SubscribeCreatingMode(result);
                    return result;
                };
            }
            return null;
        }

        public override bool OverridePolygonModeClicked()
        {
            return true;
        }
    }

    /// <summary>
    /// is responsible to create shape as a set of polyline points
    /// </summary>
    public class PolygonMarkupCreatingSubMode : ICreatingSubMode<MPPolygon>
    {
        /// <summary>
        /// Point counts include the dynamic last point: 2 means only the base and the dynamic
        /// point, and 4 means three fixed points plus the dynamic one, the fewest that can close.
        /// </summary>
        const int minPolylinePoints = 2;
        const int ShowSnapWhenPointsCount = 4;
        /// <summary>
        /// Squared thresholds in screen pixels, for distances of 10 and 12;
        /// IsTransformedPointsCloseSqr scales them into local units.
        /// </summary>
        const float joinNextPointThresholdSqr = 10 * 10;
        const float completeNearFirstPointThresholdSqr = 12 * 12;

        private IContext context;
        private MPPolygon shape;

        // world coordinates
        private List<Vector2> points;
        private Vector2 lastMouse;
        private bool touchDetected;

        public event Action OnInspectorClose;
        public event Action OnInspectorDelete;
        public event Action<MPPolygon> OnCreated;

        public PolygonMarkupCreatingSubMode(IContext context, Func<MPPolygon> constuctor, Vector2 mouseDragFrom, Vector2 dragDelta)
            : this(context, constuctor, mouseDragFrom)
        {
            // nothing
        }

        /// <summary>
        /// Copy of points taken at each drag start so that a canceled drag can roll back.
        /// </summary>
        List<Vector2> shapeOnDragStart = new List<Vector2>();

        public PolygonMarkupCreatingSubMode(IContext context, Func<MPPolygon> constuctor, Vector2 mouseClick)
        {
            this.context = context;

            points = new List<Vector2>();

            var pos = context.TransformPointToLocal(mouseClick);

            // 2 points created on start: one is base, second is dragged by mouse
            points.Add(pos);
            points.Add(pos);

            shape = constuctor();
            shape.SetPosition(points.ToArray());
            // The closing edge stays hidden and the start-point snap stays off until enough points
            // exist, and the shape shows its selection while it is being drawn.
            shape.ToggleDrawLastEdge(false);
            shape.ToggleDrawSnapAroundStartPoint(false);
            shape.UpdateRenderShape = false;
            shape.ShowSelection = true;
            context.AddMarkup(shape);

            shape.CallInspector(context, false,
                new InspectorOpenData { HandleCloseClick = HandeInspectorCloseClick, HandleDeleteClick = HandleInspectorDeleteClick });

            lastMouse = mouseClick;
        }

        private bool CanComplete()
        {
            return points.Count >= ShowSnapWhenPointsCount;
        }

        private bool IsPointCloseToFirstAndCanComplete(Vector2 mouse)
        {
            // world coordinates
            var pos = context.TransformPointToLocal(mouse);
            return CanComplete() && IsTransformedPointsCloseSqr(pos, points[0], completeNearFirstPointThresholdSqr);
        }

        private bool CloseToLastPointForJoin(Vector2 mouse)
        {
            // Index of the last fixed point; the bounds check rejects a list with fewer than two
            // points.
            var index = points.Count - 2;
            if (0 <= index && index < points.Count)
            {
                // first element is constant, 2-nd is dynamic
                var pos = context.TransformPointToLocal(mouse);
                return IsTransformedPointsCloseSqr(points[index], pos, joinNextPointThresholdSqr);
            }
            return false;
        }

        /// <summary>
        /// Example: [A, x] clicked at P becomes [A, P, P]. When the count goes from 3 to 4, the
        /// snap indicator around the start point is turned on.
        /// </summary>
        private void SetLastPointToThisAndCreateAnother(Vector2 mouse)
        {
            // world coordinates
            var pos = context.TransformPointToLocal(mouse);

            var pointsCountBefore = points.Count;
            points[points.Count - 1] = pos;
            points.Add(pos);

            if(pointsCountBefore < ShowSnapWhenPointsCount && points.Count >= ShowSnapWhenPointsCount)
            {
                shape.ToggleDrawSnapAroundStartPoint(true);
            }

            shape.SetPosition(points.ToArray());
        }

        private void SetLastPointWithSnapping(Vector2 mouse)
        {
            // Snapping copies points[0] exactly, so the preview closes onto the start point.
            if (IsPointCloseToFirstAndCanComplete(mouse))
            {
                points[points.Count - 1] = points[0];
            }
            else
            {
                // world coordinates
                var pos = context.TransformPointToLocal(mouse);
                points[points.Count - 1] = pos;
            }
            shape.SetPosition(points.ToArray());
        }

        /// <summary>
        /// Example: after a click near the first point A, [A, B, C, P, P] loses the dynamic P and
        /// then the fixed P that duplicates A, leaving [A, B, C], and ToggleDrawLastEdge draws the
        /// closing edge. Neither removal takes the list below two points.
        /// </summary>
        private void Complete(bool lastPointIsCloseToFirst)
        {
            // remove unnecessary points
            if (points.Count > minPolylinePoints)
                points.RemoveAt(points.Count - 1);

            if (lastPointIsCloseToFirst && points.Count > minPolylinePoints)
                points.RemoveAt(points.Count - 1);

            shape.SetPosition(points.ToArray());
            shape.ToggleDrawLastEdge(true);
            shape.ToggleDrawSnapAroundStartPoint(false);
            shape.ShowSelection = false;
            shape.UpdateRenderShape = true;
            aux.MarkupHelper.SaveCreatedMarkupHistory(context, shape);
            
            // shape is cleared before OnCreated so that a later Close does not remove the
            // completed markup.
            var s = shape;
            shape = null;
            if (s .StatisticsEvent != null)
                Statistics.AddStat((StatActionType)s.StatisticsEvent, context.GetMarkupModeStatisticsData());
            OnCreated?.Invoke(s);
        }

        public void Close()
        {
            OnInspectorClose = null;
            OnInspectorDelete = null;
            OnCreated = null;
            context.CloseInspector();
            if (shape != null)
            {
                context.RemoveMarkup(shape);
                shape = null;
            }
        }

        public bool Click(Vector2 mouse)
        {
            // The check runs before the point is added, so the count excludes the new point.
            var closeToFirst = IsPointCloseToFirstAndCanComplete(mouse);
            SetLastPointToThisAndCreateAnother(mouse);
            if (closeToFirst)
            {
                Complete(true);
            }
            return true;
        }

        /// <summary>
        /// The point is added before CanComplete and the closeness test run, so the count includes
        /// it: [A, B, x] double-clicked at P becomes [A, B, P, P] and completes as [A, B, P].
        /// </summary>
        public bool DoubleClick(Vector2 mouse)
        {
            SetLastPointToThisAndCreateAnother(mouse);
            if (CanComplete())
            {
                Complete(IsPointCloseToFirstAndCanComplete(mouse));
            }
            return true;
        }

        public bool Press(Vector2 mouse)
        {
            return true;
        }

        public bool Hover(Vector2 mouse)
        {
            // touchDetected is set only in Drag and never cleared, so after a touch drag, hovering
            // stops moving the dynamic point for the rest of this sub-mode.
            if (!touchDetected)
            {
                SetLastPointWithSnapping(mouse);
            }
            return true;
        }

        private bool IsTransformedPointsCloseSqr(Vector2 p1, Vector2 p2, float thresholdSqr)
        {
            var distSqr = (p1 - p2).sqrMagnitude;
            // Example: a threshold of 12*12 with pixelWidth 4 accepts squared distances below
            // 144/16 = 9.
            return distSqr < thresholdSqr / (context.pixelWidth * context.pixelWidth);
        }

        /// <summary>
        /// Starting near the last fixed point only stretches the dynamic point; starting anywhere
        /// else first fixes a point at the drag start.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            SaveShapeRestorePoint();

            // drag points insted of adding new
            if (!CloseToLastPointForJoin(mouseFrom))
            {
                SetLastPointToThisAndCreateAnother(mouseFrom);
            }
            Drag(mouseFrom, delta);
            return true;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // On touch, the finger offset is added to the drag origin; lastMouse keeps the final
            // position for FinishDrag.
            if (InputHelper.IsCurrentFingerTouch)
            {
                mouseFrom += InputHelper.fingerOffsetV2;
                touchDetected = true;
            }
            SetLastPointWithSnapping(mouseFrom + delta);
            lastMouse = mouseFrom + delta;
        }


        public void FinishDrag(bool canceled)
        {
            // A cancel with no fixed point beyond the base deletes the shape; otherwise points
            // roll back to the copy saved at drag start.
            if (canceled)
            {
                if (points.Count <= minPolylinePoints)
                {
                    OnInspectorDelete?.Invoke();
                    return;
                }

                RestoreShape();
                return;
            }

            // delete last "pseudo" point
            var pos = lastMouse;
            // As in Click, the close check runs before the point is added, and lastMouse already
            // includes any touch offset.
            var closeToFirst = IsPointCloseToFirstAndCanComplete(pos);
            SetLastPointToThisAndCreateAnother(pos);
            if (closeToFirst)
            {
                Complete(true);
            }
        }
        private void SaveShapeRestorePoint()
        {
            shapeOnDragStart.Clear();
            shapeOnDragStart.AddRange(points);
        }

        private void RestoreShape()
        {
            // A new list keeps shapeOnDragStart apart from points, so later edits leave the
            // snapshot unchanged.
            points = new List<Vector2>(shapeOnDragStart);
            shape.SetPosition(points.ToArray());
        }

        private void HandeInspectorCloseClick()
        {
            OnInspectorClose?.Invoke();
        }

        private void HandleInspectorDeleteClick()
        {
            OnInspectorDelete?.Invoke();
        }

        /// <summary>
        /// Deleting the in-progress shape through history is only logged.
        /// </summary>
        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            if (shape == this.shape)
            {
                Debug.LogError("not supported");
                return;
            }
        }

        public void Tick()
        {
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Wheel(Vector2 center, float value)
        {
            //don't scale at once. when mouse wheel pressed, but not released and you release left mouse button - app gots buggy
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            //don't scale at once. when mouse wheel pressed, but not released and you release left mouse button - app gots buggy
            return false;
        }

        public IEditableMarkup GetSelectedMarkup()
        {
            return null;
        }

        public List<IEditableMarkup> PasteMarkups()
        {
            return null;
        }
    }

}
