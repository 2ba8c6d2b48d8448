/*
 * Chooses how an area is drawn from the first input. A click opens the polygon submode, which adds
 * vertices one by one, while the start of a drag opens the rectangle submode, which spans a box
 * with the drag. Either submode brings this mode back to its regular state when it asks to.
 */
using input2;
using UnityEngine;

namespace Measurements2D
{
    public class CreatingAreaMode : MeasureCreationMode
    {
        protected override eMeasurementsMode currentMode => eMeasurementsMode.CreatingArea;

        public CreatingAreaMode(SheetMeasurement.MeasurementContext measurementContext) : base(measurementContext)
        {
        }

        protected override MPMeasurement GetDummyMP()
        {
            return MeasurementContext.ShapeFactory.CreateArea(Vector2.zero);
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint)
        {
            CreatingPolygonSubmode submode = new CreatingPolygonSubmode(MeasurementContext, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByDragStart(Vector2 creationPoint, Vector2 delta)
        {
            CreatingRectangleSubmode submode = new CreatingRectangleSubmode(MeasurementContext, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }
    }
}
