/*
 * Builds each kind of measurement shape with the current drawer, width and distance calculator.
 * Each shape is wrapped in an MPMeasurement, registered with the drawer and appended to the list
 * given at construction. Refresh sets the calculator and width used by shapes created after it.
 * The transformation methods build a new shape from an existing one's vertices and colors.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Measurements2D
{
    public class MeasurementShapeFactory
    {
        private MeasurementMarkupShapeDrawer markupsShapeDrawer;
        private SheetDistanceCalculator distanceCalculator;
        float widthPoints;
        /// <summary>
        /// Shared with the caller; every spawned measurement is appended to it.
        /// </summary>
        private List<MPMeasurement> markups;

        public MeasurementShapeFactory(MeasurementMarkupShapeDrawer markupsShapeDrawer, List<MPMeasurement> markups)
        {
            this.markupsShapeDrawer = markupsShapeDrawer;
            this.markups = markups;
        }

        /// <summary>
        /// Shapes that were already created keep the calculator and width they were built with.
        /// </summary>
        public void Refresh(SheetDistanceCalculator distanceCalculator, float widthPoints)
        {
            this.distanceCalculator = distanceCalculator;
            this.widthPoints = widthPoints;
        }

        /// <summary>
        /// The single-point overloads start a shape with two vertices, both at p, giving a
        /// zero-length shape that can then be repositioned.
        /// </summary>
        public MPMeasurement CreateLineShape(Vector2 p)
        {
            return CreateLineShape(p, p);
        }

        public MPMeasurement CreateLineShape(Vector2 p1, Vector2 p2)
        {
            var shape = new LineMeasurementShape(widthPoints, new [] { p1, p2 }, markupsShapeDrawer.MarkupViewDecorator, distanceCalculator, markupsShapeDrawer.GetAuxData());
            return SpawnMarkup(shape);
        }

        public MPMeasurement CreateClosedArea(Vector2 p)
        {
            return CreateClosedArea(new[] { p, p });
        }

        public MPMeasurement CreateClosedArea(Vector2[] points)
        {
            var shape = new ClosedMeasurementShape(widthPoints, points, markupsShapeDrawer.MarkupViewDecorator, distanceCalculator, markupsShapeDrawer.GetAuxData());
            return SpawnMarkup(shape);
        }

        public MPMeasurement CreateArea(Vector2 p)
        {
            return CreateArea(new[] { p, p });
        }

        public MPMeasurement CreateArea(Vector2[] points)
        {
            var shape = new AreaMeasurementShape(widthPoints, points, markupsShapeDrawer.MarkupViewDecorator, distanceCalculator, markupsShapeDrawer.GetAuxData());
            return SpawnMarkup(shape);
        }

        public MPMeasurement CreateOpenShape(Vector2 p)
        {
            return CreateOpenShape(new[] { p, p });
        }

        public MPMeasurement CreateOpenShape(Vector2[] points)
        {
            var shape = new OpenedMeasurementShape(widthPoints, points, markupsShapeDrawer.MarkupViewDecorator, distanceCalculator, markupsShapeDrawer.GetAuxData());
            return SpawnMarkup(shape);
        }

        public MPMeasurement CreateAngleShape(Vector2 p)
        {
            return CreateAngleShape(new[] { p, p });
        }

        public MPMeasurement CreateAngleShape(Vector2[] points)
        {
            var shape = new AngleMeasurementShape(widthPoints, points, markupsShapeDrawer.MarkupViewDecorator, distanceCalculator, markupsShapeDrawer.GetAuxData());
            return SpawnMarkup(shape);
        }

        #region Transformations

        /// <summary>
        /// Keeps only the first two vertices: a polyline through (0,0), (1,0) and (1,1) becomes a
        /// line from (0,0) to (1,0). With fewer than two vertices, it returns null and creates
        /// nothing. Stroke and text colors are copied, and the source shape is not removed here.
        /// </summary>
        public MPMeasurement TransformPolylineShapeToLine(MPMeasurement shape)
        {
            var color = shape.eStrokeColor;
            var textColor = shape.eTextColor;
            var verts = shape.vertices;
            if(verts.Length < 2) 
            { 
                return null; 
            }

            var p1 = verts[0];
            var p2 = verts[1];
            var retShape = CreateLineShape(p1, p2);
            retShape.eStrokeColor = color;
            retShape.eTextColor = textColor;
            return retShape;
        }

        /// <summary>
        /// Keeps every vertex and copies the stroke, text and fill colors; the source shape is not
        /// removed here.
        /// </summary>
        public MPMeasurement TransformPolylineShapeToClosedArea(MPMeasurement shape)
        {
            var color = shape.eStrokeColor;
            var textColor = shape.eTextColor;
            var fillColor = shape.eFillColor;
            var retShape = CreateClosedArea(shape.vertices);
            retShape.eStrokeColor = color;
            retShape.eTextColor = textColor;
            retShape.eFillColor = fillColor;
            return retShape;
        }

        #endregion
        /// <summary>
        /// Registers the same MPMeasurement with the drawer first and then with the shared list.
        /// </summary>
        private MPMeasurement SpawnMarkup(MeasurementShape shape)
        {
            var newMsr = new MPMeasurement(shape, markupsShapeDrawer.GetAuxData());
            markupsShapeDrawer.AddMarkup(newMsr);
            markups.Add(newMsr);
            return newMsr;
        }
    }
}
