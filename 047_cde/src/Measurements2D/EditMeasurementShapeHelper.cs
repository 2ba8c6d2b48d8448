/*
 * Holds the snapping and proximity logic shared by measurement shape editing on a sheet. SnapPoint
 * can first bend a point onto fixed angles around a reference point, then asks SheetRulerSnapping
 * for a sheet snap. It then raises OnRequestedShowSnap or OnRequestedHideSnap so a marker can
 * follow the result. ArePointsClose and TrySnapToVertices test closeness against a threshold
 * scaled by pixelWidthSqr. SaveVertsPosition and RestoreVertsPosition keep one copy of a shape's
 * vertices so an edit can be undone.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
namespace Measurements2D
{
    public class EditMeasurementShapeHelper
    {
        public event Action<Vector2, bool> OnRequestedShowSnap;
        public event Action OnRequestedHideSnap;
        /// <summary>
        /// Compared against squared distances, so this is a squared length before it is divided by
        /// pixelWidthSqr.
        /// </summary>
        public const float SnapTreshold = 144;
        public struct SnapResult { public bool IsSnapped; public Vector2 Position; public bool IsIntersection; }
        private float pixelWidthSqr;
        private SheetRulerSnapping snapping;
        private IGetEventedProperty<bool> isIPadSnappingEnabled;
        /// <summary>
        /// Holds a single saved vertex list. Each save replaces it, and restoring before any save
        /// passes an empty array.
        /// </summary>
        private List<Vector2> restoreData = new List<Vector2>();

        public EditMeasurementShapeHelper(float pixelWidthSqr, SheetRulerSnapping snapping, IGetEventedProperty<bool> isIPadSnappingEnabled)
        {
            this.pixelWidthSqr = pixelWidthSqr;
            this.snapping = snapping;
            this.isIPadSnappingEnabled = isIPadSnappingEnabled;
        }
        public void SaveVertsPosition(MPMeasurement shape)
        {
            restoreData.Clear();
            restoreData.AddRange(shape.vertices);
        }
        public void RestoreVertsPosition(MPMeasurement shape)
        {
            shape.SetPosition(restoreData.ToArray());
        }
        public Vector2 SnapPoint(Vector2 p, Vector2 relativeTo, bool isShiftPressed, bool snapByAngleAvailable)
        {
            // Shift snapping runs after the table snap and works on its output. It always marks
            // the point as angle-snapped, so the later sheet snap searches along the direction
            // instead of freely.
            bool isSnappedByAngle = false;
            if (snapByAngleAvailable)
            {
                if (isIPadSnappingEnabled.Value)
                    isSnappedByAngle = TryTableAngleSnap(p, relativeTo, out p);
                if (isShiftPressed)
                {
                    isSnappedByAngle = true;
                    p = TryShiftSnap(p, relativeTo);
                }
            }
            var snapResult = SnapToSheet(p, relativeTo, isSnappedByAngle);
            if (snapResult.IsSnapped)
                OnRequestedShowSnap?.Invoke(snapResult.Position, snapResult.IsIntersection);
            else
                OnRequestedHideSnap?.Invoke();
            return snapResult.Position;
        }
        /// <summary>
        /// Returns the first index, in array order, whose vertex is close to p. Returns -1 for a
        /// null or empty array or when nothing matches.
        /// </summary>
        public int TrySnapToVertices(Vector2 p, Vector2[] vertices)
        {
            if (vertices != null && vertices.Length > 0)
            {
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (ArePointsClose(p, vertices[i]))
                        return i;
                }
            }
            return -1;
        }
        private bool TryTableAngleSnap(Vector2 targetPoint, Vector2 relativePoint, out Vector2 result)
        {
            // Snaps the direction to 45-degree steps, passing 5 as GetSnap's third argument. It
            // reports success only when the direction actually changed.
            int snapAngle = 45;
            var direction = targetPoint - relativePoint;
            direction = MarkupHelper.Math2d.GetSnap(direction, snapAngle, 5);
            result = relativePoint + direction;
            return direction != targetPoint - relativePoint;
        }
        private Vector2 TryShiftSnap(Vector2 targetPoint, Vector2 relativePoint)
        {
            // Shift snapping uses 15-degree steps and passes 16 as the third argument.
            int snapAngle = 15;
            var direction = targetPoint - relativePoint;
            direction = MarkupHelper.Math2d.GetSnap(direction, snapAngle, snapAngle + 1);
            return relativePoint + direction;
        }
        public SnapResult SnapToSheet(Vector2 targetPoint, Vector2 relativePoint, bool isShift)
        {
            // Without a snapping object, the point comes back unchanged and unsnapped.
            if (snapping != null)
            {
                Vector2 snapped;
                bool isSnapped = false;
                bool isIntersection = false;
                if (isShift == true)
                {
                    var direction = targetPoint - relativePoint;
                    isSnapped = snapping.ShiftSnap(targetPoint, direction, out snapped);
                }
                else
                {
                    // Only the free snap reports intersections; the directional snap always leaves
                    // IsIntersection false.
                    isSnapped = snapping.Snap(targetPoint, out snapped, out isIntersection);
                }
                if (isSnapped)
                {
                    return new SnapResult { IsSnapped = true, Position = snapped, IsIntersection = isIntersection };
                }
            }
            return new SnapResult { IsSnapped = false, Position = targetPoint, IsIntersection = false };
        }
        public bool ArePointsClose(Vector2 p1, Vector2 p2)
        {
            // e.g. with pixelWidthSqr 4 the bound is 144 / 4 = 36, so points less than 6 apart
            // count as close. The comparison is strict.
            return (p1 - p2).sqrMagnitude < SnapTreshold / pixelWidthSqr;
        }
    }
}
