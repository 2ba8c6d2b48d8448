/*
 * Builds a polyline markup one vertex at a time from clicks, double clicks and drags, in local
 * coordinates taken from context.TransformPointToLocal. The points list always ends with a
 * "follower" entry that tracks the pointer, and the entry before it is the last fixed vertex.
 * Every edit rewrites the last entry or appends a new follower, then pushes the whole list to the
 * shape with SetPosition. The drawing is finished by clicking again near the last fixed vertex, or
 * by double clicking once at least three points exist. Complete hands the shape to OnCreated, and
 * Close discards a shape that was never completed.
 */
using System;
using System.Collections.Generic;
using aux;

namespace markup.create
{
    public class PolylineMarkupCreatingSubMode : ICreatingSubMode<MPPolyline>, IMarkupCreationSubMode
    {
        /// <summary>
        /// With this many points or fewer, only the first vertex and the follower exist, so
        /// cancelling a drag deletes the markup instead of restoring it.
        /// </summary>
        private const int minJointLinePoints = 2;
        private const int ShowSnapWhenPointsCount = 3;
        /// <summary>
        /// Compared against a squared distance, so this is a radius of 10 in the units
        /// IsTransformedPointsCloseSqr checks against; it is used to decide whether a drag starts
        /// on the last fixed vertex.
        /// </summary>
        private const float joinNextPointThresholdSqr = 100; //in pixels, calculated in a measure to be independent from screen res
        /// <summary>
        /// Radius of 12 in the same units, used by IsPointCloseToLastAndCanComplete to finish the
        /// shape.
        /// </summary>
        private const float completeNearFirstPointThresholdSqr = 144; //same as above
        private IContext context;
        private MPPolyline shape;
        private List<UnityEngine.Vector2> points;
        /// <summary>
        /// Snapshot of points taken at DragStart and restored when the drag is cancelled.
        /// </summary>
        private List<UnityEngine.Vector2> shapeOnDragStart = new List<UnityEngine.Vector2>();
        private UnityEngine.Vector2 lastMouseTransformed;
        /// <summary>
        /// Set by the first touch drag; from then on Hover stops moving the follower.
        /// </summary>
        private bool touchDetected;
        /// <summary>
        /// The drag delta is ignored here; the drag's start point acts as the first click.
        /// </summary>
        public PolylineMarkupCreatingSubMode(IContext context, Func<MPPolyline> constuctor, UnityEngine.Vector2 mouseDragFrom, UnityEngine.Vector2 dragDelta)
            : this(context, constuctor, mouseDragFrom) {}

        public PolylineMarkupCreatingSubMode(IContext context, Func<MPPolyline> constuctor, UnityEngine.Vector2 mouseClick)
        {
            this.context = context;
            this.points = new List<UnityEngine.Vector2>();

            var transformedClick = context.TransformPointToLocal(mouseClick);
            // The same point is added twice so the list starts with one fixed vertex and one
            // follower, which the Count-1 and Count-2 indexing elsewhere relies on.
            this.points.Add(transformedClick);
            this.points.Add(transformedClick);

            shape = constuctor();
            this.shape.SetPosition(this.points.ToArray());
            shape.ToggleDrawSnapAroundEndPoint(false);
            shape.UpdateRenderShape = false;
            shape.ShowSelection = true;

            context.AddMarkup(shape);
            shape.CallInspector(context, false, new InspectorOpenData() { HandleCloseClick = HandeInspectorCloseClick, HandleDeleteClick = HandleInspectorDeleteClick});

            lastMouseTransformed = transformedClick;
        }

	    /// <summary>
	    /// Example: the list starts as [A, A]. A click at B gives [A, B, B]. A second click near B
	    /// then hits the completion check and produces [A, B].
	    /// </summary>
	    public bool Click(UnityEngine.Vector2 mouse)
	    {
		    var transformed = TransformMouseAndApplyShift(mouse);

            if (IsPointCloseToLastAndCanComplete(transformed)) {
                Complete(removeLastPoint:true);
            } else {
                SetLastPointToThisAndCreateAnother(transformed);
            }
            return true;
	    }

