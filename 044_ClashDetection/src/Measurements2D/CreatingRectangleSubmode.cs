/*
 * Creates a rectangular area from a single drag. All four corners start at the pressed point,
 * vertex 0 stays fixed, and each drag step rebuilds the other three corners from it and the
 * snapped cursor. Finishing the drag ends creation and selects the shape, cancelling it discards
 * the shape, and clicks are ignored.
 */
using UnityEngine;

namespace Measurements2D
{
    public class CreatingRectangleSubmode : CreationSubmode
    {
        public CreatingRectangleSubmode(SheetMeasurement.MeasurementContext measurementContext, Vector2 creatingPoint) : base(measurementContext)
        {
            creatingMP = measurementContext.ShapeFactory.CreateArea(creatingPoint);
            creatingMP.SetPosition(new Vector2[] { creatingPoint, creatingPoint, creatingPoint, creatingPoint });
            creatingMP.StartCreating();
            SubscribeToInspector();
        }
        
        protected override bool InternalClick(Vector2 mouse)
        {
            //do nothing
            return false;
        }

        protected override void InternalDrag(Vector2 mouse, Vector2 delta)
        {
            Vector2[] newVerts = creatingMP.vertices;
            Vector2 first = newVerts[0];
            Vector2 last = UIPosToSheetPos(mouse);
            last = MeasurementContext.SnapToLines(last, first, false);
            // Corners go around from the fixed one: with first (0,0) and cursor (4,3), the
            // vertices become (0,0), (0,3), (4,3), (4,0).
            newVerts[1] = new Vector2(first.x, last.y);
            newVerts[2] = last;
            newVerts[3] = new Vector2(last.x, first.y);
            creatingMP.SetPosition(newVerts);
        }

        protected override bool InternalDragStart(Vector2 mouse, Vector2 delta)
        {
            //do nothing
            return false;
        }

        protected override void InternalFinishDrag(Vector2 mouse)
        {
            creatingMP.EndCreating();

            MPMeasurement creatingShape = creatingMP;
            // The field is cleared before the shape is handed to the context, so this submode no
            // longer holds it as the shape in progress.
            creatingMP = null; 
            MeasurementContext.SelectMPAndEnterToDefaultMode(creatingShape);

            SendStatistic();
        }

        protected override void InternalCancelDrag()
        {
            CancelCurrentShape();
        }

        protected override bool InternalHover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.crosshair);
            return true;
        }

        protected override void SendStatistic()
        {
            base.SendStatistic();
            Measurements2DStatistic.Event_Area();
        }
    }
}
