/*
 * A move control that slides along its linked axis. StartDrag records where the mouse ray meets a
 * drag plane containing the axis and flags the axis as dragging. Each CalculateDragDelta measures
 * how far that meeting point moved since the last call and keeps only the part along the axis.
 * Visibility and color are applied to every child renderer's mesh.
 */
using System.Linq;
using UnityEngine;

namespace TestFit
{
    public class TestFitGizmoAxis : TestFitGizmo.SingleColliderControl
    {
        public override string ControlName => "Move";

        public override bool IsVisible
        {
            set
            {
                base.IsVisible = value;
                
                foreach (var (renderer, _) in renderers)
                    renderer.forceRenderingOff = !value;
            }
        }
        
        private (Renderer renderer, Mesh mesh)[] renderers;
        private Vector3 lastDragIntersection;

        public override void Init(TestFitAxes axes)
        {
            base.Init(axes);

            renderers = GetComponentsInChildren<Renderer>()
                .Select(render => (render, render.GetComponent<MeshFilter>().mesh))
                .ToArray();
            
            // Clears both this control's and the axis's drag flags, so the control starts idle.
            FinishDrag();
        }

        public override void StartDrag(in Ray ray)
        {
            base.StartDrag(ray);

            if (TryGetIntersection(in ray, out var intersection))
            {
                lastDragIntersection = intersection;
                LinkedAxis.IsDragging = true;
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
            LinkedAxis.IsDragging = false;
        }

        public override Vector3 CalculateDragDelta(in Ray ray)
        {
            if (TryGetIntersection(in ray, out var intersection))
            {
                var delta = intersection - lastDragIntersection;
                lastDragIntersection = intersection;
                // Only the component along the axis is kept. Example: intersection moves by (1, 2,
                // 0) with axis direction (1, 0, 0), giving (1, 0, 0).
                return Vector3.Dot(delta, LinkedAxis.Direction) * LinkedAxis.Direction;
            }

            // If the ray misses the drag plane, the move for this call is zero and the last
            // intersection is kept.
            return default;
        }

        public override void SetColor(Color32 color)
        {
            foreach (var (_, mesh) in renderers)
                SetMeshColor(mesh, color);
        }

        /// <summary>
        /// secondAxisPoint runs from the control position toward the ray origin's projection onto
        /// the axis plane and becomes the drag plane's normal. The hit point is then projected onto
        /// the plane spanned by the axis and that vector. Raycast fails when the ray runs parallel
        /// to the drag plane or points away from it.
        /// </summary>
        private bool TryGetIntersection(in Ray ray, out Vector3 intersection)
        {
            var position = Position;
            var axisPlane = LinkedAxis.GetAxisPlane(position);

            var secondAxisPoint = axisPlane.ClosestPointOnPlane(ray.origin) - position;
            var dragPlane = new Plane(secondAxisPoint, position);
            var perpendicularPlane = new Plane(Vector3.Cross(LinkedAxis.Direction, secondAxisPoint), position);

            if (dragPlane.Raycast(ray, out float distance))
            {
                var intersectedPoint = ray.GetPoint(distance);
                intersection = perpendicularPlane.ClosestPointOnPlane(intersectedPoint);
                return true;
            }

            intersection = default;
            return false;
        }
    }
}
