/*
 * Sets up polyline ruler creation: both a click and the start of a drag open a polyline submode at
 * the pressed point, wired to bring this mode back to its regular state when the submode requests
 * it, and an open shape at the origin serves as the dummy shape.
 */
using UnityEngine;

namespace Measurements2D
{
    public class CreatingPolylineMode : MeasureCreationMode
    {
        protected override eMeasurementsMode currentMode => eMeasurementsMode.CreatingPolylineRuler;

        public CreatingPolylineMode(SheetMeasurement.MeasurementContext measurementContext) : base(measurementContext)
        {
        }

        protected override MPMeasurement GetDummyMP()
        {
            return MeasurementContext.ShapeFactory.CreateOpenShape(Vector2.zero);
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint)
        {
            CreatingPolylineSubmode submode = new CreatingPolylineSubmode(MeasurementContext, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByDragStart(Vector2 creationPoint, Vector2 delta)
        {
            CreatingPolylineSubmode submode = new CreatingPolylineSubmode(MeasurementContext, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }
    }
}
