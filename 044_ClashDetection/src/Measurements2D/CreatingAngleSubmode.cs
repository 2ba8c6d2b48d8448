/*
 * Builds an angle measurement point by point. The last vertex follows the cursor on hover and
 * drag, snapped against the vertex before it, and each click or finished drag fixes that vertex.
 * Once the shape holds three or more vertices, a click ends creation; otherwise a new trailing
 * vertex is appended. A drag saves vertex positions when it starts, so a cancelled drag can
 * restore them.
 */
using System;
using UnityEngine;

namespace Measurements2D
{
    public class CreatingAngleSubmode : CreationSubmode
    {
        public CreatingAngleSubmode(SheetMeasurement.MeasurementContext measurementContext, Vector2 creationPoint):base(measurementContext)
        {
            creatingMP = measurementContext.ShapeFactory.CreateAngleShape(creationPoint);
            creatingMP.StartCreating();
            SubscribeToInspector();
        }

        protected override bool InternalClick(Vector2 mouse)
        {
            AddNewPointAndTryEndCreating(mouse);
            return true;
        }

        private void AddNewPointAndTryEndCreating(Vector2 mouse)
        {
            SetPositionOfLastPoint(mouse);
            // The trailing vertex has just been placed; with three or more vertices the angle is
            // complete, so creation ends instead of growing further.
            if (creatingMP.vertices.Length >= 3)
                TryEndCreating();
            else
                AddNewPoint(mouse);
        }

        protected override void InternalDrag(Vector2 mouse, Vector2 delta)
        {
            SetPositionOfLastPoint(mouse);
        }

        protected override bool InternalDragStart(Vector2 mouse, Vector2 delta)
        {
            MeasurementContext.EditMeasuremenHelper.SaveVertsPosition(creatingMP);
            return true;
        }

        protected override void InternalFinishDrag(Vector2 mouse)
        {
            AddNewPointAndTryEndCreating(mouse);
        }

        protected override void InternalCancelDrag()
        {
            // With two or fewer vertices the shape is dropped entirely; otherwise the positions
            // saved by InternalDragStart are put back.
            if (creatingMP.vertices.Length <= 2)
                CancelCurrentShape();
            else
                MeasurementContext.EditMeasuremenHelper.RestoreVertsPosition(creatingMP);
        }

        protected override bool InternalHover(Vector2 mouse)
        {
            CursorManager.SetCursor( CursorManager.CURSOR.crosshair);
            SetPositionOfLastPoint(mouse);
            return true;
        }

        private void SetPositionOfLastPoint(Vector2 mouse)
        {
            mouse = UIPosToSheetPos(mouse);
            // The second-to-last vertex is the snap anchor, so the array needs at least two
            // vertices; the final argument is true only when not on a tablet.
            Vector2 snappedPos = MeasurementContext.EditMeasuremenHelper.SnapPoint(mouse, creatingMP.vertices[creatingMP.vertices.Length -2], MeasurementContext.IsShiftSnapping, !RuntimePropertiesShared.IsTablet.Value);
            creatingMP.SetLastVerticePosition(snappedPos);
        }

        void AddNewPoint(Vector2 mouse)
        {
            Vector2 sheetMouse = UIPosToSheetPos(mouse);
            Vector2 snappedSheetMouse = MeasurementContext.EditMeasuremenHelper.SnapPoint(sheetMouse, creatingMP.vertices[creatingMP.vertices.Length - 2], MeasurementContext.IsShiftSnapping, !RuntimePropertiesShared.IsTablet.Value);
            // The new vertex starts at the snapped cursor position, and the next hover moves it
            // from there; for example, two vertices become three, with index 2 as the new trailing
            // vertex.
            Vector2[] newVerts = new Vector2[creatingMP.vertices.Length + 1];
            Array.Copy(creatingMP.vertices, newVerts, creatingMP.vertices.Length);
            newVerts[newVerts.Length - 1] = snappedSheetMouse;
            creatingMP.SetPosition(newVerts);
        }

        protected override void SendStatistic()
        {
            base.SendStatistic();
            Measurements2DStatistic.Event_Angle();
        }
    }
}
