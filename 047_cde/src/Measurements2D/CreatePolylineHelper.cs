/*
 * Drives the drawing of an open polyline. The last vertex is a moving point that tracks the
 * cursor, and vertices[Length - 2] is the last fixed vertex. Cursor moves go through
 * RefreshLastVertPositon, clicks through TryToEndWithPointOrAddNewVertice, and double clicks
 * through TryToEndWithDoubleClick. Where drawing ends decides what OnRequestedEndWithShape
 * receives: a line built by the factory, a closed area built by the factory, or this polyline
 * itself.
 */
using System;
using UnityEngine;
namespace Measurements2D
{
    public class CreatePolylineHelper
    {
        public event Action OnRequestedHideSnap;
        public event Action<MPMeasurement> OnRequestedEndWithShape;
        private EditMeasurementShapeHelper editHelper;
        private MeasurementShapeFactory shapeFactory;
        private MPMeasurement shape;
        public CreatePolylineHelper(EditMeasurementShapeHelper editHelper, MeasurementShapeFactory shapeFactory, MPMeasurement shape)
        {
            this.editHelper = editHelper;
            this.shapeFactory = shapeFactory;
            this.shape = shape;
        }
        public void RefreshLastVertPositon(Vector2 sheetPoint, bool isShiftSnapping)
        {
            sheetPoint = SnapPoint(sheetPoint, isShiftSnapping, true);
            shape.SetLastVerticePosition(sheetPoint);
        }
        public Vector2 SnapPoint(Vector2 sheetPoint, bool isShiftSnapping, bool snapByAngleAvailable)
        {
            // Only the first vertex and the last fixed vertex are candidates. When both are close,
            // the first vertex wins because TrySnapToVertices returns the lowest matching index.
            var vertsToSnap = new Vector2[] { shape.vertices[0], shape.vertices[shape.vertices.Length - 2] };
            int vertIndex = editHelper.TrySnapToVertices(sheetPoint, vertsToSnap);
            if (vertIndex > -1)
            {
                OnRequestedHideSnap?.Invoke();
                return vertsToSnap[vertIndex];
            }
            else
            {
                return editHelper.SnapPoint(sheetPoint, shape.vertices[shape.vertices.Length - 2], isShiftSnapping, snapByAngleAvailable);
            }
        }
        /// <summary>
        /// A click near either candidate vertex never adds a vertex. This holds even with fewer
        /// than four vertices, when nothing is ended either.
        /// </summary>
        public void TryToEndWithPointOrAddNewVertice(Vector2 point, bool isShiftSnapping)
        {
            if (!TryToEndWithPoint(point))
            {
                point = editHelper.SnapPoint(point, shape.vertices[shape.vertices.Length - 2], isShiftSnapping, true);
                shape.SetLastVerticePosition(point);
                AddNewVertice();
            }
        }
        private bool TryToEndWithPoint(Vector2 point)
        {
            int vertIndex = editHelper.TrySnapToVertices(point, new Vector2[] { shape.vertices[0], shape.vertices[shape.vertices.Length - 2] });
            // Four or more vertices means three fixed ones. The moving point is removed first. A
            // click on the first vertex then closes the shape into an area, and a click on the
            // last fixed vertex ends it as an open polyline.
            if (vertIndex > -1 && shape.vertices.Length >= 4)
            {
                shape.RemoveLastVert();
                if (vertIndex == 0)
                    EndWithArea();
                else
                    EndWithCurrentShape();
            }
            return vertIndex > -1;
        }
        public void TryToEndWithDoubleClick(Vector2 sheetPoint)
        {
            if (shape.vertices.Length >= 2 && !editHelper.ArePointsClose(sheetPoint, shape.vertices[shape.vertices.Length - 2]))
            {
                shape.SetLastVerticePosition(sheetPoint);
                // Exactly two vertices means one fixed vertex plus the double-clicked point, and
                // that pair is ended as a plain line.
                if (shape.vertices.Length == 2)
                    EndWithLine();
                else
                    EndWithCurrentShape();
            }
        }
        public void EndWithLine()
        {
            var lineShape = shapeFactory.TransformPolylineShapeToLine(shape);
            // When the factory returns null, no shape is reported and drawing continues.
            if (lineShape != null)
                OnRequestedEndWithShape?.Invoke(lineShape);
        }
        public void EndWithArea()
        {
            var areaShape = shapeFactory.TransformPolylineShapeToClosedArea(shape);
            OnRequestedEndWithShape?.Invoke(areaShape);
        }
        public void EndWithCurrentShape()
        {
            if (shape.vertices.Length == 2)
                EndWithLine();
            else
                OnRequestedEndWithShape?.Invoke(shape);
        }
        public void AddNewVertice()
        {
            shape.AddVertice();
            // Four vertices means three fixed ones. From that count on, closing onto the first
            // vertex is accepted.
            if (shape.vertices.Length >= 4)
                shape.SetIsDrawSnap(true);
        }
    }
}
