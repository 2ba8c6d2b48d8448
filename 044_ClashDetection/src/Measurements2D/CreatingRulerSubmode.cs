/*
 * Creates a two-point ruler. Vertex 0 is the pressed point, and vertex 1 follows the cursor on
 * hover and drag, converted to sheet space and snapped relative to vertex 0. A click places vertex
 * 1 and ends creation; finishing a drag ends it at the last dragged position, and cancelling the
 * drag discards the shape.
 */
using UnityEngine;

namespace Measurements2D
{
    public class CreatingRulerSubmode : CreationSubmode
    {
        public CreatingRulerSubmode(SheetMeasurement.MeasurementContext measurementContext, Vector2 creationPoint): base(measurementContext)
        {
            creatingMP = measurementContext.ShapeFactory.CreateLineShape(creationPoint);
            creatingMP.StartCreating();
            SubscribeToInspector();
        }
         
        protected override bool InternalClick(Vector2 mouse)
        {
            MoveLastPointToMouse(mouse);
            TryEndCreating();
            return true;
        }

        protected override void InternalDrag(Vector2 mouse, Vector2 delta)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.crosshair);
            MoveLastPointToMouse(mouse);
        }

        protected override bool InternalDragStart(Vector2 mouse, Vector2 delta)
        {
            return true;
        }

        protected override void InternalFinishDrag(Vector2 mouse)
        {
            // The final mouse position is not applied here; the end point stays where the last
            // drag step put it.
            TryEndCreating();
        }

        protected override void InternalCancelDrag()
        {
            CancelCurrentShape();
        }

        protected override bool InternalHover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.crosshair);
            MoveLastPointToMouse(mouse);
            return true;
        }

        void MoveLastPointToMouse(Vector2 mouse)
        {
            Vector2[] verts = creatingMP.vertices;
            // Only index 1 is written, so the shape needs at least two vertices; the snap uses
            // vertex 0 as its anchor.
            verts[1] = UIPosToSheetPos(mouse);
            verts[1] = GetSnappedPoint(verts[1], verts[0], MeasurementContext.IsShiftSnapping);
            creatingMP.SetPosition(verts);
        }

        protected override void SendStatistic()
        {
            base.SendStatistic();
            Measurements2DStatistic.Event_Ruler();
        }
    }
}
