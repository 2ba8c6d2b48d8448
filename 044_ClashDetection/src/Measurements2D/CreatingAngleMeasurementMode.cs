/*
 * Sets up angle measurement creation: a plain click and the start of a drag both open an
 * angle-creation submode anchored at the pressed point, and an angle shape at the origin serves as
 * the dummy shape.
 */
using UnityEngine;

namespace Measurements2D
{
    public class CreatingAngleMeasurementMode : MeasureCreationMode
    {
        protected override eMeasurementsMode currentMode => eMeasurementsMode.CreatingAngle;

        public CreatingAngleMeasurementMode(SheetMeasurement.MeasurementContext measurementContext) : base(measurementContext) { }

        protected override ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint)
        {
            CreatingAngleSubmode submode = new CreatingAngleSubmode(MeasurementContext, creationPoint);
            // When the submode asks to return, this mode re-enters its regular state so the next
            // press can start another angle.
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByDragStart(Vector2 creationPoint, Vector2 delta)
        {
            CreatingAngleSubmode submode = new CreatingAngleSubmode(MeasurementContext, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }

        protected override MPMeasurement GetDummyMP()
        {
            return MeasurementContext.ShapeFactory.CreateAngleShape(Vector2.zero);
        }
    }
}
