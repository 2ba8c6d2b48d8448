/*
 * A move control for the plane through the control that is perpendicular to its linked axis. Drag
 * points are where the mouse ray meets that plane, and each delta is the change between calls with
 * its axis component removed. While dragging it flags the other two axes as dragging. IsActive
 * looks only at its own drag, so its own axis flag does not highlight it.
 */
using UnityEngine;

namespace TestFit
{
    public sealed class TestFitGizmoPlane : TestFitGizmo.SingleRendererColliderControl
    {
        [SerializeField, Range(0, 255)] private byte alpha = 128;

        /// <summary>
        /// Ignores the linked axis flag, unlike the base, so another control's drag does not mark
        /// this plane active.
        /// </summary>
        public override bool IsActive => IsDragging;
        public override string ControlName => "PlaneMove";

        private Vector3 lastDragIntersection;

        public override void StartDrag(in Ray ray)
        {
            base.StartDrag(ray);

            if (TryGetIntersection(in ray, out var intersection))
            {
                lastDragIntersection = intersection;
                SetIsDraggingForOtherAxes(true);
            }
            else
            {
                Debug.LogError("This must not happen!");
                lastDragIntersection = default;
            }
        }

        public override void FinishDrag()
        {
            base.FinishDrag();
            SetIsDraggingForOtherAxes(false);
        }

        public override Vector3 CalculateDragDelta(in Ray ray)
        {
            if (TryGetIntersection(in ray, out var intersection))
            {
                var delta = intersection - lastDragIntersection;
                lastDragIntersection = intersection;

                var parallelVectorProjection = Vector3.Dot(delta, LinkedAxis.Direction);
                // Example: delta (1, 2, 3) with axis direction (0, 1, 0) gives (1, 0, 3).
                return delta - parallelVectorProjection * LinkedAxis.Direction;
            }

            return default;
        }

        public override void SetColor(Color32 color)
        {
            // The alpha is forced to the serialized value whatever color the gizmo passes in.
            color.a = alpha;
            base.SetColor(color);
        }

        private bool TryGetIntersection(in Ray ray, out Vector3 intersection)
        {
            var position = Position;
            var axisDirection = LinkedAxis.Direction;
            var axisPlane = new Plane(axisDirection, position);

            if (axisPlane.Raycast(ray, out float distance))
            {
                intersection = ray.GetPoint(distance);
                return true;
            }

            intersection = default;
            return false;
        }

        private void SetIsDraggingForOtherAxes(bool value)
        {
            // Assumes axis indices 0 to 2; the plane's own axis is skipped.
            const int axisCount = 3;

            for (int i = 0; i < axisCount; i++)
            {
                if (i != AxisIndex)
                    Axes[i].IsDragging = value;
            }
        }
    }
}
