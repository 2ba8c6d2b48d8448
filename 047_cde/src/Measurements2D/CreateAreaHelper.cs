/*
 * Drives the drawing of a closed area one click at a time. The shape's last vertex is a moving
 * point that follows the cursor, and vertices[Length - 2] is the last fixed vertex. Cursor moves
 * call RefreshLastPointPosition, clicks call EndWithPointOrAddNewVertice, and double clicks call
 * TryToEndWithDoubleClick. Snapping comes from the shared EditMeasurementShapeHelper, and
 * OnRequestedEndCreating tells the owner to finish the shape.
 */
using System;
using UnityEngine;
namespace Measurements2D
{
    public class CreateAreaHelper
    {
        public event Action OnRequestedHideSnap;
        public event Action OnRequestedEndCreating;
        private EditMeasurementShapeHelper editHelper;
        private MPMeasurement shape;
        public CreateAreaHelper(EditMeasurementShapeHelper editHelper, MPMeasurement shape)
        {
            this.editHelper = editHelper;
            this.shape = shape;
        }
        public void RefreshLastPointPosition(Vector2 sheetPoint, bool isShiftSnapping)
        {
            // Near the first vertex, the moving point locks onto it to show that the area can be
            // closed. Sheet snapping is skipped on this path, so the snap marker is hidden
            // instead.
            if (editHelper.ArePointsClose(sheetPoint, shape.vertices[0]))
            {
                sheetPoint = shape.vertices[0];
                OnRequestedHideSnap?.Invoke();
            }
            else
            {
                sheetPoint = editHelper.SnapPoint(sheetPoint, shape.vertices[shape.vertices.Length - 2], isShiftSnapping, true);
            }
            shape.SetLastVerticePosition(sheetPoint);
        }
        public void TryToEndWithDoubleClick(Vector2 sheetPoint, bool isShiftSnapping)
        {
            sheetPoint = editHelper.SnapPoint(sheetPoint, shape.vertices[shape.vertices.Length - 2], isShiftSnapping, true);
            // More than two vertices means at least two fixed ones plus the moving point. A double
            // click that lands on the last fixed vertex is ignored, so no zero-length edge is
            // added.
            if (shape.vertices.Length > 2 && !editHelper.ArePointsClose(shape.vertices[shape.vertices.Length - 2], sheetPoint))
            {
                shape.SetLastVerticePosition(sheetPoint);
                OnRequestedEndCreating?.Invoke();
            }
        }
        public void EndWithPointOrAddNewVertice(Vector2 sheetPoint, bool isShiftSnapping)
        {
            if (!TryToEndWithPoint(sheetPoint))
            {
                sheetPoint = editHelper.SnapPoint(sheetPoint, shape.vertices[shape.vertices.Length - 2], isShiftSnapping, true);
                SetLastPointPositionAndAddNew(sheetPoint);
            }
        }
        private bool TryToEndWithPoint(Vector2 sheetPoint)
        {
            // More than three vertices means at least three fixed ones. The moving point is
            // dropped so that the closing click does not repeat the first vertex.
            if (shape.vertices.Length > 3 && editHelper.ArePointsClose(sheetPoint, shape.vertices[0]))
            {
                shape.RemoveLastVert();
                OnRequestedEndCreating?.Invoke();
                return true;
            }
            return false;
        }
        public void SetLastPointPositionAndAddNew(Vector2 sheetPoint)
        {
            // Fixes the moving point at the click and appends a copy as the new moving point, e.g.
            // [A, B, moving] becomes [A, B, C, C].
            shape.vertices[shape.vertices.Length - 1] = sheetPoint;
            var verticles = new Vector2[shape.vertices.Length + 1];
            Array.Copy(shape.vertices, verticles, shape.vertices.Length);
            verticles[verticles.Length - 1] = sheetPoint;
            shape.SetPosition(verticles);
            // Four vertices means three fixed ones, the same count TryToEndWithPoint needs to
            // close the area.
            if (shape.vertices.Length >= 4)
                shape.SetIsDrawSnap(true);
        }
    }
}
