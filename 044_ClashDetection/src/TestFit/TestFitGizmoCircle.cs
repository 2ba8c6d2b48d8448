/*
 * A rotation control that works in screen space: TryGetIntersection always returns the current
 * mouse screen position and ignores the ray. On the first non-zero mouse move of a drag, the drag
 * direction is fixed from that move and a sign from CalculateDragDirectionSign. Later moves are
 * projected onto that direction, scaled by sensitivity and returned as Euler angles about the
 * linked axis. RefreshRender fades the vertices that face away from the camera.
 */
using System;
using UnityEngine;
using aux;

namespace TestFit
{
    public sealed class TestFitGizmoCircle : TestFitGizmo.SingleRendererColliderControl
    {
        [SerializeField] private float sensitivity = 1f;
        [SerializeField, Range(0f, 1f)] private float alphaFadeStart = .2f;

        public override string ControlName => "Rotation";

        private Vector3 lastIntersection;

        private Vector3? dragDirection;

        private Vector3[] vertices;
        private Color32[] colors;
        private Color32 color;

        public override void Init(TestFitAxes axes)
        {
            base.Init(axes);

            vertices = Mesh.vertices;
            colors = new Color32[vertices.Length];
        }

        public override void StartDrag(in Ray ray)
        {
            base.StartDrag(ray);

            if (TryGetIntersection(ray, out var intersection))
            {
                lastIntersection = intersection;
                dragDirection = null;
                LinkedAxis.IsDragging = true;
            }
            else
            {
                Debug.LogError("This must not happen!");
                lastIntersection = default;
                dragDirection = null;
            }
        }

        public override void FinishDrag()
        {
            base.FinishDrag();
            LinkedAxis.IsDragging = false;
        }

        public override Vector3 CalculateDragDelta(in Ray ray)
        {
            if (!TryGetIntersection(ray, out var intersection))
                return default;

            // Previous minus current, so this is the reverse of the mouse movement.
            var mouseDragDistance = lastIntersection - intersection;

            // Do not move it to top, because the fuction mutates lastIntersection
            if (mouseDragDistance.sqrMagnitude <= Mathf.Epsilon)
                return default;

            // Calculating this thing only once, so during drag, direction of drag won't change, cuz of mouse behaviour
            dragDirection ??= CalculateDragDirectionSign(in lastIntersection, in mouseDragDistance) * mouseDragDistance.normalized;

            // Updated only after a non-zero move; zero moves leave lastIntersection unchanged.
            lastIntersection = intersection;

            // Example: sensitivity 1, direction fixed as (1, 0), next move (4, 3) gives 4 degrees.
            // eulerAngles reports angles in 0 to 360, so -4 about the axis comes back as 356 in
            // that component.
            var delta =  sensitivity * Vector3.Dot(mouseDragDistance, dragDirection.Value);
            return Quaternion.AngleAxis(delta, LinkedAxis.Direction).eulerAngles;
        }

        /// <summary>
        /// Only stored here; the color reaches the mesh on the next RefreshRender.
        /// </summary>
        public override void SetColor(Color32 color)
        {
            this.color = color;
        }

        public override void RefreshRender(Camera cam)
        {
            var direction = cam.transform.position - Position;
            var localDirection = transform.InverseTransformDirection(direction).normalized;

            for (int i = 0; i < vertices.Length; i++)
            {
                colors[i] = color;
                var angle = Vector3.Dot(localDirection, vertices[i].normalized);

                // Only vertices facing away from the camera fade. Example with alphaFadeStart 0.2:
                // a dot of -0.5 gives t = 0.7 and alpha 76; a dot of -0.1 gives t = 0.3 and alpha
                // 178; vertices with dot >= 0 keep the stored color's alpha.
                if (angle < 0f)
                    colors[i].a = (byte)Mathf.Lerp(255, 0, alphaFadeStart - angle);
            }

            Mesh.SetColors(colors);
        }

        private bool TryGetIntersection(in Ray ray, out Vector3 intersection)
        {
            intersection = UnityHelpersShared.ScreenMousePosition;
            return true;
        }

        /// <summary>
        /// Casts the start screen point onto the axis plane, takes the rotation tangent there as
        /// the cross product of radius and axis, and projects a point along that tangent to the
        /// screen. The result is +1 if the drag follows that tangent on screen and -1 if it opposes
        /// it. It returns 0 when the two are perpendicular, and 1 when the plane is missed.
        /// </summary>
        private int CalculateDragDirectionSign(in Vector3 startPoint, in Vector3 diff)
        {
            var cam = UnityHelpersShared.Camera3d;
            var ray = cam.ScreenPointToRay(startPoint);

            if (LinkedAxis.GetAxisPlane(Position).Raycast(ray, out var distance))
            {
                var planePoint = ray.GetPoint(distance);
                // Perpendicular to axis and ray direction
                var crossVec = Vector3.Cross(planePoint - Position, LinkedAxis.Direction);
                return Math.Sign(Vector3.Dot(cam.WorldToScreenPoint(planePoint + crossVec) - startPoint, diff));
            }

            Debug.LogError("Impossible case");
            return 1;
        }
    }
}