        /// <summary>
        /// From [A, A], a double click at B first gives [A, B, B]. That makes three points, so the
        /// shape completes at once as [A, B].
        /// </summary>
        public bool DoubleClick(UnityEngine.Vector2 mouse)
	    {
		    var transformed = TransformMouseAndApplyShift(mouse);

            if (IsPointCloseToLastAndCanComplete(transformed))
            {
                Complete(removeLastPoint:true);
            }
            else {
                SetLastPointToThisAndCreateAnother(transformed);
                if (CanComplete())
                    Complete(removeLastPoint: true);
            }

		    return true;
	    }

        /// <summary>
        /// The events are cleared before the inspector closes, so its callbacks cannot fire into a
        /// closing sub mode. A shape that was already completed has shape set to null, so it stays
        /// in the context.
        /// </summary>
        public void Close()
        {
            OnInspectorClose = null;
            OnInspectorDelete = null;
            OnCreated = null;
            this.context.CloseInspector();
            if (shape != null)
            {
                this.context.RemoveMarkup(this.shape);
                this.shape = null;
            }
        }

        private bool CanComplete()
        {
            // Three points means at least two fixed vertices plus the follower. This is the same
            // count that switches on the end-point snap drawing.
            return points.Count >= ShowSnapWhenPointsCount;
        }
        private bool IsPointCloseToLastAndCanComplete(UnityEngine.Vector2 mouseTransformed)
        {
            // The candidate is tested against points[Count-2], the last fixed vertex, not against
            // the first point.
            return CanComplete() && IsTransformedPointsCloseSqr(mouseTransformed, this.points[this.points.Count - 2], completeNearFirstPointThresholdSqr);
        }

        private bool CloseToLastPointForJoin(UnityEngine.Vector2 mouseTransformed)
        {
            var mouseIndex = this.points.Count - 2;
            return 0 <= mouseIndex && mouseIndex < this.points.Count &&
                   IsTransformedPointsCloseSqr(this.points[mouseIndex], mouseTransformed, joinNextPointThresholdSqr);
        }

