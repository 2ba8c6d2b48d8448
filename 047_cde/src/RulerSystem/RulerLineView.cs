/*
 * Draws one ruler segment in one of two modes. SetPoints stretches a line mesh between two world
 * points. SetDirection draws an arrow of fixed length from a point along a direction and shows the
 * arrow head. RefreshGizmoSize then resizes the view for a camera each frame: a direction is
 * scaled as a whole, and a segment only changes its thickness. For dashed lines it also passes the
 * segment's screen-space direction to the dashed material. Colours arrive through property blocks
 * that RulerView supplies.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;

#pragma warning disable 0649

namespace RulerSystem
{
    public sealed class RulerLineView : MonoBehaviour
    {
        [SerializeField]
        private Transform root;

        /// <summary>
        /// Lower bound on the line thickness in RefreshGizmoSize, so a segment close to the camera
        /// never thins out completely.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float minLineSize = 0.02f;

        [SerializeField]
        private float lineSize = 0.5f;

        /// <summary>
        /// Dashed lines use both the thickness and its lower bound multiplied by this value. For
        /// example, 0.5 × 0.75 gives 0.375.
        /// </summary>
        [SerializeField]
        private float dashedSizeMult = 0.75f;

        [SerializeField, Space]
        private Transform lineTransform;

        [SerializeField]
        private Renderer lineRenderer;

        [SerializeField]
        private Material solidLineMat;

        [SerializeField]
        private Material dashedLineMat;

        [SerializeField, Space]
        private Transform arrowRoot;

        [SerializeField]
        private Renderer innerRenderer;

        [SerializeField]
        private Renderer outerRenderer;

        [SerializeField]
        private float directionLineWidth = 0.04f;

        [SerializeField]
        private float directionLineLength = 3f;

        [SerializeField]
        private float directionGizmoSize = 3.5f;

        /// <summary>
        /// Created on first use through LinePropertyBlock and then kept. It carries the line colour
        /// and, for dashed lines, the screen direction.
        /// </summary>
        private MaterialPropertyBlock? linePropBlock;

        /// <summary>
        /// The segment ends that RefreshGizmoSize uses for the distance to the camera and the dash
        /// direction. In direction mode, the second point is the arrow tip.
        /// </summary>
        private Vector3 firstPoint;
        private Vector3 secondPoint;

        private bool isDirection;

        private bool isVisible;

        private bool isDashed;

        private MaterialPropertyBlock LinePropertyBlock => linePropBlock ?? (linePropBlock =new MaterialPropertyBlock());

        public bool IsVisible { set => root.gameObject.SetActive(isVisible = value); }

        /// <summary>
        /// Records the dashed state that LineSize and MinLineSize read, and swaps the shared
        /// material to match.
        /// </summary>
        public bool IsDashedLine { set => lineRenderer.sharedMaterial = (isDashed = value) ? dashedLineMat : solidLineMat; }

        private float LineSize => isDashed ? dashedSizeMult * lineSize : lineSize;

        private float MinLineSize => isDashed ? dashedSizeMult * minLineSize : minLineSize;

        private static readonly int ColorPropertyId = Shader.PropertyToID("_Color");
        private static readonly int DirXPropertyId = Shader.PropertyToID("_dirX");
        private static readonly int DirYPropertyId = Shader.PropertyToID("_dirY");

        private void Awake()
        {
            aux.SortingLayersHelper.ToolsLayer.ApplyToChildRenderers(root.gameObject);

            // The line sorts below the arrow's outer renderer (-7 against -6), and the outer
            // renderer sorts below the inner one (-5).
            lineRenderer.sortingOrder = RulerView.LineSortingOrder;

            outerRenderer.sortingOrder = RulerView.OuterSortingOrder;
            innerRenderer.sortingOrder = RulerView.InnerSortingOrder;
        }

        public void SetArrowPropertyBlocks(MaterialPropertyBlock innerBlock, MaterialPropertyBlock outerBlock)
        {
            innerRenderer.SetPropertyBlock(innerBlock);
            outerRenderer.SetPropertyBlock(outerBlock);
        }

        public void SetLineColor(in Color value)
        {
            // Only the block is changed here. It is pushed to lineRenderer again right afterwards
            // so the new colour shows.
            this.LinePropertyBlock.SetColor(ColorPropertyId, value);

            RefreshLinePropertyBlock();
        }

        public void SetDirection(in Vector3 point, in Vector3 direction)
        {
            SetIsDirection(true);

            firstPoint = point;
            // The tip lies a fixed directionLineLength along direction. For example, from (0,0,0)
            // along (0,0,1) with length 3, the tip is (0,0,3).
            secondPoint = firstPoint + directionLineLength * direction;

            // Direction mode uses a fixed thickness and length, and places the arrow head at the
            // far end of the line.
            lineTransform.localScale = new Vector3(directionLineWidth, directionLineWidth, directionLineLength);
            arrowRoot.localPosition = new Vector3(0f, 0f, directionLineLength);

            root.position = firstPoint;
            root.forward = direction;
        }

        public void SetPoints(in Vector3 first, in Vector3 second)
        {
            // Also hides the arrow head, because SetIsDirection(false) deactivates arrowRoot.
            SetIsDirection(false);

            firstPoint = first;
            secondPoint = second;

            // Only the z scale becomes the segment length. The x and y thickness is kept until
            // RefreshGizmoSize sets it again.
            Vector3 scale = lineTransform.localScale;
            scale.z = Vector3.Distance(firstPoint, secondPoint);
            lineTransform.localScale = scale;

            root.position = firstPoint;
            // Turns root so that its forward axis, along which the line is stretched, points at
            // the second point.
            root.LookAt(secondPoint);
        }

        public void RefreshGizmoSize(Camera cam)
        {
            if (!isVisible)
            {
                return;
            }

            // An arrow is scaled as a whole by the camera scaler. A segment instead keeps root at
            // unit scale and changes only its thickness, so its length stays equal to the true
            // distance.
            if (isDirection)
            {
                root.localScale = aux.CameraScaler.CalculateGizmoScale(root.position, cam, directionGizmoSize, true);
            }
            else
            {
                float distance;
                Vector3 diff;

                Vector3 p = cam.transform.position;

                // An orthographic camera has no distance, so its view size stands in for it. For
                // example, size 5 with a solid line gives 1.75 × 5 × 0.5 = 4.375.
                if (cam.orthographic)
                {
                    distance = 1.75f * cam.orthographicSize * LineSize;
                }
                else
                {
                    // Uses the distance from the camera to the nearest point on the segment, so a
                    // long line seen from near one end does not get thick at the other end.
                    float distanceToLine = (p - SceneBuilder.nearestPointInLineSegment(p, firstPoint, secondPoint)).magnitude;
                    distance = distanceToLine * LineSize;
                }

                // For example, at distance 20 with a solid line: 20 × 0.5 = 10, then 10 / 40 =
                // 0.25, which is above the 0.02 lower bound.
                distance = Mathf.Max(MinLineSize, distance / 40f);

                diff = lineTransform.localScale;
                diff.x = distance;
                diff.y = distance;

                lineTransform.localScale = diff;

                root.localScale = Vector3.one;
            }

            if (isDashed)
            {
                // The dash direction is the segment's direction on screen, normalized. If both
                // ends project to the same pixel, the result is the zero vector.
                Vector3 diff = cam.WorldToScreenPoint(secondPoint) - cam.WorldToScreenPoint(firstPoint);
                diff.Normalize();

                LinePropertyBlock.SetFloat(DirXPropertyId, diff.x);
                LinePropertyBlock.SetFloat(DirYPropertyId, diff.y);

                RefreshLinePropertyBlock();
            }
        }

        private void SetIsDirection(bool isDirection)
        {
            this.isDirection = isDirection;
            this.arrowRoot.gameObject.SetActive(this.isDirection);
        }

        private void RefreshLinePropertyBlock()
        {
            lineRenderer.SetPropertyBlock(LinePropertyBlock);
        }

        /// <summary>
        /// Editor-only aid when the object is selected: the first point is marked red and the
        /// second yellow, each with a sphere of radius 1.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            DrawPoint(firstPoint, Color.red);
            DrawPoint(secondPoint, Color.yellow);
        }

        private static void DrawPoint(in Vector3 point, in Color color)
        {
            Gizmos.color = color;
            Gizmos.DrawWireSphere(point, 1);
        }
    }
}