        /// <summary>
        /// If the drag starts on the last fixed vertex, the existing follower is dragged. Otherwise
        /// the follower is fixed at the drag origin and a new follower is dragged from there. The
        /// snapshot is taken first so that a cancel undoes this step as well.
        /// </summary>
        public bool DragStart(UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
        {
            SaveShapeRestorePoint();
            var transformedFrom = context.TransformPointToLocal(mouseFrom);
            if (!CloseToLastPointForJoin(transformedFrom)) {
                SetLastPointToThisAndCreateAnother(transformedFrom);
            }
            Drag(mouseFrom, delta);
            return true;
        }

        public void Drag(UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
        {
            // On touch, the finger offset shifts the point. touchDetected then stops Hover from
            // overriding the dragged position.
            if (InputHelper.IsCurrentFingerTouch) {
                mouseFrom += InputHelper.fingerOffsetV2;
                touchDetected = true;
            }

            var to = mouseFrom + delta;
            var transformed = TransformMouseAndApplyShift(to);
            SetLastPoint(transformed);
            lastMouseTransformed = transformed;
        }

        public void FinishDrag(bool canceled)
        {
            if (canceled) {
                // Covers a cancelled drag that starts from the initial two-point state: the markup
                // is deleted through the same event the inspector's delete button raises.
                if (points.Count <= minJointLinePoints) {
                    OnInspectorDelete?.Invoke();
                } else {
                    RestoreShape();
                }
            } else {
                // A finished drag fixes the follower at the last dragged position and starts a new
                // follower there.
                var mouseTransformed = this.lastMouseTransformed;
                SetLastPointToThisAndCreateAnother(mouseTransformed);
            }
        }
        private void SaveShapeRestorePoint()
        {
            shapeOnDragStart.Clear();
            shapeOnDragStart.AddRange(points);
        }
        private void RestoreShape()
        {
            // A fresh copy is made so that later edits to points cannot change the snapshot.
            points = new List<UnityEngine.Vector2>(shapeOnDragStart);
            shape.SetPosition(points.ToArray());
        }

        private void Complete(bool removeLastPoint) {
            if (removeLastPoint) {
                // Drops the follower, which sits on or near the last fixed vertex when completion
                // is triggered.
                points.RemoveAt(points.Count - 1);
            }
            shape.SetPosition(points.ToArray());

            shape.ToggleDrawSnapAroundEndPoint(false);
            shape.ShowSelection = false;
            shape.UpdateRenderShape = true;

            MarkupHelper.SaveCreatedMarkupHistory(context, shape);
            MPPolyline temp = shape;
            // shape is cleared before OnCreated is raised, so a later Close does not remove the
            // finished markup from the context.
            shape = null;
            if (temp.StatisticsEvent.HasValue) {
                Statistics.AddStat(temp.StatisticsEvent.Value, context.GetMarkupModeStatisticsData());
            }
            OnCreated?.Invoke(temp);
        }

        /// <summary>
        /// Equivalent to requiring distance × context.pixelWidth to be below sqrt(thresholdSqr).
        /// For example, 100 allows 10 and 144 allows 12.
        /// </summary>
        private bool IsTransformedPointsCloseSqr(UnityEngine.Vector2 p1, UnityEngine.Vector2 p2, float thresholdSqr) {
            //thresholdSqr as pixel squared
            return (p1 - p2).sqrMagnitude < (thresholdSqr / (context.pixelWidth * context.pixelWidth));
        }
        //point[points.Count - 2] no move, point[points.Count - 1] follows mouse
        private void SetLastPointToThisAndCreateAnother(UnityEngine.Vector2 mouseTransformed)
        {
            var oldCount = points.Count;
            points[points.Count - 1] = mouseTransformed;
            points.Add(mouseTransformed);

            // The snap is switched on only at the moment the count first reaches three, not on
            // every later vertex.
            if (oldCount < ShowSnapWhenPointsCount && points.Count >= ShowSnapWhenPointsCount)
                shape.ToggleDrawSnapAroundEndPoint(true);
            shape.SetPosition(points.ToArray());
        }

        private void SetLastPoint(UnityEngine.Vector2 mouseTransformed)
        {
            points[points.Count - 1] = mouseTransformed;
            shape.SetPosition(points.ToArray());
        }

        public bool Press(UnityEngine.Vector2 mouse) => true;

        /// <summary>
        /// Mouse-only preview: the follower tracks the pointer without adding a vertex.
        /// </summary>
        public bool Hover(UnityEngine.Vector2 mouse)
        {
            if (touchDetected == false) {
                var transformed = TransformMouseAndApplyShift(mouse);
                SetLastPoint(transformed);
            }
            return true;
        }

        /// <summary>
        /// Shift snapping is measured from the last fixed vertex, so it applies only once at least
        /// two points exist.
        /// </summary>
        private UnityEngine.Vector2 TransformMouseAndApplyShift(UnityEngine.Vector2 mouse) {
            var transformed = context.TransformPointToLocal(mouse);
            if (points.Count >= 2)
            {
                transformed = TryApplyShift(points[points.Count - 2], transformed);
            }

            return transformed;
        }

        private UnityEngine.Vector2 TryApplyShift(UnityEngine.Vector2 v1, UnityEngine.Vector2 v2)
        {
            UnityEngine.Vector2 res = v2;
            if (InputHelper.IsAnyShiftPressed)
            {
                var snap = 15;
                var diff = v2 - v1;
                // The offset from v1 is snapped by MarkupHelper.Math2d.GetSnap using 15 and 16,
                // then added back to v1.
                diff = MarkupHelper.Math2d.GetSnap(diff, snap, snap + 1);
                res = v1 + diff;
            }
            return res;
        }


        #region CallbacksForDestroyingShape

        private void HandeInspectorCloseClick()
        {
            OnInspectorClose?.Invoke();
        }

        private void HandleInspectorDeleteClick()
        {
            OnInspectorDelete?.Invoke();
        }

        #endregion
        public event Action OnInspectorClose;

        public event Action OnInspectorDelete;

        public event Action<MPPolyline> OnCreated;

        /// <summary>
        /// The in-progress shape cannot be removed through history. If that is attempted, an error
        /// is logged and nothing else changes.
        /// </summary>
        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            if (ReferenceEquals(shape, this.shape))
            {
                UnityEngine.Debug.LogError("not supported");
            }
        }

        public void Tick()
        {
        }

        public bool BlockMouseDown(UnityEngine.Vector2 mouse) => false;

        public bool Wheel(UnityEngine.Vector2 center, float value) => false;

        public bool ZoomGesture(UnityEngine.Vector2 center, float value) => false;

        public IEditableMarkup GetSelectedMarkup() => null;

        public List<IEditableMarkup> PasteMarkups() => null;
    }
}
